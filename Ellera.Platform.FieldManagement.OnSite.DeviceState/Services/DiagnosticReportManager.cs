/*
 * Builds a device diagnostic report as one JObject and can keep it in the in-memory cache, so
 * calls within the configured duration reuse the last report. GetDiagnosticReportAsync seeds a
 * header, then runs fixed steps one after another: registry and CIM queries, service file
 * versions, certificate subjects, command queries, then reachability and download checks for the
 * CDN configuration URL and the device configuration endpoint. Each step adds to the shared
 * report, and the steps defined here record the exceptions they catch with PopulateError instead
 * of rethrowing. The service-version step reads the Services group the CIM step wrote, so that
 * order must hold.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.Management;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.FieldComponentLibrary.Premier;
using Ellera.Platform.FieldManagement.Models;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants.Configuration;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Constants;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.DeviceState.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.DeviceState.Services;

/// <summary>
/// A class that manages the creation for the Diagnostic Report.
/// </summary>
[ObfuscateTo("DiagnosticReportManager")]
[SupportedOSPlatform("windows")]
public class DiagnosticReportManager : BaseReportManager, IDiagnosticReportManager
{
    private readonly IFieldManagementApiUrlProvider _fieldManagementApiUrlProvider;
    private readonly IFileAssistant _fileAssistant;
    private readonly IFileDownloader _fileDownloader;

    /// <summary>
    /// Single cache key, so there is one cached report for the whole process, shared by every
    /// caller that passes cache as true.
    /// </summary>
    private static string _cacheKey => "DiagnosticReport";

    /// <summary>
    /// Report format version written into the header as "1.0".
    /// </summary>
    private static Version _version => new(1, 0);

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="applicationContext"><see cref="ApplicationContext"/>that manages Service state.</param>
    /// <param name="environmentInformationRetriever"><see cref="IEnvironmentInformationRetriever"/>that retrieves the environment information.</param>
    /// <param name="fieldManagementApiUrlProvider"><see cref="IFieldManagementApiUrlProvider"/>that provides the Field Management API url.</param>
    /// <param name="fileAssistant"><see cref="IFileAssistant"/>that assists in retrieving file information.</param>
    /// <param name="fileDownloader"><see cref="IFileDownloader"/> that downloads files.</param>
    /// <param name="lazyConfigurator"><see cref="ILazyConfigurator"/>that gets device configuration from the server.</param>
    /// <param name="memoryCache"><see cref="IMemoryCache" /> that stores Diagnostic Report in memory cache.</param>
    /// <param name="processFactory"><see cref="IProcessFactory"/>that creates processes.</param>
    /// <param name="registry"><see cref="IRegistry"/>that retrieves data from the registry.</param>
    /// <param name="settingsManager"><see cref="ISettingsManager" /> that stores connector settings in memory.</param>
    /// <param name="logger"><see cref="ILogger"/> that logs messages.</param>
    public DiagnosticReportManager(
        ApplicationContext applicationContext,
        IEnvironmentInformationRetriever environmentInformationRetriever,
        IFieldManagementApiUrlProvider fieldManagementApiUrlProvider,
        IFileAssistant fileAssistant,
        IFileDownloader fileDownloader,
        ILazyConfigurator lazyConfigurator,
        IMemoryCache memoryCache,
        IProcessFactory processFactory,
        IRegistry registry,
        ISettingsManager settingsManager,
        ILogger<DiagnosticReportManager> logger)
        : base(applicationContext, environmentInformationRetriever, lazyConfigurator, memoryCache, processFactory, registry, settingsManager, logger)
    {
        // Only the dependencies this class uses itself are checked here; the rest go to the base
        // constructor.
        _fieldManagementApiUrlProvider = fieldManagementApiUrlProvider.MustNotBeNull();
        _fileAssistant = fileAssistant.MustNotBeNull();
        _fileDownloader = fileDownloader.MustNotBeNull();
    }

    /// <summary>
    /// Gets the diagnostic report.
    /// </summary>
    /// <param name="cache">Indicates whether or not to cache a Diagnostic Report.</param>
    /// <param name="stoppingToken">Indicates whether or not the calling system should stop.</param>
    public async Task<JObject> GetDiagnosticReportAsync(bool cache = true, CancellationToken stoppingToken = default)
    {
        // The processing time written into the report is measured from this timestamp.
        var startingTimestamp = Stopwatch.GetTimestamp();
        var stopWatch = Stopwatch.StartNew();

        // Determine if a cached version of the report exists and is still viable
        if (cache && MemoryCache.TryGetValue(_cacheKey, out JObject? diagnosticReport) && diagnosticReport != null)
        {
            // The cached instance itself is returned, not a copy, so a caller that changes it
            // changes what later callers get until the entry expires.
            Logger.LogTrace("Returning cached diagnostic report");

            stopWatch.Stop();

            return diagnosticReport;
        }

        // No valid cache is available, generate a new diagnostic report
        if (cache)
        {
            Logger.LogTrace("Cached diagnostic report has expired or does not exist");
        }

        // The header gets an empty processing-time entry first so the key keeps its place at the
        // top of the JSON; setting it later replaces the value without moving it. HasDeviceSecret
        // stores only whether an encrypted secret exists, never the secret.
        Logger.LogTrace("Generating a diagnostic report");

        // Initialize the base diagnostic report
        diagnosticReport = new JObject
        {
            { DiagnosticReportGroupNames.DiagnosticReportProcessingTime, string.Empty },
            { DiagnosticReportGroupNames.DiagnosticReportVersion, _version.ToString() },
            { DiagnosticReportGroupNames.DiagnosticReportSourceType, ApplicationContext.Code },
            { DiagnosticReportGroupNames.Errors, new JObject() },
            { DiagnosticReportGroupNames.CloudConnectorId, SettingsManager.GetCloudConnectorId() },
            { DiagnosticReportGroupNames.MachineGuid, SettingsManager.GetMachineGuid() },
            { DiagnosticReportGroupNames.HasDeviceSecret, !SettingsManager.GetEncryptedDeviceSecret().IsNullOrEmpty() },
        };

        // Populate the diagnostic report with various data
        PopulateRegistryQueries(diagnosticReport, DiagnosticReportQueries.RegistryQueries);
        // The CIM step must run before PopulateFromServiceVersions, which reads the Services group
        // written here.
        PopulateCimQueries(diagnosticReport, DiagnosticReportQueries.CimQueries);
        PopulateFromServiceVersions(diagnosticReport, stoppingToken);
        PopulateCertificates(diagnosticReport, stoppingToken);
        await PopulateCommandsAsync(DiagnosticReportQueries.CommandQueries, diagnosticReport, stoppingToken).ConfigureAwait(false);
        await PopulateFromCDNInformationAsync(diagnosticReport, stoppingToken).ConfigureAwait(false);
        await PopulateFromFieldConfigurationAsync(diagnosticReport, stoppingToken).ConfigureAwait(false);

        stopWatch.Stop();

        // Written as TimeSpan text, e.g. a 3.25 second run gives "00:00:03.2500000".
        diagnosticReport[DiagnosticReportGroupNames.DiagnosticReportProcessingTime] = Stopwatch.GetElapsedTime(startingTimestamp).ToString();

        if (cache)
        {
            // The duration comes from field configuration and is used as expiration relative to
            // now; it must be positive, since a zero or negative value makes MemoryCache.Set throw
            // after the report has been built.
            var absoluteExpiration = LazyConfigurator.GetFieldConfigurationSetting<TimeSpan>(ControllerConfigurationKeys.DiagnosticReportCacheDuration);

            MemoryCache.Set(_cacheKey, diagnosticReport, absoluteExpiration);
        }

        return diagnosticReport;
    }

    /// <summary>
    /// Collects the subjects of certificates whose subject name contains a fixed text from four
    /// stores in both the user and machine locations, eight stores in all. Passing true to Find
    /// keeps only certificates that pass chain validation.
    /// </summary>
    private void PopulateCertificates(JObject diagnosticReport, CancellationToken stoppingToken)
    {
        // Define the certificate store names
        var storeNames = new[] { StoreName.Root, StoreName.AuthRoot, StoreName.CertificateAuthority, StoreName.My };
        var storeLocations = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };

        try
        {
            var certJArray = new JArray();

            foreach (var storeLocation in storeLocations)
            {
                foreach (var storeName in storeNames)
                {
                    // Bail out of processing if the process is shutting down
                    if (stoppingToken.IsCancellationRequested)
                    {
                        // Returning here adds neither the certificate group nor an error, so a
                        // cancelled run leaves the group out.
                        return;
                    }

                    // Open the certificate store
                    using var store = new X509Store(storeName, storeLocation);
                    // The using declaration closes and disposes each store at the end of its loop
                    // pass.
                    store.Open(OpenFlags.ReadOnly);

                    // Get the matching certificates
                    var bpCertCollection = store.Certificates.Find(X509FindType.FindBySubjectName, "Best Practice", true);

                    if (bpCertCollection == null || bpCertCollection.Count == 0)
                    {
                        continue;
                    }

                    // Merge concatenates arrays, so a certificate present in, for example, both
                    // user and machine Root stores appears twice.
                    certJArray.Merge(new JArray(bpCertCollection.Select(cert => cert.Subject)));
                }
            }

            // The group is added only after all eight stores are read; any exception, such as a
            // store that fails to open, drops every subject found and records only the error.
            diagnosticReport.Add(DiagnosticReportGroupNames.BestPracticeCertificates, certJArray);
        }
        catch (Exception e)
        {
            PopulateError(diagnosticReport, e, DiagnosticReportGroupNames.BestPracticeCertificates);
        }
    }


    /// <summary>
    /// Records whether the CDN configuration URL's host answers ping, which addresses it resolves
    /// to and the status from a health check, all under the CDNConfigRequest group.
    /// </summary>
    private async Task PopulateFromCDNInformationAsync(JObject diagnosticReport, CancellationToken stoppingToken)
    {
        try
        {
            var cdnConfigRequest = new JObject();

            // JObject.Add attaches this parentless object itself, not a copy, so later writes to
            // it and to cdnConfigEndpoint appear in the report, and partial results stay even if a
            // later call fails.
            diagnosticReport.Add(DiagnosticReportGroupNames.CDNConfigRequest, cdnConfigRequest);

            var cdnConfigEndpoint = new JObject
            {
                { DiagnosticReportGroupNames.Uri, SettingsManager.GetFieldConfigurationUrl() },
            };

            cdnConfigRequest.Add(DiagnosticReportGroupNames.Endpoint, cdnConfigEndpoint);

            // Ping and DNS each catch and record their own errors, so a failure in either still
            // lets the health check run.
            await PopulateFromPingAsync(diagnosticReport, SettingsManager.GetFieldConfigurationUrl(), cdnConfigEndpoint, DiagnosticReportGroupNames.CDNConfigRequest, stoppingToken).ConfigureAwait(false);
            await PopulateFromIpAddressAsync(diagnosticReport, SettingsManager.GetFieldConfigurationUrl(), cdnConfigEndpoint, DiagnosticReportGroupNames.CDNConfigRequest, stoppingToken).ConfigureAwait(false);

            try
            {
                if (Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace("Downloading field configuration from {url}.", SettingsManager.GetFieldConfigurationUrl());
                }

                var response = await _fileDownloader.CheckFieldConfigurationHealthAsync(stoppingToken).ConfigureAwait(false);
                // On failure this key is left unset and only the error is recorded, unlike the
                // configuration check, which also writes 500.
                cdnConfigEndpoint[DiagnosticReportGroupNames.StatusCode] = (int)response;
            }
            catch (Exception e)
            {
                PopulateError(diagnosticReport, e, DiagnosticReportGroupNames.CDNConfigRequest, DiagnosticReportGroupNames.Endpoint, DiagnosticReportGroupNames.StatusCode);
            }
        }
        catch (Exception e)
        {
            // Catches failures outside the inner checks, such as JObject.Add throwing because the
            // group already exists.
            PopulateError(diagnosticReport, e, DiagnosticReportGroupNames.CDNConfigRequest);
        }
    }

    private async Task PopulateFromFieldConfigurationAsync(JObject diagnosticReport, CancellationToken stoppingToken)
    {
        try
        {
            // The relative path is resolved against the base URL, so the trailing slash matters: a
            // base path ending in "/api/" gives ".../api/devices/{id}/configuration", but "/api"
            // without the slash drops that segment and gives "/devices/{id}/configuration".
            var requestUri = new Uri(new Uri(_fieldManagementApiUrlProvider.FieldManagementApiBaseUrl), $"devices/{SettingsManager.GetCloudConnectorId()}/configuration");

            var configRequest = new JObject();

            diagnosticReport.Add(DiagnosticReportGroupNames.ConfigRequest, configRequest);

            var configEndpoint = new JObject
            {
                { DiagnosticReportGroupNames.Uri, requestUri },
            };

            configRequest.Add(DiagnosticReportGroupNames.Endpoint, configEndpoint);

            await PopulateFromPingAsync(diagnosticReport, requestUri, configEndpoint, DiagnosticReportGroupNames.ConfigRequest, stoppingToken).ConfigureAwait(false);
            await PopulateFromIpAddressAsync(diagnosticReport, requestUri, configEndpoint, DiagnosticReportGroupNames.ConfigRequest, stoppingToken).ConfigureAwait(false);

            try
            {
                if (Logger.IsEnabled(LogLevel.Trace))
                {
                    Logger.LogTrace("Downloading field configuration from {url}.", SettingsManager.GetFieldConfigurationUrl());
                }

                var fieldConfiguration = await _fileDownloader.DownloadFieldConfigurationAsync(stoppingToken).ConfigureAwait(false);

                // The stored code is derived rather than read from the response: 200 when a
                // configuration came back, 500 when the result is null.
                configEndpoint[DiagnosticReportGroupNames.StatusCode] = fieldConfiguration != null ? (int)HttpStatusCode.OK : (int)HttpStatusCode.InternalServerError;
            }
            catch (Exception e)
            {
                PopulateError(diagnosticReport, e, DiagnosticReportGroupNames.ConfigRequest, DiagnosticReportGroupNames.Endpoint, DiagnosticReportGroupNames.StatusCode);

                // Also setting 500 on failure means the endpoint always gets a status code once
                // the download has been tried.
                configEndpoint[DiagnosticReportGroupNames.StatusCode] = (int)HttpStatusCode.InternalServerError;
            }
        }
        catch (Exception e)
        {
            PopulateError(diagnosticReport, e, DiagnosticReportGroupNames.ConfigRequest);
        }
    }

    private async Task PopulateFromIpAddressAsync(JObject diagnosticReport, Uri requestUri, JObject endPoint, string group, CancellationToken stoppingToken)
    {
        try
        {
            // The lookup is cancelled by whichever comes first, the ping timeout or shutdown;
            // cancellation surfaces as an exception and is recorded as an error under
            // group/Endpoint/IpAddress.
            using var timeoutCancellationTokenSource = new CancellationTokenSource(PingTimeout);
            using var linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutCancellationTokenSource.Token, stoppingToken);
            var ipAddresses = await Dns.GetHostAddressesAsync(requestUri.Host, linkedCancellationTokenSource.Token).ConfigureAwait(false);

            // Addresses are stored as text in the order DNS returned them and may mix IPv4 and
            // IPv6.
            endPoint.Add(DiagnosticReportGroupNames.IpAddress, new JArray(ipAddresses.Select(ipAddress => ipAddress.ToString())));
        }
        catch (Exception e)
        {
            PopulateError(diagnosticReport, e, group, DiagnosticReportGroupNames.Endpoint, DiagnosticReportGroupNames.IpAddress);
        }
    }

    private async Task PopulateFromPingAsync(JObject diagnosticReport, Uri requestUri, JObject endPoint, string group, CancellationToken stoppingToken)
    {
        try
        {
            using var ping = new Ping();
            // ICMP is often blocked, so false does not mean HTTP to the host will fail.
            var reply = await ping.SendPingAsync(requestUri.Host, PingTimeout, null, null, stoppingToken).ConfigureAwait(false);

            // A reply that is not Success, such as TimedOut, gives false rather than an error;
            // only exceptions, for example a host that cannot be resolved, reach the catch block.
            endPoint[DiagnosticReportGroupNames.CanPingSiteHost] = reply.Status == IPStatus.Success;
        }
        catch (Exception e)
        {
            PopulateError(diagnosticReport, e, group, DiagnosticReportGroupNames.Endpoint, DiagnosticReportGroupNames.CanPingSiteHost);
        }
    }

    /// <summary>
    /// Adds file and product versions to each entry of the Services group, using the executable
    /// path taken from that service's PathName.
    /// </summary>
    private void PopulateFromServiceVersions(JObject diagnosticReport, CancellationToken stoppingToken)
    {
        // This is the group that the services CIM query writes.
        var servicesJToken = diagnosticReport.SelectToken(DiagnosticReportGroupNames.Services);

        if (servicesJToken == null)
        {
            return;
        }

        foreach (var serviceJToken in servicesJToken.Children())
        {
            // Bail out of processing if the process is shutting down
            if (stoppingToken.IsCancellationRequested)
            {
                // Stopping here leaves services already handled with versions and the rest
                // without.
                return;
            }

            string? servicePath = null;

            try
            {
                // Get service executable path
                var servicePathJToken = serviceJToken.SelectToken(DiagnosticReportGroupNames.PathName);
                var pathName = servicePathJToken?.Value<string>();

                if (string.IsNullOrEmpty(pathName))
                {
                    // Services with no path are skipped without an error.
                    continue;
                }

                // Extract the file path, throwing away the trailing parameters
                servicePath = Regex.Replace(pathName, "^(?:\"([^\"]*)\"|(.*?\\.exe)\\s).*$", "$1$2", RegexOptions.IgnoreCase);

                var fileVersionInfo = _fileAssistant.GetFileVersionInfo(servicePath);

                // The version is written into the service's own entry, so the Services group is
                // changed in place rather than a new group being added.
                serviceJToken[DiagnosticReportGroupNames.Version] = new JObject
                {
                    ["FileVersion"] = fileVersionInfo.FileVersion,
                    ["ProductVersion"] = fileVersionInfo.ProductVersion,
                };
            }
            catch (Exception e)
            {
                // The error is keyed under Services by the extracted path, or by "Unknown" when
                // the failure came before extraction; a failure on one service does not stop the
                // loop.
                PopulateError(diagnosticReport, e, DiagnosticReportGroupNames.Services, servicePath ?? "Unknown");
            }
        }
    }
}
