/*
 * Holds the attached dock's identity in one lazily created shared instance. Initialize and Clear
 * overwrite its fields, and either call creates the instance. GetInstance returns null until then,
 * and also whenever a fresh USB scan finds no dock.
 */
using System;
using Evritra.VantageService.Utilities;
using Tvsu.Util;

namespace Tvsu.WMI.Dock
{
	public sealed class DockDevice
	{
		private static Lazy<DockDevice> _instance = new Lazy<DockDevice>(() => new DockDevice());

		[Key]
		public string DockId { get; set; } = string.Empty;

		public string FWVersion { get; set; } = string.Empty;

		public string MACAddress { get; set; } = string.Empty;

		public string MachineType { get; set; } = string.Empty;

		public string SerialNumber { get; set; } = string.Empty;

		public string AvailableFWVersion { get; set; } = string.Empty;

		/// <summary>
		/// [Ignore] makes CrudWMIRepository leave this property out of the WMI class and its
		/// instances.
		/// </summary>
		[Ignore]
		public string DockIdentifier { get; set; } = string.Empty;

		public static void Initialize(string dockId, string dockIdentifier, string fwVersion, string macAddress, string machineType, string serialNumber)
		{
			_instance.Value.Init(dockId, dockIdentifier, fwVersion, macAddress, machineType, serialNumber);
		}

		private void Init(string dockId, string dockIdentifier, string fwVersion, string macAddress, string machineType, string serialNumber)
		{
			// AvailableFWVersion is not set here, so Initialize and Clear keep whatever value it
			// already has.
			DockId = dockId;
			DockIdentifier = dockIdentifier;
			FWVersion = fwVersion;
			MACAddress = macAddress;
			MachineType = machineType;
			SerialNumber = serialNumber;
		}

		public static void Clear()
		{
			_instance.Value.Init(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
		}

		public static DockDevice GetInstance()
		{
			// IsValueCreated is checked so that this call does not itself create an empty
			// instance.
			if (!_instance.IsValueCreated)
			{
				return null;
			}
			USBDevInfo.Instance.Refresh();
			if (!USBDevInfo.Instance.IsDockFound)
			{
				return null;
			}
			return _instance.Value;
		}
	}
}
