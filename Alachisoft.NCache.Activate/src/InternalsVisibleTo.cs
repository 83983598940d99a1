// The project's InternalsVisibleTo items are not emitted (the build generates no assembly info), so they are declared here.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("NActivate")]
[assembly: InternalsVisibleTo("Alachisoft.NCache.Tests")]
