using Ellera.FieldComponentLibrary.Abstractions.Interfaces;

namespace Ellera.FieldComponentLibrary.Abstractions.Services;

/// <summary>
/// Reads <see cref="IEnvironmentInformationRetriever" />'s values from <see cref="Environment" />.
/// </summary>
public class EnvironmentInformationRetriever : IEnvironmentInformationRetriever
{
    /// <summary>
    /// Every property reads Environment on each access, and nothing is cached.
    /// </summary>
    public bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

    public string MachineName => Environment.MachineName;

    public string NewLine => Environment.NewLine;

    public OperatingSystem OperatingSystem => Environment.OSVersion;

    public string UserDomainName => Environment.UserDomainName;

    public string UserName => Environment.UserName;
}
