/*
 * Keeps a local copy of the field configuration as encrypted JSON in one fixed file under the
 * configs directory. Storing serialises with the shared default settings, encrypts, and writes
 * through the retry policy. Reading checks that the file exists, then reverses those steps. Both
 * directions log and swallow failures: a missing, unreadable or undecryptable file reads back as
 * null, and a failed write is only logged. The same serialiser settings drive the equality check,
 * so "identical" means identical JSON text.
 */
using System;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Serialisation;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Newtonsoft.Json;
using Polly;
using Serilog;
using ILogger = Serilog.ILogger;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

[ObfuscateTo("FieldConfigurationCache")]
public class FieldConfigurationCache : IFieldConfigurationCache
{
    private readonly ICryptor _cryptor;

    private readonly IDirectoryRetriever _directoryRetriever;

    private readonly string _fileName = "field-configuration-v3.1.json";

    private readonly ISyncPolicy _fileAccessRetryPolicy;

    private readonly IFileSystem _fileSystemAccessor;

    private readonly ILogger _logger = Log.ForContext("SourceContext", nameof(FieldConfigurationCache), false);

    public FieldConfigurationCache(
        ICryptor cryptor,
        IDirectoryRetriever directoryRetriever,
        ISyncPolicy fileAccessRetryPolicy,
        IFileSystem fileSystemAccessor)
    {
        _cryptor = cryptor.MustNotBeNull();
        _directoryRetriever = directoryRetriever.MustNotBeNull();
        _fileAccessRetryPolicy = fileAccessRetryPolicy.MustNotBeNull();
        _fileSystemAccessor = fileSystemAccessor.MustNotBeNull();
    }
    
    /// <summary>
    /// Compares by serialised text with an ordinal comparison, so two configurations are equal only
    /// when their serialised output matches character for character. A difference in letter case in
    /// any value counts as a change.
    /// </summary>
    public bool AreConfigurationsIdentical(FieldConfiguration cached, FieldConfiguration latest)
    {
        var fcResult = JsonConvert.SerializeObject(cached, Defaults.JsonSerializerSettings);
        var dlResult = JsonConvert.SerializeObject(latest, Defaults.JsonSerializerSettings);

        return string.Equals(fcResult, dlResult, StringComparison.Ordinal);
    }

    public async Task<FieldConfiguration> GetCachedFieldConfigurationAsync(CancellationToken stoppingToken)
    {
        try
        {
            var fullPathAndFilename = GetFieldConfigurationFullPathAndFilename();
            if (! _fileSystemAccessor.File.Exists(fullPathAndFilename))
            {
                _logger.Debug("No cached copy of {FileName} exists", fullPathAndFilename);
                return null;
            }

            string encryptedJson;
            // Only the file read is retried by the policy; decryption and deserialisation run
            // once.
            encryptedJson = _fileAccessRetryPolicy.Execute(() => _fileSystemAccessor.File.ReadAllText(fullPathAndFilename));

            // A decryption or JSON failure lands in the catch below, so a corrupt cache is treated
            // the same as having no cache.
            var cached = JsonConvert.DeserializeObject<FieldConfiguration>(_cryptor.Decrypt(encryptedJson), Defaults.JsonSerializerSettings);

            // All the work above is synchronous; the deserialised result is returned as an already
            // completed task.
            return await Task.FromResult(cached);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to read and decrypt local copy of {FileName}", _fileName);
            return null;
        }
    }

    private string GetFieldConfigurationFullPathAndFilename()
    {
        var configsDirectory = _directoryRetriever.GetConfigsDirectory();
        return _fileSystemAccessor.Path.Combine(configsDirectory.FullName, _fileName);
    }

    public async Task StoreCachedFieldConfigurationAsync(FieldConfiguration fieldConfiguration, CancellationToken stoppingToken)
    {
        // This check sits outside the try, so a null argument throws to the caller instead of
        // being logged and swallowed.
        fieldConfiguration.MustNotBeNull();

        try
        {
            var fullPathAndFilename = GetFieldConfigurationFullPathAndFilename();

            var json = JsonConvert.SerializeObject(fieldConfiguration, Defaults.JsonSerializerSettings);
            var encryptedJson = _cryptor.Encrypt(json); 
            // The policy wraps only the write; serialisation and encryption errors are not retried
            // and go straight to the catch.
            _fileAccessRetryPolicy.Execute(() => _fileSystemAccessor.File.WriteAllText(fullPathAndFilename, encryptedJson));
            _logger.Debug("Updated locally cached copy of {FileName}", _fileName);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to encrypt and save local copy of {FileName}",_fileName);
        }

        await Task.CompletedTask;
    }
}
