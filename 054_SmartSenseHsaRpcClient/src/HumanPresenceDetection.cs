using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SmartSenseHsaRpcClient;

/// <summary>
/// Public client of the HPD sensor service: one native client handle per instance, through the binding
/// NativeWrap chose; native failures throw Win32Exception; SettingUpdated carries the settings read
/// again after the service signals a change.
/// </summary>
public sealed class HumanPresenceDetection : IDisposable
{
    private readonly NativeWrap.AbstractClient _client = NativeWrap.ActualClient;
    private IntPtr _handle;

    public event EventHandler<HumanPresenceDetectionSetting> SettingUpdated;

    public HumanPresenceDetection()
    {
        _client.HPDRpcClientInitialize(out _handle, OnSettingUpdated);
        _client.HPDRpcClientStartCallback(_handle);
    }

    public FeatureCapabilityType Capability
    {
        get
        {
            _client.GetHPDCapability(_handle, out var capability);
            return capability;
        }
    }

    public HumanPresenceDetectionSetting GetAllSetting()
    {
        _client.GetHPDVersion(_handle, out var version);
        _client.GetHPDAllSettingV2(_handle, out var capacity, out var sensorType, out var approachEnabled, out var approachDistance,
            out var approachAutoAdjust, out var leaveEnabled, out var leaveWaitTime, out var leaveCameraAssist, out var leaveDistance,
            out var leaveAutoAdjust, out var videoAutoPauseResume, out var faceIdRegistered, out var yogaMode);
        return new HumanPresenceDetectionSetting
        {
            Capacity = capacity != 0,
            SensorType = (SensorType)sensorType,
            ApproachEnabled = approachEnabled != 0,
            ApproachDistance = (ApproachDistanceType)approachDistance,
            ApproachDistanceAutoAdjust = approachAutoAdjust != 0,
            PresenceLeaveEnabled = leaveEnabled != 0,
            PresenceLeaveWaitTime = leaveWaitTime,
            PresenceLeaveCameraAssist = leaveCameraAssist != 0,
            PresenceLeaveDistance = (PresenceLeaveDistanceType)leaveDistance,
            PresenceLeaveDistanceAutoAdjust = leaveAutoAdjust != 0,
            VideoAutoPauseResumeEnabled = videoAutoPauseResume != 0,
            FaceIdRegistered = faceIdRegistered != 0,
            VideoAutoPauseResumeVersion = version,
            EnabledYogaMode = (YogaModeType)yogaMode,
        };
    }

    public void ResetAllSetting() => _client.ResetHPDAllSetting(_handle);
    public void SetApproachEnabled(bool enabled) => _client.SetHPDApproachEnabled(_handle, enabled);
    public void SetApproachDistance(ApproachDistanceType distance) => _client.SetHPDApproachDistance(_handle, distance);
    public void SetApproachDistanceAutoAdjust(bool enabled) => _client.SetHPDApproachDistanceAutoAdjust(_handle, enabled);
    public void SetPresenceLeaveEnabled(bool enabled) => _client.SetHPDPresenceLeaveEnabled(_handle, enabled);
    public void SetPresenceLeaveWaitTime(uint waitTime) => _client.SetHPDPresenceLeaveWaitTime(_handle, waitTime);
    public void SetPresenceLeaveCameraAssist(bool enabled) => _client.SetHPDPresenceLeaveCameraAssist(_handle, enabled);
    public void SetPresenceLeaveDistance(PresenceLeaveDistanceType distance) => _client.SetHPDPresenceLeaveDistance(_handle, distance);
    public void SetPresenceLeaveDistanceAutoAdjust(bool enabled) => _client.SetHPDPresenceLeaveDistanceAutoAdjust(_handle, enabled);
    public void SetVideoAutoPauseResume(bool enabled) => _client.SetHPDVideoAutoPauseResume(_handle, enabled);
    public void SetEnabledYogaMode(YogaModeType yogaMode) => _client.SetHPDEnabledYogaModeV2(_handle, yogaMode);

    /// <summary>Forwards one JSON request to the service and returns its JSON reply (UTF-8 both ways).</summary>
    public unsafe string HandleRequest(string request)
    {
        string reply = null;
        _client.HandleNativeRequest(_handle, Encoding.UTF8.GetBytes(request), (data, length) =>
            reply = Encoding.UTF8.GetString(data, length));
        return reply;
    }

    private void OnSettingUpdated()
    {
        var handler = SettingUpdated;
        if (handler != null)
        {
            handler(this, GetAllSetting());
        }
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero)
        {
            _client.HPDRpcClientStopCallback(_handle);
            _client.HPDRpcClientClose(_handle);
            _handle = IntPtr.Zero;
        }
    }
}
