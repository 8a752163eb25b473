using Ellera.Platform.FieldManagement.OnSite.Common.ExecutionContext;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Hands each new access token to the <see cref="FieldControllerExecutionContext" />.
/// </summary>
public class ExecutionContextUpdateService(FieldControllerExecutionContext executionContext, ILogger<ExecutionContextUpdateService> logger)
    : IExecutionContextUpdateService
{
    public Task UpdateExecutionContext(string token, CancellationToken cancellationToken)
    {
        if (executionContext.UpdateExecutionContext(token))
        {
            logger.LogDebug("The execution context changed to {context}.", executionContext.GetCurrent());
        }

        return Task.CompletedTask;
    }
}
