using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Microsoft.Win32;
using Newtonsoft.Json;
using ValdeRel.Models.Consts;
using ValdeRel.Models.Ollama;

namespace ValdeRel.FuncLogic
{
    /// <summary>
    /// The local LLM runtime (Ollama) as the addin sees it: installed when its uninstall key stands under the user's
    /// hive; a change of that key is told to listeners as OllamaStatusChange. (The model download, setup and session
    /// members the OllamaContract handler calls are not written: that handler is left out of the build.)
    /// </summary>
    public class OllamaSetupDeepSeek
    {
        public static bool IsInstalledOllama()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(OllamaConsts._ollamaRegistySubPath))
            {
                return key != null;
            }
        }

        public static void RegistrChange(RegistryChangeEventArgs eventArgs)
        {
            var status = IsInstalledOllama() ? OllamaStatusEnum.Deployed : OllamaStatusEnum.NotDeployed;
            EventHelper.FireCustomEvent(new Event
            {
                Name = OllamaConsts._ollamaStatusEventName,
                EventArgs = JsonConvert.SerializeObject(new { Status = status })
            });
        }
    }
}
