using System.Runtime.CompilerServices;

// The tests call the keyboard utility driver's wrappers behind its signature check.
[assembly: InternalsVisibleTo("010_ThinkKBDAddin.Tests")]
