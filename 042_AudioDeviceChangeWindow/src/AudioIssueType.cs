namespace AudioDeviceChangeWindow
{
    /// <summary>
    /// The audio issue a popup tells of: speaker and microphone on different devices, a newer plugged-in device not in
    /// use (both, speaker or microphone), or the internal device in use (both, speaker or microphone).
    /// </summary>
    public enum AudioIssueType
    {
        Audio_Spk_Mic_Not_Same_Device,
        Audio_Not_Latest_Plugin_Device,
        Audio_Not_Latest_Plugin_Device_Speaker,
        Audio_Not_Latest_Plugin_Device_Mic,
        Audio_Using_Internal_Audio,
        Audio_Using_Internal_Speaker,
        Audio_Using_Internal_Mic
    }
}
