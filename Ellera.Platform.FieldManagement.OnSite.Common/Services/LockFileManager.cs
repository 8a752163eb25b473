/*
 * Coordinates an update lock between Windows services through a JSON file named lockfile.json in
 * the configs directory, which records which service holds the lock and when it was taken.
 * CanBeLockedAsync decides from the file's content and the UpdateTimeAllowedInterval setting
 * whether a lock may be taken. ObtainLockAsync and ReleaseLockAsync each open the file
 * exclusively, pass that same stream to CanBeLockedAsync, and then overwrite the file in place
 * through it. Holding one exclusive stream across the check and the write keeps other processes
 * from opening the file in between.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Serialisation;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services
{
    [ObfuscateTo("LockFileManager")]
    public class LockFileManager : ILockFileManager
    {
        private readonly ILazyConfigurator _lazyConfigurator;
        private readonly IDirectoryRetriever _directoryRetriever;
        private readonly ISyncPolicy _fileAccessRetryPolicy;
        private readonly IFileSystem _fileSystemAccessor;
        private readonly ILogger<LockFileManager> _logger;
        private readonly TimeProvider _timeProvider;

        public LockFileManager(IDirectoryRetriever directoryRetriever,
            ISyncPolicy fileAccessRetryPolicy,
            IFileSystem fileSystemAccessor,
            ILogger<LockFileManager> logger,
            TimeProvider timeProvider,
            ILazyConfigurator lazyConfigurator)
        {
            _lazyConfigurator = lazyConfigurator.MustNotBeNull();
            _directoryRetriever = directoryRetriever.MustNotBeNull();
            _fileAccessRetryPolicy = fileAccessRetryPolicy.MustNotBeNull();
            _fileSystemAccessor = fileSystemAccessor.MustNotBeNull();
            _logger = logger.MustNotBeNull();
            _timeProvider = timeProvider.MustNotBeNull();
        }
        
        /// <summary>
        /// Checks for whether the service can be locked
        /// </summary>
        /// <param name="existingStream">Existing stream being used by another method. used to avoid opening and closing file unnecessarily. importantly, do NOT pass in TWO different streams that write the same lock file</param>
        public async Task<bool> CanBeLockedAsync(WindowsService lockRequestedBy, Stream existingStream = null, bool isUpdating = false)
        {
            // Returns false only when the file cannot be opened, the open yields no stream, or an
            // unexpired lock is held by another service, or by the same service when isUpdating is
            // false. It returns true when the file is absent, empty, not valid JSON, has no holder
            // or time, is held by lockRequestedBy with isUpdating set, or has expired.
            var lockFilePath = GetLockFilePath();

            if (!_fileSystemAccessor.File.Exists(lockFilePath))
            {
                _logger.LogTrace("Lock file does not exist so allowing lock");
                return true;
            }
            Stream lockFileStream = null;
            
            try
            {
                try
                {
                    // FileShare.None makes the open fail with an IOException while any other
                    // handle is open, and that failure is read as the lock being in use.
                    lockFileStream = existingStream ?? _fileAccessRetryPolicy.Execute(() => 
                        _fileSystemAccessor.File.Open(lockFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
                }
                catch (IOException e)
                {
                    _logger.LogDebug(e, "Lock file is not accessible");
                    return false;
                }

                if (lockFileStream == null)
                    return false;
            
                // Rewinds so that a caller's stream is read from the start, and leaveOpen leaves
                // disposal to the code that opened the stream.
                lockFileStream.Seek(0, SeekOrigin.Begin);
                using var streamReader = new StreamReader(lockFileStream, leaveOpen: true);
                //stream data from the file
                var lockFileData = await streamReader.ReadToEndAsync().ConfigureAwait(false);
                // An empty file is what ObtainLockAsync sees right after FileMode.OpenOrCreate
                // creates it, so it counts as free.
                if (string.IsNullOrWhiteSpace(lockFileData))
                    return true;
                LockFile lockFile;
                try
                {
                    lockFile = JsonConvert.DeserializeObject<LockFile>(lockFileData, Defaults.JsonSerializerSettings);
                }
                catch (JsonException e)
                {
                    //if we can't parse the lockfile, delete it and allow the lock to proceed
                    _logger.LogDebug(e, "Lock file does not contain valid JSON");
                    // A caller's stream is left open, as the caller rewrites the file through it.
                    if (existingStream != null)
                        return true;
                    await lockFileStream.DisposeAsync().ConfigureAwait(false);
                    lockFileStream = null;
                    _fileSystemAccessor.File.Delete(lockFilePath);
                    _logger.LogDebug("Deleted corrupt lock file");
                    return true;
                }

                if (lockFile?.LockObtainedBy != null && lockFile.LockObtainedAt != null)
                {
                    //calculate the expiration timestamp
                    var updateTimeAllowedInterval =
                        _lazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(CommonConfigurationKeys
                            .UpdateTimeAllowedInterval);
                    // Example: a lock taken at 10:00 with an interval of 00:30:00 expires at
                    // 10:30. A check at 10:31 allows the lock and one at 10:15 refuses it. Both
                    // times are the local form of UTC now.
                    var expirationTimestamp = lockFile.LockObtainedAt.Value.Add(updateTimeAllowedInterval);

                    // Ownership alone is not enough: ObtainLockAsync passes isUpdating false, so a
                    // service cannot retake its own unexpired lock, while ReleaseLockAsync passes
                    // true.
                    if (lockFile.LockObtainedBy == lockRequestedBy && isUpdating)
                    {
                        _logger.LogTrace("Lock file exists but was obtained by this service so allowing lock to proceed");
                        return true;
                    }
                    //check if other service holds lock has expired
                    if (_timeProvider.GetUtcNow().LocalDateTime > expirationTimestamp )
                    {
                        _logger.LogTrace("Other service owns lock file but lock has expired so allowing lock to proceed");
                        return true;
                    }
                    else
                        return false;
                }

            }
            catch (Exception e)
            {
                // Any other failure while reading, parsing or getting the interval allows the
                // lock.
                _logger.LogDebug(e, "Couldn't read lock file");
                return true;
            }
            finally
            {
                // Only a stream this method opened is disposed. A caller's stream is rewound
                // instead, so the caller can write from offset 0.
                if (existingStream == null && lockFileStream != null)
                {
                    await lockFileStream.DisposeAsync().ConfigureAwait(false);
                }
                
                existingStream?.Seek(0, SeekOrigin.Begin);
            }

            // Reached when the JSON has no holder or no timestamp, as in a released lock written
            // by ReleaseLockAsync, or when it deserialises to null.
            return true;
        }

        /// <summary>
        /// Obtain lock for service requesting update <see cref="WindowsService"/>
        /// </summary>
        public async Task<bool> ObtainLockAsync(WindowsService lockRequestedBy, CancellationToken stoppingToken)
        {
            var lockFilePath = GetLockFilePath();
            
            Stream lockFileStream = null;
            try
            {
                // The lambda assigns the captured variable, so the stream is set only if an open
                // succeeded. OpenOrCreate means a missing file is created empty.
                _fileAccessRetryPolicy.Execute(() =>
                    lockFileStream = _fileSystemAccessor.File.Open(lockFilePath, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None));

                if (lockFileStream == null)
                    return false;
                
                // The check reuses this exclusive stream, so no other process can take the lock
                // between the check and the write below.
                if (await CanBeLockedAsync(lockRequestedBy, lockFileStream, false))
                {
                    var lockFile = new LockFile
                    {
                        LockObtainedBy = lockRequestedBy,
                        LockObtainedAt = _timeProvider.GetUtcNow().LocalDateTime,
                    };

                    var jsonData = JsonConvert.SerializeObject(lockFile, Defaults.JsonSerializerSettings);
                    var data = Encoding.UTF8.GetBytes(jsonData);
                    lockFileStream.Seek(0, SeekOrigin.Begin);
                    await lockFileStream.WriteAsync(data, stoppingToken);
                    // Writing from offset 0 and then setting the length drops any leftover tail:
                    // an old 80-byte file rewritten with 60 bytes is cut to 60.
                    lockFileStream.SetLength(data.Length);
                    _logger.LogDebug("Obtained exclusive upgrade lock from {Timestamp}", lockFile.LockObtainedAt);
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation through stoppingToken, is reported as not
                // obtaining the lock.
                _logger.LogError(ex, "Failed to create lockfile");
                return false;
            }
            finally
            {
                if(lockFileStream != null)
                    await lockFileStream.DisposeAsync();
            }
            return true;
        }

        /// <summary>
        /// Service release the lock <see cref="WindowsService"/>
        /// </summary>
        public async Task<bool> ReleaseLockAsync(WindowsService lockHeldBy, CancellationToken stoppingToken)
        {
            var lockFilePath = GetLockFilePath();
            Stream lockFileStream = null;
            bool isLockReleaseSuccess = false;
            try
            {
                if (!_fileSystemAccessor.File.Exists(lockFilePath))
                {
                    _logger.LogDebug("Lock file does not exist so no lock to release");
                    return true;
                }


                _fileAccessRetryPolicy.Execute(() =>
                    lockFileStream = _fileSystemAccessor.File.Open(lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                if (lockFileStream == null)
                    return false;
                
                // isUpdating true lets the holder release its own lock at any time. The release
                // also goes ahead when the file is empty, corrupt, already released or expired,
                // and is refused only while another service holds an unexpired lock.
                if (await CanBeLockedAsync(lockHeldBy, lockFileStream, true))
                {
                    // CanBeLockedAsync reads a lock file with a null holder and time as free, so
                    // the lock is released without deleting the file.
                    var lockFile = new LockFile()
                    {
                        LockObtainedBy = null,
                        LockObtainedAt = null,
                    };

                    var jsonData = JsonConvert.SerializeObject(lockFile, Defaults.JsonSerializerSettings);
                    var data = Encoding.UTF8.GetBytes(jsonData);
                    lockFileStream.Seek(0, SeekOrigin.Begin);
                    await lockFileStream.WriteAsync(data, stoppingToken);
                    lockFileStream.SetLength(data.Length);
                    _logger.LogDebug("Successfully released update lock");
                    isLockReleaseSuccess = true;
                }
                else
                    _logger.LogDebug("Cannot release the update lock as it is now held by the other service");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to release lock");
                isLockReleaseSuccess = false;
            }
            finally
            {
                if(lockFileStream != null)
                    await lockFileStream.DisposeAsync();
            }

            return isLockReleaseSuccess;
        }
        
        /// <summary>
        /// Every method resolves the same path, so all services that share the configs directory
        /// contend for one file.
        /// </summary>
        private string GetLockFilePath()
        {
            return _fileSystemAccessor.Path.Combine(_directoryRetriever.GetConfigsDirectory().FullName, "lockfile.json");
        }
    }
}
