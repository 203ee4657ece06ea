/*
 * Groups the contract-name and command-string constants for wireless, FPS, camera, Dolby and
 * adaptive refresh rate contracts, together with the JSON payload types those contracts exchange.
 * JsonProperty attributes fix the lowercase JSON keys, so renaming a C# property leaves the wire
 * format unchanged. Most payload types derive from the shared Serialization base; StepResult does
 * not and is serialized only inside DiagnoseAndFixResponse. Several types share the same JSON
 * shape, so the same text binds to any of them.
 */
using System.Collections.Generic;
using GarneVel.Addin ;
using Newtonsoft.Json;
using SerializeUtil = Evritra.VantageService.Utilities.SerializeUtil;

namespace SmartDisplayAddin
{
    public class SmartWirelessContract
    {
        /// <summary>
        /// Commands under this contract use the hyphenated form, such as "Get-RecoveryStatus", and
        /// must match the string exactly.
        /// </summary>
        public const string ContractName2 = "Vantage.SmartWireless";
        //WlanRecovery
        public const string GetRecoveryStatus = "Get-RecoveryStatus";
        public const string SetRecoveryStatus = "Set-RecoveryStatus";
        public const string DoRevokeAction = "Do-RevokeAction";
        public const string DoDiagnoseAndFix = "Do-DiagnoseAndFix";
        public const string GetDiagnoseAndFixStatus = "Get-DiagnoseAndFixStatus";
        //GameTool
        public const string StartGameTool = "Start-GameTool";
        public const string GetSwitchStatus = "Get-SwitchStatus";
        public const string SetSwitchStatus = "Set-SwitchStatus";
        public const string SetEnableSwitch = "Set-EnableSwitch";
        public const string GetWifiQuality = "Get-WifiQuality";
        public const string GetBoostAbility = "Get-BoostAbility";
        public const string GetBoostStatus = "Get-BoostStatus";
        public const string SetBoostStatus = "Set-BoostStatus";
        public const string GetWinAppList = "Get-WinAppList";
        public const string GetBoostAppList = "Get-BoostAppList";
        public const string GetAppIcon = "Get-AppIcon";
        public const string SetBoostApp = "Set-BoostApp";
        public const string GetBoostAppTime = "Get-BoostAppTime";
        public const string GetAutoBoostStatus = "Get-AutoBoostStatus";
        public const string SetAutoBoostStatus = "Set-AutoBoostStatus";
        public const string GetAutoBoostAppList = "Get-AutoBoostAppList";
    }

    public class SmartFpsContract
    {
        public const string ContractNameFPS = "Vantage.SmartFpsContract";
        public const string Initialize = "Initialize";
    }

    public class SECameraContract
    {
        public const string ContractNameCamera = "Vantage.SmartEngineCamera";
        public const string GetCameraAbility = "GetCameraAbility";
        public const string GetCameraState = "GetCameraState";
        public const string SetGlareState = "SetGlareState";
        public const string SetAvatarState = "SetAvatarState";
    }

    public class SEDolbyContract
    {
        public const string ContractNameDolby = "Vantage.SmartEngineDolby";
        public const string GetDolbyAbility = "GetDolbyAbility";
        public const string GetDolbyState = "GetDolbyState";
        public const string SetDolbyState = "SetDolbyState";
    }

    public class SEARRContract
    {
        public const string ContractNameARR = "Vantage.SmartEngineAdaptiveRefreshRate";
        public const string GetAbility = "GetAbility";
        /// <summary>
        /// These two values use lowercase with an underscore, unlike the other command strings.
        /// Requests must match that exact spelling.
        /// </summary>
        public const string get_arr = "get_arr";
        public const string set_arr = "set_arr";
    }

    /// <summary>
    /// This class declares no members of its own; whatever it serializes comes from its base type.
    /// </summary>
    [JsonObject]
    public class SmartDisplayResponse : SerializeUtil.Serialization<SmartDisplayResponse>
    {

    }

    /// <summary>
    /// A single entry in DiagnoseAndFixResponse.Steps. A serialized step looks like
    /// {"step":2,"result":true,"msgId":...,"undo":false}.
    /// </summary>
    [JsonObject]
    public class StepResult
    {
        [JsonProperty("step")]
        public int Step { get; set; }

        /// <summary>
        /// Because of JsonIgnore, Value is never written to or read from JSON; it exists only in
        /// memory.
        /// </summary>
        [JsonIgnore]
        public int Value { get; set; }

