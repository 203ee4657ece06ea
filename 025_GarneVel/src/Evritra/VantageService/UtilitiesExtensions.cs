// Namespaces of the service utilities' extensions that the addin's files import without using a type of them.
namespace Evritra.VantageService.UtilitiesExtensions.RegionCollection { }
namespace Evritra.VantageService.UtilitiesExtensions.ProgressUtil { }
