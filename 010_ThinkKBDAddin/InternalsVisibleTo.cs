using System.Runtime.CompilerServices;

// The keyboard manager addin (005) uses the file security agent and the native methods.
[assembly: InternalsVisibleTo("IdeaKBDManagerAddin")]
// The tests call the keyboard utility driver's wrappers behind its signature check.
[assembly: InternalsVisibleTo("010_ThinkKBDAddin.Tests")]
