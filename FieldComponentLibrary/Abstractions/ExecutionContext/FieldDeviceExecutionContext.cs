using Ellera.FieldComponentLibrary.ExecutionContext;

namespace Ellera.FieldComponentLibrary.Abstractions.ExecutionContext;

/// <summary>
/// Holds the current <see cref="FieldDeviceContext" /> of the process.
/// </summary>
public abstract class FieldDeviceExecutionContext
{
    private volatile FieldDeviceContext? _current;

    public FieldDeviceContext? GetCurrent() => _current;

    public void SetCurrent(FieldDeviceContext? context) => _current = context;
}
