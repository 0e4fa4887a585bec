using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Alravik.Tests")]
