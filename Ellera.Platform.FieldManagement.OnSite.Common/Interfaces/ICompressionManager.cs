/*
 * Declares the contract for unpacking a zip archive into a directory.
 */
using System.IO.Abstractions;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

public interface ICompressionManager
{
    void ExtractZipToDirectory(IFileInfo sourceFile, IDirectoryInfo destinationDirectory, bool overwriteFiles);
}
