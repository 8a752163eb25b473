/*
 * Keeps one resilient-file encryption key. The settings manager stores it encrypted with
 * ProtectedData for the current Windows user, along with an entropy value that must match at
 * encryption and decryption. RetrieveResilientFileEncryptionKeyAsync loads the encrypted key,
 * generating and storing one when none is saved, and returns it decrypted;
 * StoreResilientFileEncryptionKeyAsync encrypts and saves a given key; GenerateEncryptionKeysAsync
 * can first wipe both saved values so fresh ones are made. The encrypted key and entropy stay
 * cached in fields until ClearCache. Two semaphores serialize retrieving and saving, taken
 * retrieve first whenever both are held, and each wait gives up after ten seconds.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
///     This class provides access to the encryption keys on the device.
/// </summary>
[ObfuscateTo("EncryptionKeyManager")]
[SupportedOSPlatform("windows")]
public class EncryptionKeyManager : IEncryptionKeyManager, IDisposable
{
    private readonly ICryptor _cryptor;

    private bool _disposed;

    /// <summary>
    /// Cached encrypted key; null or empty makes the next retrieve read the settings again.
    /// </summary>
    private byte[]? _encryptedResilientFileEncryptionKey;

    private readonly ILogger<EncryptionKeyManager> _logger;

    private readonly ISettingsManager _settingsManager;

    /// <summary>
    /// Held for a whole retrieve and while clearing, so generating a missing key cannot overlap
    /// another retrieve.
    /// </summary>
    private readonly SemaphoreSlim _retrieveSemaphore = new(1, 1);

    /// <summary>
    /// Held while a key is encrypted and saved, and while clearing.
    /// </summary>
    private readonly SemaphoreSlim _saveSemaphore = new(1, 1);

    /// <summary>
    /// Cached entropy; once set it is reused without reading the settings until ClearCache.
    /// </summary>
    private byte[]? _resilientFileEntropy;

    /// <summary>
    /// When a wait times out, a retrieve returns null, a store saves nothing without throwing, and
    /// a clear does nothing.
    /// </summary>
    private readonly TimeSpan _semaphoreWaitTimeout = TimeSpan.FromSeconds(10);

    /// <param name="cryptor">Used to decrypt and encrypt values.</param>
    /// <param name="settingsManager">Gets and saves encrypted values.</param>
    public EncryptionKeyManager(
        ICryptor cryptor,
        ISettingsManager settingsManager,
        ILogger<EncryptionKeyManager> logger)
    {
        _cryptor = cryptor.MustNotBeNull(nameof(cryptor));
        _settingsManager = settingsManager.MustNotBeNull(nameof(settingsManager));
        _logger = logger.MustNotBeNull(nameof(logger));
    }

    /// <summary>
    /// Only the semaphores are released, and only on the disposing path; a second call does
    /// nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                _retrieveSemaphore?.Dispose();
                _saveSemaphore?.Dispose();
            }

            _disposed = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only the in-memory copies are dropped, so the next retrieve reloads both values from the
    /// settings.
    /// </summary>
    public void ClearCache()
    {
        _encryptedResilientFileEncryptionKey = null;
        _resilientFileEntropy = null;
    }

    #region Private Methods

    private async Task ClearResilientFileEncryptionKeyAsync(
        CancellationToken cancellationToken = default)
    {
        var saveAcquired = false;
        var retrieveAcquired = false;

        try
        {
            // The retrieve semaphore is taken before the save semaphore, in the same order as a
            // retrieve that stores a new key, and the save semaphore is only attempted when the
            // first was acquired.
            retrieveAcquired = await _retrieveSemaphore.WaitAsync(_semaphoreWaitTimeout, cancellationToken);
            saveAcquired = retrieveAcquired &&
                           await _saveSemaphore.WaitAsync(_semaphoreWaitTimeout, cancellationToken);

            if (saveAcquired)
            {
                // Empty arrays mark both values as absent, so the next retrieve generates a new
                // key and new entropy instead of reading the old ones.
                _settingsManager.SaveEncryptedResilientFileEncryptionKey([]);
                _settingsManager.SaveEncryptedResilientFileEntropy([]);
                ClearCache();
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so GenerateEncryptionKeysAsync goes on to
            // retrieve whatever is still saved.
            _logger.LogError(ex, "Couldn't regenerate the resilient file encryption key");
        }
        finally
        {
            if (saveAcquired)
            {
                _saveSemaphore.Release();
            }

            if (retrieveAcquired)
            {
                _retrieveSemaphore.Release();
            }
        }
    }

    #endregion


    #region Implementation of IEncryptionKeyManager

    /// <inheritdoc />
    public async Task GenerateEncryptionKeysAsync(
        bool resetResilientFileEncryptionKey = true,
        CancellationToken cancellationToken = default)
    {
        // With a reset the old key and entropy are wiped first; without one the retrieve only
        // makes sure a key exists.
        if (resetResilientFileEncryptionKey)
        {
            await ClearResilientFileEncryptionKeyAsync(cancellationToken).ConfigureAwait(false);
        }

        // The decrypted key returned here is discarded; only its creation and caching matter.
        await RetrieveResilientFileEncryptionKeyAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both callers invoke this while holding a semaphore, as it has no lock of its own.
    /// </summary>
    private byte[] GetResilientFileEntropy()
    {
        if (_resilientFileEntropy != null)
        {
            return _resilientFileEntropy;
        }

        var resilientFileEntropy = _settingsManager.GetEncryptedResilientFileEntropy();

        // When no entropy is saved, bytes from the cryptor become the entropy and are saved so
        // later decryptions use the same value.
        if (resilientFileEntropy.IsNullOrEmpty())
        {
            resilientFileEntropy = _cryptor.GenerateKey();

            _settingsManager.SaveEncryptedResilientFileEntropy(resilientFileEntropy);
        }

        _resilientFileEntropy = resilientFileEntropy;

        return _resilientFileEntropy;
    }

    /// <inheritdoc />
    public async Task<byte[]?> RetrieveResilientFileEncryptionKeyAsync(
        CancellationToken cancellationToken = default)
    {
        byte[]? decryptedValue = null;
        var acquired = false;

        try
        {
            acquired = await _retrieveSemaphore.WaitAsync(_semaphoreWaitTimeout, cancellationToken);

            if (acquired)
            {
                if (_encryptedResilientFileEncryptionKey.IsNullOrEmpty())
                {
                    _encryptedResilientFileEncryptionKey =
                        _settingsManager.GetEncryptedResilientFileEncryptionKey();

                    // With no saved key a new one is generated and stored; the store sets the
                    // cached encrypted field that is decrypted below, and it takes the save
                    // semaphore inside the retrieve semaphore.
                    if (_encryptedResilientFileEncryptionKey.IsNullOrEmpty())
                    {
                        await StoreResilientFileEncryptionKeyAsync(_cryptor.GenerateKey(), cancellationToken);
                    }
                }

                var resilientFileEntropy = GetResilientFileEntropy();

                // Decryption needs the same entropy and Windows user as encryption; a mismatch
                // throws, which is logged and leaves the result null.
                decryptedValue = System.Security.Cryptography.ProtectedData.Unprotect(
                    _encryptedResilientFileEncryptionKey!,
                    resilientFileEntropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser
                );
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Couldn't decrypt resilient file encryption key");
        }
        finally
        {
            if (acquired)
            {
                _retrieveSemaphore.Release();
            }
        }

        return decryptedValue;
    }

    /// <inheritdoc />
    public async Task StoreResilientFileEncryptionKeyAsync(
        byte[] value,
        CancellationToken cancellationToken = default)
    {
        var acquired = false;

        try
        {
            // An empty or null value throws inside the try, so it is logged, nothing is stored and
            // the exception reaches the caller.
            value.MustNotBeNullOrEmpty(nameof(value));

            acquired = await _saveSemaphore.WaitAsync(_semaphoreWaitTimeout, cancellationToken);

            if (acquired)
            {
                var resilientFileEntropy = GetResilientFileEntropy();

                // The cache is set before the save, so if saving throws, the cached field already
                // holds the new key while the exception is rethrown.
                _encryptedResilientFileEncryptionKey = ProtectedData.Protect(
                    value,
                    resilientFileEntropy,
                    DataProtectionScope.CurrentUser
                );

                _settingsManager.SaveEncryptedResilientFileEncryptionKey(_encryptedResilientFileEncryptionKey);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Couldn't encrypt resilient file encryption key");
            throw;
        }
        finally
        {
            if (acquired)
            {
                _saveSemaphore.Release();
            }
        }
    }

    #endregion
}
