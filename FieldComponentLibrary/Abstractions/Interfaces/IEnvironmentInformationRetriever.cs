namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

/// <summary>
/// What <see cref="Environment" /> tells of this machine and user.
/// </summary>
public interface IEnvironmentInformationRetriever
{
    bool Is64BitOperatingSystem { get; }

    string MachineName { get; }

    string NewLine { get; }

    OperatingSystem OperatingSystem { get; }

    string UserDomainName { get; }

    string UserName { get; }
}
