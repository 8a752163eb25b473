/*
 * Declares a single async call that updates the execution context from a token.
 */
namespace Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

public interface IExecutionContextUpdateService
{
	Task UpdateExecutionContext(string token, CancellationToken cancellationToken);
}
