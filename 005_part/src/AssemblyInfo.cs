using System.Runtime.CompilerServices;

// The ACL classes are internal and nothing in the project calls them; their tests reach them here.
[assembly: InternalsVisibleTo("Acl.Tests")]
