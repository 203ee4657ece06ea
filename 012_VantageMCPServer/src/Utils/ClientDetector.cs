/*
 * Classifies the local client by evaluating JSON logic filters that test whether a given app is
 * installed. The checks run in a fixed order and the first match wins, so a machine matching
 * several filters gets the earliest type. When none match, or evaluation fails, the result falls
 * back to Consumer.
 */
using Evritra.VantageService.Utilities.Jsonlogic;
using System;
using rpcLogger = Evritra.VantageService.Utilities.LogUtil.Logger;

namespace VantageMCPServer.Utils
{
    public class ClientDetector
    {
        private const string CosumerFilter = "{\"InstalledApps.Any\": \"E046963F.EvritraCompanion_k1h2ywk1493x8\"}";

        private const string CommercialFilter = "{\"InstalledApps.Any\": \"E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8\"}";

        private const string BaiyingFilter = "{\"InstalledApps.Any\": \"ElbeVo\"}";
        // 判断当前客户端类型
        public static ClientType GetClientType()
        {
            // 先判断消费客户端
            if (IsConsumer())
            {
                rpcLogger.Info("Client type detected: Consumer");
                return ClientType.Consumer;
            }

            // 再判断商用客户端
            if (IsCommercial())
            {
                rpcLogger.Info("Client type detected: Commercial");
                return ClientType.Commercial;
            }

            // 再判断百应客户端
            if(IsBaiying())
            {
                rpcLogger.Info("Client type detected: Baiying");
                // This third filter maps to ClientType.Velvitor, not to a value named after the
                // log text.
                return ClientType.Velvitor;
            }

            // 默认视为消费客户端
            rpcLogger.Info("Client type detected: Consumer (default)");
            return ClientType.Consumer;
        }

        public static bool IsConsumer()
        {
            return EvaluateFilter(CosumerFilter);
        }

        public static bool IsBaiying()
        {
            return EvaluateFilter(BaiyingFilter);
        }


        public static bool IsCommercial()
        {
            return EvaluateFilter(CommercialFilter);
        }

        /// <summary>
        /// Parses the rule with Newtonsoft and evaluates it against a new DefaultFilterDataDict on
        /// every call, so nothing is cached between checks. A parse or evaluation error is logged
        /// and reads as false.
        /// </summary>
        private static bool EvaluateFilter(string filter)
        {
            try
            {
                var lp = new LogicProcessor();
                var root = new Evritra.VantageService.Utilities.Jsonlogic.Model.DefaultFilterDataDict();
                var rule = Newtonsoft.Json.Linq.JToken.Parse(filter);
                return lp.Evaluate(rule, root).IsTruthy();
            }
            catch (Exception ex)
            {
                rpcLogger.Error("Failed to evaluate filter:" + filter + ", exception:" + ex.Message);

                return false;
            }
        }
    }

   
}
