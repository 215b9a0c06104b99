namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Enables extension methods when compiling against a runtime that lacks this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method)]
    internal sealed class ExtensionAttribute : Attribute
    {
    }
}
