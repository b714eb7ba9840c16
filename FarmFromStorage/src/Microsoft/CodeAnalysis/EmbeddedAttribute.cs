/*
 * Declares an empty internal attribute class that carries no data.
 */
namespace Microsoft.CodeAnalysis;

internal sealed class EmbeddedAttribute : global::System.Attribute { }
