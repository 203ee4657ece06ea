using GenericMessagingAddin.PayloadTypes;
using GenericMessagingAddin.PayloadTypes.Messaging;
using GenericMessagingAddin.PayloadTypes.Messaging.ForwardMessageInvocationCommand;
using GenericMessagingAddin.PayloadTypes.Messaging.GetMessagingPreferenceCommand;
using GenericMessagingAddin.PayloadTypes.Messaging.PopupMessageCommand;
using GenericMessagingAddin.PayloadTypes.Messaging.QueueMessageCommand;
using GenericMessagingAddin.PayloadTypes.Messaging.SetMessagingPreferenceCommand;
using GenericMessagingAddin.PayloadTypes.NotificationCenterContract;
using GenericMessagingAddin.Services;
using GenericMessagingAddin.Services.Badge;
using GenericMessagingAddin.Services.Evaluation;
using GenericMessagingAddin.Services.MessageCenter;
using GenericMessagingAddin.Services.NotificationCenter;
using GenericMessagingAddin.Services.NotificationHandler;
using GenericMessagingAddin.Services.Notify;
using GenericMessagingAddin.Services.Preferences;
using GenericMessagingAddin.Services.Repositories.Config;
using GenericMessagingAddin.Services.Repositories.Messages;
using GenericMessagingAddin.Services.Repositories.Preference;
using GenericMessagingAddin.Services.Repositories.Resources;
using GenericMessagingAddin.Services.Repositories.Transaction;
using GenericMessagingAddin.Services.Transform;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.CoreTypes.Contracts.Messaging;
using GenericMessagingAddin.Shared.CoreTypes.Contracts.SystemInformation.MachineInformation;
using GenericMessagingAddin.Shared.Telemetry;
using GenericMessagingAddin.Shared.Utilities;
using GenericMessagingAddin.Shared.Utilities.Patterns.Ioc;
using GenericMessagingAddin.Utilities;
using GarneVel.Utilities.CVHelper.Validation;
using Evritra.Modern.Notifications.Toast;
using Evritra.Modern.Notifications.Toast.Templates;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.ProcessUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Windows.UI.Notifications;
using GenericMessagingAddin.Model;
using GenericMessagingAddin.Services.Common;
using GenericMessagingAddin.Services.Scheduling;
using ToastResult = Evritra.Modern.Notifications.Toast.ModernToast.ToastResult;
using ToastConfiguration = Evritra.Modern.Notifications.Toast.ModernToast.ToastConfiguration;
using ActionType = GenericMessagingAddin.Shared.Telemetry.EventFactory.Constants.ActionType;


namespace GenericMessagingAddin
{
    /// <summary>
    /// Its instance fields are readonly service references set once by the private constructor, so
    /// the single shared instance carries no per-request state; concurrent requests interact
    /// through the static semaphore in QueueMessageAsync and through the services they call.
    /// </summary>
    public class RequestResponder
    {
        // this semaphore will allow only 1 async port to post a request
        private static readonly SemaphoreSlim RespondToEventSemaphore = new SemaphoreSlim(initialCount: 1);

        // pre-created Response for invalid parameter
        private static readonly Response InvalidParamResponse = new Response
        {
            ErrorCode = 1,
            ErrorDesc = "Parameter is invalid.",
            Type = ResponseType.Payload
        };

        /// <summary>
        /// Lazy with the default thread-safe mode runs the factory once even if several threads
        /// call GetInstance at the same time; if the constructor throws, Lazy caches that exception
        /// and every later GetInstance call rethrows it instead of retrying.
        /// </summary>
        private static readonly Lazy<RequestResponder> Instance = new Lazy<RequestResponder>(() => new RequestResponder());

        private readonly IMachineInformationAgent _machineInformationAgent;
        /// <summary>
        /// Records per-message transactions (Displaying, Displayed, Error) keyed by message id and
        /// the SessionId stamped on each display attempt.
        /// </summary>
        private readonly IMessageTransactionAgent _transactionAgent;
        /// <summary>
        /// Used only by ReadNotificationAsyncEx, to reload full messages for the read metrics.
        /// </summary>
        private readonly IMessageRespository _messageRepository;
        /// <summary>
        /// PopupMessageAsync, both trigger handlers and AddCMSNotificationAsync stop unless this
        /// agent's OverallResult is EvaluationResult.Pass.
        /// </summary>
        private readonly IMessageEvaluationAgent _evaluationAgent;

        private RequestResponder()
        {
            // Runs inside the Lazy factory on the first GetInstance call, so the container must
            // already hold registrations for these interfaces by then; a Resolve that throws makes
            // that GetInstance call throw.
            var instanceContainer = InstanceContainer.GetInstance();
            _transactionAgent = instanceContainer.Resolve<IMessageTransactionAgent>();
            _machineInformationAgent = instanceContainer.Resolve<IMachineInformationAgent>();
            _messageRepository = instanceContainer.Resolve<IMessageRespository>();
            _evaluationAgent = instanceContainer.Resolve<IMessageEvaluationAgent>();
        }

        public static RequestResponder GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Shows a toast built from the request itself rather than fetched from the service, and
        /// awaits the toast's completion result before answering, so the Response reports whether
        /// it was clicked, dismissed, timed out or failed. The caller check, deserialization,
        /// quiet-mode suppression, evaluation, info-table update and SessionId stamping each gate
        /// the next step, and any exception thrown inside the try is logged and turns into a null
        /// return.
        /// </summary>
        public async Task<Response> PopupMessageAsync(uint callPid, string payload, Action<Response> progressCallback)
        {
            LogUtil.Logger.Info($"Receive message: {payload}");

            // The caller's process id is resolved to an executable path by CheckCaller; a process
            // without a resolvable path, or whose executable fails the CvHelper.IsAssemblyTrusted
            // check, gets ErrorCode -1 before the payload is deserialized.
            if (!CheckCaller((int)callPid))
            {
                return new Response
                {
                    ErrorCode = -1,
                    ErrorDesc = "Failed",
                    Payload = "caller exe must be signed by Evritra",
                    Type = ResponseType.Payload
                };
            }

            // Declared outside the try so the catch block can include the message id in its log
            // line; it stays null if deserialization itself throws, hence the null-conditional
            // access there.
            Message message = null;

            try
            {
                // Uses Json.NET directly instead of the Serialization helper used by the other
                // handlers; a payload that deserializes to null yields InvalidParamResponse, while
                // malformed JSON throws and ends in the catch with a null return.
                var popupRequest = JsonConvert.DeserializeObject<PopupMessageRequest>(payload);
                if (popupRequest == null)
                {
                    // InvalidParamResponse is one static object returned by every handler for bad
                    // input, so any change made to it by a caller would show up in all later
                    // invalid-parameter replies.
                    return InvalidParamResponse;
                }
                // The popup request is assigned to a Message variable; later steps work on
                // message, while popupRequest is still read for its EvaluteActionType and
                // NeedAddVMC fields.
                message = popupRequest;
                // Suppression is checked before evaluation, so a message dropped here never
                // reaches the evaluation agent and no transaction is recorded for it by this
                // handler.
                if (QuietModeAwareMessageManager.GetInstance().ShouldMessageBeSuppressed(message))
                {
                    LogUtil.Logger.Info("DND,FocusMode,or ScreenLocked is on, DND Sensitive Message will Skip. message id: " + message.Id.ToString());
                    return CreateFailedResponse("DND,FocusMode,or ScreenLocked is on, DND Sensitive Message will Skip. message: " + message.Id.ToString());
                }

                // A missing or blank action type yields the member for which the category throttle
                // is then disabled; any other text is parsed by GetEvaluateActionType, with All as
                // the fallback.
                var evalActionType = GetEvaluateActionType(popupRequest);
                if (evalActionType == EvaluteActionType.BaiYing)
                {
                    message.IgnoreCategoryThrottleControl = true;
                }

                // Any OverallResult other than Pass ends the request with ErrorCode -1 and the
                // result's ToString text in the payload; no toast is shown and no display
                // transaction follows.
                var evaluationResult = await _evaluationAgent.EvaluateMessageAsync(message, true, evalActionType);
                if (evaluationResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"Message {message.Id} has failed message evaluation, will not display it.");
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = "Evaluate result: " + evaluationResult.ToString(),
                        Type = ResponseType.Payload
                    };
                }

                // The message is added to the engine's info table before the toast is shown, so it
                // is entered there even when the display later fails.
                MessagingEngine.GetInstance().UpdateMessageInfoTable(new List<Message> { message });
                // A new SessionId per display attempt ties the Displaying transaction from
                // ShowToastAsync and the Displayed or Error transaction from the finally block to
                // this one showing.
                message.SessionId = Guid.NewGuid().ToString();

                // popupRequest.NeedAddVMC lets a toast that times out also be added to the
                // notification center; ShowToastOfPopupMessageAsync returns a Tuple that is
                // deconstructed here into the display result and the toast's result arguments.
                var(displayResult, resultArguments) = await ShowToastOfPopupMessageAsync(message, popupRequest.NeedAddVMC);
                var result = new
                {
                    DisplayResult = displayResult.ToString(),
                    ResultArguments = resultArguments
                };

