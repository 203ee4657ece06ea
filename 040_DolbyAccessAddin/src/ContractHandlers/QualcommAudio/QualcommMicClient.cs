/*
 * Wraps the Windows audio device module interface for one capture endpoint, exposing support
 * flags, on/off states and a sound-focus mode for three modules identified by class ID. A lazily
 * created singleton runs init once through GetInstanceAsync: it chooses an endpoint, lists that
 * endpoint's modules and probes which modules exist. Later calls to GetStatusAsync and
 * SetStatusAsync read and write module state by sending fixed byte commands through
 * SendCommandAsync, which targets the first module with a matching class ID and returns its reply
 * bytes or null. Module notifications become short strings raised on Callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using DolbyAccessAddin.PayloadTypes;
using Newtonsoft.Json;
using Windows.Media.Devices;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using System.IO;
using Windows.Foundation;

namespace DolbyAccessAddin.ContractHandlers.QualcommAudio
{
    // The WinRT device type, not the framework namespace that the build aliases under the same name.
    using DeviceInformation = Windows.Devices.Enumeration.DeviceInformation;

    /// <summary>
    /// Holds per-process module state: the capture module list and the flags below are shared by
    /// every caller of the singleton, so calling init again or calling CheckModuleAvailablility
    /// overwrites them for everyone.
    /// </summary>
    public sealed class QualcommMicClient
    {
        // The original instance that is stored as a class variable.
        #region Singleton
        private static Lazy<QualcommMicClient> _instance = new Lazy<QualcommMicClient>(() =>
        {
            // Lazy<T> with the default constructor is thread-safe, so concurrent first callers
            // still get a single instance.
            return new QualcommMicClient();
        });

        /// <summary>
        /// Because init catches every exception itself, this task completes normally even when
        /// setup fails; callers then see an instance whose support flags are all still false.
        /// </summary>
        private static readonly Lazy<Task> _initTask = new Lazy<Task>(() => _instance.Value.init());

        public static QualcommMicClient GetInstance()
        {
            return _instance.Value;
        }

        public static IAsyncOperation<QualcommMicClient> GetInstanceAsync()
        {
            return GetInstanceTask().AsAsyncOperation<QualcommMicClient>();
        }

        private static async Task<QualcommMicClient> GetInstanceTask()
        {
            // Init runs once, on the first call through this path, and concurrent callers all
            // await that same init; GetInstance alone does not run it.
            await _initTask.Value;
            return _instance.Value;
        }
        #endregion

        /// <summary>
        /// Compared with AudioDeviceModule.ClassId using ordinary string equality, so a match needs
        /// the same characters, case and braces exactly.
        /// </summary>
        private readonly string ECModuleClassID = "{8A0537FD-E1A5-483D-9343-5BC27498EBE3}";
        private readonly string NSModuleClassID = "{CC962E46-3072-4CCF-B4B7-12DEF8EBB192}";
        private readonly string SFModuleClassID = "{5C169D8E-464D-4276-8601-8E6B9836DCDA}";

        /// <summary>
        /// Reply that GetStatusAsync treats as "enabled" for the EC and NS modules; any other reply
        /// of any length reads as disabled.
        /// </summary>
        private readonly byte[] GetStatusOnBuffer = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Prefix of every set command: SetStatusForVEandKSAsync and SetStatusForBFAsync copy these
        /// 8 bytes to the start of a 12-byte array and put the value in the last 4 bytes.
        /// </summary>
        private readonly byte[] SetStatusInitialBuffer = new byte[] { 0x04, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00 };
        private readonly byte[] SetStatusSuccessBuffer = new byte[] { 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Reply sizes passed to SendCommandAsync; the output array is allocated at exactly this
        /// length, and the reply fills that array.
        /// </summary>
        private readonly int GetStatusOutputBufferSize = 8;
        private readonly int SetStatusOutputBufferSize = 4;

        /// <summary>
        /// The same 8-byte query is sent to all three modules; only the interpretation of the reply
        /// differs.
        /// </summary>
        private readonly byte[] GetStatusBuffer = new byte[] { 0x02, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00 };
        /// <summary>
        /// The five expected sound-focus replies, matched whole by ConvertStatusBufferToString; a
        /// reply that matches none of them maps to null.
        /// </summary>
        private readonly byte[] GetStatusOffModeBuffer = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private readonly byte[] GetStatusConferenceModeBuffer = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00 };
        private readonly byte[] GetStatusInterviewModeBuffer = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, 0x00, 0x00 };
        private readonly byte[] GetStatusDefaultModeBuffer = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x03, 0x00, 0x00, 0x00 };
        private readonly byte[] GetStatusMyVoiceModeBuffer = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Four-byte mode values that ConvertModeToByte returns and SetStatusForBFAsync copies into
        /// offset 8 of the set command; the arrays themselves are returned, not copies.
        /// </summary>
        private readonly byte[] OffMode = new byte[] { 0x00, 0x00, 0x00, 0x00 };
        private readonly byte[] ConferenceMode = new byte[] { 0x01, 0x00, 0x00, 0x00 };
        private readonly byte[] InterviewMode = new byte[] { 0x02, 0x00, 0x00, 0x00 };
        private readonly byte[] DefaultMode = new byte[] { 0x03, 0x00, 0x00, 0x00 };
        private readonly byte[] MyVoiceMode = new byte[] { 0x04, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Gets qualcomm mic support status
        /// </summary>
        public bool IsSupport { get; private set; }

        /// <summary>
        /// Gets voice enhancement support status
        /// </summary>
        public bool IsVESupport { get; private set; }

        /// <summary>
        /// Gets voice enhancement enable status
        /// </summary>
        public bool IsVEEnabled { get; private set; }

        /// <summary>
        /// Gets keystroke suppression support status
        /// </summary>
        public bool IsKSSupport { get; private set; }

        /// <summary>
        /// Gets keystroke suppression enable status
        /// </summary>
        public bool IsKSEnabled { get; private set; }

        /// <summary>
        /// Gets background focus support status
        /// </summary>
        public bool IsBFSupport { get; private set; }

        /// <summary>
        /// Gets background focus enable status
        /// </summary>
        public bool IsBFEnabled { get; private set; }

        /// <summary>
        /// Gets background focus mode
        /// </summary>
        public string BFMode { get; private set; } = string.Empty;

        /// <summary>
        /// Set only together with IsBFSupport in CheckModuleAvailablility, so all four always hold
        /// the same value.
        /// </summary>
        public bool IsFFPSupport { get; private set; }
        public bool IsIVSupport { get; private set; }
        public bool IsNormalSupport { get; private set; }

        /// <summary>
        /// Null until init reaches FindAll; IsModuleAvailable and SendCommandAsync both treat null
        /// as "no modules".
        /// </summary>
        public IReadOnlyList<AudioDeviceModule> CaptureIDmodules;
        private AudioDeviceModulesManager DeviceModuleManager;
        /// <summary>
        /// Raised from a thread-pool task with "1 -1", "2 -1", "3 -1", or an empty string when a
        /// notification comes from a module whose class ID matches none of the three.
        /// </summary>
        public event EventHandler<string> Callback;

        private QualcommMicClient()
        {
        }

        private async Task init()
        {
            try
            {
                // Starts from the default capture endpoint; with only one capture device, or none,
                // this ID is used unchanged.
                String endpointId = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default);
                var inputDevices = await DeviceInformation.FindAllAsync(MediaDevice.GetAudioCaptureSelector());
                // With more than one capture device the first device whose ID differs from the
                // default one is used instead. For example, with devices A (default) and B,
                // endpointId becomes B's ID.
                if (inputDevices.Count > 1)
                {
                    foreach (DeviceInformation inputDevice in inputDevices)
                    {
                        LogUtil.Logger.Info($"inputDevice: {inputDevice.Name} - {inputDevice.Id}");
                    }
                    LogUtil.Logger.Info($"current endpointId: {endpointId}");
                    var builtindevice = inputDevices.Where(item => !item.Id.Equals(endpointId)).FirstOrDefault();
                    endpointId = builtindevice.Id;
                    LogUtil.Logger.Info($"final endpointId: {endpointId}");
                }
                DeviceModuleManager = new AudioDeviceModulesManager(endpointId);
                // Subscribed before FindAll so notifications from the listed modules are not
                // missed after the list is built.
                DeviceModuleManager.ModuleNotificationReceived += AudioModuleManager_ModuleNotificationReceived;
                CaptureIDmodules = DeviceModuleManager.FindAll();
                // Probing runs last because IsModuleAvailable and the sound-focus query both read
                // CaptureIDmodules.
                await CheckModuleAvailablility();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the init task never faults and later awaits of it
                // succeed.
                LogUtil.Logger.Error($"Qualcomm init failed: {ex.Message}");
            }
        }

        /// <summary>
        /// EC and NS flags are only ever set to true here, so repeat calls never clear them; the
        /// sound-focus flags and IsSupport are assigned in both branches below.
        /// </summary>
        public async Task CheckModuleAvailablility()
        {
            if (IsModuleAvailable(ECModuleClassID))
            {
                LogUtil.Logger.Info("Qualcomm ec module is available");
                IsVESupport = true;
                IsSupport = true;
            }
            if (IsModuleAvailable(NSModuleClassID))
            {
                LogUtil.Logger.Info("Qualcomm ns module is available");
                IsKSSupport = true;
                IsSupport = true;
            }
            // The mode query goes out before checking that the sound-focus module exists; when it
            // is absent, SendCommandAsync returns null and mode is null.
            string mode = await GetSoundFocusModeTask();
            LogUtil.Logger.Info($"currentSoundFocusMode: {mode}");
            // Sound focus support requires both the module and a readable mode.
            if (IsModuleAvailable(SFModuleClassID) && !string.IsNullOrEmpty(mode))
            {
                // For example, a reply matching GetStatusInterviewModeBuffer gives mode
                // "Interview", and with the module present all sound-focus flags turn on.
                LogUtil.Logger.Info("Qualcomm sf module is available");
                IsBFSupport = true;
                IsFFPSupport = true;
                IsIVSupport = true;
                IsNormalSupport = true;
                IsSupport = true;
            }
            else
            {
                LogUtil.Logger.Info("Qualcomm sf module is not available");
                IsBFSupport = false;
                IsFFPSupport = false;
                IsIVSupport = false;
                IsNormalSupport = false;
                // Overall support stays set when the EC or NS checks above found a module.
                IsSupport = IsVESupport || IsKSSupport;
            }
        }

        /// <summary>
        /// Runs on whatever thread the module manager raises notifications on; the subscriber call
        /// is moved to Task.Run so this handler returns without waiting for subscribers.
        /// </summary>
        private void AudioModuleManager_ModuleNotificationReceived(AudioDeviceModulesManager sender, AudioDeviceModuleNotificationEventArgs args)
        {
            try
            {
                var message = "";
                // Class IDs are compared exactly, in the same way as in IsModuleAvailable.
                if (args.Module.ClassId == ECModuleClassID)
                {
                    message = "1 -1";
                }
                else if (args.Module.ClassId == NSModuleClassID)
                {
                    message = "2 -1";
                }
                else if (args.Module.ClassId == SFModuleClassID)
                {
                    message = "3 -1";
                }
                LogUtil.Logger.Info($"Qualcomm callback: {message}");
                // The try around this only covers scheduling the task; anything thrown inside a
                // subscriber happens later on that task, not here.
                Task.Run(() =>
                {
                    Callback?.Invoke(this, message);
                });
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Qualcomm callback event error {ex.Message}");
            }

        }

        /// <summary>
        /// Linear scan that stops at the first match; returns false when the list is null or empty.
        /// </summary>
        public bool IsModuleAvailable(string moduleClassID)
        {
            bool found = false;

            if ( CaptureIDmodules != null )
            {
                foreach (AudioDeviceModule dm in CaptureIDmodules)
                {
                    if (dm.ClassId == moduleClassID)
                    {
                        found = true;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Returns null when no module matches, the list is null, or the send fails or reports an
        /// error; otherwise it returns an array of outputByteSize bytes.
        /// </summary>
        private async Task<byte[]> SendCommandAsync(string moduleClassID, byte[] inputCommand, int outputByteSize)
        {
            // Stays true until a module with a matching class ID is reached, so true after the
            // loop means no match was found.
            bool isModuleFound = true;
            byte[] outputCommand = null;

            if ( CaptureIDmodules != null )
            {
                foreach (AudioDeviceModule dm in CaptureIDmodules)
                {
                    // Only the first module with a matching class ID is used, because the loop
                    // body ends with an unconditional break.
                    if (dm.ClassId != moduleClassID)
                    {
                        continue;
                    }

                    try
                    {
                        LogUtil.Logger.Info(String.Format("QualcommMicClient.SendCommand(): Module Info: {0} : {1} : {2} : {3} : {4} \n", dm.ClassId, dm.DisplayName, dm.MinorVersion, dm.MajorVersion, dm.InstanceId));

                        // Cleared as soon as a match is found, even when the send that follows
                        // throws or fails.
                        isModuleFound = false;

                        // Build output buffer
                        byte[] output = new byte[outputByteSize];

                        // Convert input buffer to IBuffer type
                        DataWriter writer = new DataWriter();
                        // DataWriter turns the byte array into the IBuffer that SendCommandAsync
                        // requires; DetachBuffer hands over the written bytes.
                        writer.WriteBytes(inputCommand);
                        IBuffer inputCommandBuffer = writer.DetachBuffer();

                        LogUtil.Logger.Info($"QualcommMicClient.SendCommand(): Sending Command to selected module. InputCommand: {BitConverter.ToString(inputCommand)} OutputByteSize: {outputByteSize}\n");

                        // Send Command to the respective capture ID selected
                        var resultSendCommand = await dm.SendCommandAsync(inputCommandBuffer);

                        // Check for the return command status whether it is successfully executed or error
                        LogUtil.Logger.Info($"QualcommMicClient.SendCommand(): Checking send command status.\n");
                        // On any status other than Success no output array is returned, so the
                        // caller gets null.
                        if (resultSendCommand.Status == SendCommandStatus.Success)
                        {
                            // Only a Success status fills outputCommand; every other status leaves
                            // it null.
                            LogUtil.Logger.Info($"QualcommMicClient.SendCommand(): Send command status:{resultSendCommand.Status.ToString()}\n");
                            // Parse command results and log it for debugging
                            using (DataReader reader = DataReader.FromBuffer(resultSendCommand.Result))
                            {
                                // Read output buffer and log it for debugging
                                reader.ReadBytes(output);
                                // ReadBytes fills the whole output array, so a reply shorter than
                                // outputByteSize throws and is caught below, and the method
                                // returns null.
                                outputCommand = output;
                                LogUtil.Logger.Info($"QualcommMicClient.SendCommand(): Read send command output data:{BitConverter.ToString(outputCommand)}\n");
                            }
                        }
                    }
                    // [Exception handling] Catch error related to invalid storage request, security restrictions, and IO errors during the opertaion
                    catch (ArgumentException argEx)
                    {
                        // The catch order matters: FileNotFoundException derives from IOException,
                        // so it must come first, and the catch for Exception last.
                        LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): ModuleID: {moduleClassID} ArgumentException Message: {argEx.Message}");
                        LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): InputCommand: {BitConverter.ToString(inputCommand)} OutputByteSize: {outputByteSize}\n");
                    }
                    catch (System.IO.FileNotFoundException fileNotFoundEx)
                    {
                        LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): ModuleID: {moduleClassID} FileNotFoundException Message: {fileNotFoundEx.Message}");
                        LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): InputCommand: {BitConverter.ToString(inputCommand)} OutputByteSize: {outputByteSize}\n");
                    }
                    catch (System.IO.IOException ioEx)
                    {
                        LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): ModuleID: {moduleClassID} IOException Message: {ioEx.Message}");
                        LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): InputCommand: {BitConverter.ToString(inputCommand)} OutputByteSize: {outputByteSize}\n");
                    }
                    catch (AggregateException wee)
                    {
                        LogUtil.Logger.Error($"EchoCancellationEvent(): AggregateException message:{wee.Message}");
                    }
                    // generic handler for any failed scenario
                    catch (Exception ex)
                    {
                        LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): ModuleID: {moduleClassID} Exception Message: {ex.Message}");
                        LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): InputCommand: {BitConverter.ToString(inputCommand)} OutputByteSize: {outputByteSize}\n");
                    }
                    // Leaves the loop after the first matching module whether its send worked or
                    // not.
                    break;
                }
            }
            else
            {
                // Reached only when init never set the module list.
                LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): No Caputre ID modules found to execute request.");
                LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): ModuleID: {moduleClassID}InputCommand: {BitConverter.ToString(inputCommand)} OutputByteSize: {outputByteSize}\n");
            }

            // no module support for input command
            if (isModuleFound == true)
            {
                LogUtil.Logger.Error($"QualcommMicClient.SendCommand(): Input moduleID: {moduleClassID} not found in supported modules to send command");
            }
            // return the retrieved data
            return outputCommand;
        }

        /// <summary>
        /// Matches the whole reply, length included. For example, an 8-byte reply equal to
        /// GetStatusDefaultModeBuffer gives "Normal"; a reply that matches none of the five gives
        /// null. The caller must pass a non-null array.
        /// </summary>
        private string ConvertStatusBufferToString(byte[] result) 
        {
            if (result.SequenceEqual(GetStatusConferenceModeBuffer))
            {
                return "MultipleVoices";
            }
            else if (result.SequenceEqual(GetStatusInterviewModeBuffer))
            {
                return "Interview";
            }
            else if (result.SequenceEqual(GetStatusDefaultModeBuffer))
            {
                return "Normal";
            }
            else if (result.SequenceEqual(GetStatusMyVoiceModeBuffer))
            {
                return "OnlyMyVoice";
            }
            else if (result.SequenceEqual(GetStatusOffModeBuffer))
            {
                return "Off";
            }
            return null;
        }

        /// <summary>
        /// Returns null when the module is missing, the send fails or the reply is not one of the
        /// known modes; CheckModuleAvailablility relies on that null to mark sound focus as
        /// unsupported.
        /// </summary>
        private async Task<string> GetSoundFocusModeTask ()
        {
            byte[] result = null;
            try
            {
                result = await SendCommandAsync(SFModuleClassID, GetStatusBuffer, GetStatusOutputBufferSize);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception Message: {e.Message}");
            }
            if ( result != null )
            {
                return ConvertStatusBufferToString(result);
            }
            return null;
        }
        /// <summary>
        /// Queries only the modules whose support flag is set; a null reply leaves the matching
        /// enabled flag at its previous value.
        /// </summary>
        public async Task GetStatusAsync()
        {
           try
            {
                byte[] EC_Result = null;
                // Queries run one after another, in EC, NS, SF order, each awaiting the previous
                // one.
                if (IsVESupport)
                {
                    EC_Result = await SendCommandAsync(ECModuleClassID, GetStatusBuffer, GetStatusOutputBufferSize);
                }
                byte[] NS_Result = null;
                if (IsKSSupport)
                {
                    NS_Result = await SendCommandAsync(NSModuleClassID, GetStatusBuffer, GetStatusOutputBufferSize);
                }
                byte[] SF_Result = null;
                if (IsBFSupport)
                {
                    SF_Result = await SendCommandAsync(SFModuleClassID, GetStatusBuffer, GetStatusOutputBufferSize);
                }

                if (EC_Result != null)
                {
                    LogUtil.Logger.Info("Qualcomm get ec status " + BitConverter.ToString(EC_Result));
                    // Enabled means the reply exactly matches GetStatusOnBuffer; any other reply
                    // reads as disabled.
                    IsVEEnabled = EC_Result.SequenceEqual(GetStatusOnBuffer);
                }
                if (NS_Result != null)
                {
                    LogUtil.Logger.Info("Qualcomm get ns status " + BitConverter.ToString(NS_Result));
                    IsKSEnabled = NS_Result.SequenceEqual(GetStatusOnBuffer);
                }
                if (SF_Result != null)
                {
                    LogUtil.Logger.Info("Qualcomm get sf status " + BitConverter.ToString(SF_Result));
                    // For example, an "Off" reply sets IsBFEnabled false but leaves BFMode at the
                    // last active mode, and an unknown reply behaves the same way.
                    string mode = ConvertStatusBufferToString(SF_Result);
                    IsBFEnabled = !string.IsNullOrEmpty(mode) && mode != "Off";
                    if (IsBFEnabled)
                    {
                        BFMode = mode;
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Qualcomm get module status failed: {e.Message}");
            }
        }

        /// <summary>
        /// Only the first capability in the payload is applied. Malformed JSON, a missing list, or
        /// a value Convert.ToBoolean cannot parse throws, which the catch below turns into false.
        /// </summary>
        public async Task<bool> SetStatusAsync(string payload)
        {
            bool isSet_Success = false;

            try
            {
                List<Capability> capabilityList = JsonConvert.DeserializeObject<DolbyAccessAddin.PayloadTypes.CapabilityResponse>(payload).List.Items;
                // An empty list returns false without sending anything.
                if ( capabilityList.Count <= 0 )
                {
                    LogUtil.Logger.Info("Qualcomm set status failed: status is null");
                    return isSet_Success;
                }
                string key = capabilityList[0].Key;
                switch (key)
                {
                    case "VE":
                        if (IsVESupport == false)
                        {
                            LogUtil.Logger.Info("Qualcomm set status failed: IsVESupport is " + IsVESupport.ToString() );
                            return isSet_Success;
                        }
                        else
                        {
                            // Convert.ToBoolean accepts "true" or "false" in any case, and returns
                            // false for a null string.
                            return await SetStatusForVEandKSAsync(ECModuleClassID, Convert.ToBoolean(capabilityList[0].Value));
                        }
                    case "KS":
                        if (IsKSSupport == false)
                        {
                            LogUtil.Logger.Info("Qualcomm set status failed: IsKSSupport is " + IsKSSupport.ToString());
                            return isSet_Success;
                        }
                        else
                        {
                            bool status = Convert.ToBoolean(capabilityList[0].Value);
                            // Turning keystroke suppression off while sound focus is active first
                            // sets sound focus to "Normal"; that call's result is ignored, and
                            // only the NS result is returned.
                            if (IsBFSupport && IsBFEnabled && !status)
                            {
                                await SetStatusForBFAsync("Normal");
                            }
                            return await SetStatusForVEandKSAsync(NSModuleClassID, status);
                        }
                    case "BF":
                        if (IsBFSupport == false)
                        {
                            LogUtil.Logger.Info("Qualcomm set status failed: IsBFSupport is " + IsBFSupport.ToString());
                            return isSet_Success;
                        }
                        else
                        {
                            // An unrecognized mode string makes ConvertModeToByte throw, which the
                            // catch below turns into false.
                            return await SetStatusForBFAsync(capabilityList[0].Value);
                        }
                    default:
                        LogUtil.Logger.Info("Qualcomm set status failed: key is not correct" );
                        return isSet_Success;
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Qualcomm set status failed: {e.Message}");
            }
            return isSet_Success;
        }

        /// <summary>
        /// Builds a 12-byte command: SetStatusInitialBuffer at bytes 0 to 7, then the flag at byte
        /// 8 (Length - 4 = 8), with bytes 9 to 11 left zero. For example, status true puts 1 at
        /// byte 8 and false puts 0.
        /// </summary>
        private async Task<bool> SetStatusForVEandKSAsync(string moduleClassID, bool status)
        {
            byte[] inputSetCommand = new byte[SetStatusInitialBuffer.Length + 4];
            byte value = Convert.ToByte(status);
            SetStatusInitialBuffer.CopyTo(inputSetCommand, 0);
            inputSetCommand[inputSetCommand.Length - 4] = value;

            // Null means the module was missing or the send failed; either way this returns false.
            byte[] result = await SendCommandAsync(moduleClassID, inputSetCommand, SetStatusOutputBufferSize);

            if (result == null)
            {
                return false;
            }

            LogUtil.Logger.Info("Qualcomm set status result: " + BitConverter.ToString(result));
            // Success only when the 4-byte reply equals SetStatusSuccessBuffer exactly.
            return result.SequenceEqual(SetStatusSuccessBuffer);
        }

        /// <summary>
        /// Same 12-byte layout as the VE/KS command, except the four mode bytes from
        /// ConvertModeToByte fill bytes 8 to 11.
        /// </summary>
        private async Task<bool> SetStatusForBFAsync(string status)
        {
            byte[] inputSetCommand = new byte[SetStatusInitialBuffer.Length + 4];
            byte[] byteStatus = ConvertModeToByte(status);

            SetStatusInitialBuffer.CopyTo(inputSetCommand, 0);
            byteStatus.CopyTo(inputSetCommand, 8);

            byte[] result = await SendCommandAsync(SFModuleClassID, inputSetCommand, SetStatusOutputBufferSize);

            if ( result == null )
            {
                return false;
            }

            LogUtil.Logger.Info("Qualcomm set status result: " + BitConverter.ToString(result));
            return result.SequenceEqual(SetStatusSuccessBuffer);
        }

        /// <summary>
        /// Accepts exactly the five names that ConvertStatusBufferToString produces, so a mode read
        /// back by GetStatusAsync can be sent back unchanged; any other string, including null,
        /// throws.
        /// </summary>
        private byte[] ConvertModeToByte(string mode)
        {
            switch (mode)
            {
                case "MultipleVoices":
                        return ConferenceMode;
                case "Interview":
                        return InterviewMode;
                case "Normal":
                        return DefaultMode;
                case "OnlyMyVoice":
                        return MyVoiceMode;
                case "Off":
                        return OffMode;
                default:
                    throw new Exception("got wrong status");
            }
        }
    }
}
