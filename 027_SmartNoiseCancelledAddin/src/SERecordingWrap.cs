/*
 * Connects managed code to the recording plugin DLL under add-in id F4016, following the same
 * pattern as the noise-cancelling wrapper. RegisterSEMessage stores a handler, hands a cdecl
 * delegate to se_plugin_init, and probes "ability". SyncSendMsg sends an action and frees the
 * plugin's reply after copying it. The plugin calls FNSECallBack, which decodes module, action and
 * data, invokes the stored handler, and writes the answer back into the plugin's buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SmartNoiseCancelledAddin
{
    public class SERecordingWrap
    {
        /// <summary>
        /// A different DLL from the noise-cancelling one, resolved from the assembly's directory.
        /// </summary>
        private const string PLUGINNAME = "SERecordingPlugin.dll";
        #region Function

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        static extern int se_plugin_init(
        [MarshalAs(UnmanagedType.LPStr)] string strmodule,
        _fnsecallback callback);

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        static extern unsafe int se_plugin_action(
        [MarshalAs(UnmanagedType.LPStr)] string action,
        [MarshalAs(UnmanagedType.LPStr)] string data,
        byte** response);

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        static extern int se_plugin_delete(IntPtr buff);

        [DllImport(PLUGINNAME, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        static extern IntPtr se_plugin_new(int length);


        //C#的string是无法通过引用返回.本系统里头导出函数一般指针存储字符串
        unsafe static string readString(byte* bp)
        {
            // Length is counted up to the first zero byte. For example, "hi" followed by zero
            // copies 2 bytes, and an initial zero returns empty without copying.
            IntPtr pointer = (IntPtr)bp;
            if (Marshal.ReadByte(pointer) == 0)
            {
                return string.Empty;
            }

            int len = 0;
            byte* p = (byte*)pointer.ToPointer();
            while (*p != 0)
            {
                len++;
                p++;
            }

            byte[] bytes = new byte[len];
            Marshal.Copy(pointer, bytes, 0, len);

            return System.Text.Encoding.UTF8.GetString(bytes, 0, len);
        }

        unsafe static void writeString(byte** bpp, int buffLength, string str)
        {
            if ((IntPtr)bpp == IntPtr.Zero)
            {
                return;
            }

            if (str == null)
            {
                return;
            }

            byte[] rawString = Encoding.UTF8.GetBytes(str);
            // For "abc" the write needs 4 bytes. A repLen of 3 leaves the buffer untouched, so the
            // plugin sees whatever it already held.
            if (buffLength < rawString.Length + 1)
            {
                //写入空间不足够,返回该错误
                return;
            }

            byte[] bytes = new byte[rawString.Length + 1];
            //注意:使用Buffer.BlockCopy没有使用Array.Copy正确
            Buffer.BlockCopy(rawString, 0, bytes, 0, rawString.Length);
            //写入结束符'\0'
            bytes[rawString.Length] = 0;

            IntPtr pointer = (IntPtr)bpp;
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
        }


        #endregion
        /// <summary>
        /// Same value as REPLUGINID in the agent's router.
        /// </summary>
        private const string ADDINID = "F4016";
        #region Public Property

        /// <summary>
        /// Created on first access, with no lock around the null check.
        /// </summary>
        public static SERecordingWrap Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SERecordingWrap();
                }

                return _instance;
            }
        }

        #endregion

        #region Public function

        public unsafe void RegisterSEMessage(Func<string, string, string, string> callback)
        {
            _asyncMsgHandle = callback;
            //析构时机过早,导致了callback崩溃,决定使用实例声明来包住封送出去的delegate,理论来说,如果大批量封送delegate,可以考虑用字典保存
            fnsecallback = new SERecordingWrap._fnsecallback(FNSECallBack);
            // Init runs after both the handler and the delegate field are set, since the plugin
            // may call back through them.
            int ret = se_plugin_init(ADDINID, fnsecallback);
            GC.KeepAlive(fnsecallback);

            //get plugin ability info
            {
                byte* buff = null;
                int ret1 = se_plugin_action("ability", string.Empty, &buff);
                // The reply is read only when a buffer came back, and that buffer is then freed by
                // the plugin.
                string data1 = (IntPtr)buff != IntPtr.Zero ? readString(buff) : string.Empty;
                if ((IntPtr)buff != IntPtr.Zero)
                {
                    se_plugin_delete((IntPtr)buff);
                }
            }
        }

        public unsafe string SyncSendMsg(string action, string data = "")
        {
            byte* buff = null;

            int ret = se_plugin_action(action, data, &buff);
            string result = string.Empty;
            if ((IntPtr)buff != IntPtr.Zero)
            {
                // The copy into managed memory happens before se_plugin_delete, so the returned
                // string outlives the native buffer.
                result = readString(buff);
                se_plugin_delete((IntPtr)buff);
            }

            return result;
        }
        #endregion

        #region Private function
        unsafe static int FNSECallBack(byte* strmodule, byte* action, byte* data, byte** response, int repLen)
        {
            // Without a registered handler, nothing is written and 0 is returned.
            if (_asyncMsgHandle != null)
            {
                //C#自己管理自己的内存,只需要传出其指针即可,无需通过二级指针返回字符串
                string module = readString(strmodule);
                string actionStr = readString(action);
                string dataStr = readString(data);

                string result = _asyncMsgHandle?.Invoke(module, actionStr, dataStr);
                // A null result becomes empty, so the plugin gets a lone terminator when the
                // buffer has room.
                if (result == null)
                {
                    result = string.Empty;
                }
                writeString(response, repLen, result);
            }

            return 0;
        }
        #endregion

        #region Private property
        private _fnsecallback fnsecallback = null;
        private static SERecordingWrap _instance;
        /// <summary>
        /// Static, so the latest registration replaces the handler for every instance.
        /// </summary>
        private static Func<string, string, string, string> _asyncMsgHandle = null;
        #endregion

        /// <summary>
        /// Cdecl signature that must match what the native plugin calls.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private unsafe delegate int _fnsecallback(
            byte* strmodule,
            byte* action,
            byte* data,
            byte** response,
            int repLen);
    }
}