                LogUtil.Logger.Info($"PopupMessage: Message {message.Id} has been displayed. Display result: {SerializeUtil.ToJson(result)}");
                // Only DisplayResult.Error maps to ErrorCode -1; click, dismissal and timeout all
                // count as success. Example: a toast the user closes gives
                // DisplayResult.DisplayedAndDismissed, so ErrorCode 0, ErrorDesc "Succeed" and a
                // payload whose DisplayResult is "DisplayedAndDismissed".
                return new Response
                {
                    ErrorCode = displayResult == DisplayResult.Error ? -1 : 0,
                    ErrorDesc = displayResult == DisplayResult.Error ? "Failed" : "Succeed",
                    Payload = SerializeUtil.ToJson(result) ?? "",
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(PopupMessageAsync)}({message?.Id}). ErrMsg: {ex.Message}");
            }

            // Reached only after the catch above, so a null Response from this handler means an
            // exception was caught after the caller check passed.
            return null;
        }

        /// <summary>
        /// Fetches the message by id from the service, then checks, evaluates, resolves resources
        /// and shows it, awaiting the toast outcome before replying. Unlike the popup path it
        /// ignores the category throttle unconditionally, evaluates with EvaluteActionType.All, and
        /// returns a failure Response rather than null when an exception occurs.
        /// </summary>
        public async Task<Response> TriggerMessageAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // Starts the named timer that ShowToastAsync stops and logs, so the logged span covers
            // fetching, evaluating and resolving up to the point the toast is handed to the toast
            // library.
            TimeStatisticHelper.Instance.Start("TriggerMessage");

            var request = Serialization<TriggerMessageQueueRequest>.FromJson(payload);
            LogUtil.Logger.Info("Responding to Trigger-Message : " + request?.ToIntentedJson());
            // Id and AssociatedApp are both required; a request missing either, or a payload that
            // deserializes to null, gets InvalidParamResponse before any service is called.
            if (request == null || string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.AssociatedApp))
            {
                return InvalidParamResponse;
            }

            try
            {
                // The id must parse as a Guid because GetResourceItemsFromRequest later builds
                // ResourceItems with new Guid(request.Id), which throws on a malformed id.
                if (!Guid.TryParse(request.Id, out _))
                {
                    return InvalidParamResponse;
                }

                var messagingEngine = MessagingEngine.GetInstance();
                // A null result is reported as a failure whose description names the requested id.
                var message = await messagingEngine.CollectMessageFromCmsAsync(request);
                if (message == null)
                {
                    return CreateFailedResponse("Can not find the message " + request.Id);
                }

                // Suppression is checked before the throttle flag is set and before evaluation,
                // the same order as the popup path.
                if (QuietModeAwareMessageManager.GetInstance().ShouldMessageBeSuppressed(message))
                {
                    LogUtil.Logger.Info("DND,FocusMode,or ScreenLocked is on, DND Sensitive Message will Skip. message id: " + message.Id.ToString());
                    return CreateFailedResponse("DND,FocusMode,or ScreenLocked is on, DND Sensitive Message will Skip. message: " + message.Id.ToString());
                }

                // Ignore Category throttle control for TriggerMessage.
                message.IgnoreCategoryThrottleControl = true;

                // Evaluation runs after IgnoreCategoryThrottleControl is set, so the agent sees
                // the flag; a result other than Pass returns the evaluation text as the failure
                // description.
                var evaluateResult = await _evaluationAgent.EvaluateMessageAsync(message, true, EvaluteActionType.All);
                if (evaluateResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"Message {message.Id} has failed message evaluation, will not display it. Evaluate result: {evaluateResult.ToString()}");
                    return CreateFailedResponse("Evaluate result: " + evaluateResult.ToString());
                }

                // SessionId is stamped only after evaluation passes, so messages rejected earlier
                // carry no session and record no transaction here.
                message.SessionId = Guid.NewGuid().ToString();

                // A failed resource resolution is only logged as a warning and the message is
                // still shown.
                var machineInfo = MachineInformationAgent.GetInstance().GetSystemInformation();
                // @preview Resolve resources
                if (!MessageResourceModifier.ResolveResource(GetResourceItemsFromRequest(request), message, machineInfo))
                {
                    LogUtil.Logger.Warn($"Can not find the resource for Message {message.Id}.");
                }
                // Here the info-table update comes after SessionId stamping and resource
                // resolution, whereas the popup path updates the table before stamping the
                // SessionId.
                messagingEngine.UpdateMessageInfoTable(new List<Message> { message });

                // CanPopupAtSameTime chooses the Urgent toast scenario when true and Normal when
                // false; this call awaits the toast's completion and does not fire the
                // display-result event.
                var displayResult = await ShowToastAndNotifyOfTriigerMessageAsync(message, request.CanPopupAtSameTime);

                // Both ErrorCode and the payload's Result derive from whether the outcome is
                // DisplayResult.Error; Description carries the DisplayResult name, for example
                // "Displayed" for a toast that timed out.
                return new Response
                {
                    ErrorCode = displayResult == DisplayResult.Error ? -1 : 0,
                    ErrorDesc = displayResult == DisplayResult.Error ? "Failed" : "Succeed",
                    Payload = new MessageRequestResult
                    {
                        Result = displayResult == DisplayResult.Error ? Result.Fail : Result.Success,
                        Description = displayResult.ToString() ?? ""
                    }.ToJson(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(TriggerMessageAsync)}({request?.Id}). ErrMsg: {ex.Message}");
                return CreateFailedResponse("Handle message " + request?.Id + " failed. error: " + ex.Message);
            }
        }
        /// <summary>
        /// Same checks as TriggerMessageAsync, but it returns as soon as the toast is scheduled:
        /// the reply carries a new ToastDialogId, and the display outcome is delivered later
        /// through the MsgDisplayResult_Notification event carrying that same id. Any failure
        /// before scheduling still yields a failure Response.
        /// </summary>
        public async Task<Response> TriggerMessageAsyncEx(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            TimeStatisticHelper.Instance.Start("TriggerMessage");

            var request = Serialization<TriggerMessageQueueRequest>.FromJson(payload);
            LogUtil.Logger.Info("Responding to Trigger-Message : " + request?.ToIntentedJson());
            if (request == null || string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.AssociatedApp))
            {
                return InvalidParamResponse;
            }
            // Checked outside the try here; Guid.TryParse does not throw, so the reply for a
            // malformed id is the same InvalidParamResponse as in TriggerMessageAsync.
            if (!Guid.TryParse(request.Id, out _))
            {
                return InvalidParamResponse;
            }

            try
            {
                var messagingEngine = MessagingEngine.GetInstance();
                var message = await messagingEngine.CollectMessageFromCmsAsync(request);
                if (message == null)
                {
                    return CreateFailedResponse("Can not find the message " + request.Id);
                }

                if (QuietModeAwareMessageManager.GetInstance().ShouldMessageBeSuppressed(message))
                {
                    LogUtil.Logger.Info("DND,FocusMode,or ScreenLocked is on, DND Sensitive Message will Skip. message id: " + message.Id.ToString());
                    return CreateFailedResponse("DND,FocusMode,or ScreenLocked is on, DND Sensitive Message will Skip. message: " + message.Id.ToString());
                }

                // Ignore Category throttle control for TriggerMessage.
                message.IgnoreCategoryThrottleControl = true;

                var evaluateResult = await _evaluationAgent.EvaluateMessageAsync(message, true, EvaluteActionType.All);
                if (evaluateResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"Message {message.Id} has failed message evaluation, will not display it. Evaluate result: {evaluateResult.ToString()}");
                    return CreateFailedResponse("Evaluate result: " + evaluateResult.ToString());
                }

                message.SessionId = Guid.NewGuid().ToString();

                var machineInfo = MachineInformationAgent.GetInstance().GetSystemInformation();
                // @preview Resolve resources
                var isResourceFound = MessageResourceModifier.ResolveResource(GetResourceItemsFromRequest(request), message, machineInfo);

                if (!isResourceFound)
                {
                    LogUtil.Logger.Warn($"Can not find the resource for Message {message.Id}.");
                }
                messagingEngine.UpdateMessageInfoTable(new List<Message> { message });

                // The id goes both into the immediate reply and into the background display, which
                // registers the toast under it with ToastDialogManager; DismissMessage later hides
                // the toast by this id.
                var toastDialogId = Guid.NewGuid();
                // Result.Success here only means the display was started; the reply never reflects
                // whether the toast appeared.
                var result = new MessageRequestResult
                {
                    Result = Result.Success,
                    Description = $"Success to call api to show. Message {message.Id}",
                    ToastDialogId = toastDialogId.ToString(),
                };

                // need show toast asynchronously
                Task.Run(async () =>
                {
                    try
                    {
                        // needNotify true makes ShowToastAndNotifyOfTriigerMessageAsync fire the
                        // result event; the task is not awaited, so exceptions can only be logged
                        // here and the caller learns the outcome only from that event.
                        await ShowToastAndNotifyOfTriigerMessageAsync(message, request.CanPopupAtSameTime, toastDialogId, true);
                    }
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"Exception in {nameof(TriggerMessageAsyncEx)} ShowToastAndNotifyAsync Task. ErrMsg: {ex.Message}");
                    }
                });

                // Returned before the background task finishes, possibly before the toast is even
                // built; ErrorCode is 0 whenever scheduling was reached.
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(TriggerMessageAsync)}({request?.Id}). ErrMsg: {ex.Message}");
                return CreateFailedResponse("Handle message " + request?.Id + " failed. error: " + ex.Message);
            }
        }
        /// <summary>
        /// Hides a toast that TriggerMessageAsyncEx registered, looked up by the ToastDialogId from
        /// that call's reply.
        /// </summary>
        public Response DismissMessage(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            var request = Serialization<DismissMessageRequest>.FromJson(payload);
            LogUtil.Logger.Info("Responding to Dismiss-Message : " + request?.ToIntentedJson());
            if (request == null || string.IsNullOrEmpty(request.ToastDialogId))
            {
                return InvalidParamResponse;
            }

            try
            {
                // A non-Guid id is reported as a failure with the bad id in the description, while
                // a missing id was already answered with InvalidParamResponse.
                if (!Guid.TryParse(request.ToastDialogId, out _))
                {
                    return CreateFailedResponse("ToastDialogId format is error. " + request.ToastDialogId);
                }

                // HideToast returns a success flag and a description, both passed through into the
                // reply.
                var(success, description) = ToastDialogManager.HideToast(Guid.Parse(request.ToastDialogId));

                var result = new MessageRequestResult
                {
                    Result = success ? Result.Success : Result.Fail,
                    Description = description
                };

                // ErrorCode stays 0 whether or not the toast was hidden; the outcome shows only in
                // ErrorDesc ("Succeed" or "Failed") and in the payload's Result.
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = success ? "Succeed" : "Failed",
                    Payload = result.ToJson(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while DismissMessageAsync({request?.ToastDialogId}). ErrMsg: {ex.Message}");
                return CreateFailedResponse("Handle toastDialogId " + request?.ToastDialogId + " failed. error: " + ex.Message);
            }
        }

        /// <summary>
        /// Queues a message for the engine to collect and display, one request at a time. Ids
        /// allowed by TiggerMessageSettings are rerouted to the trigger path, which skips the
        /// semaphore and answers with TriggerMessageAsync's Response.
        /// </summary>
        public async Task<Response> QueueMessageAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            TimeStatisticHelper.Instance.Start("QueueMessage");

            var request = Serialization<MessageQueueRequest>.FromJson(payload);
            LogUtil.Logger.Info("Responding to Queue-Message : " + request?.ToIntentedJson());
            if (request == null || string.IsNullOrEmpty(request.Id) || string.IsNullOrEmpty(request.AssociatedApp))
            {
                return InvalidParamResponse;
            }

            // Tracks whether WaitAsync completed, so the finally block releases only a slot this
            // call actually took; releasing after a cancelled wait or an early return would raise
            // the count above one and let two queue requests run at once.
            var semaphoreAcquired = false;
            try
            {
                if (!Guid.TryParse(request.Id, out _))
                {
                    return InvalidParamResponse;
                }

                // Checked before the semaphore, so rerouted requests never wait behind queued
                // ones; the rerouted call starts its own "TriggerMessage" timer while this call's
                // "QueueMessage" timer keeps running.
                if (TiggerMessageSettings.Instance.IsAllowed(Guid.Parse(request.Id)))
                {
                    LogUtil.Logger.Info("Responding by Trigger-Message because Tws toast : " + request.Id);
                    // The copy keeps id, app, requesting component, file location and resources,
                    // and forces CanPopupAtSameTime to true, so the toast uses the Urgent
                    // scenario.
                    var triggerMessageRequest = new TriggerMessageQueueRequest
                    {
                        Id = request.Id,
                        AssociatedApp = request.AssociatedApp,
                        RequestingComponent = request.RequestingComponent,
                        FileLocation = request.FileLocation,
                        Resources = request.Resources,
                        CanPopupAtSameTime = true,
                    };

                    // Round-tripping through JSON lets TriggerMessageAsync apply its own
                    // validation, and its Response, including failures, is returned unchanged.
                    return await TriggerMessageAsync(triggerMessageRequest.ToJson(), progressCallback, cancellationToken);
                }
                // The caller's cancellation token applies to this wait and to the engine call; a
                // cancelled wait throws into the catch below, the flag stays false, and the
                // handler returns null.
                await RespondToEventSemaphore.WaitAsync(cancellationToken);
                semaphoreAcquired = true;

                // Runs while holding the single semaphore slot, so a slow collection or display
                // delays every later queue request.
                var messagingResponse = await MessagingEngine.GetInstance().CollectAndDisplayMessageAsync(request, cancellationToken);
                LogUtil.Logger.Info("QueueMessage: Message " + request.Id + " has been displayed. Display result: " + messagingResponse.ToJson());

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = messagingResponse.ToJson(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(QueueMessageAsync)}({request?.Id}). ErrMsg: {ex.Message}");
            }
            finally
            {
                // release semaphore for nextf async tasks to use
                if (semaphoreAcquired)
                {
                    RespondToEventSemaphore.Release();
                }
            }

            // Reached only when the catch above ran, including cancellation during the semaphore
            // wait.
            return null;
        }

        /// <summary>
        /// Passes a notification invocation report to NotificationResponder; the success reply is
        /// sent only once HandleNotificationAsync completes without throwing, and any exception
        /// gives a null return.
        /// </summary>
        public async Task<Response> NotificationInvokedAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            var request = Serialization<NotificationInvokedDetailsRequest>.FromJson(payload);
            LogUtil.Logger.Info("Responding to Forward-MessageInvocation : " + request?.ToIntentedJson());
            if (request == null)
            {
                return InvalidParamResponse;
            }

            try
            {
                await NotificationResponder.GetInstance().HandleNotificationAsync(request);
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = new MessageRequestResult
                    {
                        Result = Result.Success,
                        Description = "GenericMessagingAddin has successfully received and processed the request"
                    }.ToJson(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(NotificationInvokedAsync)}({payload}). ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Reports, for request.AppId, whether the OOBEQuietPeriodAgent supports the app and
        /// whether its toast-limit state is on; the Enabled field of the incoming request is not
        /// read.
        /// </summary>
        public Response GetOobeQuietPeriodToastLimitState(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                var request = Serialization<OobeQuietPeriodToastLimitState>.FromJson(payload);
                if (request == null)
                {
                    LogUtil.Logger.Info("GetOobeQuietPeriodToastLimitState command received with invalid payload: " + payload);
                    return InvalidParamResponse;
                }

                // For an unsupported app the state is not queried and Enabled is false, so Enabled
                // can be true only when IsSupported is true.
                var isSupported = OOBEQuietPeriodAgent.GetInstance().IsSupported(request.AppId);
                var isOOBEQuietPeriodToastLimitStateEnabled = isSupported ?
                    OOBEQuietPeriodAgent.GetInstance().IsOobeQuietPeriodToastLimitStateEnabled(request.AppId) : false;

                LogUtil.Logger.Info($"Responding to GetOobeQuietPeriodToastLimitState : {isOOBEQuietPeriodToastLimitStateEnabled}");
                // The reply echoes AppId, so the caller can match it to its request.
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = new OobeQuietPeriodToastLimitState()
                    {
                        Enabled = isOOBEQuietPeriodToastLimitStateEnabled,
                        IsSupported = isSupported,
                        AppId = request.AppId,
                    }.ToJson(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(GetOobeQuietPeriodToastLimitState)}. ErrMsg: {ex.Message}");
                return CreateFailedResponse(ex.Message);
            }
        }

        /// <summary>
        /// Sets the toast-limit state for request.AppId; the agent's boolean result alone decides
        /// between ErrorCode 0 with a null payload and ErrorCode -1 with a fixed message.
        /// </summary>
        public Response SetOobeQuietPeriodToastLimitState(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                var request = Serialization<OobeQuietPeriodToastLimitState>.FromJson(payload);
                if (request == null)
                {
                    LogUtil.Logger.Info("SetOobeQuietPeriodToastLimitState command received with invalid payload: " + payload);
                    return InvalidParamResponse;
                }

                LogUtil.Logger.Info($"Responding to {nameof(SetOobeQuietPeriodToastLimitState)} : {request.Enabled}");
                var result = OOBEQuietPeriodAgent.GetInstance().SetOobeQuietPeriodToastLimitState(request.AppId, request.Enabled);
                if (result)
                {
                    LogUtil.Logger.Info($"{nameof(SetOobeQuietPeriodToastLimitState)} succeeded.");
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = null,
                        Type = ResponseType.Payload
                    };
                }
                else
                {
                    LogUtil.Logger.Info($"{nameof(SetOobeQuietPeriodToastLimitState)} failed.");
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = "Set operation failed",
                        Type = ResponseType.Payload
                    };
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(SetOobeQuietPeriodToastLimitState)}. ErrMsg: {ex.Message}");
                return CreateFailedResponse(ex.Message);
            }
        }

        /// <summary>
        /// Builds a fresh PreferencesManager per call and returns its answer as JSON. The
        /// deserialized request is passed on without a null check, and any exception from parsing
        /// or the manager is logged and turns into a null return.
        /// </summary>
        public async Task<Response> GetMessagingPreferenceAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                var request = Serialization<MessagingPreferenceGetRequest>.FromJson(payload);
                LogUtil.Logger.Info("Responding to Get-MessagingPreference : " + request?.ToIntentedJson());

                var response = await GetPreferenceManager().GetMessagingPreferenceAsync(request);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = response.ToJson(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(GetMessagingPreferenceAsync)}. ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Updates a messaging preference locally and, when the messaging plugin is installed, also
        /// forwards the same request to the plugin in the background.
        /// </summary>
        public async Task<Response> SetMessagingPreferenceAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                var request = Serialization<MessagingPreferenceSetRequest>.FromJson(payload);
                LogUtil.Logger.Info("Responding to Set-MessagingPreference : " + request?.ToIntentedJson());

                // The forward is fire-and-forget and starts before the local update, so neither
                // its outcome nor its errors affect the local SetPreferenceAsync call or this
                // Response.
                if (MessagingPluginDetector.IsMessagingPluginInstalled())
                {
                    // Forward the request to messaging-plugin for it to sync local settings to cloud.
                    // This is for events like:
                    // 1. A user has disabled some messaging-addin originated subscription from Settings page.
                    // Then this message preference should be synced to cloud.
                    ForwardSetPreferenceRequestToPlugin(request);
                }

                // The local result is serialized as the payload whatever it contains; ErrorCode is
                // 0 whenever no exception occurs.
                var result = await GetPreferenceManager().SetPreferenceAsync(request);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = result.ToJson(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(SetMessagingPreferenceAsync)}. ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Version 1 notification-center query: marks the current center version as "1", records
        /// the first-request flag, and returns either the Windows toast notifications for the
        /// category or their count.
        /// </summary>
        public Response GetNotification(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            var request = Serialization<GetNotificationRequest>.FromJson(payload);
            LogUtil.Logger.Info("Responding to Get-Notifications : " + request?.ToIntentedJson());
            // Type and Category are nullable in the request; both must be present, otherwise
            // InvalidParamResponse.
            if (request == null || !request.Type.HasValue || !request.Category.HasValue)
            {
                return InvalidParamResponse;
            }

            try
            {
                NotificationCenterAgent.GetInstance().CurrentNotificationCenterVersion = "1";
                NotificationCenterSettings.Instance.SetFirstGetNotificationRequest();
                // Any Type other than Content falls into the count branch.
                if (request.Type == GetNotificationType.Content)
                {
                    var result = NotificationCenterAgent.GetInstance().GetNotifications(request.Category.Value, Constants.SearchNotificationMessageType.WindowsToastMessage);

                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = JsonConvert.SerializeObject(result),
                        Type = ResponseType.Payload
                    };
                }
                else
                {
                    // UpdateBadges runs after the count is read and its result is not used; the
                    // payload is the count as a decimal string, for example "3".
                    var notifyCount = NotificationCenterAgent.GetInstance().GetNotificationsCount(request.Category.Value, Constants.SearchNotificationMessageType.WindowsToastMessage);
                    // try update notifycount manager's count
                    BadgeServiceHelper.GetInstance().UpdateBadges();

                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = notifyCount.ToString(),
                        Type = ResponseType.Payload
                    };
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while Get-Notifications. ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Version 2 notification-center query, which differs from GetNotification in three ways:
        /// it requires Version "2", lists notifications of all message types with feature-toggled
        /// categories removed, and counts only text ones.
        /// </summary>
        public Response GetNotificationEx(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                var request = Serialization<GetNotificationRequestEx>.FromJson(payload);
                LogUtil.Logger.Info("Responding to Get-Notifications : " + request?.ToIntentedJson());
                // Type and Category are read from the nested Data object, inside the try; any
                // exception in this handler is logged and turns into a null return.
                if (request == null || !request.Data.Type.HasValue || !request.Data.Category.HasValue)
                {
                    return InvalidParamResponse;
                }

                // string.Equals is ordinal, so only the exact text "2" passes; "2.0", " 2" or a
                // missing Version all get the unrecognized-version failure.
                if (request.Version?.Equals("2") != true)
                {
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = "Unrecognized version number",
                        Type = ResponseType.Payload
                    };
                }

                // Set to "2" here and by GetSingleNotification but to "1" by GetNotification, so
                // the agent holds the version of whichever of these handlers ran most recently.
                NotificationCenterAgent.GetInstance().CurrentNotificationCenterVersion = "2";

                // 记录接口被调用，只记录一次
                NotificationCenterSettings.Instance.SetFirstGetNotificationRequest();

                if (request.Data.Type == GetNotificationType.Content)
                {
                    // The filters below are deferred LINQ Where clauses, evaluated only when
                    // JsonConvert.SerializeObject enumerates result; each disabled toggle removes
                    // one category, matched case-insensitively, so "inapppromotile" is dropped as
                    // well as "InappPromoTile".
                    var result = NotificationCenterAgent.GetInstance().GetNotifications(request.Data.Category.Value, Constants.SearchNotificationMessageType.All);

                    // @if feature toggle is enabled
                    if (!NotificationCenterAgent.GetInstance().NeedMessageCenterPromoTile())
                    {
                        result = result.Where(x => "InappPromoTile".Equals(x.Category, StringComparison.InvariantCultureIgnoreCase) == false);
                    }
                    if (!NotificationCenterAgent.GetInstance().NeedMessageCenterPromoTextTile())
                    {
                        result = result.Where(x => "InappMessageTile".Equals(x.Category, StringComparison.InvariantCultureIgnoreCase) == false);
                    }

                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = JsonConvert.SerializeObject(result),
                        Type = ResponseType.Payload
                    };
                }
                else
                {
                    // Only return the count for in-app messages.
                    var notifyCount = NotificationCenterAgent.GetInstance().GetNotificationsCount(request.Data.Category.Value, Constants.SearchNotificationMessageType.OnlyText);
                    // try update notifycount manager's count
                    BadgeServiceHelper.GetInstance().UpdateBadges();

                    // The count uses OnlyText while the Content branch lists All types, so the two
                    // can differ: if a category holds three text-type and two toast-type items and
                    // no toggle filters them, the list has five entries and this payload is "3".
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = notifyCount.ToString(),
                        Type = ResponseType.Payload
                    };
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while Get-Notifications. ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Returns one notification-center entry by message id as JSON, version "2" only. Unlike
        /// the list handlers it answers an exception with a failure Response carrying the exception
        /// message rather than null.
        /// </summary>
        public Response GetSingleNotification(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                var request = Serialization<GetSingleNotificationRequestEx>.FromJson(payload);
                LogUtil.Logger.Info("Responding to Get-SingleNotificationEx : " + request?.ToIntentedJson());
                if (request == null || string.IsNullOrEmpty(request.Data.Id))
                {
                    return InvalidParamResponse;
                }

                // Only version 2 contract is supported for now
                if (request.Version?.Equals("2") != true)
                {
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = "Unrecognized version number",
                        Type = ResponseType.Payload
                    };
                }

                // Any id text that Guid.TryParse accepts, with or without braces or hyphens,
                // becomes the same Guid for the lookup.
                if (!Guid.TryParse(request.Data.Id, out var messageId))
                {
                    return InvalidParamResponse;
                }

                NotificationCenterAgent.GetInstance().CurrentNotificationCenterVersion = "2";

                // If the agent returns null, Json.NET serializes it as the text "null" and the
                // reply still reports success.
                var notification = NotificationCenterAgent.GetInstance().GetSingleNotification(messageId);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = JsonConvert.SerializeObject(notification),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while Get-SingleNotificationEx. ErrMsg: {ex.Message}");
                return new Response
                {
                    ErrorCode = -1,
                    ErrorDesc = "Failed",
                    Payload = ex.Message,
                    Type = ResponseType.Payload
                };
            }
        }

        // Legacy, handling version 1 payload.
        public Response DeleteNotification(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // Legacy version 1 delete, parsed by DeleteNotificationRequest.FromString rather than
            // the JSON helper; an absent or empty MessageIds array is rejected up front.
            var request = DeleteNotificationRequest.FromString(payload);
            LogUtil.Logger.Info("Responding to Delete-Notification : " + request?.ToIntentedJson());
            if (request == null || request.MessageIds == null || request.MessageIds.Length == 0)
            {
                return InvalidParamResponse;
            }

            // Guid.Parse runs over every id before the agent is called, so one malformed id, for
            // example "abc", throws, nothing is deleted, and the catch leads to a null return.
            try
            {
                // change to Guid list
                var messageIds = request.MessageIds.Select(Guid.Parse).ToList();
                NotificationCenterAgent.GetInstance().DeleteNotifications(messageIds);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while DeleteNotificationAsync. messageIds:({request.MessageIds}). ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Routes delete requests by the "version" property of the raw JSON; the method is not
        /// async, so every path, including the exception path, returns an already-completed task
        /// built by SucceededAsync or FailedAsync.
        /// </summary>
        public Task<Response> DeleteNotificationAsyncEx(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                LogUtil.Logger.Info($"Responding to Delete-Notification : {payload}");
                // Special handling for empty payload - this occurs when PLVS sends a format version 1 request.
                if (string.IsNullOrWhiteSpace(payload))
                {
                    LogUtil.Logger.Info($"{nameof(DeleteNotificationAsyncEx)} received empty payload.");
                    return FailedAsync("Unrecognized Request");
                }
                // Convert the raw string payload to a proper request item
                var jObject = JObject.Parse(payload);

                // JObject property lookup is case-sensitive, so a payload that only has "Version"
                // is treated as having no version.
                var version = jObject.Value<string>("version");

                if (string.IsNullOrWhiteSpace(version))
                {
                    LogUtil.Logger.Info($"{nameof(DeleteNotificationAsyncEx)} received unrecognized version number. payload: {payload}");
                    return FailedAsync("Unrecognized Request");
                }

                // Version "2" deletes by a plain list of message ids; version "3" passes typed
                // request items to the agent and fails if the agent returns false; any other value
                // is rejected.
                switch (version)
                {
                    case "2":
                        return HandleDeleteNotificationTaskV2(payload);
                    case "3":
                        return HandleDeleteNotificationTaskV3(payload);
                    default:
                        LogUtil.Logger.Info($"{nameof(DeleteNotificationAsyncEx)} received unrecognized version number: {version}. payload: {payload}");
                        return FailedAsync("Unrecognized version number");
                }
            }
            catch (Exception ex)
            {
                // Also reached when JObject.Parse rejects invalid JSON; the parser's message
                // becomes the payload.
                LogUtil.Logger.Error($"Exception while {nameof(DeleteNotificationAsyncEx)}. request:({payload}). ErrMsg: {ex.Message}");
                return FailedAsync(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Adds a caller-built notification: EnhanceAddNotificationRequest runs on the request
        /// before it is handed to the agent, and the agent's boolean result picks ErrorCode 0 or
        /// -1; an exception gives a failure Response with its message.
        /// </summary>
        public Response AddNotification(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            var request = Serialization<AddNotificationRequest>.FromJson(payload);
            LogUtil.Logger.Info("Responding to Add-Notification : " + request?.ToIntentedJson());
            if (request == null)
            {
                return InvalidParamResponse;
            }

            try
            {
                ToastTemplateDataHelper.EnhanceAddNotificationRequest(request);

                var result = NotificationCenterAgent.GetInstance().AddNotification(request);
                if (result)
                {
                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Type = ResponseType.Payload
                    };
                }
                else
                {
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Type = ResponseType.Payload
                    };
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while AddNotificationAsync. MessageIds:({request.Id}). ErrMsg: {ex.Message}");
                return new Response
                {
                    ErrorCode = -1,
                    ErrorDesc = "Failed",
                    Payload = ex.Message,
                    Type = ResponseType.Payload
                };
            }
        }

        /// <summary>
        /// Fetches a message from the service and places it straight into the notification center
        /// instead of showing a toast. The path resembles TriggerMessageAsync but has no quiet-mode
        /// check and no throttle override, requires Version "2", and rejects messages whose
        /// category has no mapping in the cloud settings.
        /// </summary>
        public async Task<Response> AddCMSNotificationAsync(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            try
            {
                var request = Serialization<AddCMSNotificationRequest>.FromJson(payload);
                LogUtil.Logger.Info("Responding to Add-CMSNotification : " + request?.ToIntentedJson());
                // request.Data holds the message request; its Id must be non-empty here and must
                // then parse as a Guid, because the resource items are later built with new Guid
                // on that id.
                if (request == null || string.IsNullOrEmpty(request.Data.Id))
                {
                    return InvalidParamResponse;
                }

                // Only version 2 contract is supported for now
                if (request.Version?.Equals("2") != true)
                {
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = "Unrecognized version number",
                        Type = ResponseType.Payload
                    };
                }

                if (!Guid.TryParse(request.Data.Id, out var messageId))
                {
                    return InvalidParamResponse;
                }

                var message = await MessagingEngine.GetInstance().CollectMessageFromCmsAsync(request.Data);

                if (message == null)
                {
                    return CreateFailedResponse("Can not find the message " + request.Data.Id);
                }

                // A failing evaluation is reported with the evaluation result serialized as JSON,
                // whereas the trigger handlers use its ToString text.
                var evaluateResult = await _evaluationAgent.EvaluateMessageAsync(message, true, EvaluteActionType.All);
                if (evaluateResult.OverallResult != EvaluationResult.Pass)
                {
                    LogUtil.Logger.Info($"Message {message.Id} has failed message evaluation, will not add it to notification center.");
                    return CreateFailedResponse("Evaluate result: " + evaluateResult.ToJson());
                }

                // The category is replaced by its mapped value, so the stored notification carries
                // the converted name. Example: with the mapping {"A":"B"}, category "A" is stored
                // as "B", and category "C" is rejected as unallowed.
                var category = GetConversionCategory(message.Category);
                if (string.IsNullOrEmpty(category))
                {
                    LogUtil.Logger.Info($"Message {message.Id} has unallowed category {message.Category}, will not add it to notification center.");
                    return CreateFailedResponse("unallowed category: " + message.Category);
                }
                message.Category = category;

                message.SessionId = Guid.NewGuid().ToString();

                var machineInfo = MachineInformationAgent.GetInstance().GetSystemInformation();
                // @preview Resolve resources
                var isResourceFound = MessageResourceModifier.ResolveResource(GetResourceItemsFromRequest(request.Data), message, machineInfo);
                if (!isResourceFound)
                {
                    LogUtil.Logger.Warn($"Can not find the resource for Message {message.Id}.");
                }

                // The second argument is a reason text handed to the agent with the message.
                var result = NotificationCenterAgent.GetInstance().AddNotificationWithoutSubstitution(message, "directly add to notification center");

                if (result)
                {
                    // On success the add is recorded as a Displayed transaction under the new
                    // SessionId, the same type a shown toast records; a failed add records nothing
                    // and returns ErrorCode -1 without a payload.
                    _transactionAgent.RecordTransaction(message.Id, TransactionType.Displayed, message.SessionId);

                    return new Response
                    {
                        ErrorCode = 0,
                        ErrorDesc = "Succeed",
                        Payload = null,
                        Type = ResponseType.Payload
                    };
                }
                else
                {
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Type = ResponseType.Payload
                    };
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(AddCMSNotificationAsync)}. ErrMsg: {ex.Message}");
                return new Response
                {
                    ErrorCode = -1,
                    ErrorDesc = "Failed",
                    Payload = ex.Message,
                    Type = ResponseType.Payload
                };
            }
        }
        // Legacy, handle version 1 read request only
        public Response ReadNotification(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // Legacy version 1 mark-as-read, parsed by ReadNotificationRequest.FromString; as in
            // the legacy delete, all ids are parsed first, so one malformed id aborts the whole
            // call and the handler returns null.
            var request = ReadNotificationRequest.FromString(payload);
            LogUtil.Logger.Info("Responding to Read-Notification : " + request?.ToIntentedJson());
            if (request == null || request.MessageIds == null || request.MessageIds.Length == 0)
            {
                return InvalidParamResponse;
            }

            try
            {
                // change to Guid list
                var messageIds = request.MessageIds.Select(Guid.Parse).ToList();
                NotificationCenterAgent.GetInstance().SetNotificationToRead(messageIds);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while ReadNotificationAsync. MessageIds:({request.MessageIds}). ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Version 2 mark-as-read that also sends an open-message metric for each in-app message
        /// the agent reports among those marked read.
        /// </summary>
        public async Task<Response> ReadNotificationAsyncEx(string payload, Action<Response> progressCallback, CancellationToken cancellationToken)
        {
            // Declared outside the try so the catch can log the ids even when the failure happens
            // after parsing.
            ReadNotificationRequestEx request = null;

            try
            {
                request = Serialization<ReadNotificationRequestEx>.FromJson(payload);
                LogUtil.Logger.Info("Responding to Read-Notification : " + request?.ToIntentedJson());
                if (request == null || request.MessageIds == null || request.MessageIds.Length == 0)
                {
                    return InvalidParamResponse;
                }

                // The version check comes after the id check, so a request with no ids gets
                // InvalidParamResponse even if its version is wrong.
                if (request.Version?.Equals("2") != true)
                {
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = "Unrecognized version number",
                        Type = ResponseType.Payload
                    };
                }

                // change to Guid list
                var messageIds = request.MessageIds.Select(Guid.Parse).ToList();
                // The returned list, which may be null or empty, drives the metric loop below;
                // marking as read happens in this same call.
                var readInappMsgs = NotificationCenterAgent.GetInstance().SetNotificationToReadAndReturnInappMsgs(messageIds);

                // @vantage-inapp-message
                // 消息读取后上报埋点
                if (readInappMsgs != null && readInappMsgs.Count > 0)
                {
                    foreach (var readInappMsg in readInappMsgs)
                    {
                        // Messages are loaded one after another; a null message is skipped, while
                        // an exception from the repository ends the loop and the handler returns
                        // null even though the read call above has already completed.
                        var message = await _messageRepository.GetMessageAsync(readInappMsg.MessageId);
                        if (message != null)
                        {
                            // Sent with ActionType.UserAction_MsgCenter_OpenMessages and no
                            // evaluation result, so the reason fields of the event are null.
                            SendVantageInappMessageMetrics(message, ActionType.UserAction_MsgCenter_OpenMessages, null);
                        }
                    }
                }
                
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while ReadNotificationAsync. MessageIds:({request?.MessageIds}). ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Reports the badge state as "True" or "False" through bool.ToString; the payload is not
        /// read.
        /// </summary>
        public Response GetStateCommand(string payload, Action<Response> progressCallback, CancellationToken none)
        {
            LogUtil.Logger.Info("Responding to Get-State");
            try
            {
                var state = BadgeServiceHelper.GetInstance().GetBadgeState();

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = state.ToString(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(NotificationInvokedAsync)}({payload}). ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Same reply as GetStateCommand, but the payload must deserialize to a request with
        /// Version "2": a null request gets InvalidParamResponse and any other version a failure.
        /// </summary>
        public Response GetStateCommandEx(string payload, Action<Response> progressCallback, CancellationToken none)
        {
            LogUtil.Logger.Info("Responding to Get-State");
            try
            {
                var request = Serialization<GetNotifyCenterStateRequestEx>.FromJson(payload);
                if (request == null)
                {
                    return InvalidParamResponse;
                }

                // if version is not 2, that is invalid
                if (request.Version?.Equals("2") != true)
                {
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = "Unrecognized version number",
                        Type = ResponseType.Payload
                    };
                }

                var state = BadgeServiceHelper.GetInstance().GetBadgeState();

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = state.ToString(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(NotificationInvokedAsync)}({payload}). ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Version 1 state setter whose payload is a bare JSON boolean such as true; the text null
        /// gives InvalidParamResponse. It performs the same set, read-back and event steps as
        /// SetBadgeStateAndNotifyStateChanged, written inline.
        /// </summary>
        public async Task<Response> SetStateCommandAsync(string payload, Action<Response> progressCallback, CancellationToken none)
        {
            var receivedState = JsonConvert.DeserializeObject<bool?>(payload);

            if (receivedState == null)
            {
                LogUtil.Logger.Info("Set-State command received with invalid payload: " + payload);
                return InvalidParamResponse;
            }

            LogUtil.Logger.Info($"Responding to Set-State : {receivedState.Value}");
            try
            {
                // Can do heavy inits in SetBadgeState 
                await BadgeServiceHelper.GetInstance().SetBadgeState(receivedState.Value);

                // if isSucceeded = false, the actual status are not changed. so not send CustomEvent to VP
                var isSucceeded = BadgeServiceHelper.GetInstance().GetBadgeState();
                // fire custom vantage event with upper state for PLVS (combines notifications center state with paused ones)
                CustomEventHelper.FireCustomEvent("NotificationCenter_StateChanged", isSucceeded.ToString());

                // The payload is the state read back after setting, not the requested value, so
                // "False" in reply to a request of true means the change did not take effect.
                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = isSucceeded.ToString(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(NotificationInvokedAsync)}({payload}). ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Version 2 state setter; after validation it delegates to
        /// SetBadgeStateAndNotifyStateChanged and returns the read-back state as "True" or "False".
        /// </summary>
        public async Task<Response> SetStateCommandAsyncEx(string payload, Action<Response> progressCallback, CancellationToken none)
        {
            try
            {
                var request = Serialization<SetNotifyCenterStateRequestEx>.FromJson(payload);
                if (request == null)
                {
                    LogUtil.Logger.Info("Set-State command received with invalid payload: " + payload);
                    return InvalidParamResponse;
                }

                LogUtil.Logger.Info($"Responding to Set-State : {request.Enable}");

                if (request.Version?.Equals("2") != true)
                {
                    return new Response
                    {
                        ErrorCode = -1,
                        ErrorDesc = "Failed",
                        Payload = "Unrecognized version number",
                        Type = ResponseType.Payload
                    };
                }

                var badgeState = await SetBadgeStateAndNotifyStateChanged(request.Enable);

                return new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                    Payload = badgeState.ToString(),
                    Type = ResponseType.Payload
                };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(NotificationInvokedAsync)}({payload}). ErrMsg: {ex.Message}");
            }

            return null;
        }

        /// <summary>
        /// Sets the state, reads it back and fires NotificationCenter_StateChanged with the
        /// read-back value on every call. Example: enable true is requested but GetBadgeState still
        /// returns false, so the event carries "False" and false is returned.
        /// </summary>
        public async Task<bool> SetBadgeStateAndNotifyStateChanged(bool enable)
        {
            // Can do heavy inits in SetBadgeState 
            await BadgeServiceHelper.GetInstance().SetBadgeState(enable);

            // if isSucceeded = false, the actual status are not changed. so not send CustomEvent to VP
            var isSucceeded = BadgeServiceHelper.GetInstance().GetBadgeState();
            // fire custom vantage event with upper state for PLVS (combines notifications center state with paused ones)
            CustomEventHelper.FireCustomEvent("NotificationCenter_StateChanged", isSucceeded.ToString());
            return isSucceeded;
        }

        /// <summary>
        /// Wraps the engine's collection of messages that no request asked for, logging any
        /// exception so it never reaches the caller; unlike QueueMessageAsync it does not take the
        /// semaphore.
        /// </summary>
        public async Task CollectAndDisplayNoRequestedMessagesAsync()
        {
            try
            {
                await MessagingEngine.GetInstance().CollectAndDisplayNoRequestedMessagesAsync();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(RequestResponder)}:{nameof(CollectAndDisplayNoRequestedMessagesAsync)}: Exception at high level. " + ex.Message);
            }
        }

        /// <summary>
        /// Converts Resource items from the request (empty if none are there)
        /// </summary>
        /// <param name="request">Request to convert</param>
        /// <returns>A list of resource items based on the request</returns>
        private IEnumerable<ResourceItem> GetResourceItemsFromRequest(TriggerMessageQueueRequest request)
        {
            // Substitutions from a trigger request, keyed by that request's id.
            return GetResourceItemsFromRequest(request.Id, request.Resources);
        }

        private IEnumerable<ResourceItem> GetResourceItemsFromRequest(MessageQueueRequest request)
        {
            return GetResourceItemsFromRequest(request.Id, request.Resources);
        }

        /// <summary>
        /// Turns each Substitution into a ResourceItem of type Substitution owned by the message
        /// id; a null array gives an empty list, so ResolveResource always receives a sequence.
        /// Example: resources [{Key "k1", Value "v1"}] yields one item with key "k1" and value
        /// "v1".
        /// </summary>
        private IEnumerable<ResourceItem> GetResourceItemsFromRequest(string id, Substitution[] resources)
        {
            var ret = new List<ResourceItem>();

            if (resources == null)
            {
                return ret;
            }

            foreach (var resource in resources)
            {
                // new Guid(id) throws FormatException on a malformed id, which the trigger
                // handlers and AddCMSNotificationAsync rule out with Guid.TryParse beforehand.
                ret.Add(new ResourceItem(new Guid(id), ResourceType.Substitution, resource.Key, resource.Value));
            }

            return ret;
        }

        /// <summary>
        /// Maps the toast library's completion reason to the add-in's DisplayResult: TimedOut
        /// counts as Displayed, while Faulted and any unlisted reason become Error.
        /// </summary>
        private DisplayResult ToastCompleteReasonToDisplayResult(ToastResult.ToastCompleteReason completionReason)
        {
            switch (completionReason)
            {
                case ToastResult.ToastCompleteReason.UserActivated:
                    return DisplayResult.DisplayedAndClicked;
                case ToastResult.ToastCompleteReason.UserDismissed:
                    return DisplayResult.DisplayedAndDismissed;
                case ToastResult.ToastCompleteReason.TimedOut:
                    return DisplayResult.Displayed;
                case ToastResult.ToastCompleteReason.Faulted:
                    return DisplayResult.Error;
                default:
                    return DisplayResult.Error;
            }
        }
        /// <summary>
        /// Returns true only when the caller's process id resolves to a non-empty executable path
        /// and CvHelper.IsAssemblyTrusted accepts the file at that path; a rejected path is logged.
        /// </summary>
        private bool CheckCaller(int callerPid)
        {
            var processFullPath = ProcessHelper.GetProcessFullPath(callerPid);
            if (string.IsNullOrEmpty(processFullPath))
            {
                return false;
            }

            if (CvHelper.IsAssemblyTrusted(processFullPath, out _))
            {
                return true;
            }
            else
            {
                LogUtil.Logger.Info($"Contract caller exe must be signed by Evritra. exe path: {processFullPath}");
                return false;
            }
        }
        /// <summary>
        /// SelectSingleNode("toast") evaluated from the document node matches only a root element
        /// named toast, so for any other root elem is null and the XML is left unchanged; otherwise
        /// the scenario attribute is added or overwritten.
        /// </summary>
        private void AddAndModifyScenario(ref XmlDocument xmlDoc, MeesageScenario scenario)
        {
            var root = xmlDoc.DocumentElement;
            var elem = xmlDoc.SelectSingleNode("toast") as XmlElement;

            elem?.SetAttribute("scenario", scenario.ToLowerString());
        }

        /// <summary>
        /// Builds and shows a toast from the message's TemplateData XML and returns the toast
        /// library's result. The default Normal scenario leaves the template as is, and a
        /// toastDialogId registers the toast so DismissMessage can hide it.
        /// </summary>
        private async Task<ToastResult> ShowToastAsync(Message message, MeesageScenario scenario = MeesageScenario.Normal, Guid? toastDialogId = null)
        {
            var stringXml = new XmlDocument();
            // LoadXml throws XmlException on malformed TemplateData; the callers' catch blocks
            // turn that into DisplayResult.Error.
            stringXml.LoadXml(message.TemplateData);

            // change the toast xml scenario
            if (scenario != MeesageScenario.Normal)
            {
                this.AddAndModifyScenario(ref stringXml, scenario);
            }

            var customTemplate = new CustomToastXmlTemplate(stringXml);

            // The toast expires one day after this point: for example, a toast built at 10:00
            // expires at 10:00 the next day.
            var expiresOn = new TimeSpan(days: 1, hours: 0, minutes: 0, seconds: 0);
            var toastConfiguration = new ToastConfiguration(message.AppUserModelId, DateTimeOffset.Now.Add(expiresOn));
            var modernToast = new ModernToast(customTemplate, toastConfiguration);
            // The Displaying transaction is recorded from the toast's pre-display hook, and its
            // own try/catch keeps a recording failure from stopping the display.
            modernToast.PreDisplayEventHandler += () =>
            {
                try
                {
                    _transactionAgent.RecordTransaction(message.Id, TransactionType.Displaying, message.SessionId);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Exception while record displaying status, msg id: {message.Id}. ErrMsg:{ex.Message}");
                }
            };
            // Registration happens before ShowAsync, so a DismissMessage call can find the toast
            // while it is still on screen.
            if (toastDialogId != null)
            {
                ToastDialogManager.AddToast(toastDialogId.Value, modernToast);
            }

            // Both named timers are stopped on every display, whichever handler started one; the
            // "TriggerMessage" span begins in the trigger handlers and the "QueueMessage" span in
            // QueueMessageAsync.
            TimeStatisticHelper.Instance.Stop("TriggerMessage");
            LogUtil.Logger.Info($"Begin to show toast by windows api. TriggerMessage span time: {TimeStatisticHelper.Instance.GetElapsedMilliseconds("TriggerMessage")} ms. toast id: {message.Id.ToString()}");


            TimeStatisticHelper.Instance.Stop("QueueMessage");
            LogUtil.Logger.Info($"Begin to show toast by windows api. QueueMessage span time: {TimeStatisticHelper.Instance.GetElapsedMilliseconds("QueueMessage")} ms. toast id: {message.Id.ToString()}");

            // CancellationToken.None means the wait for the toast result cannot be cancelled from
            // here; TriggerMessageAsync and PopupMessageAsync hold their reply until this returns.
            return await modernToast.ShowAsync(CancellationToken.None);
        }

        /// <summary>
        /// Sends the preference change to the plugin through ImcRequestAgent in a background task,
        /// serializing the request as XML rather than JSON; an empty reply or an exception is only
        /// logged, and nothing is reported back to the caller.
        /// </summary>
        private void ForwardSetPreferenceRequestToPlugin(MessagingPreferenceSetRequest request)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    var resp = new ImcRequestAgent().MakeRequest(ContractConstants.Get.ContractName,
                                    ContractConstants.Get.CommandNameSetMessagingPreference, request.ToXml());
                    if (string.IsNullOrEmpty(resp))
                    {
                        LogUtil.Logger.Info($"ForwardSetPreferenceRequestToPlugin failed.");
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Exception while {nameof(ForwardSetPreferenceRequestToPlugin)}. ErrMsg: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Picks the evaluation action type for a popup request. Enum.TryParse here ignores case,
        /// so "all" gives All, and text that names no member, for example "xyz", falls back to All.
        /// </summary>
        private EvaluteActionType GetEvaluateActionType(PopupMessageRequest request)
        {
            // @hardcoded true for messages from BAIYING
            if (string.IsNullOrEmpty(request.EvaluteActionType) || string.IsNullOrWhiteSpace(request.EvaluteActionType))
            {
                // Null, empty or whitespace-only values return this member, and PopupMessageAsync
                // then also sets IgnoreCategoryThrottleControl.
                return EvaluteActionType.BaiYing;
            }

            if (Enum.TryParse(request.EvaluteActionType, true, out EvaluteActionType enumType))
            {
                return enumType;
            }
            else
            {
                return EvaluteActionType.All;
            }
        }

        // @se-67
        // Create and return a PreferenceAgent instance.
        // PolicyAgent is the only instance that requires any dependency injection.
        private PreferencesManager GetPreferenceManager()
        {
            // Everything is created anew on each call, so preference reads and writes share no
            // cached manager; the one resolved configAgent goes to both PolicyAgent and the
            // manager, and the single repository instance backs both UserPreferenceAgent and the
            // manager.
            var configAgent = InstanceContainer.GetInstance().Resolve<IConfigAgent>();
            var policyAgent = new PolicyAgent(configAgent);
            IMessagePreferenceAgent messagePreferenceAgent = new MessagePreferenceRepository();
            var userPreferenceAgent = new UserPreferenceAgent(messagePreferenceAgent);
            var machineInfoAgent = MachineInformationAgent.GetInstance();

            return new PreferencesManager(policyAgent, userPreferenceAgent, machineInfoAgent, configAgent, messagePreferenceAgent);
        }

        /// <summary>
        /// Logs an in-app message action event built from the message's fields; result, when given,
        /// supplies the reason, description and extra info, and is null at the one call in this
        /// class. Exceptions are logged and swallowed so a metrics failure never fails the read
        /// request.
        /// </summary>
        private void SendVantageInappMessageMetrics(Message message, ActionType type, MergedEvalResult result)
        {
            try
            {
                if (message == null)
                {
                    return;
                }

                var telemetryData = EventFactory.CreateVantageInappMessageActionEvent(
                    message.Association,
                    message.Id.ToString(),
                    message.Title,
                    message.SourceType.ToString(),
                    message.SessionId,
                    type,
                    message.Category,
                    message.Initiative,
                    result?.Reason.ToString(),
                    result?.ReasonDescription,
                    result?.ExtraInfo
                );

                // The factory may return null, in which case nothing is logged.
                if (telemetryData != null)
                {
                    EventLogger.GetInstance().Log(telemetryData);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(SendVantageInappMessageMetrics)}. ErrMsg: {ex.Message}");
            }
        }

        /// <summary>
        /// Shared failure shape for the message handlers: ErrorCode -1, ErrorDesc "Failed" and a
        /// MessageRequestResult payload with Result.Fail and the given description.
        /// </summary>
        private Response CreateFailedResponse(string description)
        {
            return new Response
            {
                ErrorCode = -1,
                ErrorDesc = "Failed",
                Payload = new MessageRequestResult
                    {
                        Result = Result.Fail,
                        Description = description,
                    }
                    .ToJson(),
                Type = ResponseType.Payload
            };
        }

        /// <summary>
        /// Shows a trigger-message toast and maps its outcome; with needNotify it also fires
        /// MsgDisplayResult_Notification carrying the result and the toastDialogId. The finally
        /// block records a Displayed or Error transaction from the last value assigned to
        /// displayResult, on every exit path including early returns and caught exceptions.
        /// </summary>
        private async Task<DisplayResult> ShowToastAndNotifyOfTriigerMessageAsync(Message message, bool canPopupAtSameTime = true, Guid? toastDialogId = null, bool needNotify = false)
        {
            // Starts as Error, so an exception before the toast result is mapped is recorded as an
            // Error transaction in the finally block.
            var displayResult = DisplayResult.Error;
            try
            {
                // After received the message from service, enhance the templatedata.
                ToastTemplateDataHelper.EnhanceTemplateArguments(message);
                // canPopupAtSameTime true selects MeesageScenario.Urgent, which
                // AddAndModifyScenario writes into the toast XML; false keeps the template's own
                // scenario untouched.
                var result = await ShowToastAsync(message, canPopupAtSameTime ? MeesageScenario.Urgent : MeesageScenario.Normal,
                    toastDialogId);
                // A null result from ShowAsync is treated as Error, the same as a Faulted
                // completion.
                displayResult = result == null ? DisplayResult.Error : ToastCompleteReasonToDisplayResult(result.CompletionReason);
                LogUtil.Logger.Info($"TriggerMessage: Message {message.Id} has been displayed. Display result: {displayResult.ToString()}");
                // Metrics are sent for every outcome that reaches here, with the raw toast result
                // rather than the mapped DisplayResult.
                ToastMetricsHelper.GetInstance().SendMessageDisplayResultMetrics(message, result, false, canPopupAtSameTime);

                // Notify messaging-event/messaging-plugin "dismissed" state. This is only used by TWS toast for now.
                // case ToastResult.ToastCompleteReason.UserActivated: clicked
                // case ToastResult.ToastCompleteReason.UserDismissed: dismissed
                // case ToastResult.ToastCompleteReason.TimedOut: timeout
                if (!needNotify)
                {
                    // Without needNotify the method ends here; TriggerMessageAsync reads the
                    // outcome from the return value, while TriggerMessageAsyncEx, which replies
                    // before the toast is done, relies on the event below.
                    return displayResult;
                }

                // Note that on XBOX systems, the toast window pops-up and back-down right away, it is invisible.
                // Thus, Windows.UI.Notifications.ToastNotifier.Show(toastNotification) won't throw exception.
                // So we need this delay in order to know whether toast is displayed or error.
                if (displayResult == DisplayResult.Error)
                {
                    // Task.Delay(2000).Wait() blocks the current thread for two seconds, so only
                    // an Error outcome delays the event by that long.
                    Task.Delay(2000).Wait();
                }

                // For an Error the description is the app's system notification setting when it is
                // not Enabled, for example "DisabledForUser", and "Unknown" otherwise; any other
                // outcome uses the DisplayResult name.
                var desc = displayResult == DisplayResult.Error ? GetErrorDescription(message.AppUserModelId) : displayResult.ToString();

                // ToastDialogId is the id returned to the TriggerMessageAsyncEx caller, which lets
                // that caller pair this event with its request; it is null when no id was given.
                var bodyObject = new { Result = displayResult == DisplayResult.Error ? Result.Fail : Result.Success, Description = desc, ToastDialogId = toastDialogId };
                var customEvent = new Event
                {
                    Name = "MsgDisplayResult_Notification",
                    EventArgs = SerializeUtil.ToJson(bodyObject)
                };

                // A non-zero code from FireCustomEvent is only logged as a warning; the returned
                // displayResult is unaffected.
                var errCode = EventHelper.FireCustomEvent(customEvent);
                if (errCode != 0)
                {
                    LogUtil.Logger.Warn($"Failed to Dispatch MsgDisplayResult_Notification. ErrCode: {errCode}");
                }
                LogUtil.Logger.Info($"Dispatch MsgDisplayResult_Notification, result : {errCode}");
                return displayResult;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to show toast of trigger-message. error: " + ex.Message);
                return DisplayResult.Error;
            }
            finally
            {
                // A DisplayResult not listed in these cases records no transaction.
                switch (displayResult)
                {
                    case DisplayResult.DisplayedAndClicked:
                    case DisplayResult.DisplayedAndDismissed:
                    case DisplayResult.Displayed:
                        // Record transaction
                        _transactionAgent.RecordTransaction(message.Id, TransactionType.Displayed, message.SessionId);
                        break;
                    case DisplayResult.Error:
                        // Record transaction
                        _transactionAgent.RecordTransaction(message.Id, TransactionType.Error, message.SessionId);
                        break;
                }
            }
        }

        /// <summary>
        /// Popup counterpart: shows the toast with the Normal scenario and no dialog id, returns
        /// the mapped DisplayResult with the toast's ResultArguments, and records the same
        /// Displayed or Error transaction in its finally block.
        /// </summary>
        private async Task< Tuple<DisplayResult, string >> ShowToastOfPopupMessageAsync(Message message, bool needAddVMC)
        {
            var displayResult = DisplayResult.Error;
            try
            {
                // After received the message from service, enhance the templatedata.
                ToastTemplateDataHelper.EnhanceTemplateArguments(message);

                var result = await ShowToastAsync(message);
                displayResult = result == null ? DisplayResult.Error : ToastCompleteReasonToDisplayResult(result.CompletionReason);

                // Only a timed-out toast is copied to the notification center, with the reason
                // text "TimedOut"; clicked or dismissed toasts are not, and without needAddVMC
                // nothing is copied.
                if (needAddVMC && result?.CompletionReason == ToastResult.ToastCompleteReason.TimedOut)
                {
                    NotificationCenterAgent.GetInstance().AddNotification(message, result.CompletionReason.ToString());
                }

                ToastMetricsHelper.GetInstance().SendMessageDisplayResultMetrics(message, result, false, false);
                // The second item is result?.ResultArguments, so it is null when ShowAsync
                // returned null.
                return new Tuple<DisplayResult, string>(displayResult, result?.ResultArguments);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to show toast of popup-message. error: " + ex.Message);
                // On an exception the second item carries the exception message, which
                // PopupMessageAsync then reports as ResultArguments.
                return new Tuple<DisplayResult, string>(DisplayResult.Error, ex.Message);
            }
            finally
            {
                switch (displayResult)
                {
                    case DisplayResult.DisplayedAndClicked:
                    case DisplayResult.DisplayedAndDismissed:
                    case DisplayResult.Displayed:
                        // Record transaction
                        _transactionAgent.RecordTransaction(message.Id, TransactionType.Displayed, message.SessionId);
                        break;
                    case DisplayResult.Error:
                        // Record transaction
                        _transactionAgent.RecordTransaction(message.Id, TransactionType.Error, message.SessionId);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the Windows notification setting for the app's AppUserModelId; its name is returned
        /// when it is not Enabled, and "Unknown" means the setting was Enabled.
        /// </summary>
        private string GetErrorDescription(string appUserModelId)
        {
            var settingState = NotificationSettingsHelper.GetSystemNotificationSettings(appUserModelId);

            if (settingState != NotificationSetting.Enabled)
            {
                return settingState.ToString();
            }

            return "Unknown";
        }

        /// <summary>
        /// Maps a message category through the JSON dictionary in the cloud setting
        /// "CategoryConversionConfig"; an empty string means rejection and is returned for a
        /// missing setting, empty or unparsable JSON, an unmapped or null category, or any
        /// exception.
        /// </summary>
        private string GetConversionCategory(string category)
        {
            try
            {
                // AddinEnvironment.Setup is called only when CloudSettings is still null, and the
                // value is checked again afterward because setup can leave it null.
                if (AddinEnvironment.CloudSettings == null)
                {
                    AddinEnvironment.Setup("GenericMessagingAddin");
                }

                if (AddinEnvironment.CloudSettings == null)
                {
                    return string.Empty;
                }

                var categoryConversionConfig = AddinEnvironment.CloudSettings["CategoryConversionConfig"];
                if (string.IsNullOrWhiteSpace(categoryConversionConfig))
                {
                    return string.Empty;
                }

                var categoriesDic = JsonConvert.DeserializeObject<Dictionary<string, string>>(categoryConversionConfig);
                if (categoriesDic == null || categoriesDic.Count == 0)
                {
                    return string.Empty;
                }

                // The lookup uses the dictionary's default case-sensitive comparer, so "news" does
                // not match a key "News"; a key mapped to an empty string also reads as rejected
                // in AddCMSNotificationAsync.
                if (categoriesDic.ContainsKey(category))
                {
                    return categoriesDic[category];
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(GetConversionCategory)}. category: {category}, ErrMsg: {ex.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Version 2 delete: ids are parsed to Guids before deletion, so one malformed id throws,
        /// deletes nothing, and comes back as a failure carrying the parser's message.
        /// </summary>
        private Task<Response> HandleDeleteNotificationTaskV2(string payload)
        {
            DeleteNotificationRequestV2 request = null;
            try
            {
                request = Serialization<DeleteNotificationRequestV2>.FromJson(payload);
                LogUtil.Logger.Info("Responding to Delete-Notification V2: " + request?.ToIntentedJson());
                if (request?.MessageIds == null || request.MessageIds.Length == 0)
                {
                    return FailedAsync("MessageIds is null or empty");
                }

                // change to Guid list
                var messageIds = request.MessageIds.Select(Guid.Parse).ToList();
                NotificationCenterAgent.GetInstance().DeleteNotifications(messageIds);

                return SucceededAsync();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(HandleDeleteNotificationTaskV2)}. messageIds:({request?.MessageIds}). ErrMsg: {ex.Message}");
                return FailedAsync(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Version 3 delete: the typed request items go to the agent unchanged, and its boolean
        /// answer picks success or a fixed failure text.
        /// </summary>
        private Task<Response> HandleDeleteNotificationTaskV3(string payload)
        {
            DeleteNotificationRequestV3 request = null;
            try
            {
                request = Serialization<DeleteNotificationRequestV3>.FromJson(payload);
                LogUtil.Logger.Info("Responding to Delete-Notification V3: " + request?.ToIntentedJson());
                if (request?.RequestItems == null || request.RequestItems.Length == 0)
                {
                    return FailedAsync("RequestItems is null or empty");
                }
                return NotificationCenterAgent.GetInstance().DeleteNotifications(request.RequestItems)
                    ? SucceededAsync()
                    : FailedAsync("Failed to delete all notifications, Please check parameters");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Exception while {nameof(HandleDeleteNotificationTaskV3)}. messageIds:({request?.RequestItems?.ToIntentedJson()}). ErrMsg: {ex.Message}");
                return FailedAsync(ex.Message ?? "");
            }
        }

        /// <summary>
        /// Builds the Response shape used by the version-routed delete handlers.
        /// </summary>
        private Response CreateResponse(int errorCode, string errorDesc, string responsePayload)
        {
            return new Response
            {
                ErrorCode = errorCode,
                ErrorDesc = errorDesc,
                Payload = responsePayload,
                Type = ResponseType.Payload,
            };
        }

        /// <summary>
        /// ErrorDesc here is "Succeeded", unlike the "Succeed" used by the other handlers, and the
        /// payload defaults to an empty string rather than null.
        /// </summary>
        private Task<Response> SucceededAsync(string responsePayload = "")
        {
            return Task.FromResult(CreateResponse(0, "Succeeded", responsePayload));
        }

        /// <summary>
        /// Wraps a failure Response with ErrorCode -1 in a completed task so synchronous code can
        /// satisfy a Task-returning signature.
        /// </summary>
        private Task<Response> FailedAsync(string responsePayload)
        {
            return Task.FromResult(CreateResponse(-1, "Failed", responsePayload));
        }
    }
}
