namespace Ellera.Platform.FieldManagement.OnSite.Common.Models;

/// <summary>
/// Where Windows records a pending reboot; a reboot is pending when any of them says so.
/// </summary>
public class RebootPendingStatus
{
    public bool ComponentBasedServicing { get; set; }

    public bool CurrentControlSetSessionManager { get; set; }

    public bool WindowsUpdate { get; set; }

    public bool IsRebootPending => ComponentBasedServicing || CurrentControlSetSessionManager || WindowsUpdate;
}
