/*
 * Bridges managed code and a native plugin DLL through cdecl P/Invoke. RegisterSEMessage stores a
 * managed handler, passes a delegate to se_plugin_init under this add-in id, and then queries the
 * plugin's "ability". After that, SyncSendMsg sends an action, reads back a plugin-allocated reply
 * as UTF-8, and frees it with se_plugin_delete. In the other direction, the plugin calls
 * FNSECallBack, which decodes three strings, runs the stored handler, and writes its reply into
 * the plugin's buffer.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SmartNoiseCancelledAddin
{
    public class SENoiseCancellingWrap
    {
        /// <summary>
        /// DefaultDllImportSearchPaths on each import makes this name resolve next to the assembly.
        /// </summary>
        private const string PLUGINNAME = "SENoiseCancellingPlugin64.dll";
        private const string ADDINID = "F4006";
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
            // The pointer must be non-null, since its first byte is read unconditionally. Bytes
            // are counted up to the first zero, exactly that many are copied, and they are decoded
            // as UTF-8. For example, "é" counts as 2 bytes but yields 1 char.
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
            // The string is written only when it and its terminator fit. For "ok", 3 bytes are
            // needed: a buffLength of 2 writes nothing and returns silently, while 3 writes
            // everything.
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

            // The bytes are copied to the address held in bpp itself, which is treated as a reply
            // buffer of buffLength bytes.
            IntPtr pointer = (IntPtr)bpp;
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
        }


        #endregion

        #region Public Property

        /// <summary>
        /// Created on first access, with no lock around the check.
        /// </summary>
        public static SENoiseCancellingWrap Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SENoiseCancellingWrap();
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
            fnsecallback = new SENoiseCancellingWrap._fnsecallback(FNSECallBack);
            // The handler is stored before init, so a callback fired during initialisation already
            // finds it.
            int ret = se_plugin_init(ADDINID, fnsecallback);
            GC.KeepAlive(fnsecallback);

            //get plugin ability info
            {
                byte* buff = null;
                // A non-null reply is read and then released by the plugin's own delete function.
                int ret1 = se_plugin_action("ability", string.Empty, &buff);
                string data1 = string.Empty;
                if ((IntPtr)buff != IntPtr.Zero)
                {
                    data1 = readString(buff);
                    se_plugin_delete((IntPtr)buff);
                }
            }
        }

        public unsafe string SyncSendMsg(string action, string data = "")
        {
            byte* buff = null;

            // With a null buffer the result is empty. Otherwise the text is copied into a managed
            // string before the native buffer is freed, so the result stays valid afterwards.
            int ret = se_plugin_action(action, data, &buff);
            string result = string.Empty;
            if ((IntPtr)buff != IntPtr.Zero)
            {
                result = readString(buff);
                se_plugin_delete((IntPtr)buff);
            }

            return result;
        }
        #endregion

        #region Private function
        unsafe static int FNSECallBack(byte* strmodule, byte* action, byte* data, byte** response, int repLen)
        {
            // Before a handler is registered, no reply is written. The function returns 0 in every
            // path.
            if (_asyncMsgHandle != null)
            {
                //C#自己管理自己的内存,只需要传出其指针即可,无需通过二级指针返回字符串
                string module = readString(strmodule);
                string actionStr = readString(action);
                string dataStr = readString(data);

                string result = _asyncMsgHandle?.Invoke(module, actionStr, dataStr);
                // Mapping null to empty means the plugin receives a lone terminator whenever
                // repLen is at least 1.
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
        /// <summary>
        /// The handler is static while the delegate is per instance, so registering again replaces
        /// the single stored handler.
        /// </summary>
        private static SENoiseCancellingWrap _instance;
        private static Func<string, string, string, string> _asyncMsgHandle = null;
        #endregion

        /// <summary>
        /// Must match the native callback exactly: cdecl, three string pointers, a reply pointer
        /// and the reply length.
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
