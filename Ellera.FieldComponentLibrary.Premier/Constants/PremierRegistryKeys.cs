/*
 * Holds registry subkey paths and the value names looked up under them. The paths are full subkey
 * strings under SOFTWARE, and the other fields are bare value names with no path.
 */
namespace Ellera.FieldComponentLibrary.Premier.Constants;

public static class PremierRegistryKeys
{
    public static readonly string BpCredsApiHostName = "BpCredsApiHostName";

    public static readonly string BpCredsApiPort = "BpCredsApiPort";

    /// <summary>
    /// Only a WOW6432Node form is given; on 64-bit Windows that node holds the redirected SOFTWARE
    /// keys of 32-bit applications.
    /// </summary>
    public static readonly string HaloX86Path =
        @"SOFTWARE\WOW6432Node\Halo Connect\Halo Link";

    public static readonly string InstallType = "InstallType";

    public static readonly string LastConnection = "LastConnection";

    public static readonly string LastServerIP = "LastServerIP";

    public static readonly string Path = "Path";

    /// <summary>
    /// The config subkey has only the WOW6432Node form, with no 64-bit counterpart here.
    /// </summary>
    public static readonly string PremDatabaseConfigX86Path =
        @"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\Database\Config";

    /// <summary>
    /// The X64 and X86 forms of each path differ only by WOW6432Node, so a lookup can try both
    /// registry views.
    /// </summary>
    public static readonly string PremDatabaseX64Path =
        @"SOFTWARE\Best Practice Software\Best Practice\Database";

    public static readonly string PremDatabaseX86Path =
        @"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\Database";

    /// <summary>
    /// Database credentials (encrypted with Data Protection)
    /// </summary>
    public static readonly string SecureConfig = "SecureConfig";

    /// <summary>
    /// Api key for accessing DB credentials
    /// </summary>
    public static readonly string SecureConfigApiKey = "SecureConfigApiKey";

    public static readonly string Server = "Server";

    public static readonly string ServerList = "ServerList";

    public static readonly string SiteID = "SiteID";

    public static readonly string SiteX64Path =
        @"SOFTWARE\Best Practice Software\Best Practice\General";

    public static readonly string SiteX86Path =
        @"SOFTWARE\WOW6432Node\Best Practice Software\Best Practice\General";

    public static readonly string Version = "Version";
}
