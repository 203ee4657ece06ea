using System;
using System.Runtime.InteropServices;
using System.Text;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartDisplayAddin.ContractHandlers
{
    /// <summary>
    /// The message half of the smart engine's camera plugin bridge: registering this module's callback with the plugin,
    /// sending it an action and reading its reply, and writing a reply into the buffer the plugin hands a callback.
    /// </summary>
    public partial class SECameraAgent
    {
        private unsafe void RegisterSEMessage(Func<string, string, string, string> callback)
        {
            _asyncMsgHandle = callback;
            // Kept in a field: the plugin calls it back for as long as it runs.
            fnsecallback = FNSECallBack;
            int ret = se_plugin_init(PLUGINID, fnsecallback);
            LogUtil.Logger.Info("SECameraAgent se_plugin_init(" + PLUGINID + ") returned " + ret);
        }

        /// <summary>
        /// The plugin's reply to the action (its buffer released once read); empty when it gives none.
        /// </summary>
        private unsafe string SyncSendMsg(string action, string data)
        {
            byte* buff = null;
            se_plugin_action(action, data, &buff);
            string result = string.Empty;
            if ((IntPtr)buff != IntPtr.Zero)
            {
                result = readString(buff);
                se_plugin_delete((IntPtr)buff);
            }

            return result;
        }

        /// <summary>
        /// Writes the string as UTF-8 with its terminating zero into the plugin's buffer of buffLength bytes; nothing
        /// when it does not fit.
        /// </summary>
        private static unsafe void writeString(byte** bpp, int buffLength, string str)
        {
            if ((IntPtr)bpp == IntPtr.Zero || str == null)
            {
                return;
            }

            byte[] raw = Encoding.UTF8.GetBytes(str);
            if (buffLength < raw.Length + 1)
            {
                return;
            }

            byte[] bytes = new byte[raw.Length + 1];
            Buffer.BlockCopy(raw, 0, bytes, 0, raw.Length);
            Marshal.Copy(bytes, 0, (IntPtr)bpp, bytes.Length);
        }
    }
}
