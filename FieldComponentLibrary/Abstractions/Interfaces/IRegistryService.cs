namespace Ellera.FieldComponentLibrary.Abstractions.Interfaces;

/// <summary>
/// The registry as a registered service; it is the same thing as <see cref="IRegistry" />.
/// </summary>
public interface IRegistryService : IRegistry;
