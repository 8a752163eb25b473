namespace Ellera.Platform.FieldManagement.OnSite.Common.Constants;

public static class AssemblyConstants
{
    /// <summary>
    /// What the obfuscator leaves alone in the types that name it.
    /// </summary>
    public const string ObfuscationExclusionAttributeName = "DoNotObfuscate";
}
