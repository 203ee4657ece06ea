using System;
using System.Runtime.InteropServices;
using ValdeRel;

namespace PelleRex.LID
{
    /// <summary>
    /// Called when an account binding finishes.
    /// </summary>
    public delegate void BIND_CALLBACK(string st, int errorCode);

    /// <summary>
    /// The sign-in SDK (LsfSdk.dll), group-aware entry points.
    /// </summary>
    public static class LsfNativeMethod
    {
        [DllImport("LsfSdk.dll")]
        public static extern int Init(string realm, LOGIN_CALLBACK loginListener, LOGOUT_CALLBACK logoutListener, BIND_CALLBACK bindListener, string groupName, bool useGroup);

        [DllImport("LsfSdk.dll")]
        public static extern int Close(string realm);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr GetLsfLastError();

        [DllImport("LsfSdk.dll")]
        public static extern int GetLoginStatusByGroup(string realm, string groupName);

        [DllImport("LsfSdk.dll")]
        public static extern int LoginByGroup(string realm, IntPtr parentWindow, string groupName, LOGIN_CALLBACK listener);

        [DllImport("LsfSdk.dll")]
        public static extern int LogoutByGroup(string realm, LOGOUT_CALLBACK listener, string groupName);

        [DllImport("LsfSdk.dll")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        public static extern string GetSTByGroup(string realm, bool useCache, string groupName);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr GetLsfUserNameByGroup(string realm, string groupName);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr GetLsfUserIdByGroup(string realm, string groupName);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr GetNickName(string realm, string st);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr GetHeadPortrait(string realm, string st);

        [DllImport("LsfSdk.dll")]
        public static extern IntPtr ReplaceLoginUrl(string newUrl);
    }
}
