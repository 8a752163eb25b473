/*
 * Describes each application or service in the suite as an immutable set of identifiers: a cloud
 * role name, a code, a display name, a package type, and optionally a field component and a
 * Windows service. The static instances are the only ones defined here. Other classes match a
 * context by its Code or its Service value.
 */
using Ellera.FieldComponentLibrary.Abstractions.Enumerations;
using Ellera.Platform.FieldManagement.Models.Constants;
using Ellera.Platform.FieldManagement.Models.Enums;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

public class ApplicationContext
{
    public static readonly ApplicationContext ActionMan = new()
    {
        CloudRoleName = "onsite-fm-field-action-man",
        Code = "ActionMan",
        Name = "Fabrikam Field Action Manager",
        Type = SoftwarePackageTypeCodes.Application
    };

    public static readonly ApplicationContext ActionRunner = new()
    {
        CloudRoleName = "onsite-fm-field-action-runner",
        Code = "ActionRunner",
        Name = "Fabrikam Field Action Runner",
        Type = SoftwarePackageTypeCodes.Application
    };

    public static readonly ApplicationContext FieldController = new()
    {
        CloudRoleName = "onsite-fm-field-controller",
        Code = "BestPracticeFieldController",
        Component = FieldComponent.FieldController,
        Name = "Fabrikam Field Controller",
        Service = WindowsService.FieldController,
        Type = SoftwarePackageTypeCodes.Service
    };

    public static readonly ApplicationContext FieldRecoveryAgent = new()
    {
        CloudRoleName = "onsite-fm-field-recovery-agent",
        Code = "BestPracticeFieldRecoveryAgent",
        Component = FieldComponent.FieldRecoveryAgent,
        Name = "Fabrikam Field Recovery Agent",
        Service = WindowsService.FieldRecoveryAgent,
        Type = SoftwarePackageTypeCodes.Service
    };

    /// <summary>
    /// Holds only the two contexts that have a Windows service set, in this order: controller
    /// first, then recovery agent.
    /// </summary>
    public static readonly ApplicationContext[] FieldManagementServices =
    {
        FieldController, FieldRecoveryAgent
    };

    public static readonly ApplicationContext Maintenance = new()
    {
        CloudRoleName = "onsite-fm-field-maintenance",
        Code = "Maintenance",
        Component = FieldComponent.Maintenance,
        Name = "Fabrikam Field Maintenance",
        Type = SoftwarePackageTypeCodes.Application
    };

    /// <summary>
    /// This context sets no cloud role name, component or service, so CloudRoleName stays empty and
    /// both nullable members stay null.
    /// </summary>
    public static readonly ApplicationContext MaintenanceScript = new()
    {
        Code = "MaintenanceScript",
        Name = "Fabrikam Field Maintenance Script",
        Type = SoftwarePackageTypeCodes.File
    };

    /// <summary>
    /// This is null for contexts that are not a field component, such as ActionMan.
    /// </summary>
    public FieldComponent? Component { get; init; }

    public string CloudRoleName { get; init; } = string.Empty;

    /// <summary>
    /// VersionRetriever matches contexts by this string rather than by reference. Codes can differ
    /// from the display name, for example BestPracticeFieldController.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// WindowsServiceManager compares this value with the target service to tell whether it is
    /// about to act on itself. Only the controller and the recovery agent set it.
    /// </summary>
    public WindowsService? Service { get; init; }

    public string Type { get; init; } = string.Empty;

    public override string ToString()
    {
        // The three values are joined with single spaces. An empty value still leaves its
        // separator, so a context whose Type, Code and Name are all empty prints two spaces.
        return $"{Type} {Code} {Name}";
    }
}
