/*
 * Bridges managed code and a native plugin library through P/Invoke. RegisterSEMessage initialises
 * the plugin with the add-in id and a managed callback. The native side can then call
 * FNSECallBack, which decodes three strings, asks the registered handler for a reply and writes it
 * back. SyncSendMsg sends action/data requests and copies the native reply before freeing it with
 * se_plugin_delete. Replies and callback arguments are read as zero-terminated UTF-8.
 */
namespace SmartNoiseCancelledAddin.ContractHandlers
{
    using Evritra.VantageService.Utilities.LogUtil;
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public class EarphoneTwsWrap
    {
        private const String PLUGINNAME = "EarphoneTWS.dll";
        /// <summary>
        /// Holds the callback delegate so it stays reachable while native code keeps only a
        /// function pointer to it; a collected delegate would leave that pointer dangling.
        /// </summary>
        private _fnsecallback fnsecallback;
        private const String ADDINID = "F5001";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        unsafe private delegate Int32 _fnsecallback(byte* strmodule, byte* action, byte* data, byte** response, int repLen);

        [DllImport(PLUGINNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern Int32 se_plugin_init(String strmodule, _fnsecallback callback);

        [DllImport(PLUGINNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        unsafe private static extern Int32 se_plugin_action(String action, String data, byte** response);

        [DllImport(PLUGINNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern Int32 se_plugin_delete(IntPtr buff);

        [DllImport(PLUGINNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.AssemblyDirectory)]
        private static extern IntPtr se_plugin_new(Int32 length);

        /// <summary>
        /// Counts bytes up to the first zero and decodes them as UTF-8, and a null pointer or a
        /// leading zero gives an empty string. Example: bytes 0x68 0x69 0x00 give length 2 and
        /// "hi".
        /// </summary>
        unsafe private static String readString(byte* bp)
        {
            if (bp == null)
            {
                return String.Empty;
            }

            IntPtr buff = (IntPtr)bp;

            if (Marshal.ReadByte(buff, 0) == 0)
            {
                return String.Empty;
            }

            int len = 0;
            byte* p = (byte*)buff.ToPointer();
            while (*p != 0)
            {
                len += 1;
                p += 1;
            }
            byte[] tmp = new byte[len];
            Marshal.Copy(buff, tmp, 0, len);
            return Encoding.UTF8.GetString(tmp, 0, len);
        }

        private static EarphoneTwsWrap _instance;

        public static EarphoneTwsWrap Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EarphoneTwsWrap();
                }
                return _instance;
            }
        }

        private static Func<String, String, String, String> _asyncMsgHandle;

        //注册消息回调函数，给se使用
        unsafe public void RegisterSEMessage(Func<String, String, String, String> callback)
        {
            _asyncMsgHandle = callback;
            fnsecallback = FNSECallBack;
            // The add-in id is the module name handed to the plugin together with the callback.
            se_plugin_init(ADDINID, fnsecallback);
            GC.KeepAlive(fnsecallback);

            byte* p = null;
            // Queries the plugin's "ability" action once after init; the reply buffer is freed
            // with se_plugin_delete when one was returned.
            se_plugin_action("ability", "", &p);
            readString(p);
            if (p != null)
            {
                se_plugin_delete((IntPtr)p);
            }
        }

        //同时消息
        unsafe public String SyncSendMsg(String action, String data = "")
        {
            // The native side allocates the reply and sets p. The text is copied out before
            // se_plugin_delete frees it, and no reply yields an empty string.
            byte* p = null;
            se_plugin_action(action, data, &p);
            String rev = string.Empty;
            if (p != null)
            {
                rev = readString(p);
                se_plugin_delete((IntPtr)p);
            }
            return rev;
        }

        /// <summary>
        /// Always returns 0. Without a registered handler the response is left untouched, and a
        /// null reply from the handler is written as an empty string.
        /// </summary>
        unsafe private static Int32 FNSECallBack(byte* strmodule, byte* action, byte* data, byte** response, int repLen)
        {
            if (_asyncMsgHandle != null)
            {
                String tmodule = readString(strmodule);
                String tkey = readString(action);
                String tValue = readString(data);

                String ret = _asyncMsgHandle(tmodule, tkey, tValue);

                ret = ret == null ? String.Empty : ret;
                WriteString(response, repLen, ret);
            }
            return 0;
        }

        /// <summary>
        /// Writes the UTF-8 bytes plus a terminating zero starting at the address in bpp, but only
        /// when buffLength leaves room for that terminator. Example: "ok" needs 3 bytes, so a
        /// length of 2 is logged and nothing is written.
        /// </summary>
        unsafe private static void WriteString(byte** bpp, Int32 buffLength, String str)
        {
            if (bpp == null)
            {
                Logger.Info("[WriteString] bpp is null");
                return;
            }
            if (str == null)
            {
                Logger.Info("[WriteString] str is null");
                return;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(str);
            if (buffLength < bytes.Length + 1)
            {
                Logger.Info("[WriteString] buffLength" + buffLength + " < bytes.Length + 1" +"(bytes.Length + 1)");
                return;
            }
            byte[] dst = new byte[bytes.Length + 1];
            Buffer.BlockCopy(bytes, 0, dst, 0, bytes.Length);
            dst[bytes.Length] = 0;

            IntPtr buff = (IntPtr)bpp;
            Marshal.Copy(bytes, 0, buff, bytes.Length);
            Marshal.WriteByte(buff, bytes.Length, 0); //返回的结果添加'\0' 结束符
        }
    }
}
