namespace Ellera.Platform.FieldManagement.Models.Constants;

public static class SoftwarePackageTypeCodes
{
    public const string Application = "Application";
    public const string Bundle = "Bundle";
    public const string Dependency = "Dependency";
    public const string File = "File";
    public const string Service = "Service";
}
