using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Light.GuardClauses;
using Light.GuardClauses.Exceptions;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services
{
    [ObfuscateTo("DeviceSecretManager")]
    [SupportedOSPlatform("windows")]
    public class DeviceSecretManager
        : IDeviceSecretManager, IDisposable
    {
        /// <summary>
        ///     A flag indicating whether this instance has already been disposed.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Save and retrieve use separate semaphores, so a store and a retrieve may run at the same
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _secretSaveSemaphore = new(1, 1);
        private readonly SemaphoreSlim _secretRetrieveSemaphore = new(1, 1);
        private readonly TimeSpan _semaphoreWaitTimeout = TimeSpan.FromSeconds(10);
        private readonly ILogger<DeviceSecretManager> _logger;
        private readonly ISettingsManager _settingsManager;
        private string _deviceSecret;

        public DeviceSecretManager(
            ILogger<DeviceSecretManager> logger,
            ISettingsManager settingsManager)
        {
            _settingsManager = settingsManager.MustNotBeNull(nameof(settingsManager));
            _logger = logger.MustNotBeNull(nameof(logger));
        }

        /// <summary>
        ///     An overridable method for freeing resources used by this object.
        /// </summary>
        /// <param name="disposing">
        ///     A flag indicating whether this method was called from the regular dispose method or from the
        ///     finalizer.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // In the case of being called from the regular dispose method...
                if (disposing)
                {
                    // ... free managed resources.
                    _secretSaveSemaphore?.Dispose();
                    _secretRetrieveSemaphore?.Dispose();
                }

                // No more disposing beyond this point
                _disposed = true;
            }
        }

        /// <summary>
        ///     Dispose current <see cref="DeviceSecretManager" /> instance, and frees system resources.
        /// </summary>
        public void Dispose()
        {
            // First, free this object's managed resources or perform other cleanup as necessary,
            // e.g., Release unmanaged resources. Set large fields to null.
            Dispose(true);

            // Call GC.SuppressFinalize(...) to prevent the finalizer from firing and disposing resources again
            GC.SuppressFinalize(this);
        }

        public async Task StoreDeviceSecretAsync(string secret, CancellationToken cancellationToken)
        {
            // Null, empty or whitespace secrets are ignored with a debug log, leaving both the
            // cache and the stored blob unchanged.
            if (string.IsNullOrWhiteSpace(secret))
            {
                _logger.LogDebug("The secret value cannot be empty");
                return;
            }

            var semaphoreAcquired = false;
            try
            {
                // Wait a maximum amount of time to avoid deadlocks (wait max 10 sec)
                // NOTE: no ConfigureAwait(false) because the caller expects to keep the context
                semaphoreAcquired = await _secretSaveSemaphore.WaitAsync(_semaphoreWaitTimeout, cancellationToken);
                // On a timeout nothing is cached or saved and the method returns without any error
                // or log.
                if (semaphoreAcquired)
                {
                    // The plaintext is cached before encryption, so later retrievals return it
                    // even if encryption or saving below fails.
                    _deviceSecret = secret;
                    // ASCII encoding replaces any non-ASCII character with '?', so such a secret
                    // does not survive a round trip; retrieval decodes with ASCII to match.
                    var secretBytes = Encoding.ASCII.GetBytes(secret);
                    var connectorIdBytes = _settingsManager.GetCloudConnectorId().ToByteArray();
                    // The cloud connector id is the entropy, so the stored blob only decrypts
                    // while that id stays the same and under the same Windows user.
                    var encryptedSecretBytes = ProtectedData.Protect(secretBytes, connectorIdBytes, DataProtectionScope.CurrentUser);
                    _settingsManager.SaveEncryptedDeviceSecret(encryptedSecretBytes);
                }
            }
            catch (Exception exception)
            {
                // Failures are only logged at debug level; callers cannot tell a failed save from
                // a successful one.
                _logger.LogDebug(exception, "Couldn't encrypt device secret");
            }
            finally
            {
                // Release the semaphore only when it was acquired, even if an exception occurs.
                if (semaphoreAcquired)
                {
                    _secretSaveSemaphore.Release();
                }
            }
        }

        public async Task<string> RetrieveDeviceSecretAsync(CancellationToken cancellationToken)
        {
            // A cached value skips decryption entirely, so a changed connector id or stored blob
            // has no effect until ClearCachedSecret is called.
            if (_deviceSecret is not null)
            {
                return _deviceSecret;
            }

            var semaphoreAcquired = false;
            try
            {
                // Wait a maximum amount of time to avoid deadlocks (wait max 10 sec)
                // NOTE: no ConfigureAwait(false) because the caller expects to keep the context
                semaphoreAcquired = await _secretRetrieveSemaphore.WaitAsync(_semaphoreWaitTimeout, cancellationToken);
                if (semaphoreAcquired)
                {
                    var encryptedSecret = _settingsManager.GetEncryptedDeviceSecret();
                    // No stored secret yields null rather than an exception.
                    if (encryptedSecret.IsNullOrEmpty())
                    {
                        return null;
                    }

                    var connectorIdBytes = _settingsManager.GetCloudConnectorId().ToByteArray();
                    var decryptedSecretBytes = ProtectedData.Unprotect(encryptedSecret, connectorIdBytes, DataProtectionScope.CurrentUser);
                    // The decrypted value is returned but never cached, so every call without a
                    // prior store decrypts again.
                    return Encoding.ASCII.GetString(decryptedSecretBytes);
                }
            }
            catch (Exception exception)
            {
                // Decryption failures, including a timeout-free wait cancelled by the token, end
                // up here and the method returns null.
                _logger.LogDebug(exception, "Couldn't decrypt device secret");
            }
            finally
            {
                // Release the semaphore only when it was acquired, even if an exception occurs.
                if (semaphoreAcquired)
                {
                    _secretRetrieveSemaphore.Release();
                }
            }

            return null;
        }

        /// <summary>
        /// Clears the cached device secret from memory.
        /// This method can be used to force the manager to retrieve a fresh copy of 
        /// the device secret on the next retrieval attempt.
        /// </summary>
        public void ClearCachedSecret()
        {
            _deviceSecret = null;
        }
    }
}
