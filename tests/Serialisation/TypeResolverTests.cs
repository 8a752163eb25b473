/*
 * Checks that TypeResolver turns the assembly-qualified name of a generic type with nested generic
 * arguments back into that same Type.
 */
using Ellera.FieldComponentLibrary.Serialisation.Helpers;

namespace Ellera.Platform.FieldManagement.OnSite.Tests.Serialisation;

public class TypeResolverTests
{
    [Fact]
    public void A_generic_type_whose_assembly_qualified_name_qualifies_its_type_arguments_resolves()
    {
        var type = typeof(Dictionary<string, List<int>>);

        Assert.Equal(type, new TypeResolver().TryResolveType(type.AssemblyQualifiedName!));
    }
}
