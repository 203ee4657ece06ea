/*
 * Supplies fixed development endpoint and storage values as GlobalEnv members; each property
 * returns a constant string.
 */
namespace ValdeRel.Env
{
    public class EnvDev : GlobalEnv
    {
        public string ServerUrl => "https://paastest.platform.example";

        public string AliYunUrl => "https://smbfiletest.oss-cn-beijing.aliyuncs.com";

        /// <summary>
        /// Only the bucket differs from EnvTest.
        /// </summary>
        public string Bucket => "smbfiledev";

        public string ShopPubGateWayUrl => "https://test-shop-pub-gateway.platform.example";
        public string AliOssUrl => "https://smbfile.oss-cn-beijing.aliyuncs.com/";
    }
}
