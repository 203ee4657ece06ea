/*
 * Bridges to the native SEScenePlugin64 library through P/Invoke. RegisterSEMessage hands the
 * library a managed callback. That callback decodes the library's UTF-8 arguments, passes them to
 * the registered handler and writes the handler's reply into a native buffer. SyncSendMsg sends an
 * action the other way and frees the reply buffer the library allocated. A lazily created
 * singleton, guarded by a lock, holds the callback delegate.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Text;
using Evritra.VantageService.Utilities.TelemetryClient;
using SmartScenarioAddin.Entry.Dispatcher;

namespace SmartScenarioAddin.ContractHandlers {
  public class SEScenarioWrap {
    const string PLUGINNAME = ".\\plugins\\SEScenePlugin\\SEScenePlugin64.dll";
    private static SEScenarioWrap _instance = null;
    private static readonly object _obj = new object();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    unsafe delegate int _fnsecallback(byte* strmodule, byte* action, byte* data, IntPtr response, int repLen);
    /// <summary>
    /// Held in a field of the singleton so the delegate stays reachable as long as native code may
    /// call through the pointer it was given; a collected delegate would leave that pointer
    /// dangling.
    /// </summary>
    _fnsecallback fnsecallback;

    [DllImport(PLUGINNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int se_plugin_init(string strmodule, _fnsecallback callback);

    const string ADDINID = "F0900";

    [DllImport(PLUGINNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe int se_plugin_action(string action, string data, byte** response);

    [DllImport(PLUGINNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern int se_plugin_delete(IntPtr buff);

    [DllImport(PLUGINNAME, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr se_plugin_new(int length);

    /// <summary>
    /// Reads a NUL-terminated byte string and decodes it as UTF-8; for example, bytes 6F 6B 00 give
    /// length 2 and "ok". A leading NUL returns an empty string without scanning.
    /// </summary>
    static unsafe string readString(byte* bp) {
      IntPtr ptr = new IntPtr(bp);
      if (Marshal.ReadByte(ptr) == 0)
        return string.Empty;
      int length = 0;
      for (byte* p = (byte*)ptr.ToPointer(); *p != 0; p++)
        length++;
      byte[] buff = new byte[length];
      Marshal.Copy(ptr, buff, 0, length);
      return Encoding.UTF8.GetString(buff, 0, length);
    }

    public static SEScenarioWrap Instance {
      get {
        lock (_obj) {
          if (_instance == null) {
            _instance = new SEScenarioWrap();
          }
          return _instance;
        }
      }
    }

    /// <summary>
    /// Static so that the static FNSECallBack can reach the handler; registering again replaces it.
    /// </summary>
    static Func<string, string, string, string> _asyncMsgHandle;
    public unsafe void RegisterSEMessage(Func<string, string, string, string> callback) {
      _asyncMsgHandle = callback;
      fnsecallback = FNSECallBack;
      se_plugin_init(ADDINID, fnsecallback);
      GC.KeepAlive(fnsecallback);
    }

    public unsafe string SyncSendMsg(string moduleId, string action, string data = "") {
      byte* buff = null;
      // The library writes the address of its reply buffer into buff; after the text is copied
      // out, that buffer is released with se_plugin_delete.
      se_plugin_action(action, data, &buff);
      String strBuff = readString(buff);
      if (strBuff != null)
        se_plugin_delete((IntPtr)buff);
      return strBuff;
    }

    static unsafe int FNSECallBack(byte* strmodule, byte* action, byte* data, IntPtr response, int repLen) {
      if (_asyncMsgHandle != null) {
        string strMoudule = readString(strmodule);
        string strAction = readString(action);
        string strData = readString(data);
        var retVal = _asyncMsgHandle(strMoudule, strAction, strData);
        retVal = retVal ?? string.Empty;
        if (response != IntPtr.Zero && repLen > 0) {
          byte[] bytes = Encoding.UTF8.GetBytes(retVal);
          // Leaves one byte for the terminator. With repLen 4 and the reply "hello", the 3 bytes
          // "hel" are copied and a 0 is written at offset 3.
          int count = Math.Min(bytes.Length, repLen - 1);
          Marshal.Copy(bytes, 0, response, count);
          Marshal.WriteByte(response, count, 0);
        }
        repLen = retVal.Length;
      }
      return 0;
    }
  }
}
