namespace Ellera.FieldComponentLibrary.Obfuscation.Attributes;

/// <summary>
/// Marks a type for the obfuscator; Exclude names what it leaves alone. It does nothing at run time.
/// </summary>
[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class ObfuscateAttribute : Attribute
{
    public string? Exclude { get; set; }
}
