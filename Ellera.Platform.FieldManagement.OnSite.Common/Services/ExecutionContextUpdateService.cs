using Ellera.Platform.FieldManagement.OnSite.Common.ExecutionContext;
using Ellera.Platform.FieldManagement.OnSite.Common.Interfaces;
using SmartAssembly.Attributes;

namespace Ellera.Platform.FieldManagement.OnSite.Common.Services;

/// <summary>
/// Hands each new access token to the <see cref="FieldControllerExecutionContext" />.
/// </summary>
[ObfuscateTo("ExecutionContextUpdateService")]
public class ExecutionContextUpdateService(FieldControllerExecutionContext executionContext, ILogger<ExecutionContextUpdateService> logger)
    : IExecutionContextUpdateService
{
    private readonly FieldControllerExecutionContext _executionContext = executionContext.MustNotBeNull();
    private readonly ILogger<ExecutionContextUpdateService> _logger = logger.MustNotBeNull();

    /// <summary>
    /// The update is synchronous, so an already completed task is always returned.
    /// </summary>
    public Task UpdateExecutionContext(string token, CancellationToken cancellationToken)
    {
        // Logging happens only when the context reports that the token changed it.
        if (_executionContext.UpdateExecutionContext(token))
        {
            _logger.LogDebug("The execution context changed to {context}.", _executionContext.GetCurrent());
        }

        return Task.CompletedTask;
    }
}
