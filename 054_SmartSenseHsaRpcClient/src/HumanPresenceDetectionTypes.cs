using System;

namespace SmartSenseHsaRpcClient;

/// <summary>Features the sensor reports (GetHPDCapability, 64 bits of flags).</summary>
[Flags]
public enum FeatureCapabilityType : ulong
{
    None = 0,
    Approach = 1,
    PresenceLeave = 2,
    VideoAutoPauseResume = 4,
    YogaMode = 8,
}

/// <summary>Kind of presence sensor; 4 is the vision DSP.</summary>
public enum SensorType : uint
{
    Nose = 1,
    CVD = 2,
    SensorTypeCVDSP = 4,
}

public enum ApproachDistanceType
{
    Near = 1,
    Middle = 2,
    Far = 3,
}

public enum PresenceLeaveDistanceType
{
    Near = 1,
    Middle = 2,
    Far = 3,
}

/// <summary>Lock delay steps after the user leaves (a CVD sensor has the fourth).</summary>
public enum PresenceLeaveWaitTimeType
{
    Fast = 0,
    Medium = 1,
    Slow = 2,
    Slowest = 3,
}

/// <summary>Device postures in which the sensor acts.</summary>
[Flags]
public enum YogaModeType : uint
{
    None = 0,
    Clamshell = 1,
    Laptop = 2,
    Tent = 4,
    Tablet = 8,
}

/// <summary>One reading of all the sensor's settings (GetHPDAllSettingV2).</summary>
public class HumanPresenceDetectionSetting
{
    public bool Capacity { get; set; }
    public SensorType? SensorType { get; set; }
    public bool? ApproachEnabled { get; set; }
    public ApproachDistanceType? ApproachDistance { get; set; }
    public bool? ApproachDistanceAutoAdjust { get; set; }
    public bool? PresenceLeaveEnabled { get; set; }
    public uint PresenceLeaveWaitTime { get; set; }
    public bool? PresenceLeaveCameraAssist { get; set; }
    public PresenceLeaveDistanceType? PresenceLeaveDistance { get; set; }
    public bool? PresenceLeaveDistanceAutoAdjust { get; set; }
    public bool? VideoAutoPauseResumeEnabled { get; set; }
    public bool? FaceIdRegistered { get; set; }
    public uint? VideoAutoPauseResumeVersion { get; set; }
    public YogaModeType? EnabledYogaMode { get; set; }
}
