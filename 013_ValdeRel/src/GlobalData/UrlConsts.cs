/*
 * Relative endpoint paths that GlobalSetting.GetConstUrl can append to an environment base URL.
 * Each one begins with a slash.
 */
using ValdeRel.Env;

namespace ValdeRel.GlobalData
{
    public class UrlConsts
    {
        public const string BuryAccess = "/log-server/access";

        public const string BuryStayTime = "/log-server/stayTime";

        public const string ApplyDownloadPath = "/enterprise-server/softwareShop/v2/getSyncApplyDownloadPath";

        public const string DCDeployLocallyPath = "/chatbot-server/modelCheck/getDCDeployLocally";

        public const string GetActivityDialogList = "/chatbot-server/guide/getActivityDialogList";
    }
    
}
