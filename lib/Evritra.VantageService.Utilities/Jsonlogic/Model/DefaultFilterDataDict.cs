using System;
using System.Collections.Generic;
using System.Globalization;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.VantageService.Utilities.Jsonlogic.Model
{
    /// <summary>
    /// The facts about this machine that filters test ({"var":"Os"}, {"in":["x",{"var":"DeviceTags"}]}, ...): firmware
    /// and product names, processor, OS, locale and region, and the device tags. Subclasses add their own keys;
    /// <see cref="RefreshData"/> reads the machine's facts again.
    /// </summary>
    public class DefaultFilterDataDict : Dictionary<string, object>
    {
        public DefaultFilterDataDict()
        {
            RefreshData();
        }

        public virtual void RefreshData()
        {
            var smbios = Device.Smbios;
            this["BiosVersion"] = smbios.BiosVersion;
            this["BiosDate"] = smbios.BiosDate;
            this["Manufacturer"] = smbios.Manufacturer;
            this["Family"] = smbios.Family;
            this["Brand"] = smbios.Brand;
            this["Mtm"] = smbios.Mtm;
            this["Mt"] = smbios.Mt;
            this["Sku"] = smbios.Sku;
            this["Processor"] = Device.Processor.Name;
            this["ProcessorArchitecture"] = Device.Processor.ProcessorArchitecture;
            this["Os"] = Device.Os.OsName;
            this["OsVersion"] = Device.Os.OsFullVersion;
            this["OsBitness"] = Environment.Is64BitOperatingSystem ? "64" : "32";
            this["Locale"] = CultureInfo.CurrentUICulture.Name;
            this["Region"] = RegionInfo.CurrentRegion.TwoLetterISORegionName;
            this["DeviceTags"] = Device.Tag.DeviceTags;
        }
    }
}
