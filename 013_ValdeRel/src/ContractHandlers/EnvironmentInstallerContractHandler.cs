/*
 * Keeps a local folder of extension files in step with a remote JSON manifest. It fetches the
 * manifest, compares each item with its per-item config file and the local manifest, downloads and
 * unzips the items that changed or are missing, and then writes the manifest back. HandleFileCheck
 * and HandleCustomFileCheck go through EnvFileCheckEx, which overwrites a whole local manifest
 * file. A payload carrying RemoteConfigUrl goes through EnvFileCheckEx_MultiLocal instead, which
 * merges by name into ExtendFiles.json. A lock-guarded IsFileChecking flag lets only one check run
 * at a time across both paths, and a second caller gets an error response instead of waiting.
 * Network and unzip tasks are blocked on, so each handler returns only after all downloads finish.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using ValdeRel.GlobalData;
using ValdeRel.Utils;
using ValdeRel.Models;

namespace ValdeRel.ContractHandlers
{
    public static class EnvironmentInstallerContractHandler
    {
        private static string _ExtendFilesPath;
        /// <summary>
        /// Resolved once, on first read, from PathHelper.GetBaiyingAppDataPath("ExtendFiles") and
        /// then reused. Every install path, manifest file and per-item config file below is rooted
        /// here.
        /// </summary>
        public static string ExtendFilesPath 
        { 
          get
            {
                if (_ExtendFilesPath == null)
                {
                    _ExtendFilesPath = PathHelper.GetBaiyingAppDataPath("ExtendFiles"); 
                }
                return _ExtendFilesPath;
            }
        }

        /// <summary>
        /// True while some call holds the right to run a check. It is read and written only inside
        /// a lock on _fileCheckLock, which makes the test-and-set atomic.
        /// </summary>
        private static bool IsFileChecking { get; set; }
        private static readonly object _fileCheckLock = new object();
        /// <summary>
        /// ThreadStatic so that only the thread that set IsFileChecking in PreCheckAndInit clears
        /// it in EnvFileCheckEx_MultiLocal's finally block. A call that was turned away leaves the
        /// running check's flag alone.
        /// </summary>
        [ThreadStatic]
        private static bool _ownsFileCheck;
        /// <summary>
        /// A payload that deserializes with a non-empty RemoteConfigUrl takes the merging path. An
        /// empty payload, a parse error or a missing URL falls back to ExtendFiles.json and the URL
        /// from GetOssConfigUrl. Any LocalConfigPath in the payload is dropped on the fallback,
        /// because a new dto replaces it.
        /// </summary>
        public static Evritra.VantageService.Utilities.Contract.Response HandleFileCheck(string payload = null, Action<Response> progressCallback = null)
        {
            EnvConfigDto dto = null;
            if (!string.IsNullOrWhiteSpace(payload))
            {
                try
                {
                    dto = JsonConvert.DeserializeObject<EnvConfigDto>(payload);
                    if (dto != null && !string.IsNullOrEmpty(dto.RemoteConfigUrl))
                    {
                        // EnvFileCheckEx_MultiLocal catches its own exceptions, so the catch below
                        // only sees deserialization failures. Those are logged and the call then
                        // continues with the default check.
                        return EnvFileCheckEx_MultiLocal(dto);
                    }
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Warn("HandleFileCheck payload parse error: " + ex.Message);
                }
            }

            string localConfigPath = Path.Combine(ExtendFilesPath, "ExtendFiles.json");
            string ossUrl = GetOssConfigUrl();
            dto = new EnvConfigDto { LocalConfigPath = localConfigPath, RemoteConfigUrl = ossUrl };
            return EnvFileCheckEx(dto);
        }
        /// <summary>
        /// Maps the environment name to a folder under the AliYunUrl base. The "prod" test runs
        /// first, so "prod-test" gives prod. For example, "uat-dev" contains "dev" and yields
        /// AliYunUrl + "/mcp_env/test/extendFiles.json". A name matching none of the tests, such as
        /// "staging", is used as it stands.
        /// </summary>
        public static string GetOssConfigUrl(string payload = null, Action<Response> progressCallback = null)
        {
            // A null EnvName is treated as prod.
            string env = GlobalSetting.EnvName ?? "prod";
            string ossPath = GlobalSetting.EnvData.AliYunUrl;
            string urlEnv = string.Empty;
            if (string.IsNullOrEmpty(env) || env.Contains("prod"))
            {
                urlEnv = "prod";
            }
            else if (env.Contains("dev") || env.Contains("test"))
            {
                urlEnv = "test";
            }
            else
            {
                urlEnv = env;
            }
            return ossPath + "/mcp_env/" + urlEnv + "/extendFiles.json";
        }
        /// <summary>
        /// Requires both ConfigName and RemoteConfigUrl. The local manifest becomes
        /// ExtendFilesPath\ConfigName and is overwritten whole by EnvFileCheckEx. Validation
        /// failures return ErrorCode 1 with Type Success. A payload of "null" deserializes to null,
        /// and the property access then throws; that exception is caught below as 500.
        /// </summary>
        public static Response HandleCustomFileCheck(string payload = null, Action<Response> progressCallback = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return new Response() { ErrorCode = 1, ErrorDesc = "payload is empty", Type = ResponseType.Success };
                }
                EnvConfigDto dto = JsonConvert.DeserializeObject<EnvConfigDto>(payload);
                if (string.IsNullOrEmpty(dto.ConfigName) || string.IsNullOrEmpty(dto.RemoteConfigUrl))
                {
                    return new Response() { ErrorCode = 1, ErrorDesc = "payload ConfigName RemoteConfigUrl or is empty", Type = ResponseType.Success };
                }
                dto.LocalConfigPath = Path.Combine(ExtendFilesPath, dto.ConfigName);
                return EnvFileCheckEx(dto);
            }
            catch (Exception ex)
            {
                return new Response() { ErrorCode = 500, ErrorDesc = $"HandleCustomFileCheck error {ex}" };
            }
        }
        /// <summary>
        /// Claims the run flag, then loads the local and remote manifests. If the remote fetch
        /// fails, it returns the local manifest as the payload, or ErrorCode 1 when there is no
        /// local one. Otherwise it downloads the outdated items of each remote entry and overwrites
        /// the local manifest with the remote list, as changed by DownloadFiles. It returns that
        /// same list.
        /// </summary>
        private static Response EnvFileCheckEx(EnvConfigDto envDto)
        {
            // Set only after this call has set the flag. A rejected call returns from inside the
            // lock with acquired still false, so the finally block never clears a flag that
            // another call owns.
            bool acquired = false;
            try
            {
                lock (_fileCheckLock)
                {
                    if (IsFileChecking)
                    {
                        return new Response() { ErrorCode = 500, ErrorDesc = "Checking, please do not repeat", Type = ResponseType.Success };
                    }
                    IsFileChecking = true;
                    acquired = true;
                }
                if (!Directory.Exists(ExtendFilesPath))
                {
                    Directory.CreateDirectory(ExtendFilesPath);
                }

                List<EnvConfigItem> localConfig = LoadLocalConfig(envDto.LocalConfigPath);
                // LoadConfigFromOss returns null on any fetch or parse failure rather than
                // throwing.
                List<EnvConfigItem> ossConfig = LoadConfigFromOss(envDto.RemoteConfigUrl).GetAwaiter().GetResult();

                // Only null counts as failure here. An empty remote list passes on: the loop does
                // nothing, and SaveConfig writes "[]" to the local manifest.
                if (ossConfig == null)
                {
                    if (localConfig == null || localConfig.Count == 0)
                    {
                        LogUtil.Logger.Warn("OSS config is null,local config is null.");
                        return new Response() { ErrorCode = 1, ErrorDesc = "OSS config is null,please contact administer", Payload = string.Empty, Type = ResponseType.Success };
                    }
                    else
                    {
                        return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = JsonConvert.SerializeObject(localConfig), Type = ResponseType.Success };
                    }
                }

                // With no local manifest the list starts empty, so every remote entry is compared
                // against nothing and decided by its per-item config files alone.
                List<EnvConfigItem> updateConfigList = localConfig == null || localConfig.Count == 0 ? new List<EnvConfigItem>() : localConfig;
                foreach (var remoteConfig in ossConfig)
                {
                    var localItem = updateConfigList.FirstOrDefault(c => c.Name == remoteConfig.Name);
                    if (localItem == null || localItem.ConfigList == null)
                    {
                        localItem = new EnvConfigItem() { Name = remoteConfig.Name, ConfigList = new List<EnvBaseConfig<object>>() };
                    }
                    // The returned items are the remote list's own objects. The Available and
                    // UploadTime values that DownloadFiles sets on them therefore end up in
                    // ossConfig and are saved below.
                    var itemsToUpdate = GetObjectEnvToUpdate<EnvBaseConfig<object>>(localItem.ConfigList, remoteConfig.ConfigList);
                    if (itemsToUpdate != null && itemsToUpdate.Any())
                    {
                        DownloadFiles(remoteConfig.ConfigList, localItem.ConfigList, itemsToUpdate);
                    }
                }
                // Runs after every download. SaveConfig rethrows its errors, which the catch below
                // turns into a 500 response.
                SaveConfig(envDto, ossConfig).GetAwaiter().GetResult();

                return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = JsonConvert.SerializeObject(ossConfig), Type = ResponseType.Success };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Failed to handle environment update: {ex.Message}");
                // Failures still carry Type Success, so callers must read ErrorCode to tell the
                // outcome.
                return new Response() { ErrorCode = 500, ErrorDesc = ex.Message, Type = ResponseType.Success };
            }
            finally
            {
                if (acquired)
                {
                    lock (_fileCheckLock)
                    {
                        IsFileChecking = false;
                    }
                }
            }
        }

        /// <summary>
        /// Multi-local config check:与 EnvFileCheckEx 相同的下载逻辑，仅在保存远程配置时改为：
        /// 按 Name 合并到本地 ExtendFiles.json；本地没有则直接写入完整配置。
        /// </summary>
        private static Response EnvFileCheckEx_MultiLocal(EnvConfigDto envDto)
        {
            // Differs from EnvFileCheckEx in three ways. An empty remote list is also rejected.
            // The local view is rebuilt from per-item config files rather than read from a
            // manifest. The result is merged into ExtendFiles.json instead of replacing a file.
            try
            {
                // A false result means one of two things. Another check is running, and
                // _ownsFileCheck stays false. Or the remote list is missing or empty, and
                // _ownsFileCheck is true, so the finally block below still releases the flag.
                if (!PreCheckAndInit(out Response errorResponse, envDto.RemoteConfigUrl, out List<EnvConfigItem> ossConfig))
                {
                    return errorResponse;
                }

                List<EnvConfigItem> updateConfigList = BuildLocalConfigList(ossConfig);
                foreach (var remoteConfig in ossConfig)
                {
                    var localItem = updateConfigList.FirstOrDefault(c => c.Name == remoteConfig.Name);
                    if (localItem == null || localItem.ConfigList == null)
                    {
                        localItem = new EnvConfigItem() { Name = remoteConfig.Name, ConfigList = new List<EnvBaseConfig<object>>() };
                    }
                    var itemsToUpdate = GetObjectEnvToUpdate<EnvBaseConfig<object>>(localItem.ConfigList, remoteConfig.ConfigList);
                    if (itemsToUpdate != null && itemsToUpdate.Any())
                    {
                        DownloadFiles(remoteConfig.ConfigList, localItem.ConfigList, itemsToUpdate);
                    }
                }
                // Exceptions here, such as duplicate names in the local manifest, propagate to the
                // catch below and become a 500 response.
                SaveExtendConfig(ossConfig);

                return new Response() { ErrorCode = 0, ErrorDesc = "Succeed", Payload = JsonConvert.SerializeObject(ossConfig), Type = ResponseType.Success };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to handle environment update (multi local): " + ex.Message);
                return new Response() { ErrorCode = 500, ErrorDesc = ex.Message, Type = ResponseType.Success };
            }
            finally
            {
                // Cleared before the lock so that a later call on the same pooled thread does not
                // start with a stale true.
                if (_ownsFileCheck)
                {
                    _ownsFileCheck = false;
                    lock (_fileCheckLock)
                    {
                        IsFileChecking = false;
                    }
                }
            }
        }

        /// <summary>
        /// 预检查与初始化：检查是否正在执行、确保目录存在、拉取 OSS 配置并校验。
        /// 若返回 false，errorResponse 已设置；若返回 true，ossConfig 已赋值且有效。
        /// </summary>
        private static bool PreCheckAndInit(out Response errorResponse, string remoteConfigUrl, out List<EnvConfigItem> ossConfig)
        {
            // Reset before anything else, so that an early return leaves this thread marked as not
            // owning the flag.
            errorResponse = null;
            ossConfig = null;
            _ownsFileCheck = false;
            lock (_fileCheckLock)
            {
                if (IsFileChecking)
                {
                    errorResponse = new Response
                    {
                        ErrorCode = 500,
                        ErrorDesc = "Checking, please do not repeat",
                        Type = ResponseType.Success
                    };
                    return false;
                }
                IsFileChecking = true;
                _ownsFileCheck = true;
            }
            if (!Directory.Exists(ExtendFilesPath))
            {
                Directory.CreateDirectory(ExtendFilesPath);
            }
            ossConfig = LoadConfigFromOss(remoteConfigUrl).GetAwaiter().GetResult();
            // Unlike EnvFileCheckEx, there is no fallback to a local manifest here. Both null and
            // an empty list end the check with ErrorCode 1.
            if (ossConfig == null || ossConfig.Count == 0)
            {
                LogUtil.Logger.Warn("OSS config is null or empty.");
                errorResponse = new Response
                {
                    ErrorCode = 1,
                    ErrorDesc = "OSS config is null,please contact administer",
                    Payload = string.Empty,
                    Type = ResponseType.Success
                };
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the local view from the per-item config files that sit next to each remote item's
        /// install path, grouped under the remote entry names. For example, remote entry A has
        /// items x and y, and only x's config file exists; the result is A:[local x]. Entries with
        /// no files present are left out. A file that is not valid JSON throws out to the caller's
        /// catch.
        /// </summary>
        private static List<EnvConfigItem> BuildLocalConfigList(List<EnvConfigItem> ossConfig)
        {
            List<EnvConfigItem> updateConfigList = new List<EnvConfigItem>();
            // Key = 文件路径，Value = 本地文件中的单条配置
            var pathToLocalConfig = new Dictionary<string, EnvBaseConfig<object>>(StringComparer.OrdinalIgnoreCase);
            // Case-insensitive, so items whose paths differ only in case share one read.
            var filePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var ossItem in ossConfig)
            {
                if (ossItem.ConfigList == null) continue;
                foreach (var remote in ossItem.ConfigList)
                {
                    var filePath = GetItemConfigPath(remote);
                    filePaths.Add(filePath);
                }
            }
            foreach (var filePath in filePaths)
            {
                if (!File.Exists(filePath)) continue;
                var fileContent = JsonConvert.DeserializeObject<EnvBaseConfig<object>>(File.ReadAllText(filePath));
                if (fileContent != null)
                    pathToLocalConfig[filePath] = fileContent;
            }

            foreach (var ossItem in ossConfig)
            {
                var configsForItem = new List<EnvBaseConfig<object>>();
                if (ossItem.ConfigList != null)
                {
                    foreach (var remote in ossItem.ConfigList)
                    {
                        var filePath = GetItemConfigPath(remote);
                        if (pathToLocalConfig.TryGetValue(filePath, out var localConfig))
                            configsForItem.Add(localConfig);
                    }
                }
                if (configsForItem.Count > 0)
                    updateConfigList.Add(new EnvConfigItem() { Name = ossItem.Name, ConfigList = configsForItem });
            }
            return updateConfigList;
        }

        private static bool DownloadFiles<T>(List<EnvBaseConfig<object>> ossConfig, List<EnvBaseConfig<object>> localConfig, List<T> itemsToUpdate) where T : EnvBaseConfig<object>
        {
            bool result = true;
            try
            {
                foreach (var item in itemsToUpdate)
                {
                    // Set before the download so that a successful item's saved config records
                    // Available as true.
                    item.Available = true;
                    var itemResult = DownloadItem(item).GetAwaiter().GetResult();
                    if (!itemResult)
                    {
                        result = false;
                        item.Available = false;
                        var localItem = localConfig.FirstOrDefault(c => c.Name == item.Name);
                        item.UploadTime = localItem?.UploadTime;
                    }
                    else
                    {
                        SaveItemConfig(item);
                    }
                }
            }
            catch (Exception ex)
            { 
                result = false;
                LogUtil.Logger.Error($"DownloadFiles error,{ex}");
            }
            return result;
        }
        /// <summary>
        /// 依配置记载的InstallPath保存config
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="item"></param>
        private static void SaveItemConfig<T>(T item) where T: EnvBaseConfig<object>
        {
            // Writes to ActualInstallPath\Name.config.json, the same path that GetItemConfigPath
            // reads on later checks. Both are the folder of CombinePath(ExtendFilesPath,
            // InstallPath). The write is skipped when DownloadItem never set ActualInstallPath.
            // Errors are only logged.
            try
            {
                if (string.IsNullOrEmpty(item.ActualInstallPath))
                {
                    return;
                }
                var configPath = Path.Combine(item.ActualInstallPath, item.Name + ".config.json");
                string str = JsonConvert.SerializeObject(item);
                File.WriteAllText(configPath, str);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"SaveItemConfig error:{ex}");
            }
        }

        /// <summary>
        /// Merges by name, case-insensitively, at two levels: manifest entries and the items inside
        /// each entry. Local entries and items that the update lacks are kept. For example, local
        /// [A:{x,y}] plus update [A:{y',z}, B:{w}] gives [A:{x,y',z}, B:{w}]. Duplicate names in
        /// the local manifest make ToDictionary throw.
        /// </summary>
        private static void SaveExtendConfig(List<EnvConfigItem> updateExtendConfig)
        {
            var localCofigPath = Path.Combine(ExtendFilesPath, "ExtendFiles.json");
            List<EnvConfigItem> localConfig = LoadLocalConfig(localCofigPath);
            // A missing, unreadable or empty local manifest is replaced by the update list as it
            // stands.
            if (localConfig == null || localConfig.Count == 0)
            {
                File.WriteAllText(localCofigPath, JsonConvert.SerializeObject(updateExtendConfig));
                return;
            }
            var localDict = localConfig.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var update in updateExtendConfig)
            {
                if (!localDict.TryGetValue(update.Name, out var local) || local == null)
                {
                    localDict[update.Name] = update;
                    continue;
                }
                var updateSub = local.ConfigList?.ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, EnvBaseConfig<object>>(StringComparer.OrdinalIgnoreCase);
                foreach (var sub in update.ConfigList)
                {
                    updateSub[sub.Name] = sub;
                }
                local.ConfigList = updateSub.Values.ToList();
            }
            File.WriteAllText(localCofigPath, JsonConvert.SerializeObject(localDict.Values.ToList()));
        }

        /// <summary>
        /// Resolves InstallPath against ExtendFilesPath, creates its folder, and downloads over any
        /// existing file there. It then records the folder as ActualInstallPath and unzips
        /// archives. For example, InstallPath "tools/a.zip" with Name "pkg" downloads to
        /// ExtendFiles\tools\a.zip and extracts to ExtendFiles\tools\pkg. Any exception yields
        /// false.
        /// </summary>
        private static async Task<bool> DownloadItem<T>(T item) where T : EnvBaseConfig<object>
        {
            try
            {
                string installPath = CombinePath(ExtendFilesPath, item.InstallPath);
                string installDirectory = Path.GetDirectoryName(installPath);

                if (!string.IsNullOrEmpty(installDirectory))
                {
                    Directory.CreateDirectory(installDirectory);
                }

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(item.DownloadUrl, installPath);
                    item.ActualInstallPath = GetActualInstallDirectory(item.InstallPath);
                    // EndsWith here is case-sensitive, so a ".ZIP" file is saved as it is and not
                    // extracted.
                    if (installPath.Length > 3 
                        && installPath.EndsWith(".zip"))
                    {
                        return await ExtractFile(item, installPath);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Failed to download item {item.Name}: {ex.Message}");
            }
            return false;
        }

        private static async Task<bool> ExtractFile<T>(T item, string installPath) where T : EnvBaseConfig<object>
        {
            // Extracts into a folder named after the item, inside the folder that holds the
            // archive.
            var directory = Path.Combine(item.ActualInstallPath, item.Name);
            return (await PathHelper.ExtractZipFile(installPath, directory, true)).Success;
        }

        /// <summary>
        /// 保存单个环境配置文件到指定路径，确保父目录存在，并将 config 序列化为 JSON 字符串写入文件。
        /// </summary>
        /// <param name="envDto">包含配置目标路径的 DTO。</param>
        /// <param name="config">要保存的环境配置对象。</param>
        /// <returns>写入操作的异步任务。</returns>
        private static Task SaveConfig(EnvConfigDto envDto, List<EnvConfigItem> config)
        {
            // All the work is done synchronously, and a completed task is returned. Every error is
            // logged with the path and then rethrown to the caller.
            var configPath = envDto.LocalConfigPath;
            try
            {
                var directory = Path.GetDirectoryName(configPath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                    LogUtil.Logger.Info("Directory created: " + directory);
                }

                // Serialize the configuration to a JSON string
                string configJson = JsonConvert.SerializeObject(config);

                // Write the JSON string to the file
                File.WriteAllText(configPath, configJson);
                LogUtil.Logger.Info("Configuration saved successfully to " + configPath);
            }
            catch (UnauthorizedAccessException ex)
            {
                LogUtil.Logger.Error("Access denied to path " + configPath + ": " + ex.Message);
                throw;
            }
            catch (IOException ex)
            {
                LogUtil.Logger.Error("I/O error while saving configuration to " + configPath + ": " + ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Unexpected error while saving configuration to " + configPath + ": " + ex.Message);
                throw;
            }
            return Task.CompletedTask;
        }

        private static string GetItemConfigPath(EnvBaseConfig<object> itemConfig)
        {
            // For example, InstallPath "tools/a.zip" with Name "pkg" gives
            // ExtendFiles\tools\pkg.config.json. This is the file that SaveItemConfig writes after
            // a successful download.
            return Path.Combine(Path.GetDirectoryName(CombinePath(ExtendFilesPath, itemConfig.InstallPath)), itemConfig.Name + ".config.json");
        }

        /// <summary>
        /// Picks the remote items to download. An item with no DownloadUrl is always skipped. An
        /// item is picked when its config file holds null, when a zip has no config file, or when
        /// no local record is found. A non-zip whose file is missing is also picked, as is one
        /// whose UploadTime differs or whose local record is not Available. The result contains the
        /// remote objects themselves. On an outer exception it returns null, which callers treat as
        /// nothing to update.
        /// </summary>
        private static List<T> GetObjectEnvToUpdate<T>(List<T> localList, List<T> remoteList) where T : EnvBaseConfig<object>
        {
            try
            {
                if (localList == null)
                {
                    localList = new List<T>();
                }
                return remoteList.Where(remoteConfig =>
                {
                    if (string.IsNullOrEmpty(remoteConfig.DownloadUrl)) 
                    {
                        return false;
                    };
                    var itemConfigPath = GetItemConfigPath(remoteConfig);
                    T localConfig = default(T);
                    try
                    {
                        
                        if (File.Exists(itemConfigPath))
                        {
                            localConfig = JsonConvert.DeserializeObject<T>(File.ReadAllText(itemConfigPath));
                            if (localConfig == null)
                            {
                                return true;
                            }
                        }else if (remoteConfig.InstallPath.EndsWith(".zip"))
                        {
                            return true;
                        }
                    }           
                    catch (Exception ex)
                    {
                        // After a read or parse error, the comparison falls back to the manifest
                        // entry with the same Name.
                        LogUtil.Logger.Error("read item config error,path:" + itemConfigPath + ",ex:" + ex.Message);
                    }
                    if (localConfig == null)
                    {
                        localConfig = localList.FirstOrDefault(c => c.Name == remoteConfig.Name);
                    }
                    if (localConfig == null)
                    {
                        return true;
                    }

                    // 检查文件是否存在
                    var localActionInstallPath = CombinePath(ExtendFilesPath, remoteConfig.InstallPath);
                    if (!remoteConfig.InstallPath.EndsWith(".zip") && !File.Exists(localActionInstallPath))
                    {
                        return true; // 文件不存在，需要下载
                    }
                    return localConfig.UploadTime != remoteConfig.UploadTime || !localConfig.Available;
                }).ToList();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"GetObjectEnvToUpdate error,{ex}");
                return null;
            }

        }
        /// <summary>
        /// releativePath:
        /// - GlobalData\\MCPResult\\OSA备份计划(1).zip  =》 basePath + GlobalData\\MCPResult\\OSA备份计划(1).zip
        /// - c://GlobalData\\MCPResult\\OSA备份计划(1).zip  =》c://GlobalData\\MCPResult\\OSA备份计划(1).zip
        /// </summary>
        /// <param name="basePath"></param>
        /// <param name="releativePath"></param>
        /// <returns></returns>
        public static string CombinePath(string basePath, string releativePath)
        {
            // Turns forward slashes into backslashes. A drive-rooted path is returned as it is.
            // Otherwise leading backslashes are trimmed and the rest is joined to ExtendFilesPath,
            // which is the base of the result. For example, "/tools/a.zip" becomes "\tools\a.zip",
            // which is rooted but starts with a backslash, so it yields ExtendFiles\tools\a.zip. A
            // null relative path throws.
            var combinePath = releativePath.Replace("/", "\\");
            if (Path.IsPathRooted(combinePath) && !combinePath.StartsWith("\\"))
            {
                return combinePath;
            }
            return Path.Combine(ExtendFilesPath, combinePath.TrimStart('\\'));
        }

        public static string GetActualInstallDirectory(string installPath)
        {
            return Path.GetDirectoryName(CombinePath(ExtendFilesPath, installPath));
        }
        /// <summary>
        /// Returns null when the file is missing, cannot be read or is not valid JSON. Callers
        /// treat null and an empty list alike.
        /// </summary>
        private static List<EnvConfigItem> LoadLocalConfig(string configPath)
        {
            try
            {
                if (File.Exists(configPath))
                {
                    return DeserializeConfig(File.ReadAllText(configPath));
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to load local config from " + configPath + ": " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// DownloadString is synchronous, so the task is already complete when it is returned. A
        /// network failure, invalid JSON or a JSON body of null all give null.
        /// </summary>
        private static async Task<List<EnvConfigItem>> LoadConfigFromOss(string remoteUrl)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    var json = client.DownloadString(remoteUrl);
                    return DeserializeConfig(json);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to load config from OSS: " + ex.Message);
            }
            return null;
        }

        private static List<EnvConfigItem> DeserializeConfig(string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<List<EnvConfigItem>>(json);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to deserialize config: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns ErrorCode 1 for an empty payload and 400 for a missing path. Otherwise it passes
        /// on the extract result's code and message. Because .Result wraps failures in
        /// AggregateException, ErrorDesc then holds that wrapper's message. A payload of "null"
        /// throws in the path check and is reported as 500.
        /// </summary>
        public static Response HandleZipFile(string payload = null, Action<Response> progressCallback = null)
        {
            try
            {
                if (string.IsNullOrEmpty(payload))
                {
                    return new Response() { ErrorCode = 1, ErrorDesc = "payload is empty", Type = ResponseType.Success };
                }
                var extractDto = JsonConvert.DeserializeObject<FileExtractDto>(payload);
                if (string.IsNullOrEmpty(extractDto.SourcePath) || string.IsNullOrEmpty(extractDto.TargetPath))
                {
                    return new Response() { ErrorCode = 400, ErrorDesc = "source path or target path is invalid", Type = ResponseType.Success };
                }
                var result = PathHelper.ExtractZipFile(extractDto.SourcePath, extractDto.TargetPath, true).Result;
                return new Response() { ErrorDesc = result.Message, ErrorCode = result.Code, Type = ResponseType.Success };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to handle zip file: " + ex.Message);
                return new Response() { ErrorCode = 500, ErrorDesc = ex.Message, Type = ResponseType.Success };
            }
        }
    }
}
