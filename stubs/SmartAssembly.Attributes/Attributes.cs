// Stand-in for the SmartAssembly.Attributes package, which no registry here serves: the marker
// attributes that the code puts on its types and members for the obfuscator. They do nothing.
namespace SmartAssembly.Attributes;

[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class ObfuscateToAttribute : Attribute
{
    public ObfuscateToAttribute(string newName) { }
}

[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class DoNotObfuscateAttribute : Attribute;

[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class DoNotObfuscateTypeAttribute : Attribute;
