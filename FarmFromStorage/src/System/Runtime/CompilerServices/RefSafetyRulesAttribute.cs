/*
 * Defines a module-only, single-use attribute that holds one integer; the constructor copies its
 * argument into the public read-only Version field.
 */
namespace System.Runtime.CompilerServices;

/// <summary>C# 11 compiler attribute emitted for modules compiled with ref safety rules.</summary>
[global::System.AttributeUsage(
    global::System.AttributeTargets.Module,
    AllowMultiple = false,
    Inherited = false)]
internal sealed class RefSafetyRulesAttribute : global::System.Attribute
{
    public readonly int Version;

    public RefSafetyRulesAttribute(int b)
    {
        Version = b;
    }
}
