/*
 * Logger names passed as the first argument to the Log methods; Log2SE puts the chosen name in
 * brackets in each message, giving for example "[WMDLOG][INFO][Interface]".
 */
namespace QUAVAREN.WMD.Logger
{
    public class Loggers
    {
        public const string Common = "Common";//通用
        public const string WifiOperators = "WifiOperator";//基站数据记录
        public const string PriorityManager = "PriorityManager";//优先级记录
        public const string Exception = "Exception";//异常
        public const string Special = "Special";//特殊
        public const string Service = "Service";//服务
        public const string Interface = "Interface";//接口
    }
}
