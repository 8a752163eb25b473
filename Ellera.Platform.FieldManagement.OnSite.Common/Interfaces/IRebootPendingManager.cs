/*
 * Declares one synchronous query that returns a RebootPendingStatus value.
 */
using Ellera.Platform.FieldManagement.OnSite.Common.Models;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

public interface IRebootPendingManager
{
	RebootPendingStatus GetRebootPendingStatus();
}
