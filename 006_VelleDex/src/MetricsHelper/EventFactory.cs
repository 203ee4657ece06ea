/*
 * Builds the two telemetry events, DeviceStatus and ItemLoaded, by pairing an event name from
 * Constants.EventNames with an anonymous object holding the values. The nested constant classes
 * spell the same member names as strings, but the factory methods write the anonymous members by
 * hand rather than using those constants, so a renamed field has to be changed in both places.
 */
using Newtonsoft.Json.Linq;

namespace VelleDex.MetricsHelper
{
    public class EventFactory
    {
        // Item行事件变量常量类
        public static class Constants
        {
            // 事件名称常量
            public static class EventNames
            {
                public const string DeviceStatus = "DeviceStatus";
                public const string ItemLoaded = "ItemLoaded";
            }

            // Item行事件变量名常量类，用于存储事件元数据中变量的名称
            public static class ItemLoadVariableNames
            {
                // 与事件值关联的问题 ID，最终判定出上一个判定项
                public const string issueId = "issueId";
                // 与进行的操作类型关联的操作，user_initiated(用户主动操作) issue_initiated(问题主动找寻)
                public const string action = "action";
                // 与执行的操作或事件关联的参数，不允许被修改
                public const string param = "param";
                // 与输入对象相关联的设备类型，I.e. audio, camera, touchpad
                public const string ItemParent = "ItemParent";
            }

            /// <summary>
            /// Field names for DeviceStatus; note IssueID and Param here against issueId and param
            /// in ItemLoadVariableNames, so the two events do not share key casing.
            /// </summary>
            public static class ItemVariableNames
            {
                // 已加载的和已解决问题/已解决系统关联的项名称，比如（audio device missing/camera driver error/install camera driver/resume camera service）
                public const string ItemName = "ItemName";
                // 与输入对象相关联的设备类型，I.e. audio, camera, touchpad
                public const string ItemParent = "ItemParent";
                // 已附加与数值关联的名称，如Missing/error/install success/failed/noraml
                public const string ItemValue = "ItemValue";
                // 与检测和相应行为相关的问题 ID
                public const string IssueID = "IssueID";
                // 与与项目关联的附加值(url link中的参数)相关联的目标 如Confirm command/click area
                public const string Param = "Param";
                // 与进程相关的标识符
                public const string AppSessionID = "AppSessionID";
            }
        }

        // 创建DeviceStatus事件
        public static UserEventObject CreateDeviceStatusEvent(
            string itemName, // 已加载的和已解决问题/已解决系统关联的项名称
            string itemValue, // 已附加与数值关联的名称，如Missing/error/install success/failed/noraml
            string itemParent, // 与输入对象相关联的设备类型
            string issueID, // 与检测和相应行为相关的问题 ID
            string param, // 与与项目关联的附加值(url link中的参数)相关联的目标 如Confirm command/click area
            string appSessionID // 与进程相关的标识符
        )
        {
            // The anonymous object's property names match ItemVariableNames exactly, including the
            // casing of IssueID and AppSessionID.
            var deviceStatusEvent = new UserEventObject(
                Constants.EventNames.DeviceStatus,  // 直接使用 EventNames
                new
                {
                    ItemName = itemName,
                    ItemValue = itemValue,
                    ItemParent = itemParent,
                    IssueID = issueID,
                    Param = param,
                    AppSessionID = appSessionID
                }
            );

            return deviceStatusEvent;
        }

        // 创建ItemLoaded事件
        public static UserEventObject CreateItemLoadedEvent(
            string _issueId, // 与事件值关联的问题 ID，最终判定出上一个判定项
            string _action, // 与进行的操作类型关联的操作，user_initiated(用户主动操作) issue_initiated(问题主动找寻)
            string _param, // 与执行的操作或事件关联的参数，不允许被修改
            string _ItemParent // 与输入对象相关联的设备类型，I.e. audio, camera, touchpad
        )
        {
            // Here issueId, action and param are lower-camel while ItemParent keeps its capital,
            // matching ItemLoadVariableNames.
            var deviceStatusEvent = new UserEventObject(
                Constants.EventNames.ItemLoaded,  // 直接使用 EventNames
                new
                {
                    issueId = _issueId,
                    action = _action,
                    param = _param,
                    ItemParent = _ItemParent
                }
            );

            return deviceStatusEvent;
        }
    }
}
