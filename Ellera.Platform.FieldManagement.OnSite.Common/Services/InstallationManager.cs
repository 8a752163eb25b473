/*
 * Works out which components of a field configuration this Windows device must download or
 * install, and installs them with msiexec or by running the component's own file. The two public
 * list methods choose the components for the package being updated. They then walk each component
 * and its dependencies, drop any that are already at or above the required version, not needed on
 * this operating system or outside their date range, and put dependencies ahead of the components
 * that need them. InstallUpdatesAsync installs such a list in order through InstallSoftwareAsync,
 * which checks version and signature again, picks an install path by file extension and reports
 * the outcome. Installed versions come from the registry uninstall keys, with a service's
 * executable file version as a fallback. A shared in-progress flag is checked before each install,
 * and msiexec logs are gathered into a daily install log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;
using Ellera.Platform.FieldManagement.OnSite.Common.Constants;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using Ellera.Platform.FieldManagement.OnSite.Common.Models;
using Light.GuardClauses;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SmartAssembly.Attributes;
using ApplicationInsightsCustomDimensionConstants = Ellera.Platform.FieldManagement.OnSite.Common.Constants.ApplicationInsightsCustomDimensionConstants;
using ApplicationInsightsMessageConstants = Ellera.Platform.FieldManagement.OnSite.Common.Constants.ApplicationInsightsMessageConstants;
using SoftwarePackageTypeCodes = Ellera.Platform.FieldManagement.Models.Constants.SoftwarePackageTypeCodes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services
{
    /// <summary>
    /// Instances hold no per-install data apart from the in-progress flag. The same instance can
    /// therefore both compute install lists and run installs, as long as installs are not
    /// overlapped.
    /// </summary>
    [ObfuscateTo("InstallationManager")]
    [SupportedOSPlatform("windows")]
    public class InstallationManager : IInstallationManager
    {
        private readonly IDirectoryRetriever _directoryRetriever;
        private readonly IDotNetRuntimeManager _dotNetRuntimeManager;
        private readonly IEnvironmentInformationRetriever _environmentInformationRetriever;
        private readonly IFileAssistant _fileAssistant;
        private readonly ILogger<InstallationManager> _logger;
        /// <summary>
        /// Resolved once in the constructor to msiexec.exe in the System special folder, and used
        /// as the executable for every MSI install, patch and uninstall.
        /// </summary>
        private readonly IFileInfo _msiExec;
        private readonly IProcessFactory _processCreator;
        private readonly IRegistry _registryAccessor;
        private readonly ISignatureVerifier _signatureVerifier;
        private readonly TimeProvider _timeProvider;

        /// <summary>
        /// Format template for the daily install log name; the date argument is the local date, so
        /// every install run on the same local day shares one log file.
        /// </summary>
        private readonly string _logFileTemplate = "Installs_{0:yyyyMMdd}.log";
        /// <summary>
        /// Held as a long and read and written only through Interlocked, so the flag's current
        /// value is visible across threads; 1 means an install is running and 0 means idle.
        /// </summary>
        private long _isInstallInProgress;

        /// <summary>
        /// Bounds each individual wait on an installer process in RunProcess; a process that
        /// outlives it is killed.
        /// </summary>
        public static TimeSpan InstallationTimeout { get; } = TimeSpan.FromMinutes(2);

        public InstallationManager(
            IDirectoryRetriever directoryRetriever,
            IDotNetRuntimeManager dotNetRuntimeManager,
            IEnvironmentInformationRetriever environmentInformationRetriever,
            IFileAssistant fileAssistant,
            ILogger<InstallationManager> logger,
            IProcessFactory processCreator,
            IRegistry registryAccessor,
            ISignatureVerifier signatureVerifier,
            TimeProvider timeProvider
        )
        {
            // Each guard throws ArgumentNullException on a null dependency, so a partly built
            // instance is never returned.
            _directoryRetriever = directoryRetriever.MustNotBeNull();
            _dotNetRuntimeManager = dotNetRuntimeManager.MustNotBeNull();
            _environmentInformationRetriever = environmentInformationRetriever.MustNotBeNull();
            _fileAssistant = fileAssistant.MustNotBeNull();
            _logger = logger.MustNotBeNull();
            _processCreator = processCreator.MustNotBeNull();
            _registryAccessor = registryAccessor.MustNotBeNull();
            _signatureVerifier = signatureVerifier.MustNotBeNull();
            _timeProvider = timeProvider.MustNotBeNull();

            // The msiexec path is fixed at construction, so it must be resolvable before any
            // install or uninstall is attempted.
            var msiExecFolder = _directoryRetriever.GetSpecialDirectory(Environment.SpecialFolder.System);
            _msiExec = _fileAssistant.GetFile(msiExecFolder, "msiexec.exe");
        }

        /// <summary>
        /// Reports whether InstallSoftwareAsync is currently between setting and clearing the flag;
        /// only this class can change it.
        /// </summary>
        public bool IsInstallInProgress
        {
            get => Interlocked.Read(ref _isInstallInProgress) != 0;
            private set => Interlocked.Exchange(ref _isInstallInProgress, value ? 1 : 0);
        }

        /// <summary>
        /// Adds componentToInstall to componentsToActuallyInstall if it needs processing, and then
        /// does the same, recursively, for each of its dependencies, which are looked up by code in
        /// allComponents. Because each added item is placed at the front of the list, dependencies
        /// end up ahead of the components that need them. For example, A depending on B gives [A]
        /// and then [B, A]. If a later C also depends on B, C is inserted to give [C, B, A], and B
        /// is then moved to give [B, C, A].
        /// </summary>
        private async Task CalculateComponentAndDependenciesRequiredAsync(
            Component componentToInstall,
            IList<Component> allComponents,
            IList<LocalComponent<Component>> componentsToActuallyInstall,
            CancellationToken stoppingToken
        )
        {
            // The wrapper is created fresh on each call, so finding it in the list below depends
            // on how LocalComponent compares for equality.
            var localComponent = new LocalComponent<Component>(componentToInstall);

            if (localComponent.IsNetRuntime())
            {
                bool? isAlreadyInstalled = await _dotNetRuntimeManager.IsInstalledAsync(localComponent.Component, stoppingToken)
                    .ConfigureAwait(false);
                // An undetermined result (null) is treated the same as already installed, so a
                // runtime is only queued when the manager positively reports it missing.
                if (isAlreadyInstalled is null or true)
                {
                    _logger.LogTrace(
                        "Field configuration install for {component} skipped as a compatible version is already installed or current installation could not be determined",
                        localComponent
                    );
                    // Returning here also skips the component's dependencies, because the
                    // recursion below is never reached.
                    return;
                }
            }

            // Operating system compatibility is checked against the version reported by the
            // environment retriever; incompatible components and their dependencies are left out
            // entirely.
            if (!localComponent.IsCompatibleWithOperatingSystem(_environmentInformationRetriever.OperatingSystem.Version))
            {
                _logger.LogTrace(
                    "Field configuration install for {component} skipped as it is not required for {operatingSystem}",
                    localComponent,
                    _environmentInformationRetriever.OperatingSystem.VersionString
                );
                return;
            }

            // The current time is converted to local time before the check, matching the local
            // start and end times shown in the log message.
            DateTime now = _timeProvider.GetUtcNow().ToLocalTime().DateTime;
            // A component outside its window is skipped now and, along with its dependencies, is
            // not queued until a later call falls within the window.
            if (!localComponent.IsDownloadable(now))
            {
                _logger.LogTrace(
                    "Field configuration install for {component} skipped as it is not currently within the download range {downloadStart} - {downloadEnd}, or install range {installStart} - {installEnd}.",
                    localComponent,
                    localComponent.DownloadStartLocal,
                    localComponent.DownloadEndLocal,
                    localComponent.InstallStartLocal,
                    localComponent.InstallEndLocal
                );
                return;
            }

            // Only an installed version strictly lower than the configured one, or no installed
            // version at all, lets the component through. Equal or newer installs return early.
            InstalledSoftware? installed = GetInstalledVersion(localComponent.Component);
            if (installed == null)
            {
                _logger.LogTrace("Field configuration requires install for {component}", localComponent);
            }
            else if (installed.Version < localComponent.Component.Version)
            {
                _logger.LogTrace(
                    "Field configuration requires upgrade for {component} from v{installed}",
                    localComponent,
                    installed.Version
                );
            }
            else if (installed.Version == localComponent.Component.Version)
            {
                _logger.LogTrace(
                    "Field configuration install for {component} skipped as it is already installed",
                    localComponent
                );
                return;
            }
            else
            {
                _logger.LogTrace(
                    "Field configuration install for {component} skipped as newer v{installed} is already installed",
                    localComponent,
                    installed.Version
                );
                return;
            }

            // Moves the item if it already exists in the list
            var index = componentsToActuallyInstall.IndexOf(localComponent);
            // IndexOf gives -1 when absent, 0 when already first, or a later position. A later
            // position is removed first, so the item appears once.
            if (index > 0)
            {
                componentsToActuallyInstall.Remove(localComponent);
            }
            // An absent item (-1) or a moved item is inserted at the front. An item already at
            // index 0 is left where it is.
            if (index != 0)
            {
                componentsToActuallyInstall.Insert(0, localComponent);
            }

            // Components without dependencies stop here, which ends this branch of the recursion.
            if (localComponent.Component.DependencyCodes.Count == 0)
            {
                return;
            }

            foreach (var dependency in localComponent.Component.DependencyCodes)
            {
                // Dependencies are resolved against the full component list passed in, not only
                // the filtered installable ones. An unknown dependency code throws, and the
                // exception propagates out of the whole list calculation.
                Component dependencyComponent = allComponents.FirstOrDefault(component => component.Code == dependency)
                    ?? throw new InvalidOperationException(
                           $"Field configuration dependency \"{dependency}\" for {localComponent} does not exist"
                       );

                // The dependency is run through the same checks. If it is skipped (for example
                // because it is already current), it is not added, but its dependent stays queued.
                await CalculateComponentAndDependenciesRequiredAsync(
                    dependencyComponent,
                    allComponents,
                    componentsToActuallyInstall,
                    stoppingToken
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Searches only the 64-bit view of the x64 uninstall key for an entry whose display name
        /// equals name exactly, with case-sensitive ordinal comparison. It returns the entry's key
        /// name as a Guid, which msiexec uses as a product code for uninstalling.
        /// </summary>
        private Guid? FindUninstallKey(string name)
        {
            // A null or empty name throws here rather than matching entries with a blank display
            // name.
            name.MustNotBeNullOrEmpty();

            using IRegistryKey localMachine = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using IRegistryKey? uninstallKey = localMachine.OpenSubKey(RegistryKeys.UninstallX64);
            if (uninstallKey == null)
            {
                return null;
            }

            // Subkeys are visited in the order the registry returns them, and the first matching
            // display name decides the result.
            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using IRegistryKey? subKey = uninstallKey.OpenSubKey(subKeyName);
                if (subKey == null)
                {
                    continue;
                }

                // Entries with no display name, a non-string one or a blank one are never matched,
                // even if name were blank.
                if (subKey.GetValue(RegistryKeys.UninstallDisplayName) is not string keyName || string.IsNullOrWhiteSpace(keyName) ||
                    !keyName.Equals(name, StringComparison.Ordinal))
                {
                    continue;
                }

                // MSI-installed products are normally registered under their product code, which
                // is why the subkey name is parsed as a Guid.
                if (Guid.TryParse(subKeyName, out Guid keyGuid))
                {
                    return keyGuid;
                }

                // A match whose key name is not a Guid ends the search with null; later entries
                // with the same display name are not examined.
                break;
            }

            return null;
        }

        /// <summary>
        ///     Retrieves a list of all components in the field configuration, that
        ///     need to be installed on this device
        /// </summary>
        /// <param name="softwarePackageCode">
        ///     The software package code for the component being updated. Used to
        ///     filter out any components that do not need to be installed, e.g action
        ///     man etc.
        /// </param>
        /// <param name="fieldConfiguration">The field configuration</param>
        /// <param name="stoppingToken">Token signalling the application is being shutdown</param>
        /// <returns>A list of components to install</returns>
        public async Task<List<LocalComponent<Component>>> GetComponentsToBeInstalledAsync(
            string softwarePackageCode,
            FieldConfiguration fieldConfiguration,
            CancellationToken stoppingToken
        )
        {
            // Installs are calculated from the configuration's current components; the operation
            // type string only changes the log wording.
            return await GetComponentsToProcessAsync(
                softwarePackageCode,
                fieldConfiguration.CurrentComponents,
                OperationType.Installed,
                stoppingToken
            ).ConfigureAwait(false);
        }

        /// <summary>
        ///     Retrieves a list of all components in the field configuration, that
        ///     need to be downloaded to this device
        /// </summary>
        /// <param name="softwarePackageCode">
        ///     The software package code for the component being updated. Used to
        ///     filter out any components that do not need to be installed, e.g action
        ///     man etc.
        /// </param>
        /// <param name="fieldConfiguration">The field configuration</param>
        /// <param name="stoppingToken">Token signalling the application is being shutdown</param>
        /// <returns>A list of components to download</returns>
        public async Task<List<LocalComponent<Component>>> GetComponentsToBeDownloadedAsync(
            string softwarePackageCode,
            FieldConfiguration fieldConfiguration,
            CancellationToken stoppingToken
        )
        {
            // Downloads are calculated from the configuration's future components, so files can be
            // fetched ahead of their install window.
            return await GetComponentsToProcessAsync(
                softwarePackageCode,
                fieldConfiguration.FutureComponents,
                OperationType.Downloaded,
                stoppingToken
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared by the install and download paths. It selects the starting components for the
        /// package code, then expands each one with its required dependencies into a single
        /// ordered, de-duplicated list.
        /// </summary>
        internal async Task<List<LocalComponent<Component>>> GetComponentsToProcessAsync(
            string softwarePackageCode,
            List<Component> componentList,
            string operationType,
            CancellationToken stoppingToken
        )
        {
            // A null list throws; an empty list simply yields no installable components and an
            // empty result.
            componentList.MustNotBeNull();

            var componentsToProcess = new List<LocalComponent<Component>>();
            // The package code decides which components are starting points; an unrecognised code
            // gives an empty list here, which leads to the early return below.
            List<Component> installableComponents = GetInstallableComponentsFromComponentsList(softwarePackageCode, componentList);

            if (installableComponents.Count == 0)
            {
                _logger.LogTrace(
                    "Field configuration does not contain any components for {FieldComponent} to be {OperationType}.",
                    softwarePackageCode,
                    operationType
                );
                return componentsToProcess;
            }

            // Starting components are processed in list order, and each later one (or its
            // dependencies) can be moved to the front. The final order therefore puts the
            // last-processed items and their dependencies first.
            foreach (Component component in installableComponents)
            {
                // The full componentList, not the filtered list, is passed along so dependencies
                // outside the filter can still be resolved.
                await CalculateComponentAndDependenciesRequiredAsync(component, componentList, componentsToProcess, stoppingToken)
                    .ConfigureAwait(false);
            }

            _logger.LogDebug(
                "Field configuration contains {count} components that need to be {OperationType}.",
                componentsToProcess.Count,
                operationType
            );

            return componentsToProcess;
        }

        /// <summary>
        /// Maps the package being updated to the components it is responsible for. The recovery
        /// agent gets only the field controller. The field controller gets every service or
        /// application except itself and ActionMan, which includes the recovery agent. Any other
        /// code gets nothing.
        /// </summary>
        private List<Component> GetInstallableComponentsFromComponentsList(string softwarePackageCode, List<Component> components)
        {
            var componentsToInstall = new List<Component>();

            // The field controller and the backup agent are updated as a pair
            if (softwarePackageCode == ApplicationContext.FieldRecoveryAgent.Code)
            {
                // Only the first component with the controller's code is used; a missing
                // controller is logged and leaves the list empty.
                Component? controller = components.FirstOrDefault(
                    component => component.Code == ApplicationContext.FieldController.Code
                );
                if (controller is null)
                {
                    _logger.LogError("The field controller component is missing from the field configuration.");
                }
                else
                {
                    componentsToInstall.Add(controller);
                }
            }
            else if (softwarePackageCode == ApplicationContext.FieldController.Code)
            {
                // Components of any type other than service or application are excluded here,
                // though they can still be pulled in later as dependencies.
                List<Component> updateableComponents = components.Where(
                        component => component.Code != ApplicationContext.FieldController.Code &&
                            component.Code != ApplicationContext.ActionMan.Code &&
                            (component.Type == SoftwarePackageTypeCodes.Service ||
                                component.Type == SoftwarePackageTypeCodes.Application)
                    )
                    .ToList();

                // The missing recovery agent is only reported; the other updateable components are
                // still returned.
                if (updateableComponents.FirstOrDefault(c => c.Code == ApplicationContext.FieldRecoveryAgent.Code) is null)
                {
                    _logger.LogError("The field recovery agent is missing from the field configuration");
                }

                componentsToInstall.AddRange(updateableComponents);
            }
            else
            {
                // An unrecognised code falls through to an empty list, so callers end up
                // processing nothing.
                _logger.LogError(
                    "Invalid software package code updating, must be the field controller or recovery agent."
                );
            }

            return componentsToInstall;
        }

        /// <summary>
        ///     Returns all software installed on this machine from the given publisher(s)
        /// </summary>
        /// <param name="publishers">The publisher of the software to check</param>
        /// <returns>A read-only list of installed software from the given publisher</returns>
        [SuppressMessage("Maintainability", "CA1508:Avoid dead conditional code", Justification = "Existence check")]
        public List<InstalledSoftware> GetInstalledSoftware(params string[] publishers)
        {
            // Collects entries from the x64 uninstall key and then the x86 one into a single list.
            // Neither pass removes duplicates, so a product listed under both keys appears twice
            // in the sorted result.
            var installedSoftware = new List<InstalledSoftware>();

            using IRegistryKey localMachine = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            using IRegistryKey? uninstallX64Key = localMachine.OpenSubKey(RegistryKeys.UninstallX64);
            // A missing uninstall key is skipped rather than treated as an error, so the result
            // can be empty.
            if (uninstallX64Key != null)
            {
                GetInstalledSoftware(installedSoftware, uninstallX64Key, publishers);
            }

            using (_registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (IRegistryKey? uninstallX86Key = localMachine.OpenSubKey(RegistryKeys.UninstallX86))
            {
                if (uninstallX86Key != null)
                {
                    GetInstalledSoftware(installedSoftware, uninstallX86Key, publishers);
                }

                // Sorting uses the default comparer on the display name, so entries from both keys
                // are interleaved alphabetically.
                return installedSoftware.OrderBy(software => software.Name).ToList();
            }
        }

        /// <summary>
        /// Appends one entry to installedSoftware for each subkey of uninstallKey whose publisher
        /// is exactly one of publishers and which has a non-empty display name.
        /// </summary>
        private static void GetInstalledSoftware(
            List<InstalledSoftware> installedSoftware,
            IRegistryKey uninstallKey,
            params string[] publishers
        )
        {
            installedSoftware.MustNotBeNull();
            uninstallKey.MustNotBeNull();

            // Subkeys that cannot be opened are skipped, so one unreadable entry does not stop the
            // scan.
            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using IRegistryKey? subKey = uninstallKey.OpenSubKey(subKeyName);
                if (subKey == null)
                {
                    continue;
                }

                // Publisher matching is exact and case-sensitive; passing no publishers makes
                // every entry fail this check, so nothing is added.
                if (subKey.GetValue(RegistryKeys.UninstallPublisher) is not string publisher || !publishers.Contains(publisher))
                {
                    continue;
                }

                // Entries without a display name are left out because the result is sorted and
                // matched by name.
                if (subKey.GetValue(RegistryKeys.UninstallDisplayName) is not string displayName || string.IsNullOrEmpty(displayName))
                {
                    continue;
                }

                var displayVersion = subKey.GetValue(RegistryKeys.UninstallDisplayVersion) as string;
                var installDate = subKey.GetValue(RegistryKeys.UninstallInstallDate) as string;

                // When DisplayVersion is missing or empty, the Version value is used instead; both
                // may be absent, leaving the version string null.
                if (string.IsNullOrEmpty(displayVersion))
                {
                    displayVersion = subKey.GetValue(RegistryKeys.UninstallVersion) as string;
                }

                // The subkey name is kept as the entry's key, alongside the raw install date and
                // version strings read from the registry.
                installedSoftware.Add(new InstalledSoftware(subKeyName, installDate, displayName, publisher, displayVersion));
            }
        }

        /// <summary>
        ///     Retrieves the installed version of a component, based off its
        ///     current component type.
        /// </summary>
        /// <param name="component">The component</param>
        /// <returns>
        ///     An <see cref="InstalledSoftware" /> instance if one could be
        ///     established, otherwise <see langword="null" />
        /// </returns>
        public InstalledSoftware? GetInstalledVersion(Component component)
        {
            // Looks up the component by display name in the uninstall key first. For services
            // only, it falls back to the file version of the service's executable. Any other
            // component type that is not found returns null.
            component.MustNotBeNull();

            // The x64 parameter keeps its default here, so only the x64 uninstall key is searched
            // by name.
            var installVersion64 = GetInstalledVersion(component.Name);

            // An uninstall entry, when found, wins over the service file version even for
            // services.
            if (installVersion64 != null)
            {
                return installVersion64;
            }

            // Fallback for pulling the version number for services
            // Only gets the file version rather than the product version to save time
            if (installVersion64 == null && component.Type == SoftwarePackageTypeCodes.Service)
            {
                // The ImagePath is always under HKLM\SYSTEM\CurrentControlSet\Services\<service name>\ImagePath
                // Unlike msi keys, this does not have a WOW6432Node, and uses registry redirection instead,
                // meaning there is no need to check the key at a 32-bit alternate location
                Version? localInstalledVersion64 = GetInstalledVersionByCode(component.Code);

                // Null here means the service key, its image path, the file or a parsable file
                // version was missing.
                if (localInstalledVersion64 == null)
                {
                    return null;
                }

                // This entry carries only the component name and the parsed file version, with no
                // publisher or install date.
                return new InstalledSoftware(component.Name, localInstalledVersion64);
            }

            return null;
        }

        /// <summary>
        /// Returns the first uninstall entry whose display name equals displayName exactly and
        /// which has a non-empty DisplayVersion. The x64 flag picks between the x64 and x86
        /// uninstall key paths, both opened through the 64-bit registry view.
        /// </summary>
        private InstalledSoftware? GetInstalledVersion(string displayName, bool x64 = true)
        {
            displayName.MustNotBeNullOrEmpty();

            using IRegistryKey localMachine = _registryAccessor.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using IRegistryKey? uninstallKey = localMachine.OpenSubKey(
                x64 ? RegistryKeys.UninstallX64 : RegistryKeys.UninstallX86
            );

            if (uninstallKey == null)
            {
                return null;
            }

            // Entries are visited in registry order, so if several share the display name, the
            // first one with a version wins.
            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using IRegistryKey? subKey = uninstallKey.OpenSubKey(subKeyName);
                if (subKey == null)
                {
                    continue;
                }

                // The != comparison on strings is ordinal and case-sensitive, so the component's
                // name must match the registry's display name exactly.
                if (subKey.GetValue(RegistryKeys.UninstallDisplayName) is not string keyName || string.IsNullOrEmpty(keyName) ||
                    keyName != displayName)
                {
                    continue;
                }

                // A matching entry without a display version is skipped rather than returned, and
                // the search goes on to later entries with the same name.
                if (subKey.GetValue(RegistryKeys.UninstallDisplayVersion) is not string version || string.IsNullOrEmpty(version))
                {
                    continue;
                }

                var regInstallDate = subKey.GetValue(RegistryKeys.UninstallInstallDate) as string;
                var regPublisher = subKey.GetValue(RegistryKeys.UninstallPublisher) as string;

                // Install date and publisher are optional and may be null; only name and version
                // are required to return a result.
                return new InstalledSoftware(subKeyName, regInstallDate, keyName, regPublisher, version);
            }

            return null;
        }

        /// <summary>
        /// Reads the service's ImagePath from its Services key and returns the file version of that
        /// executable, or null at the first missing piece.
        /// </summary>
        private Version? GetInstalledVersionByCode(string softwarePackageCode)
        {
            using IRegistryKey localMachine = _registryAccessor.OpenBaseKey(
                RegistryHive.LocalMachine,
                _environmentInformationRetriever.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32
            );

            using IRegistryKey? serviceKey = localMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + softwarePackageCode);
            // A missing service key or ImagePath value gives null or an empty string, and both are
            // rejected below.
            object? serviceImagePath = serviceKey?.GetValue("ImagePath", string.Empty);

            // GetValue returns the string.Empty default when the value is absent, and the
            // null-conditional gives null when the key is absent.
            if (serviceImagePath == null)
            {
                return null;
            }

            // ToString turns any registry value type into text; an empty result is rejected next.
            var imagePath = serviceImagePath.ToString();
            if (string.IsNullOrEmpty(imagePath))
            {
                return null;
            }

            // The image path is used as the file path without further processing, so the file must
            // exist at that exact path for a version to be read.
            IFileInfo serviceImageFile = _fileAssistant.GetFile(imagePath);
            if (serviceImageFile is not { Exists: true })
            {
                return null;
            }

            // The file version, not the product version, is used, as the fallback comment in
            // GetInstalledVersion notes.
            IFileVersionInfo fileVersion = _fileAssistant.GetFileVersionInfo(imagePath);
            if (string.IsNullOrEmpty(fileVersion.FileVersion))
            {
                return null;
            }

            return Version.TryParse(fileVersion.FileVersion, out Version? imageVersion) ? imageVersion : null;
        }

        /// <summary>
        /// Returns the install log for today's local date, built from the file name template.
        /// </summary>
        private IFileInfo GetInstallLog()
        {
            return _fileAssistant.GetLogFile(_logFileTemplate, _timeProvider.GetUtcNow().LocalDateTime.Date);
        }

        /// <summary>
        /// Copies an msiexec log written to a temporary file into the daily install log and then
        /// deletes the temporary file. A missing temporary file is ignored.
        /// </summary>
        private async Task ImportAndDeleteTemporaryLogFile(IFileInfo temporaryLogFileInfo, IFileInfo installLogInfo, CancellationToken stoppingToken)
        {
            try
            {
                if (!temporaryLogFileInfo.Exists)
                {
                    return;
                }

                // The copy completes before the delete, so on a copy failure the temporary file is
                // kept and only a debug message records it.
                await _fileAssistant.CopyFileContentsAsync(temporaryLogFileInfo, installLogInfo, stoppingToken)
                    .ConfigureAwait(false);
                temporaryLogFileInfo.Delete();
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level and swallowed, so a log problem never changes
                // the install or uninstall result.
                _logger.LogDebug(ex, "Failed to import temporary log contents of {TemporaryLogFile} into {InstallLogFile}", temporaryLogFileInfo.Name, installLogInfo.Name);
            }
        }

        /// <summary>
        ///     Installs a bundle component on to the local machine.
        /// </summary>
        /// <param name="localBundle">Metadata for the bundle being installed.</param>
        /// <param name="stoppingToken">Token signalling the application is being shutdown</param>
        /// <returns><see langword="true" /> if it was successfully installed, otherwise <see langword="false" /></returns>
        public async Task<bool> InstallBundleAsync(LocalComponent<Component> localBundle, CancellationToken stoppingToken)
        {
            // Bundle, component and file must all be set; each guard throws on null before any
            // registry access.
            localBundle.MustNotBeNull();
            localBundle.Component.MustNotBeNull();
            localBundle.File.MustNotBeNull();

            // The currently installed version is read immediately before the install, so the
            // version checks in InstallSoftwareAsync use fresh data.
            InstalledSoftware? installedVersion = GetInstalledVersion(localBundle.Component);

            return await InstallSoftwareAsync(localBundle, installedVersion, stoppingToken).ConfigureAwait(false);
        }

        /// <summary>
        ///     Installs a zip folder, executable, msp or msi
        /// </summary>
        /// <param name="localComponent">Metadata for the component being installed.</param>
        /// <param name="stoppingToken">Token signalling the application is being shutdown</param>
        /// <returns><see langword="true" /> if it was successfully installed, otherwise <see langword="false" /></returns>
        internal async Task<bool> InstallComponentAsync(LocalComponent<Component> localComponent, CancellationToken stoppingToken)
        {
            // Same checks and flow as InstallBundleAsync, used by InstallUpdatesAsync for each
            // queued component.
            localComponent.MustNotBeNull();
            localComponent.Component.MustNotBeNull();
            localComponent.File.MustNotBeNull();

            InstalledSoftware? installedVersion = GetInstalledVersion(localComponent.Component);

            return await InstallSoftwareAsync(localComponent, installedVersion, stoppingToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Performs one install and returns true for success or for an install that is skipped
        /// because it is not needed. It returns false for a missing file, a bad signature, an
        /// installer failure or any exception. A call made while another install is in progress
        /// throws instead of returning.
        /// </summary>
        private async Task<bool> InstallSoftwareAsync<TEntity>(
            LocalComponent<TEntity> localComponent,
            InstalledSoftware? versionCurrentlyInstalled,
            CancellationToken stoppingToken
        ) where TEntity : Component
        {
            _logger.LogDebug("Attempting to install component: {component}", localComponent);

            // This check comes before the try, so the throw leaves the other install's flag
            // untouched; the finally below would otherwise clear it.
            if (IsInstallInProgress)
            {
                throw new InvalidOperationException("Installation is already in progress. Only one installation can run at a time");
            }

            // Check if the file exists before trying to install it
            if (!localComponent.File.Exists)
            {
                _logger.LogError(
                    "Installation file does not exist: \"{file}\"",
                    localComponent.File.FullName
                );

                return false;
            }

            try
            {
                // Set inside the try so that every path out of the install, including exceptions,
                // clears it in the finally.
                IsInstallInProgress = true;

                _logger.LogDebug("Installing {component}", localComponent);

                // The runtime, operating system and version checks repeat those made when the list
                // was built, because the machine state may have changed since then.
                if (localComponent.IsNetRuntime())
                {
                    bool? isAlreadyInstalled = await _dotNetRuntimeManager
                        .IsInstalledAsync(localComponent.Component, stoppingToken)
                        .ConfigureAwait(false);
                    if (isAlreadyInstalled is null or true)
                    {
                        _logger.LogDebug(
                            "Installation of {component} skipped as a compatible version is already installed or current installation could not be determined",
                            localComponent
                        );
                        // Skips return true, so callers treat an unneeded install as a success and
                        // log no failure.
                        return true;
                    }
                }

                if (!localComponent.IsCompatibleWithOperatingSystem(_environmentInformationRetriever.OperatingSystem.Version))
                {
                    _logger.LogDebug(
                        "Installation of {component} skipped as it is not required for {operatingSystem}",
                        localComponent,
                        _environmentInformationRetriever.OperatingSystem.VersionString
                    );
                    return true;
                }

                // Only when this is true does the MSI branch run an uninstall before installing.
                var requiresUninstall = false;
                if (versionCurrentlyInstalled != null)
                {
                    // Strictly lower installed versions are upgraded; equal or newer ones end the
                    // install as a success without running anything.
                    if (versionCurrentlyInstalled.Version < localComponent.Component.Version)
                    {
                        _logger.LogDebug(
                            "Upgrading {component} from v{installed}",
                            localComponent,
                            versionCurrentlyInstalled.Version
                        );
                    }
                    else if (versionCurrentlyInstalled.Version == localComponent.Component.Version)
                    {
                        _logger.LogDebug(
                            "Installing {component} skipped as it is already installed",
                            localComponent
                        );
                        return true;
                    }
                    else
                    {
                        _logger.LogDebug(
                            "Installing {component} skipped as newer v{version} is already installed",
                            localComponent,
                            versionCurrentlyInstalled.Version
                        );
                        return true;
                    }
                }

                // The extension is lower-cased once and reused for both the signature decision and
                // the choice of installer below.
                var extension = localComponent.File.Extension.ToLowerInvariant();
                // Zip files are never signature-checked; other files must carry a valid signature
                // matching the component's expected thumbprint.
                if (extension == FileExtensions.ZipFile)
                {
                    _logger.LogTrace(
                        "Skipping signature check of {component}, on disk at \"{fileName}\", as it is a zip file and cannot be signed",
                        localComponent,
                        localComponent.File.FullName
                    );
                }
                else if (!_signatureVerifier.IsSignatureValid(localComponent.File, false, false, localComponent.Component.ExpectedThumbprint))
                {
                    _logger.LogError(
                        "Not installing {component}, on disk at \"{fileName}\", as it has an invalid signature.",
                        localComponent,
                        localComponent.File.FullName
                    );
                    // A file with an invalid signature is deleted so it cannot be installed later,
                    // and the install reports failure.
                    _fileAssistant.DeleteFile(localComponent.File);
                    return false;
                }

                IFileInfo logFileToUse = GetInstallLog();
                // A non-empty argument string is replaced by the result of GetLaunchArguments,
                // given the daily log file. The new value is stored back on the component object
                // and then passed to the installer.
                if (!string.IsNullOrEmpty(localComponent.Component.LaunchArguments))
                {
                    localComponent.Component.LaunchArguments = localComponent.GetLaunchArguments(logFileToUse);
                }

                bool result;
                // An .msi runs a full msiexec install (after an optional uninstall), an .msp runs
                // a msiexec patch, and any other file is started directly with its launch
                // arguments.
                if (extension == FileExtensions.MicrosoftInstallerFile)
                {
                    // Starts as true so the install runs when no uninstall is needed; a failed
                    // uninstall sets it false and the install is not attempted.
                    var wasUninstallSuccessful = true;
                    if (requiresUninstall)
                    {
                        _logger.LogDebug(
                            "Uninstalling v{version} so that release version of {component} can be installed",
                            versionCurrentlyInstalled!.Version,
                            localComponent
                        );
                        if (!await UninstallComponentAsync(localComponent.Component.Name, stoppingToken).ConfigureAwait(false))
                        {
                            _logger.LogError(
                                "Failed to uninstall v{version} prior to installing {component}",
                                versionCurrentlyInstalled.Version,
                                localComponent
                            );
                            wasUninstallSuccessful = false;
                        }
                    }

                    if (wasUninstallSuccessful)
                    {
                        wasUninstallSuccessful = await RunInstallerAsync(
                            localComponent.Component.Name,
                            localComponent.Component.Code,
                            localComponent.File,
                            true,
                            localComponent.Component.LaunchArguments,
                            stoppingToken
                        ).ConfigureAwait(false);
                    }

                    // The MSI result is the install outcome, or false if the uninstall step
                    // failed.
                    result = wasUninstallSuccessful;
                }
                else if (extension == FileExtensions.MicrosoftInstallerPatchFile)
                {
                    result = await RunInstallerAsync(
                        localComponent.Component.Name,
                        localComponent.Component.Code,
                        localComponent.File,
                        false,
                        localComponent.Component.LaunchArguments,
                        stoppingToken
                    ).ConfigureAwait(false);
                }
                else
                {
                    // A directly run file succeeds only on exit code 0; unlike the msiexec paths,
                    // reboot-required codes count as failure here.
                    result = RunProcess(
                        localComponent.File,
                        localComponent.Component.LaunchArguments
                    ) == 0;
                }

                // The outcome is reported only for installs that actually ran; skipped installs
                // and exceptions produce no update result entry.
                LogUpdateResult(localComponent.Component.Version, versionCurrentlyInstalled?.Version, result);
                return result;
            }
            catch (Exception ex)
            {
                // Any exception during the install, including one from the installer calls,
                // becomes a logged false result.
                _logger.LogError(ex, "Install error for {component}", localComponent);
                return false;
            }
            finally
            {
                // Always runs after the try, so a failed or skipped install still lets the next
                // one start.
                IsInstallInProgress = false;
            }
        }

        /// <summary>
        ///     Installs a list of components. If they're of type msi, they're
        ///     installed silently. Files that are zip files are skipped. Components
        ///     outside their install range are not installed until they are within it.
        /// </summary>
        /// <param name="localComponents">The list of components to be installed</param>
        /// <param name="stoppingToken">Token signalling the application is being shutdown</param>
        public async Task InstallUpdatesAsync(ICollection<LocalComponent<Component>> localComponents, CancellationToken stoppingToken)
        {
            // A null or empty collection throws, so callers must check for an empty list before
            // calling.
            localComponents.MustNotBeNullOrEmpty();

            _logger.LogDebug(
                "{count} new or updated components are being installed.",
                localComponents.Count
            );

            // Components are installed in collection order, which for lists from
            // GetComponentsToBeInstalledAsync puts dependencies first. A failed item does not stop
            // the later ones, even if they depend on it.
            foreach (LocalComponent<Component> localComponent in localComponents)
            {
                // A null file marks a component whose download failed; it is reported and skipped.
                if (localComponent.File == null)
                {
                    _logger.LogError(
                        "Install failed due to {reason} for {component}.",
                        "download failure",
                        localComponent
                    );
                    continue;
                }

                // Zip files are downloaded but never installed by this loop.
                var extension = localComponent.File.Extension.ToLowerInvariant();
                if (extension == FileExtensions.ZipFile)
                {
                    _logger.LogDebug(
                        "Install skipped due to {reason} for {component}.",
                        "install file is a zip file and does not support installation",
                        localComponent
                    );
                    continue;
                }

                // A component outside its install window stays downloaded and is installed by a
                // later call once the local time falls inside the window.
                if (!localComponent.IsInstallable(_timeProvider.GetLocalNow().DateTime))
                {
                    _logger.LogDebug(
                        "Install skipped due to {reason} for {component}. Installer file has been downloaded and will install after {installStart}.",
                        "out of install range",
                        localComponent,
                        localComponent.InstallStartLocal
                    );
                    continue;
                }

                // An in-progress install elsewhere makes InstallComponentAsync throw, and that
                // exception propagates out of this loop.
                if (!await InstallComponentAsync(localComponent, stoppingToken).ConfigureAwait(false))
                {
                    _logger.LogError(
                        "Install failed due to {reason} for {component}.",
                        "installation failure",
                        localComponent
                    );
                }
            }
        }

        /// <summary>
        /// Writes one line of a process's redirected output to the logger: standard error lines at
        /// Error level and standard output lines at Trace. Null or empty lines, which include the
        /// end-of-stream signal, are ignored.
        /// </summary>
        [ExcludeFromCodeCoverage(Justification = "Test process does not generate output")]
        private void LogProcessData(IProcess? process, string? data, bool error = false)
        {
            if (string.IsNullOrEmpty(data))
            {
                return;
            }

            // When the sender is available, the line is tagged with the process id and executable
            // name; otherwise only the text is logged.
            if (process != null)
            {
                _logger.Log(
                    error ? LogLevel.Error : LogLevel.Trace,
                    "Process [{id}] \"{file}\" {data}",
                    process.Id,
                    process.StartInfo.FileName,
                    data
                );
                return;
            }

            _logger.Log(
                error ? LogLevel.Error : LogLevel.Trace,
                "Process {data}",
                data
            );
        }

        /// <summary>
        /// Emits one software-update-completed message with the old version, new version and
        /// success flag attached as a logging scope. The old version is null for a first install.
        /// </summary>
        private void LogUpdateResult(Version newVersion, Version? oldVersion, bool result)
        {
            var customDimensions = new Dictionary<string, object>
            {
                [ApplicationInsightsCustomDimensionConstants.OldVersion] = oldVersion?.ToString(),
                [ApplicationInsightsCustomDimensionConstants.NewVersion] = newVersion.ToString(),
                [ApplicationInsightsCustomDimensionConstants.WasSuccessful] = result
            };

            // The custom dimensions apply only to the message logged inside this scope.
            using (_logger.BeginScope(customDimensions))
            {
                _logger.LogInformation(ApplicationInsightsMessageConstants.SoftwareUpdateCompleted);
            }
        }

        /// <summary>
        /// Runs msiexec on fileToInstall, as a full install (/i) or a patch (/p), silently and
        /// without restart. It then appends the run's log to the daily install log and maps the
        /// exit code to success.
        /// </summary>
        private async Task<bool> RunInstallerAsync(
            string name,
            string code,
            IFileSystemInfo fileToInstall,
            bool performFullInstall,
            string? arguments,
            CancellationToken stoppingToken
        )
        {
            _logger.LogDebug(
                "Installing {type} for component \"{component}\" from file \"{file}\"",
                performFullInstall ? "full install" : "patch",
                name,
                fileToInstall.FullName
            );

            // Null arguments become empty so the command line has no literal text for them.
            if (string.IsNullOrEmpty(arguments))
            {
                arguments = string.Empty;
            }

            string installArgument = performFullInstall ? "i" : "p";
            IFileInfo logFileToUse = GetInstallLog();
            // msiexec writes to a separate temporary log, whose contents are copied into the daily
            // log afterwards by ImportAndDeleteTemporaryLogFile.
            IFileInfo temporaryLogFile = _fileAssistant.GetLogFile();

            _logger.LogTrace(
                "Redirecting install logs for install of \"{component}\" to \"{file}\"",
                name,
                logFileToUse.FullName
            );

            // Verbose logging, "/lv", will redirect all messages, including those unrelated to
            // the MSI install, to the log file and fail operations that are being performed,
            // apparently silently and with no consequences
            var exitCode = RunProcess(
                _msiExec,
                $"/{installArgument} \"{fileToInstall.FullName}\" /quiet /norestart {arguments} /L*+ \"{temporaryLogFile.FullName}\""
            );

            // The log import happens whatever the exit code, so failed installs still leave their
            // msiexec log in the daily file.
            await ImportAndDeleteTemporaryLogFile(temporaryLogFile, logFileToUse, stoppingToken);

            // Windows Installer returns 1641 when it has started a restart and 3010 when one is
            // needed. Both mean the install itself succeeded.
            bool rebootRequired = exitCode is 1641 or 3010;
            if (rebootRequired)
            {
                _logger.LogDebug("A reboot may be required");
            }

            // For example, exit code 3010 logs that a reboot may be required and still returns
            // true, while 1603 or any other non-zero code returns false.
            if (exitCode == 0 || rebootRequired)
            {
                _logger.LogDebug(
                    "Installation for component \"{component}\" [{code}] from file \"{file}\" succeeded with exit code [{exitCode}]",
                    name,
                    code,
                    fileToInstall.FullName,
                    exitCode
                );
                return true;
            }

            _logger.LogError(
                "Installation for component \"{component}\" [{code}] from file \"{file}\" failed with exit code [{exitCode}]",
                name,
                code,
                fileToInstall.FullName,
                exitCode
            );
            return false;
        }

        /// <summary>
        /// Starts fileToExecute with arguments, hidden and with both output streams redirected to
        /// the logger, and returns its exit code. A process still running after InstallationTimeout
        /// is killed.
        /// </summary>
        private int RunProcess(IFileInfo? fileToExecute, string? arguments)
        {
            // Null arguments become an empty string, since ProcessStartInfo.Arguments is set from
            // this value.
            if (string.IsNullOrEmpty(arguments))
            {
                arguments = string.Empty;
            }

            using IProcess process = _processCreator.CreateNew();
            // Set before Start so the process raises its events while running.
            process.EnableRaisingEvents = true;

            // UseShellExecute must be false for stream redirection to work; the working directory
            // is the executable's own folder.
            process.StartInfo = new ProcessStartInfo
            {
                Arguments = arguments,
                CreateNoWindow = true,
                ErrorDialog = false,
                FileName = fileToExecute!.FullName,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                StandardErrorEncoding = Encoding.UTF8,
                StandardOutputEncoding = Encoding.UTF8,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = fileToExecute.DirectoryName
            };

            _logger.LogDebug(
                "Starting process \"{file}\" with arguments \"{arguments}\"",
                process.StartInfo.FileName,
                process.StartInfo.Arguments
            );

            // Both handlers are attached before Start and BeginReadLine, so no output line is
            // missed.
            process.ErrorDataReceived += (
                sender,
                args
            ) => LogProcessData(sender as IProcess, args.Data, true);
            process.OutputDataReceived += (
                sender,
                args
            ) => LogProcessData(sender as IProcess, args.Data);

            process.Start();
            // Both redirected streams are read while the process runs, through the DataReceived
            // handlers, so that neither pipe fills and blocks it.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Each wait is bounded by InstallationTimeout, so a hung installer keeps this call
            // busy for at most about two timeouts (roughly four minutes) before it returns.
            if (process.WaitForExit((int)InstallationTimeout.TotalMilliseconds))
            {
                // The wait without a timeout returns once the handlers have had all the output, so
                // none of them runs after the process is disposed.
                process.WaitForExit();
            }

            if (!process.HasExited)
            {
                // The killed process is waited for, so that its exit code can be read; the wait is
                // bounded, so it does not also wait for a pipe that another process still holds.
                process.Kill();
                process.WaitForExit((int)InstallationTimeout.TotalMilliseconds);
                _logger.LogError(
                    "Process \"{file}\" with arguments \"{arguments}\" killed as it exceeded timeout of {timeout}. Exit code [{code}]",
                    process.StartInfo.FileName,
                    process.StartInfo.Arguments,
                    InstallationTimeout,
                    process.ExitCode
                );
                // The exit code of a killed process is returned to the caller, who treats any
                // value other than 0, 1641 or 3010 as failure.
                return process.ExitCode;
            }

            _logger.LogDebug(
                "Process \"{file}\" with arguments \"{arguments}\" exited with exit code [{code}]",
                process.StartInfo.FileName,
                process.StartInfo.Arguments,
                process.ExitCode
            );
            return process.ExitCode;
        }

        /// <summary>
        /// Uninstalls the MSI product whose uninstall entry has exactly this display name, and
        /// returns true on success or reboot-required. It returns false when no product code is
        /// found, msiexec fails, or an exception is thrown.
        /// </summary>
        private async Task<bool> UninstallComponentAsync(string componentName, CancellationToken stoppingToken)
        {
            try
            {
                componentName.MustNotBeNull();

                // The product code comes from the first x64 uninstall entry with this exact
                // display name; a non-Guid key name gives no product code.
                Guid? uninstallKey = FindUninstallKey(componentName);
                if (!uninstallKey.HasValue)
                {
                    _logger.LogDebug(
                        "No component with the name \"{component}\" could be found installed on this machine",
                        componentName
                    );
                    return false;
                }

                _logger.LogDebug(
                    "Uninstalling \"{component}\" ({key})",
                    componentName,
                    uninstallKey.Value
                );

                IFileInfo logFileToUse = GetInstallLog();
                // As with installs, msiexec logs to a temporary file whose contents are then
                // merged into the daily log.
                IFileInfo temporaryLogFile = _fileAssistant.GetLogFile();

                _logger.LogTrace(
                    "Redirecting uninstall logs for install of \"{component}\" to \"{file}\"",
                    componentName,
                    logFileToUse.FullName
                );

                // Verbose logging, "/lv", will redirect all messages, including those unrelated to
                // the MSI uninstall, to the log file and fail operations that are being performed,
                // apparently silently and with no consequences
                var exitCode = RunProcess(
                    _msiExec,
                    $"/X{uninstallKey.Value:B} /quiet /norestart /L*+ \"{temporaryLogFile.FullName}\""
                );

                // Imported whatever the exit code, so a failed uninstall's log is kept as well.
                await ImportAndDeleteTemporaryLogFile(temporaryLogFile, logFileToUse, stoppingToken);

                // The same reboot codes as for installs count as success here.
                bool rebootRequired = exitCode is 1641 or 3010;
                if (rebootRequired)
                {
                    _logger.LogDebug("A reboot may be required");
                }

                // Exit code 0 or either reboot code returns true; any other code is logged as an
                // error and falls through to return false.
                if (exitCode == 0 || rebootRequired)
                {
                    _logger.LogDebug(
                        "Successfully uninstalled component \"{component}\" with exit code [{code}]",
                        componentName,
                        exitCode
                    );
                    return true;
                }

                _logger.LogError(
                    "Uninstall of component \"{component}\" failed with exit code [{code}]",
                    componentName,
                    exitCode
                );
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to uninstall component \"{component}\"", componentName);
            }

            // Reached after a non-success exit code or a caught exception, so errors never escape
            // this method.
            return false;
        }
    }
}
