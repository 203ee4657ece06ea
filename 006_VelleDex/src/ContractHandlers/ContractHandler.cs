/*
 * Declares JSON data shapes for issue detection, fix requests and results, issue records, notice
 * policies, and device and process details, each mapping properties to explicit key names, plus
 * tables that sort issue id strings into categories. IssueConstants holds overlapping static id
 * arrays. Its Is* methods test exact, case-sensitive membership, and GetIssueType checks the
 * device, system, settings and user-behavior lists in that order to pick a category word.
 * IssueConstants.Get and ContractConstants.Get cache an instance built on first read, which
 * carries values that exist only on an instance. EventBase gives system and issue events shared
 * identity, time, priority and metadata fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.SerializeUtil;
using VelleDex.Config;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace VelleDex.ContractHandlers
{
    /// <summary>
    /// Identifies a process by id, display name and executable name, with the same keys as
    /// ProcessInfo; ProcessId is carried as a string, so no numeric parsing happens here.
    /// </summary>
    public class AppInformation : Serialization<AppInformation>
    {
        [JsonProperty("ProcessId")]
        public string ProcessId { get; set; }

        [JsonProperty("AppName")]
        public string AppName { get; set; }

        [JsonProperty("AppExeName")]
        public string AppExeName { get; set; }
    }

    public class FixResponse : Serialization<FixResponse>
    {
        [JsonProperty("NotificationId")]
        public string NotificationId { get; set; }

        [JsonProperty("IssueId")]
        public string IssueId { get; set; }

        /// <summary>
        /// Result is a bare int code and ErrorMessage free text; nothing in this class ties the two
        /// together.
        /// </summary>
        [JsonProperty("Result")]
        public int Result { get; set; }

        [JsonProperty("ErrorMessage")]
        public string ErrorMessage { get; set; }
    }

    public class FeatureSetInfo : Serialization<FeatureSetInfo>
    {
        /// <summary>
        /// Unlike most types here, the JSON key is lower-case "enable", and the flag is an int
        /// rather than a bool.
        /// </summary>
        [JsonProperty("enable")]
        public int Enable { get; set; }
    }

    public class IssueDetectReponse : Serialization<IssueDetectReponse>
    {
        [JsonProperty("DetectStatus")]
        public string DetectStatus { get; set; }

        [JsonProperty("DetectedIssueInfo")]
        public DetectedIssue DetectedIssueInfo { get; set; }

        /// <summary>
        /// Maps the raw DetectStatus string onto the enum and never throws: null or empty text
        /// returns DetectionError, a name that parses returns its member, and any other text also
        /// returns DetectionError.
        /// </summary>
        public DetectStatus GetDetectStatusEnum()
        {
            if (string.IsNullOrEmpty(DetectStatus))
            {
                return ContractHandlers.DetectStatus.DetectionError;
            }
            // Enum.TryParse is called without ignoreCase, so the text must match a member name's
            // casing exactly; a differently cased name takes the DetectionError fallback below.
            if(Enum.TryParse<DetectStatus>(DetectStatus, out var status))
            {
                return status;
            }
            return ContractHandlers.DetectStatus.DetectionError;
        }
    }

    public class IssueDetectRequest : Serialization<IssueDetectRequest>
    {
        [JsonProperty("EventSrc")]
        public string EventSrc { get; set; }

        [JsonProperty("EventParameter")]
        public string EventParameter { get; set; }
    }

    /// <summary>
    /// Date and Size stay plain strings as received; no date or number parsing is done here.
    /// </summary>
    public class DriverUpdateInformation : Serialization<DriverUpdateInformation>
    {
        [JsonProperty("DeviceType")]
        public string DeviceType { get; set; }

        [JsonProperty("Date")]
        public string Date { get; set; }

        [JsonProperty("Size")]
        public string Size { get; set; }

        [JsonProperty("PackageDesc")]
        public string PackageDesc { get; set; }

        [JsonProperty("PackageId")]
        public string PackageId { get; set; }
    }

    /// <summary>
    /// Uses camelCase JSON keys and lower-case property names. hardwareId has no initializer, so it
    /// is null when the key is absent from the JSON.
    /// </summary>
    public class DeviceIssueinfo : Serialization<DeviceIssueinfo>
    {
        [JsonProperty("deviceType")]
        public string deviceType { get; set; }

        [JsonProperty("name")]
        public string name { get; set; }

        [JsonProperty("driverVersion")]
        public string driverVersion { get; set; }

        [JsonProperty("problem")]
        public string problem { get; set; }

        [JsonProperty("hardwareId")]
        public List<string> hardwareId { get; set; }

        [JsonProperty("problemCode")]
        public string problemCode { get; set; }
    }

    public class ProcessInfo : Serialization<ProcessInfo>
    {
        [JsonProperty("ProcessId")]
        public string ProcessId { get; set; }

        [JsonProperty("AppName")]
        public string AppName { get; set; }

        [JsonProperty("AppExeName")]
        public string AppExeName { get; set; }
    }

    /// <summary>
    /// The nested process details are read from the "ProcessInfo" key even though the property is
    /// named processInfo; IsSupportCameraAdvancedFeature is an int flag, not a bool.
    /// </summary>
    public class CameraOccpiedInformation : Serialization<CameraOccpiedInformation>
    {
        [JsonProperty("IsSupportCameraAdvancedFeature")]
        public int IsSupportCameraAdvancedFeature { get; set; }

        [JsonProperty("ProcessInfo")]
        public ProcessInfo processInfo { get; set; }
    }

    /// <summary>
    /// Pairs the speaker and microphone names with the nested ProcessInfo read from the
    /// "ProcessInfo" key.
    /// </summary>
    public class AudioIssueInfo : Serialization<AudioIssueInfo>
    {
        [JsonProperty("SpeakerName")]
        public string SpeakerName { get; set; }

        [JsonProperty("MicrophoneName")]
        public string MicrophoneName { get; set; }

        [JsonProperty("ProcessInfo")]
        public ProcessInfo processInfo { get; set; }
    }

    public class TouchPadIssueInfo : Serialization<TouchPadIssueInfo>
    {
        [JsonProperty("OsDisable")]
        public bool OsDisable { get; set; }

        [JsonProperty("EmdriverDisable")]
        public bool EmdriverDisable { get; set; }
    }

    /// <summary>
    /// The static id arrays overlap on purpose of lookup: for example "camera_driver_missing" is in
    /// both DeviceIssueIds and DriverMissingIssueIds, so one id can answer true to several Is*
    /// checks.
    /// </summary>
    public sealed class IssueConstants
    {
        // 不要get set
        public static string[] DeviceIssueIds = {
            "camera_driver_missing",
            "camera_device_exclamation",
            "camera_driver_disable",
            "audio_device_exclamation",
            "audio_driver_missing",
            "audio_driver_disable",
            "touchpad_driver_disable",
            "touchpad_driver_exclamation",
            "touchpad_driver_missing"
        };

        /// <summary>
        /// Contains "common_driver_missing", which no classification list has, so GetIssueType
        /// returns false with "unknown" for it while IsNeedUpdateDriverIssue returns true.
        /// </summary>
        public static string[] DriverMissingIssueIds =
        {
            "camera_driver_missing",
            "audio_driver_missing",
            "touchpad_driver_missing",
            "common_driver_missing"
        };

        /// <summary>
        /// Holds the device-exclamation ids; together with DriverMissingIssueIds it forms the whole
        /// set IsNeedUpdateDriverIssue accepts.
        /// </summary>
        public static string[] DriverYellowMarkIssueIds =
        {
            "camera_device_exclamation",
            "audio_device_exclamation",
            "touchpad_driver_exclamation"
        };


        /// <summary>
        /// Read by IsSystemIssue. "touchpad_service_stop" (TouchPad_Service_Stop) is not listed
        /// here, so GetIssueType reports it as "unknown".
        /// </summary>
        public static string[] SystemIssueIds =
        {
            "audio_service_stop",
            "camera_service_stop"
        };

        public static string[] SettingsIssueIds =
        {
            "camera_privacy_disable",
            "camera_basic_issue",
            "audio_privacy_disable",
            "audio_using_virtualdevice",
            "audio_spk_mic_not_same_device",
            "audio_not_latest_plugin_device",
            "audio_using_internal_device",
            "audio_multi_spks_or_mics",
            "touchpad_disable"
        };

        public static string[] UserBehaviorIssueIds =
        {
            "camera_shutter_off",
            "camera_device_occupied"
        };

        /// <summary>
        /// All three ids are also in DeviceIssueIds, so they classify as "driver", yet
        /// IsNeedUpdateDriverIssue returns false for them.
        /// </summary>
        public static string[] DriverDisableIds =
        {
            "camera_driver_disable",
            "touchpad_driver_disable",
            "audio_driver_disable"
        };

        /// <summary>
        /// Both ids are also in SettingsIssueIds.
        /// </summary>
        public static string[] AudioIssueIds =
        {
            "audio_privacy_disable",
            "audio_using_virtualdevice"
        };

        /// <summary>
        /// Spans two categories: the shutter and occupied ids are in UserBehaviorIssueIds, and the
        /// privacy and basic ids are in SettingsIssueIds.
        /// </summary>
        public static string[] CameraIssueIds = new string[]
        {
            "camera_shutter_off",
            "camera_device_occupied",
            "camera_privacy_disable",
            "camera_basic_issue"
        };

        /// <summary>
        /// Holds the same four ids as the private NoShowingIssueIds, but they are separate arrays,
        /// so editing one does not change the other.
        /// </summary>
        public static string[] AudioFeatureIssueIds =
        {
            "audio_spk_mic_not_same_device",
            "audio_not_latest_plugin_device",
            "audio_using_internal_device",
            "audio_multi_spks_or_mics"
        };

        /// <summary>
        /// Private and read only by IsNoShowingIssue.
        /// </summary>
        private static string[] NoShowingIssueIds =
        {
            "audio_spk_mic_not_same_device",
            "audio_not_latest_plugin_device",
            "audio_using_internal_device",
            "audio_multi_spks_or_mics",
        };

        public static string[] TouchpadIssueIds =
       {
            "touchpad_disable",
       };

        /// <summary>
        /// Backing field for Get; it stays null until Get is first read.
        /// </summary>
        private static IssueConstants issueIdConstants;
        /// <summary>
        /// Builds the instance on first read, sets DeviceType_Camera and DeviceType_Audio on it,
        /// stores it, and returns the stored instance on later reads.
        /// </summary>
        public static IssueConstants Get
        {
            get
            {
                // The field is copied to a local, so the null check and the return use the same
                // reference.
                var localRef = issueIdConstants;
                if (localRef == null)
                {
                    localRef = new IssueConstants();
                    localRef.DeviceType_Camera = "camera";
                    localRef.DeviceType_Audio = "audio";
                    issueIdConstants = localRef;
                }
                return localRef;
            }
        }

        /// <summary>
        /// Like the other Is* checks, this uses ordinal string ==, so "Audio_Service_Stop" does not
        /// match "audio_service_stop", and a null issueId returns false.
        /// </summary>
        public static bool IsSystemIssue(string issueId)
        {
            foreach (string issue in SystemIssueIds)
            {
                if (issue == issueId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive prefix test, tried in the order camera, audio, touchpad: for example
        /// "AudioScan" gives "audio" and "keyboard" gives "unknown". A null modulename throws
        /// NullReferenceException at the first StartsWith call.
        /// </summary>
        public static string GetDeviceTypeFromModuleName(string modulename)
        {
            if (modulename.StartsWith("camera", StringComparison.OrdinalIgnoreCase))
            {
                return "camera";
            }
            else if (modulename.StartsWith("audio", StringComparison.OrdinalIgnoreCase))
            {
                return "audio";
            }
            else if (modulename.StartsWith("touchpad", StringComparison.OrdinalIgnoreCase))
            {
                return "touchpad";
            }
            return "unknown";
        }

        public static bool IsDeviceIssue(string issueId)
        {
            foreach (string issue in DeviceIssueIds)
            {
                if (issue == issueId)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsSettingsIssue(string issueId)
        {
            foreach (string issue in SettingsIssueIds)
            {
                if(issue == issueId)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsUserBehaviorIssue(string issueId)
        {
            foreach (string issue in UserBehaviorIssueIds)
            {
                if (issue == issueId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first list that matches decides the result. For example, "audio_service_stop" gives
        /// true and "service", while an id in no list gives false and "unknown"; issueType is
        /// assigned on every path, as an out parameter requires.
        /// </summary>
        public static bool GetIssueType(string issueId, out string issueType)
        {
            bool ret = true;
            if(IsDeviceIssue(issueId))
            {
                issueType = "driver";
            }
            else if (IsSystemIssue(issueId))
            {
                issueType = "service";
            }
            else if (IsSettingsIssue(issueId))
            {
                issueType = "settings";
            }
            else if (IsUserBehaviorIssue(issueId))
            {
                issueType = "user behavior";
            }
            else
            {
                ret = false;
                issueType = "unknown";
            }
            return ret;
        }

        /// <summary>
        /// True only for the four ids in NoShowingIssueIds, using exact, case-sensitive matching.
        /// </summary>
        public static bool IsNoShowingIssue(string issueId)
        {
            foreach(var it in NoShowingIssueIds)
            {
                if(it == issueId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True for a missing-driver or yellow-mark id, for example "audio_driver_missing" or
        /// "touchpad_driver_exclamation"; disabled-driver ids such as "camera_driver_disable"
        /// return false.
        /// </summary>
        public static bool IsNeedUpdateDriverIssue(string issueId)
        {
            foreach(var issue in DriverMissingIssueIds)
            {
                if(issue == issueId)
                {
                    return true;
                }
            }

            foreach (var issue in DriverYellowMarkIssueIds)
            {
                if (issue == issueId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// These two are assigned only inside Get; an instance made with new IssueConstants()
        /// leaves them null.
        /// </summary>
        public string DeviceType_Camera { get; private set; }
        public string DeviceType_Audio { get; private set; }

        /// <summary>
        /// The static id strings repeat the literals used in the arrays above, so changing a value
        /// here does not update the arrays, and the reverse is also true.
        /// </summary>
        public static string Camera_Service_Stop { get; private set; } = "camera_service_stop";
        public static string Camera_Shutter_Off { get; private set; } = "camera_shutter_off";
        public static string Camera_Driver_Disable { get; private set; } = "camera_driver_disable";
        public static string Camera_Device_Occupied { get; private set; } = "camera_device_occupied";
        public static string Camera_Driver_Missing { get; private set; } = "camera_driver_missing";
        public static string Camera_Device_Exclamation { get; private set; } = "camera_device_exclamation";
        public static string Camera_Privacy_Disable { get; private set; } = "camera_privacy_disable";
        /// <summary>
        /// Unlike its static siblings, this is an instance property, so it can only be reached
        /// through an instance such as IssueConstants.Get.
        /// </summary>
        public string Camera_Basic_Issue { get; private set; } = "camera_basic_issue";


        public static string Audio_Driver_Missing { get; private set; } = "audio_driver_missing";
        public static string Audio_Device_Exclamation { get; private set; } = "audio_device_exclamation";
        public static string Audio_Driver_Disable { get; private set; } = "audio_driver_disable";
        public static string Audio_Service_Stop { get; private set; } = "audio_service_stop";
        public static string Audio_Privacy_Disable { get; private set; } = "audio_privacy_disable";
        public static string Audio_Using_VirtualDevice { get; private set; } = "audio_using_virtualdevice";
        public static string Audio_Spk_Mic_Not_Same_Device { get; private set; } = "audio_spk_mic_not_same_device";
        public static string Audio_Not_Latest_Plugin_Device { get; private set; } = "audio_not_latest_plugin_device";
        public static string Audio_Using_Internal_DEVICE { get; private set; } = "audio_using_internal_device";
        public static string Audio_Multi_Spks_Or_Mics { get; private set; } = "audio_multi_spks_or_mics";

        /// <summary>
        /// Also an instance property, initialised on every instance rather than being set in Get.
        /// </summary>
        public string DeviceType_TouchPad { get; private set; } = "touchpad";
        public static string TouchPad_Driver_Disable { get; private set; } = "touchpad_driver_disable";
        public static string TouchPad_Driver_Exclamation { get; private set; } = "touchpad_driver_exclamation";
        public static string TouchPad_Driver_Missing { get; private set; } = "touchpad_driver_missing";
        public static string TouchPad_Service_Stop { get; private set; } = "touchpad_service_stop";
        public static string TouchPad_Disable { get; private set; } = "touchpad_disable";
    }

    public sealed class ContractConstants
    {
        /// <summary>
        /// Event source names are kept as plain strings; the private setters mean only this class
        /// can change them.
        /// </summary>
        public static string EventSource_APP_LAUNCH { get; private set; } = "AppLaunch";
        public static string EventSource_APP_EXIT { get; private set; } = "AppExit";
        public static string EventSource_ScheduledScan { get; private set; } = "ScheduledScan";
        public static string EventSource_Manual { get; private set; } = "Manual";
        public static string EventSource_UserLogin { get; private set; } = "UserLogin";
        public static string EventSource_S3Resume { get; private set; } = "S3Resume";

        public static string GenericNoticeItemName = "{74484FDC-8A1D-4059-A8DE-859C2F75C9E0}";
        public static string NoticeCategory_Applications = "Applications";
        public static string NoticeCategory_Services = "Services";
        public static string NoticeCategory_Drivers = "Drivers";

        private static ContractConstants contractConstants;
        /// <summary>
        /// Built on first read with the contract name, version and three command names, stored, and
        /// then returned as is on later reads.
        /// </summary>
        public static ContractConstants Get
        {
            get
            {
                var localRef = contractConstants;
                if (localRef == null)
                {
                    localRef = new ContractConstants();
                    localRef.ContractName = "Vantage.MachineFixSystem";
                    localRef.ContractVersion = "1.0.0.0";
                    localRef.CommandNameIssueFixRequest = "Issue-Fix-Request";
                    localRef.CommandNameUpdateIssueFixResult = "Update-Issue-Fix-Result";
                    localRef.CommandNameFeatureSet = "Feature-Set";
                    contractConstants = localRef;
                }
                return localRef;
            }
        }

        /// <summary>
        /// These are set only in Get; a directly constructed instance leaves them null.
        /// </summary>
        public string ContractName { get; private set; }
        public string ContractVersion { get; private set; }
        public string CommandNameIssueFixRequest { get; private set; }
        public string CommandNameUpdateIssueFixResult { get; private set; }
        public string CommandNameFeatureSet { get; private set; }

        /// <summary>
        /// Both fields name the same key: the first includes the HKEY_LOCAL_MACHINE hive prefix and
        /// the second is relative to that hive, so they must be changed together.
        /// </summary>
        public string MFScanRegPath = "HKEY_LOCAL_MACHINE\\Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Scan";
        public string MFScanRegKey = "Software\\Evritra\\VantageService\\AddinData\\CalmeZo\\Scan";
    }

    public class DetectedIssue : Serialization<DetectedIssue>
    {
        [JsonProperty("IssueId")]
        public string IssueId { get; set; }

        [JsonProperty("IssueData")]
        public string IssueData { get; set; }
    }

    /// <summary>
    /// Not a Serialization subclass, unlike its neighbours. issuecount, Issues and IssuesList are
    /// independent properties, and none is computed from the others.
    /// </summary>
    public class DetectionResult
    {
        public string ModuleName { get; set; }
        public bool Success { get; set; }
        public int issuecount { get; set; }
        public DetectedIssue Issues { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime ScanTime { get; set; }
        public DateTime ReportTime { get; set; }
        public string TriggerEventName { get; set; }
        public string TriggerEventMetaData { get; set; }

        public List<DetectedIssue> IssuesList { get; set; }
    }

    public abstract class EventBase
    {
        /// <summary>
        /// Values of EventType: system events (logon, resume), the events started by the addin itself (start, manual
        /// scan), app launch and exit, and issues detected.
        /// </summary>
        public static class EventTypes
        {
            public const int SYSTEM_EVENT_TYPE = 1;
            public const int STARTUP_EVENT_TYPE = 2;
            public const int APP_EVENT_TYPE = 3;
            public const int ISSUE_EVENT_TYPE = 1001;
        }

        public string EventId { get; set; }
        public string EventName { get; set; }
        public int EventType { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Priority defaults to 1 and Metadata starts as an empty dictionary, so a new event never
        /// has null metadata; Timestamp stays DateTime.MinValue until it is set.
        /// </summary>
        public int Priority { get; set; } = 1;
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Adds no members; events are distinguished only by runtime type and EventType.
    /// </summary>
    public class SystemEvent : EventBase { }

    public class IssueNotifyEvent : EventBase { }


    /// <summary>
    /// UserChoice and IssueData are opaque strings carried along with the notification and issue
    /// ids.
    /// </summary>
    public class FixRequest : Serialization<FixRequest>
    {
        [JsonProperty("NotificationId")]
        public string NotificationId { get; set; }

        [JsonProperty("IssueId")]
        public string IssueId { get; set; }

        [JsonProperty("IssueData")]
        public string IssueData { get; set; }

        [JsonProperty("UserChoice")]
        public string UserChoice { get; set; }
    }

    /// <summary>
    /// Has the same keys and types as FixResponse; FixResultFromModule below drops NotificationId.
    /// </summary>
    public class FixResult : Serialization<FixResult>
    {
        [JsonProperty("NotificationId")]
        public string NotificationId { get; set; }

        [JsonProperty("IssueId")]
        public string IssueId { get; set; }

        [JsonProperty("Result")]
        public int Result { get; set; }

        [JsonProperty("ErrorMessage")]
        public string ErrorMessage { get; set; }
    }

    public class FixResultFromModule : Serialization<FixResultFromModule>
    {
        [JsonProperty("IssueId")]
        public string IssueId { get; set; }

        [JsonProperty("Result")]
        public int Result { get; set; }

        [JsonProperty("ErrorMessage")]
        public string ErrorMessage { get; set; }
    }

    public class IssueNotification : Serialization<IssueNotification>
    {
        [JsonProperty("NotificationId")]
        public string NotificationId { get; set; }

        [JsonProperty("IssueId")]
        public string IssueId { get; set; }

        [JsonProperty("IssueData")]
        public string IssueData { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }
    }

    /// <summary>
    /// The DateTime fields become DateTime.MinValue when their keys are missing from the JSON, and
    /// Status is a bare int code.
    /// </summary>
    public class IssueInformation : Serialization<IssueInformation>
    {
        [JsonProperty("NotificationId")]
        public string NotificationId { get; set; }

        [JsonProperty("IssueId")]
        public string IssueId { get; set; }

        [JsonProperty("DeviceType")]
        public string DeviceType { get; set; }

        [JsonProperty("Severity")]
        public string Severity { get; set; }

        [JsonProperty("IssueData")]
        public string IssueData { get; set; }

        [JsonProperty("CreatedTime")]
        public DateTime CreatedTime { get; set; }

        [JsonProperty("UpdatedTime")]
        public DateTime UpdatedTime { get; set; }

        [JsonProperty("FixStartTime")]
        public DateTime FixStartTime { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }

        [JsonProperty("UserChoice")]
        public string UserChoice { get; set; }
    }

    /// <summary>
    /// A reduced form of IssueInformation that adds IssueType and drops the notification id, data,
    /// update and fix times, and user choice.
    /// </summary>
    public class IssueInformationLite : Serialization<IssueInformationLite>
    {
        [JsonProperty("IssueId")]
        public string IssueId { get; set; }

        [JsonProperty("DeviceType")]
        public string DeviceType { get; set; }

        [JsonProperty("IssueType")]
        public string IssueType { get; set; }

        [JsonProperty("CreatedTime")]
        public DateTime CreatedTime { get; set; }

        [JsonProperty("Status")]
        public int Status { get; set; }
    }

    public class IssueFixAverageTime : Serialization<IssueFixAverageTime>
    {
        [JsonProperty("AverageTime")]
        public double AverageTime { get; set; }

        [JsonProperty("Count")]
        public int Count { get; set; }
    }

    /// <summary>
    /// Category and Name together select one policy, matching the composite primary key used by
    /// NoticePolicyRepository.
    /// </summary>
    public class GetNoticePolicyRequest : Serialization<GetNoticePolicyRequest>
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Lower-case JSON keys; NotifyLevel is an int stored unchanged in the NotifyLevel column.
    /// </summary>
    public class NoticePolicy : Serialization<NoticePolicy>
    {
        [JsonProperty("category")]
        public string Category { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("notifylevel")]
        public int NotifyLevel { get; set; }
    }

}
