using System.Runtime.CompilerServices;

// The tests call the agents' policy checks as their providers do.
[assembly: InternalsVisibleTo("024_UsageReminder.Tests")]
