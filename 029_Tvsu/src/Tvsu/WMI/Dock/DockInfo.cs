/*
 * Defines the DockInfo WMI row, keyed by DockId, and builds one from the current DockDevice.
 */
using System;
using Evritra.VantageService.Utilities;
using Tvsu.WMI;
using Tvsu.WMI.Dock;

namespace Tvsu.WMI.Dock
{
	public class DockInfo
	{
		[Key]
		public string DockId { get; set; }

		public string FWVersion { get; set; }

		public string MACAddress { get; set; }

		public string MachineType { get; set; }

		public string SerialNumber { get; set; }

		public string AvailableFWVersion { get; set; }

		public string Date { get; set; }

		public string LastUpdateOn { get; set; }

		public bool? LatestFirmwareFlag { get; set; }

		public static DockInfo GetDockInfo(DockDevice dockDevice)
		{
			try
			{
				if (dockDevice != null)
				{
					string date = DateTime.Now.ToString("u");
					// AvailableFWVersion, LastUpdateOn and LatestFirmwareFlag are left null here;
					// Date records when the snapshot was taken.
					return new DockInfo
					{
						DockId = dockDevice.DockId,
						FWVersion = dockDevice.FWVersion,
						MACAddress = dockDevice.MACAddress,
						MachineType = dockDevice.MachineType,
						SerialNumber = dockDevice.SerialNumber,
						Date = date
					};
				}
			}
			catch (Exception ex)
			{
				LogUtil.Logger.Info("GetDockInfo exception: " + ex.Message);
			}
			// Returns null for a null device or when building the snapshot fails.
			return null;
		}
	}
}
