/*
 * Supplies fixed production endpoint and storage values as GlobalEnv members, each a constant
 * string.
 */
namespace ValdeRel.Env
{
    public class EnvProd : GlobalEnv
    {
        public string ServerUrl => "https://paas.vendor.example";

        public string AliYunUrl => "https://smbfile.oss-cn-beijing.aliyuncs.com";

        public string Bucket => "smbfile";

        public string ShopPubGateWayUrl => "https://shop-pub-gateway.platform.example";
        /// <summary>
        /// Ends with a slash, unlike AliYunUrl.
        /// </summary>
        public string AliOssUrl => "https://smbfile.files.example/";
    }
}
