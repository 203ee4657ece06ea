/*
 * Declares an eight-byte sequential interop struct and, in NorveFen, single-method callback
 * interfaces whose implementers receive a string, an int state, a BssNetworkInfo, a log level with
 * text, or nothing.
 */
using System;
using System.Runtime.InteropServices;
namespace NativeSupport
{
    /// <summary>
    /// Size = 8 equals the one Int64 field, so the struct has no trailing padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct LanguageSupport
    {
        private Int64 LanguageID;
    }
}
namespace NorveFen
{
    public interface IPriorityBoostProcessChangedHandler
    {
        void OnBoostProcessChangedHandler(string winapplist);
    }
    public interface IWifiCurrentApScoreHandler
    {
        void OnCurrentApScoreChangedHandler(QUAVAREN.WMD.Models.BssNetworkInfo wifiInfo);
    }
    public interface IWifiScanCompeletedHandler
    {
        void OnScanCompeleted(int state);
    }
    public interface IWifiConnectCompeletedHandler
    {
        void OnConnectCompeleted(int state);
    }
    public interface IPlugHandler
    {
        void OnInitedHandler();
    }

    public interface ILogHandler
    {
        void OnLogHandler(int level, string loginfo);
    }
}
