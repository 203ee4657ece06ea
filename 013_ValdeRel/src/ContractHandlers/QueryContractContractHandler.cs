/*
 * Reports the current Windows power-mode overlay as JSON. Both query methods call
 * PowerGetEffectiveOverlayScheme through WindowsApiHelper and compare the returned GUID with the
 * fixed GUIDs below; a nonzero return code means the query failed. PowerQuery combines both
 * answers into a single payload.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using ValdeRel.Models;
using ValdeRel.FuncLogic;
using System;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Threading;
using ValdeRel.Models.Ollama;
using System.Windows;
using ValdeRel.Utils;
using ValdeRel.Models.Enums;

namespace ValdeRel.ContractHandlers
{
    public static class QueryContractContractHandler
    {
        private static readonly Guid BestPowerEfficiencyGuid = new Guid("961cc777-2547-4f9d-8174-7d86181b8a7a"); // 省电模式
        private static readonly Guid BestPerformanceGuid = new Guid("ded574b5-45a0-4f42-8737-46345c09c238");      // 性能模式
        private static readonly Guid BalancedGuid = Guid.Empty;                                                    // 平衡模式

        public static Models.Enums.PowerMode GetCurrentPowerModeEnum()
        {
            Guid activeScheme = Guid.Empty;
            uint result = WindowsApiHelper.PowerGetEffectiveOverlayScheme(out activeScheme);

            // A nonzero status means the query failed, so Unknown is returned before the GUID is
            // inspected.
            if (result != 0)
            {
                return PowerMode.Unknown;
            }

            if (activeScheme == BestPowerEfficiencyGuid)
            {
                return PowerMode.BestPowerEfficiency;
            }
            else if (activeScheme == BestPerformanceGuid)
            {
                return PowerMode.BestPerformance;
            }
            else
            {
                // 严格匹配 BalancedGuid 应为 Guid.Empty，但实际系统中可能用其他值表示平衡模式
                // 因此这里做特殊处理：不是节能也不是高性能，就认为是平衡
                return PowerMode.Balanced;
            }
        }

        public static bool IsEnergySaverActive()
        {
            Guid activeScheme;
            uint result = WindowsApiHelper.PowerGetEffectiveOverlayScheme(out activeScheme);
            // A failed query gives false here rather than an Unknown state.
            return result == 0 && activeScheme == BestPowerEfficiencyGuid;
        }

        public static Response PowerQuery(string payload = null, Action<Response> progressCallback = null)
        {
            Response response = new Response();
            // The action is fixed, so the branch always runs and the payload argument is never
            // read.
            var action = "IsEnergySaverActive";

            if (action == "IsEnergySaverActive")
            {
                // The two helpers each query the API separately. Newtonsoft serializes powerMode
                // by its enum handling (a number by default), giving e.g.
                // {"powerMode":1,"isEnergySaver":false}.
                var data = new { powerMode = GetCurrentPowerModeEnum(), isEnergySaver = IsEnergySaverActive() };
                // 转换为 JSON 字符串
                response.Payload = JsonConvert.SerializeObject(data);
            }

            return response;
        }
    }

}