        [JsonProperty("result")]
        public bool Result { get; set; }

        [JsonProperty("msgId")]
        public string MessageId { get; set; }

        [JsonProperty("undo")]
        public bool Undo { get; set; }
    }

    [JsonObject]
    public class DiagnoseAndFixResponse : SerializeUtil.Serialization<DiagnoseAndFixResponse>
    {

        [JsonProperty("result")]
        public bool Result { get; set; }

        /// <summary>
        /// The list starts empty, so steps can be added without a null check. Newtonsoft by default
        /// adds deserialized items into this existing list, and JSON without a "steps" key leaves
        /// it empty.
        /// </summary>
        [JsonProperty("steps")]
        public List<StepResult> Steps { get; set; } = new List<StepResult>();

        /// <summary>
        /// This public field is excluded from JSON and starts as false.
        /// </summary>
        [JsonIgnore]
        public bool IsWorking = false;
    }

    /// <summary>
    /// SmartWirelessEventArgs and WiFiRecoveryStatusChangeEvent use these same two integer keys,
    /// "step" and "status".
    /// </summary>
    [JsonObject]
    public class SmartDisplayEventArgs : SerializeUtil.Serialization<SmartDisplayEventArgs>
    {

        [JsonProperty("step")]
        public int Step { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }
    }

    /// <summary>
    /// WiFiRecoveryNumEvent has the same keys and types: "status" as a string and "times" as an
    /// integer.
    /// </summary>
    [JsonObject]
    public class WiFiRecoveryStateResponse : SerializeUtil.Serialization<WiFiRecoveryStateResponse>
    {

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("times")]
        public int Times { get; set; }
    }

    [JsonObject]
    public class SmartAntennaAbilityResponse : SerializeUtil.Serialization<SmartAntennaAbilityResponse>
    {

        [JsonProperty("ability")]
        public int Ability { get; set; }
    }

    /// <summary>
    /// SmartAntennaEventArgs uses these same seven JSON keys. Its connect type property is named
    /// SAConnectType but still maps to "connecttype", so one JSON text fits both types.
    /// </summary>
    [JsonObject]
    public class SmartAntennaInfoResponse : SerializeUtil.Serialization<SmartAntennaInfoResponse>
    {

        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("connecttype")]
        public int Connecttype { get; set; }
        [JsonProperty("orientation")]
        public string Orientation { get; set; }
        [JsonProperty("topleft")]
        public string Topleft { get; set; }
        [JsonProperty("topright")]
        public string Topright { get; set; }
        [JsonProperty("bottomleft")]
        public string Bottomleft { get; set; }
        [JsonProperty("bottomright")]
        public string Bottomright { get; set; }
    }

    [JsonObject]
    public class SmartAntennaEventArgs : SerializeUtil.Serialization<SmartAntennaEventArgs>
    {

        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("connecttype")]
        public int SAConnectType { get; set; }
        [JsonProperty("orientation")]
        public string Orientation { get; set; }
        [JsonProperty("topleft")]
        public string Topleft { get; set; }
        [JsonProperty("topright")]
        public string Topright { get; set; }
        [JsonProperty("bottomleft")]
        public string Bottomleft { get; set; }
        [JsonProperty("bottomright")]
        public string Bottomright { get; set; }
    }

    [JsonObject]
    public class SmartAntennaScanOvertime : SerializeUtil.Serialization<SmartAntennaScanOvertime>
    {
        /// <summary>
        /// Here "status" is an integer, while the other antenna types carry it as a string.
        /// </summary>
        [JsonProperty("status")]
        public int Status { get; set; }
    }

    [JsonObject]
    public class WiFiRecoveryNumEvent : SerializeUtil.Serialization<WiFiRecoveryNumEvent>
    {

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("times")]
        public int Times { get; set; }
    }

    [JsonObject]
    public class SmartWirelessEventArgs : SerializeUtil.Serialization<SmartWirelessEventArgs>
    {

        [JsonProperty("step")]
        public int Step { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }
    }

    /// <summary>
    /// This type has no JsonObject attribute, but Newtonsoft serializes public properties by
    /// default, so "step" and "status" are still written under these keys.
    /// </summary>
    public class WiFiRecoveryStatusChangeEvent : SerializeUtil.Serialization<WiFiRecoveryStatusChangeEvent>
    {
        [JsonProperty("step")]
        public int Step { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }
    }
}
