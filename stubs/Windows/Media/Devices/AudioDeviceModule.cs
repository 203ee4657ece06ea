// Stand-in for WinRT Windows.Media.Devices.AudioDeviceModule: a module of the capture endpoint that answers the
// vendor's control protocol with the value it holds (device-state "moduleValues" by class id). A command is
// little-endian 32-bit words: [operation, 1] then, for a set, [value]. Operation 2 (get) answers 8 bytes
// [0, value]; operation 4 (set) stores the value and answers 4 zero bytes (then notifies); others fail.
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Media.Devices
{
    public enum SendCommandStatus
    {
        Success,
        DeviceNotAvailable,
    }

    public sealed class ModuleCommandResult
    {
        internal ModuleCommandResult(SendCommandStatus status, IBuffer result)
        {
            Status = status;
            Result = result;
        }

        public SendCommandStatus Status { get; }

        public IBuffer Result { get; }
    }

    public sealed class AudioDeviceModule
    {
        internal AudioDeviceModule(string endpoint, string classId, string displayName, uint instanceId)
        {
            Endpoint = endpoint;
            ClassId = classId;
            DisplayName = displayName;
            InstanceId = instanceId;
        }

        internal string Endpoint { get; }

        public string ClassId { get; }

        public string DisplayName { get; }

        public uint InstanceId { get; }

        public uint MajorVersion => 1;

        public uint MinorVersion => 0;

        public IAsyncOperation<ModuleCommandResult> SendCommandAsync(IBuffer command)
        {
            var bytes = ((ByteBuffer)command).Bytes;
            var operation = bytes.Length >= 8 ? BitConverter.ToInt32(bytes, 0) : -1;
            var values = (JObject)WinRTDeviceState.Get("moduleValues");
            ModuleCommandResult result;
            if (operation == 2)
            {
                var reply = new byte[8];
                BitConverter.GetBytes((int?)values[ClassId] ?? 0).CopyTo(reply, 4);
                result = new ModuleCommandResult(SendCommandStatus.Success, new ByteBuffer(reply));
            }
            else if (operation == 4 && bytes.Length >= 12)
            {
                values[ClassId] = BitConverter.ToInt32(bytes, 8);
                WinRTDeviceState.Set("moduleValues", values);
                result = new ModuleCommandResult(SendCommandStatus.Success, new ByteBuffer(new byte[4]));
                AudioDeviceModulesManager.Notify(this);
            }
            else
            {
                result = new ModuleCommandResult(SendCommandStatus.DeviceNotAvailable, new ByteBuffer(new byte[0]));
            }

            return Task.FromResult(result).AsAsyncOperation();
        }
    }
}
