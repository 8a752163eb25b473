using System.Net;
using System.Net.NetworkInformation;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Abstractions;

/// <summary>
/// A TCP connection of this machine and the id of the process that owns it.
/// </summary>
public record TcpProcessRecord(IPEndPoint LocalEndPoint, IPEndPoint RemoteEndPoint, TcpState State, int ProcessId);
