using System.IO.Abstractions;

namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

/// <summary>
/// Checks the Authenticode signature of a file and, when given, the signer's thumbprint.
/// </summary>
public interface ISignatureVerifier
{
    bool IsSignatureValid(IFileInfo file, bool checkRevocation, bool checkWholeChain, string? expectedThumbprint);
}
