namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

/// <summary>
/// NotInstalled is member 0, so default and uninitialised values read as not installed. Reordering
/// the members changes the stored numbers.
/// </summary>
public enum PremierInstallationType
{
    NotInstalled,
    Server,
    Client
}
