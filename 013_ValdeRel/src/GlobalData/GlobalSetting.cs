/*
 * Resolves the environment name from the "env" config value and maps it to a GlobalEnv object that
 * supplies the server base URLs. EnvName and EnvData each cache their first result in static
 * fields. GetConstUrl reads EnvData, so the first URL request triggers the config read.
 * GetAssignEnvData builds a new object on every call and never touches the cache.
 */
using ValdeRel.Env;
using ValdeRel.ContractHandlers;
using Evritra.VantageService.Utilities.LogUtil;

namespace ValdeRel.GlobalData
{
    public class GlobalSetting
    {
        private static GlobalEnv _EnvData;

        private static string _EnvName { get; set; }

        public static string EnvName
        {
            get
            {
                if (_EnvName == null)
                {
                    var response = DataAccessContractHandler.ReadConfig("env", null);
                    if (response.ErrorCode == 0)
                    {
                        // An empty payload or a failed read returns "prod" without caching it, so
                        // the next access queries the config again.
                        if (string.IsNullOrEmpty(response.Payload))
                            return "prod";
                        else
                        {
                            // Removes every quote character, so a JSON string payload such as
                            // "uat" in quotes becomes plain uat.
                            if (response.Payload.Contains("\""))
                                _EnvName = response.Payload.Replace("\"", "");
                            else
                                _EnvName = response.Payload;
                        }
                    }
                    else
                    {
                        Logger.Error($"GlobalSetting.EnvName error,ErrorCode={response.ErrorCode}");
                        return "prod";
                    }
                }
                return _EnvName;
            }
        }

        public static GlobalEnv EnvData
        {
            get
            {
                if (_EnvData == null)
                {
                    // Unknown names fall back to EnvProd, and "alldev" shares EnvDev. Once
                    // _EnvData is set it is never rebuilt. If EnvName fell back to "prod" after a
                    // failed read, EnvProd stays cached even when a later read would succeed.
                    switch (EnvName)
                    {
                        case "prod": _EnvData = new EnvProd(); break;
                        case "uat": _EnvData = new EnvUat(); break;
                        case "test": _EnvData = new EnvTest(); break;
                        case "dev": _EnvData = new EnvDev(); break;
                        case "alldev": _EnvData = new EnvDev(); break;
                        case "local": _EnvData = new EnvLocal(); break;
                        default: _EnvData = new EnvProd(); break;
                    }
                }
                return _EnvData;
            }

        }

        public static GlobalEnv GetAssignEnvData(string assignEnvName = null)
        {
            var envName = assignEnvName == null ? EnvName : assignEnvName;
            // Here "alldev" has no case of its own, so it reaches the default and yields EnvProd.
            switch (envName)
            {
                case "prod": return new EnvProd();
                case "uat": return new EnvUat();
                case "test": return new EnvTest();
                case "dev": return new EnvDev();
                case "local": return new EnvLocal();
                default: return new EnvProd();
            }
        }

        /// <summary>
        /// Joins the chosen base URL and name by plain concatenation, so name should begin with a
        /// slash, as the UrlConsts paths do. A server value with no case leaves the base empty, and
        /// only name is returned.
        /// </summary>
        public static string GetConstUrl(string name, GlobalServer server)
        {
            var serverUrl = string.Empty;
            switch (server)
            {
                case GlobalServer.ServerUrl:
                    serverUrl = EnvData.ServerUrl;
                    break;
                case GlobalServer.AliYunUrl:
                    serverUrl = EnvData.AliYunUrl;
                    break;
                case GlobalServer.ShopPubGateWayUrl:
                    serverUrl = EnvData.ShopPubGateWayUrl;
                    break;
            }
            return serverUrl + name;

        }
    }
}
