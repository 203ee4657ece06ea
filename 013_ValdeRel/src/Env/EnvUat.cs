/*
 * Supplies fixed UAT endpoint and storage values as GlobalEnv members, each a constant string.
 */
namespace ValdeRel.Env
{
    public class EnvUat : GlobalEnv
    {
        public string ServerUrl => "https://paasuat.platform.example";

        /// <summary>
        /// Matches EnvProd's value, not the dev or test one.
        /// </summary>
        public string AliYunUrl => "https://smbfile.oss-cn-beijing.aliyuncs.com";

        public string Bucket => "smbfileuat";

        public string ShopPubGateWayUrl => "https://uat-shop-pub-gateway.platform.example";
        public string AliOssUrl => "https://smbfile.files.example/";
    }
}
