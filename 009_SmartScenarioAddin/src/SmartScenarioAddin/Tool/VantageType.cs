/*
 * Lists three product variants; Consumer is 0, and Commercial and Velvitor follow implicitly as 1
 * and 2.
 */
using Evritra.VantageService.Utilities.TelemetryClient;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartScenarioAddin.ContractHandlers;
using SmartScenarioAddin.Entry.Dispatcher;
using System.Security.Cryptography.X509Certificates;

namespace SmartScenarioAddin.Tool
{
    public enum VantageType
    {
        Consumer = 0,
        Commercial,
        Velvitor
    }
}
