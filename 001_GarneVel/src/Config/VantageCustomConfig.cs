/*
 * Reads device-specific key/value settings from XML Custom.data files: one beside the executable
 * and one in the package metadata folder. It picks the newer file by its lastModified attribute
 * and flattens its settings into a dictionary. A setting's Default applies unless one of its If
 * filters matches the current device, as judged by FilterProcessor. The default constructor primes
 * FilterProcessor with SMBIOS and OS facts. The dictionary is built once under a semaphore and
 * then served from cache, and file access goes through IVantageOnlineConfigUtil so it can be
 * replaced.
 */
using GarneVel.Config.VantageCustomSetting;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace GarneVel.Config;

public class VantageCustomConfig
{
    /// <summary>
    /// Default file access. ReadFile returns null for a missing file or a read error; write and
    /// delete errors are logged, not thrown.
    /// </summary>
    private class VantageOnlineConfigUtil : IVantageOnlineConfigUtil
    {
        public string ReadFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    return File.ReadAllText(path);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("ReadFile " + path + ", " + ex.Message);
            }

            return null;
        }

        public void WriteFile(string path, string text)
        {
            try
            {
                File.WriteAllText(path, text);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        public void DeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Try delete " + path + ": " + ex.Message);
            }
        }
    }

    private const string CustomDataName = "Custom.data";

    private readonly string _customDataPath = AppDomain.CurrentDomain.BaseDirectory + "\\" + "Custom.data";

    /// <summary>
    /// Package.Current needs the process to run with package identity and throws without it.
    /// Because this is a field initializer, that throw happens during construction.
    /// </summary>
    private readonly string _provisionedCustomDataPath = Windows.ApplicationModel.Package.Current.InstalledLocation.Path + "\\" + "microsoft.system.package.metadata" + "\\" + "Custom.data";

    /// <summary>
    /// Null until the first GetAllConfigsAsync call; after that the same dictionary instance goes
    /// to every caller.
    /// </summary>
    private Dictionary<string, string> _cacheConfig;

    /// <summary>
    /// An initial count of 1 lets only one caller build the cache at a time.
    /// </summary>
    private readonly SemaphoreSlim _configSemaphore = new SemaphoreSlim(1);

    private readonly IVantageOnlineConfigUtil _util;

    public VantageCustomConfig(IVantageOnlineConfigUtil customUtil = null)
    {
        if (customUtil == null)
        {
            _util = new VantageOnlineConfigUtil();

            FilterProcessor.Setup(new GarneVel.Config.VantageCustomSetting.Filter
            {
                Manufacturer = Device.Smbios.Manufacturer,
                BiosVersion = Device.Smbios.BiosVersion,
                BiosDate = Device.Smbios.BiosDate,
                EcVersion = Device.Smbios.EcVersion,
                Family = Device.Smbios.Family,
                Sku = Device.Smbios.Sku,
                EnclosureType = Device.Smbios.EvritraEnclosureType.ToString(),
                Mtm = Device.Smbios.Mtm,
                Mt = Device.Smbios.Mt,
                Brand = Device.Smbios.Brand.ToString(),
                SubBrand = Device.Smbios.SubBrand,
                SerialNumber = Device.Smbios.EvritraSerialNumber,
                Name = Device.Os.OsName,
                Version = Device.Os.OsFullVersion,
                Bitness = Device.Os.OsBitness,
                Geo = Device.Os.CurrentGeo,
                Locale = Device.Os.CurrentLocale,
                IsSMode = Device.Os.IsSMode.ToString(),
                IsArm = "false"
            });
        }
        else
        {
            // A custom util skips FilterProcessor.Setup, so filters are matched against whatever
            // device facts an earlier Setup call supplied.
            _util = customUtil;
        }
    }

    public VantageSettings GetCustomData()
    {
        try
        {
            var embeddedData = _util.ReadFile(_customDataPath);
            var provisionedData = _util.ReadFile(_provisionedCustomDataPath);

            VantageSettings embeddedCustomDataResult = null;
            VantageSettings provisionedCustomDataResult = null;

            if (!string.IsNullOrWhiteSpace(embeddedData))
            {
                embeddedCustomDataResult = VantageSettings.FromXml(embeddedData);
            }
            if (!string.IsNullOrWhiteSpace(provisionedData))
            {
                provisionedCustomDataResult = VantageSettings.FromXml(provisionedData);
            }

            // The provisioned result is used when there is no embedded data or its date is
            // strictly later. A blank or unparsable date counts as DateTime.MinValue, so equal
            // dates keep the embedded data. With no embedded data, the provisioned result is
            // returned even if it is null.
            if (embeddedCustomDataResult == null || ConvertDateTime(provisionedCustomDataResult?.LastModiDateTime) > ConvertDateTime(embeddedCustomDataResult.LastModiDateTime))
            {
                LogUtil.Logger.Trace("use provisioned data.");
                return provisionedCustomDataResult;
            }

            LogUtil.Logger.Trace("use embedded custom data.");
            return embeddedCustomDataResult;
        }
        catch (Exception ex)
        {
            // An exception from either file discards both, so null is returned even when the other
            // file was readable.
            LogUtil.Logger.Error("GetCustomData:" + ex.Message);
        }

        return null;
    }

    public async Task<Dictionary<string, string>> GetAllConfigsAsync()
    {
        try
        {
            await _configSemaphore.WaitAsync();
            if (_cacheConfig != null)
            {
                return _cacheConfig;
            }

            // The cache is assigned before it is filled. If filling throws, the entries added so
            // far are what this call and every later call return.
            _cacheConfig = new Dictionary<string, string>();
            var data = GetCustomData();
            if (data?.Settings != null)
            {
                foreach (Setting setting in data.Settings)
                {
                    if (setting.Key != null && setting.DefaultValue != null)
                    {
                        // The Default is written first and then replaced by the first matching If;
                        // later matches are ignored. Settings without a key or Default are skipped
                        // even if they have Ifs, and a repeated key takes the last setting's
                        // value.
                        _cacheConfig[setting.Key] = setting.DefaultValue.Trim();
                        var filter = setting.Filters?.FirstOrDefault((GarneVel.Config.VantageCustomSetting.Filter filter) => filter.Process() != null);
                        if (filter != null)
                        {
                            _cacheConfig[setting.Key] = filter.Value.Trim();
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            LogUtil.Logger.Error("GetAllConfigs failed:" + ex.Message);
        }
        finally
        {
            _configSemaphore.Release();
        }

        LogUtil.Logger.Trace($"Vantage config has {_cacheConfig?.Count ?? 0} found");
        return _cacheConfig ?? new Dictionary<string, string>();
    }

    public async Task<string> GetValueAsync(string key)
    {
        Dictionary<string, string> values = await GetAllConfigsAsync();
        // An absent key returns null, because TryGetValue leaves the out value at its default.
        values.TryGetValue(key, out var value);
        return value;
    }

    /// <summary>
    /// Convert.ToDateTime parses with the current culture. A blank or unparsable string yields
    /// DateTime.MinValue, which loses any comparison in GetCustomData.
    /// </summary>
    private DateTime ConvertDateTime(string dateTimeString)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(dateTimeString))
            {
                return Convert.ToDateTime(dateTimeString);
            }
        }
        catch (Exception ex2)
        {
            LogUtil.Logger.Error("Date time string format error, string:" + dateTimeString + ",ex:" + ex2.Message);
        }

        return DateTime.MinValue;
    }
}
