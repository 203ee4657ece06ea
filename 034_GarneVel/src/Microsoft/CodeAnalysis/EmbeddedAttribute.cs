/*
 * Declares an empty internal marker attribute in this assembly under the compiler's namespace.
 */
namespace Microsoft.CodeAnalysis
{
#pragma warning disable CA1019 // Define accessors for attribute arguments, no need
    internal sealed class EmbeddedAttribute : System.Attribute
#pragma warning restore CA1019
    {

    }
}
