using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Alachisoft.NCache.Tests")]
