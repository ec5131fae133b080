using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("nCrunch.Tests")]
