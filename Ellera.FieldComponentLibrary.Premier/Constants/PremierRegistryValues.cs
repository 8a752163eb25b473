/*
 * Fixed install type numbers and a fallback data source in host\instance form.
 */
namespace Ellera.FieldComponentLibrary.Premier.Constants;

public static class PremierRegistryValues
{
    public static readonly int ClientInstallType = 1;

    public static readonly string DefaultDataSource =
        @"127.0.0.1\BPSINSTANCE";

    public static readonly int ServerInstallType = 0;
}
