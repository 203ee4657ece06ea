using System.Runtime.CompilerServices;

// The service's tests reach its dispatcher and handlers behind the caller check.
[assembly: InternalsVisibleTo("020_EvritraVantageService.Tests")]
