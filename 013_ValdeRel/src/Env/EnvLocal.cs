using ValdeRel.ContractHandlers;

namespace ValdeRel.Env
{
    /// <summary>
    /// The companion app's servers on this machine (env "local"): every address is the one the "serverUrl" setting
    /// names, such as the local stand-in server http://127.0.0.1:18613.
    /// </summary>
    public class EnvLocal : GlobalEnv
    {
        private static string Url => DataAccessContractHandler.ReadConfig("serverUrl", null).Payload;

        public string ServerUrl => Url;

        public string AliYunUrl => Url;

        public string Bucket => "local";

        public string ShopPubGateWayUrl => Url;

        public string AliOssUrl => Url + "/";
    }
}
