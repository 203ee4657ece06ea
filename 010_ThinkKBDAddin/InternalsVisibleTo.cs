using System.Runtime.CompilerServices;

// The keyboard manager addin (005) uses the file security agent and the native methods.
[assembly: InternalsVisibleTo("IdeaKBDManagerAddin")]
