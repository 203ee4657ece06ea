/*
 * Contract command handlers for the scenario add-in. Each static method logs its payload, calls
 * into ScenarioAgent or SEActionMapping and wraps the result in a Response. Every reply has error
 * code 0, the text "Succeed" and type ASYNC_REPLY. The signatures match the CommandHandler
 * delegate. Scene-mode changes are serialized by a shared lock, and SetDispatchCommand sets the
 * DispatcherSetting flag directly.
 */
using System.Threading;
using Evritra.VantageService.Utilities.Contract;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;
using SmartScenarioAddin.Entry.Dispatcher;
using SmartScenarioAddin.Tool;

namespace SmartScenarioAddin.ContractHandlers {
  public class ScenarioResponder {
    /// <summary>
    /// Shared by all callers of SetSceneModeCommand, so mode changes run one at a time; a second
    /// request waits while the first is blocked in SetSceneModeMapping's WaitOne.
    /// </summary>
    private static object SetSceneModeCommandLockObject = new object();

    public static Response GetAbilityCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("GetAbilityCommand " + payload);

      // The ability result is encoded in the payload as "1" for true and "0" for false.
      bool abilityResult = ScenarioAgent.Instance.GetAbility();
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = abilityResult ? "1" : "0",
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response GetSceneStatusCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("GetSceneStatusCommand " + payload);

      string retData = ScenarioAgent.Instance.GetSceneStatus();
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = retData,
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response SetSceneModeCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("SetSceneModeCommand " + payload);

      string retData;
      lock (SetSceneModeCommandLockObject) {
        retData = SEActionMapping.SetSceneModeMapping(payload);
      }
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = retData,
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response ResetSceneCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("ResetSceneCommand " + payload);

      // The reset's result string is discarded; the reply payload is always "1".
      SEActionMapping.ResetSceneMapping(payload);

      Response r = new Response();
      r.ErrorCode = 0;
      r.ErrorDesc = "Succeed";
      r.Payload = "1";
      r.Type = ResponseType.ASYNC_REPLY;
      // The reply is returned only after a fixed 100 ms pause following the reset.
      Thread.Sleep(100);
      return r;
    }

    public static Response RecogPauseCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("RecogPauseCommand " + payload);

      string retData = ScenarioAgent.Instance.RecogPause();
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = retData,
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response RecogRestoreCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("RecogRestoreCommand " + payload);

      string retData = ScenarioAgent.Instance.RecogRestore();
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = retData,
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response UninstallResetCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("UninstallResetCommand " + payload);

      // Payload "0" is returned whatever Uninstall does, as long as it does not throw.
      ScenarioAgent.Instance.Uninstall();
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = "0",
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response AutomationTestCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("AutomationTestCommand " + payload);

      // The raw payload goes to AutomationTest, and its result is returned as is.
      string retData = ScenarioAgent.Instance.AutomationTest(payload);
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = retData,
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response GetCurrentProfileCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("GetCurrentProfileCommand " + payload);

      // Passes true to GetCurrentProfileV2, and the returned string becomes the payload.
      string retData = ScenarioAgent.Instance.GetCurrentProfileV2(true);
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = retData,
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response CloseTipsCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("CloseTipsCommand " + payload);

      string retData = ScenarioAgent.Instance.CloseTips();
      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = retData,
        Type = ResponseType.ASYNC_REPLY
      };
    }

    public static Response SetDispatchCommand(string payload, System.Action<Response> reportProgress) {
      LogUtil.Logger.Info("SetDispatchCommand " + payload);

      // Only the exact string "1" enables dispatch; "0", "true", null or anything else disables
      // it. The resulting state is echoed back as "1" or "0".
      bool supportDispatch = payload == "1";
      // The flag is set on the type, so it applies to the whole process rather than to one
      // request.
      DispatcherSetting.IsSupportDispatch = supportDispatch;

      return new Response() {
        ErrorCode = 0,
        ErrorDesc = "Succeed",
        Payload = supportDispatch ? "1" : "0",
        Type = ResponseType.ASYNC_REPLY
      };
    }
  }
}
