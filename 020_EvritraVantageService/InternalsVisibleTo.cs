using System.Runtime.CompilerServices;

// The tests of the service and of the MCP server reach its dispatcher and handlers behind the caller check.
[assembly: InternalsVisibleTo("020_EvritraVantageService.Tests")]
[assembly: InternalsVisibleTo("012_VantageMCPServer.Tests")]
[assembly: InternalsVisibleTo("024_UsageReminder.Tests")]
[assembly: InternalsVisibleTo("026_DeviceSettingsHeartbeatAddin.Tests")]
[assembly: InternalsVisibleTo("025_GarneVel.Tests")]
[assembly: InternalsVisibleTo("050_ObnoRo.Tests")]
