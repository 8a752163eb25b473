/*
 * Extracts a zip archive by handing the full paths of the abstracted file and directory to the
 * framework's ZipFile. The work therefore happens on the real disk rather than through the
 * IFileSystem abstraction used elsewhere.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.IO.Compression;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("CompressionManager")]
public class CompressionManager : ICompressionManager
{
    [ExcludeFromCodeCoverage(Justification = "No abstraction exists to allow us to easily test this in isolation yet")]
    public void ExtractZipToDirectory(IFileInfo sourceFile, IDirectoryInfo destinationDirectory,
        bool overwriteFiles)
    {
        ZipFile.ExtractToDirectory(sourceFile.FullName, destinationDirectory.FullName, overwriteFiles);
    }
}
