using Ellera.Platform.FieldManagement.OnSite.Common.Abstractions;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Abstracts operations for dealing with the network stack on the local machine
/// </summary>
public interface ITcpAssistant
{
	/// <summary>
	///     Finds the network connection on the local machine by port value
	/// </summary>
	/// <param name="port">The port to search for</param>
	/// <returns><see cref="TcpProcessRecord" /> if found otherwise <c>null</c></returns>
	TcpProcessRecord? FindTcpConnection(int port);

	/// <summary>
	///     Finds the process using the specified port
	/// </summary>
	/// <param name="port">The port to search for</param>
	/// <returns><see cref="IProcess" />If found otherwise <c>null</c></returns>
	IProcess? FindProcessOwner(int port);

	/// <summary>
	///     Finds the process using the specified port
	/// </summary>
	/// <param name="tcpConnection">The TCP connection</param>
	/// <returns><see cref="IProcess" />If found otherwise <c>null</c></returns>
	IProcess? FindProcessOwner(TcpProcessRecord tcpConnection);
}
