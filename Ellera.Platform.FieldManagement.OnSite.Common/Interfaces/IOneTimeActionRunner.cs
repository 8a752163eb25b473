/*
 * Declares one async call that runs one-time actions for a given field configuration.
 */
using Ellera.Platform.FieldManagement.Models.FieldConfiguration.v3;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

public interface IOneTimeActionRunner
{
	Task RunOneTimeActionsAsync(FieldConfiguration fieldConfiguration, CancellationToken stoppingToken);
}
