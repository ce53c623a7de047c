// Part of the stand-in for the document server's client API (see README, "Stand-ins").
// Types.cs marks its declarations with [TypeIdentifier], which would make them embedded
// interop types that no other assembly can name; this attribute of the stand-in's own
// namespace takes that name there, so those declarations are ordinary public types.
namespace CyviRelAPI
{
    [System.AttributeUsage(System.AttributeTargets.All)]
    internal sealed class TypeIdentifierAttribute : System.Attribute
    {
        public TypeIdentifierAttribute() { }
        public TypeIdentifierAttribute(string scope, string identifier) { }
    }
}
