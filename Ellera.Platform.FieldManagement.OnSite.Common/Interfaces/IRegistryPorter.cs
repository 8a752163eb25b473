// ReSharper disable once CheckNamespace

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

/// <summary>
///     Provides abstractions for porting Registry Keys from an old path to a new path
/// </summary>
public interface IRegistryPorter
{
	/// <summary>
	///     Moves <see cref="RegistryKey" /> entries from the obsolete <see cref="Microsoft.Win32.RegistryKey" /> path to
	///     the new <see cref="Microsoft.Win32.RegistryKey" /> path.
	/// </summary>
	/// <returns>true if nothing to do, or porting succeeded; otherwise false</returns>
	bool PortLegacyRegistryKeys();
}
