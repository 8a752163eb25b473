/*
 * Contract for mapping an assembly-qualified name to a Type.
 */
using System;

namespace Ellera.FieldComponentLibrary.Serialisation.Interfaces
{
    public interface ITypeResolver
    {
        Type TryResolveType(string assemblyQualifiedName);
    }
}
