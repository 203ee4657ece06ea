/*
 * Carries out a user's answer to a detected issue: it reloads the stored issue by notification id,
 * checks the repair policy, records the user's choice as an issue status, and hands the issue to a
 * loaded module for repair. FixIssueAsync drives the whole path and writes status changes through
 * IssueRepository: either Ignored, or FixApproved then Fixing then Fixed or FixFailed.
 * ExecuteFixModuleAsync looks up the module in DetectModuleManager and calls it on a pool thread,
 * and ParseFixResults turns the module's JSON reply into a FixResult. Results use 1 for success or
 * a handled skip and -1 for failure, and failures come back as a response rather than a thrown
 * exception.
 */
using VelleDex.ContractHandlers;
using VelleDex.Database;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using VelleDex.Config;

namespace VelleDex.IssueManager
{
    // Issue修复管理器类
    public class IssueFixManager
    {
        /// <summary>
        /// Held volatile so that the unlocked first null check in GetInstance sees a fully
        /// constructed instance published by another thread.
        /// </summary>
        private static volatile IssueFixManager _instance;
        private static readonly object _lockObject = new object();
        private PolicyManager _policyManager;
        private DetectModuleManager _modulemanager;

        private bool _isInitialized = true;

        /// <summary>
        /// Private so that GetInstance is the only way to build one; the PolicyManager singleton is
        /// fetched once here and reused for every request.
        /// </summary>
        private IssueFixManager()
        {
            _policyManager = PolicyManager.GetInstance();
        }
        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from each creating one.
        /// </summary>
        public static IssueFixManager GetInstance()
        {
            if (_instance == null)
            {
                lock (_lockObject)
                {
                    if (_instance == null)
                    {
                        _instance = new IssueFixManager();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// 对检测到的issue执行修复操作
        /// </summary>
        /// <param name="fixRequest">issue修复请求</param>
        /// <returns>修复结果</returns>
        public async Task<FixResponse> FixIssueAsync(FixRequest fixRequest)
        {
            // IssueId and NotificationId are echoed from the caller's request so that every early
            // return still tells the caller which notification it answers.
            FixResponse result = new FixResponse { IssueId = fixRequest.IssueId, NotificationId = fixRequest.NotificationId };
            if (!_isInitialized)
            {
                LogUtil.Logger.Error($"IssueFixManager not initialized");
                result.Result = -1;
                result.ErrorMessage = "IssueFixManager not initialized";
                return result;
            }

            // Everything from here runs under one catch, so a repository or policy exception
            // becomes Result -1 with a generic message instead of propagating.
            try
            {
                // Lookups below are keyed by NotificationId, and the issue id and data are then
                // taken from the stored record; only UserChoice is carried over from the incoming
                // request.
                LogUtil.Logger.Info($"Starting issue fix for issue: {fixRequest.IssueId}, user choice: {fixRequest.UserChoice}");
                
                // 先从数据库中获取和通知匹配的issue
                if (! await IssueRepository.GetInstance().IssueExistsAsync(fixRequest.NotificationId))
                {
                    LogUtil.Logger.Error($"Issue not found for notificationId: {fixRequest.NotificationId}");
                    result.Result = -1;
                    result.ErrorMessage = "Issue not exist";
                    return result;
                }

                // 从数据库中获取issue详细信息
                var issueInfo = await IssueRepository.GetInstance().GetIssueAsync(fixRequest.NotificationId);
                // Checked apart from the existence test because GetIssueAsync may still return
                // null on its own.
                if (issueInfo == null)
                {
                    LogUtil.Logger.Error($"Issue info is null for notificationId: {fixRequest.NotificationId}");
                    result.Result = -1;
                    result.ErrorMessage = "Issue info is null";
                    return result;
                }

                // 构建FixRequest对象
                FixRequest fixRequest_db = new FixRequest
                {
                    IssueId = issueInfo.IssueId,
                    IssueData = issueInfo.IssueData,
                    NotificationId = issueInfo.NotificationId,
                    UserChoice = fixRequest.UserChoice
                };

                //检查是否只有User-dependent的fix options
                List<string> fixOptions = _policyManager.GetRepairPolicy(fixRequest_db.IssueId)?.FixOptions;
                // A policy whose only fix option is exactly "User-dependent" ends here with Result
                // 1 before any status is written, so the stored issue keeps its current status; a
                // missing policy or a longer option list falls through.
                if (fixOptions != null && fixOptions.Count == 1 && fixOptions[0] == "User-dependent")
                {
                    //这个issue不需要主动修，跳过
                    LogUtil.Logger.Info("FixOptions only contain the User-dependent, Skip this item");
                    result.Result = 1;
                    result.ErrorMessage = "User-dependent issue";
                    return result; 
                }

                // 根据用户选择更新issue状态 approve=>
                if (fixRequest_db.UserChoice != "fix_request")
                {
                    // Any choice other than the exact, case-sensitive string "fix_request",
                    // including null, counts as declining: the issue is stored as Ignored with the
                    // choice recorded, and the call reports success.
                    result.Result = 1;
                    await IssueRepository.GetInstance().UpdateIssueStatusAsync(fixRequest_db.NotificationId, IssueStatus.Ignored, fixRequest_db.UserChoice);
                    return result;
                }

                // Approval is recorded before the policy is read again below, so if no policy is
                // found the stored status stays FixApproved while the call returns -1.
                await IssueRepository.GetInstance().UpdateIssueStatusAsync(fixRequest_db.NotificationId, IssueStatus.FixApproved, fixRequest_db.UserChoice);
                //负责修复的模块可能不同：如音频设备缺失，需要用户授权的模块修，服务停止，可直接修复


                //修复issue
                // 获取修复策略以确定应该调用哪个模块
                var repairPolicy = _policyManager.GetRepairPolicy(fixRequest_db.IssueId);
                if (repairPolicy == null)
                {
                    LogUtil.Logger.Error($"Repair policy not found for issue: {fixRequest_db.IssueId}");
                    result.Result = -1;
                    result.ErrorMessage = $"Repair policy not found for issue: {fixRequest_db.IssueId}";
                    return result;
                }

                LogUtil.Logger.Info($"Found repair policy: {repairPolicy.PolicyName}");
                LogUtil.Logger.Info($"Fix modules: {string.Join(", ", repairPolicy.FixModules)}");

                // 按优先级顺序尝试修复issue
                foreach (var moduleName in repairPolicy.FixModules)
                {
                    // 如果手动修复, 直接返回
                    if (moduleName == "CalmeZo")
                    {
                        // A module named "CalmeZo" is not called at all: the method returns Result
                        // 1 with an empty message and leaves the stored status at FixApproved.
                        LogUtil.Logger.Info($"Module {moduleName} updateing issue: {fixRequest_db.IssueId}");
                        result.Result = 1;
                        result.ErrorMessage = "";
                        return result;
                    }

                    // Status moves to Fixing before the module runs, so the repository shows a
                    // repair in progress while ExecuteFixModuleAsync is awaited. Every branch
                    // after this ends with break or return, so only the first entry in FixModules
                    // decides the outcome.
                    await IssueRepository.GetInstance().UpdateIssueStatusAsync(fixRequest_db.NotificationId, IssueStatus.Fixing, null);
                    var fixResult = await ExecuteFixModuleAsync(moduleName, fixRequest_db);
                    if (fixResult != null)
                    {
                        // The module's own code and message are passed through unchanged; only a
                        // code of exactly 1 counts as fixed, so -1 or -3 both become FixFailed.
                        result.ErrorMessage = fixResult.ErrorMessage;
                        result.Result = fixResult.Result;
                        if (fixResult.Result == 1) 
                        {
                            LogUtil.Logger.Info($"Module {moduleName} fixed issue {fixRequest_db.IssueId} successfully");
                            await IssueRepository.GetInstance().UpdateIssueStatusAsync(fixRequest_db.NotificationId, IssueStatus.Fixed, null);
                            break;
                        }
                        else
                        { 
                            //UAC会导致安装失败（-3），这里不管。等用户操作UAC，重新拉起进程后再进行处理
                            LogUtil.Logger.Warn($"Module {moduleName} failed to fix issue {fixRequest_db.IssueId}: result {fixResult.Result} {fixResult.ErrorMessage}");
                            await IssueRepository.GetInstance().UpdateIssueStatusAsync(fixRequest_db.NotificationId, IssueStatus.FixFailed, null);
                            break;
                        }
                    }
                    else
                    {
                        await IssueRepository.GetInstance().UpdateIssueStatusAsync(fixRequest_db.NotificationId, IssueStatus.FixFailed, null);
                        break;
                    }
                    
                }

                // 日志
                LogUtil.Logger.Info($"Issue fix completed for {fixRequest_db.IssueId}, status: {result.Result}");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, the caller gets a fixed text, and any
                // status already written before the failure stays as it was.
                LogUtil.Logger.Error($"Error during issue fix: {ex.Message}");
                result.Result = -1;
                result.ErrorMessage = "Error during issue fix";
            }

            return result;
        }


        /// <summary>
        /// 执行特定修复模块的修复操作
        /// </summary>
        /// <param name="moduleName">修复模块名称</param>
        /// <param name="fixRequest">issue修复请求</param>
        /// <returns>修复结果</returns>
        private async Task<FixResult> ExecuteFixModuleAsync(string moduleName, FixRequest fixRequest)
        {
            // Handle_Fix_Issues is synchronous, so it runs inside Task.Run to keep the awaiting
            // caller off the module's work; the lambda catches its own exceptions and returns a
            // FixResult on every path, so the task completes normally.
            FixResult moduleResult = await Task.Run(() =>
            {
                FixResult result = new FixResult { IssueId = fixRequest.IssueId };
                try
                {
                    //从DetectModuleManager 中获取
                    var module = DetectModuleManager.GetInstance().GetModule(moduleName);
                    // The module is requested by the same name string listed in the repair policy;
                    // an unknown name gives -1 without anything being called.
                    if (module == null)
                    {
                        LogUtil.Logger.Error($"Module {moduleName} is not loaded");
                        result.Result = -1;
                        result.ErrorMessage = "Module not loaded";
                        return result;
                    }

                    LogUtil.Logger.Info($"Calling Handle_Fix_Issues for module: {moduleName}, issue: {fixRequest.IssueId}");

                    //创建DetectedIssue对象
                    DetectedIssue issue = new DetectedIssue
                    {
                        IssueId = fixRequest.IssueId,
                        IssueData = fixRequest.IssueData
                    };

                    //Serialize 对象
                    var serializedRequest = issue.ToJson();
                    //调用DM模块的Handle_Fix_Issues方法
                    var fixResult = module.Handle_Fix_Issues(serializedRequest);
                    
                    // Only IssueId and IssueData are sent to the module. A null or empty reply
                    // gives -1, and NotificationId is set only on the path that goes on to parse a
                    // reply.
                    if (string.IsNullOrEmpty(fixResult))
                    {
                        result.Result = -1;
                        result.ErrorMessage = "Module returned empty fix result";
                        return result;
                    }

                    result.NotificationId = fixRequest.NotificationId;
                    //解析返回的修复结果，返回json字符串: {"Result":1,"ErrorMessage":""}
                    ParseFixResults(fixResult, result);
                    return result;
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error($"Exception executing fix module {moduleName}: {ex.Message}");
                    result.Result = -1;
                    result.ErrorMessage = "Exception executing fix module";
                    return result;
                }
            });
            return moduleResult;
        }

        /// <summary>
        /// 序列化修复请求（原型实现）
        /// </summary>
        /// <param name="fixRequest">issue修复请求</param>
        /// <returns>序列化后的请求字符串</returns>
        private string SerializeFixRequest(FixRequest fixRequest)
        {
            try
            {
                LogUtil.Logger.Info($"Serializing fix request for issue: {fixRequest.IssueId}, user choice: {fixRequest.UserChoice}");
                
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error serializing fix request: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// 解析修复结果
        /// </summary>
        /// <param name="fixResultJson">修复结果JSON字符串</param>
        /// <param name="result">修复结果对象</param>
        private void ParseFixResults(string fixResultJson, FixResult result)
        {
            try
            {
                LogUtil.Logger.Info($"Parsing fix results from {fixResultJson}");

                // Only Result and ErrorMessage are copied out: a reply of
                // {"Result":-3,"ErrorMessage":"x"} gives -3 with message "x", while malformed
                // JSON, or the literal null which leaves fixInfo null, ends in the catch with -1.
                FixResultFromModule fixInfo = JsonConvert.DeserializeObject<FixResultFromModule>(fixResultJson);

                result.Result = fixInfo.Result;
                result.ErrorMessage = fixInfo.ErrorMessage;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Error parsing fix results: {ex.Message}");
                result.Result = -1;
                result.ErrorMessage = "Error parsing fix results";
            }
        }

        /// <summary>
        /// 获取修复管理器是否已初始化
        /// </summary>
        public bool IsInitialized => _isInitialized;
    }
}
