/*
 * Serves canned RPC responses from a JSON file next to the executing assembly, or in its
 * Properties subfolder, picking an entry by the request's contract and command, narrowed where
 * needed by the first update's packageID, or else by issueId. A matched entry that has a Progress
 * list first replays each step through the supplied callback, pausing between steps, and its
 * payload is then wrapped in a Response and serialized. A missing or unreadable file, malformed
 * test data, or no matching entry yields null. Each call rereads the file and keeps no state
 * between calls.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.RpcCommon;

namespace MelneTor.InjectionObject.Components.RpcClients
{
    public class TestDataProvider
    {
        /// <summary>
        /// Receives one JSON object per progress step with percentage and status fields;
        /// GetTestResponse ignores the RpcCallbackResult it returns.
        /// </summary>
        public delegate RpcCallbackResult ProgressCallback(string callbackData);
        
        /// <summary>
        /// Get test data response based on request
        /// </summary>
        public static string GetTestResponse(string request, TestDataProvider.ProgressCallback progressCallBack)
        {
            // Stays null unless an entry matches, so callers must treat null as "no canned
            // response".
            string result = null;
            
            // 尝试从多个路径加载测试数据
            string testDataPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TestData.json");
            // 添加调试信息
            Console.WriteLine($"Trying test data path: {testDataPath}");
            
            // 如果文件不存在，尝试在其他路径查找
            if (!File.Exists(testDataPath))
            {
                // 尝试在Properties目录下查找
                string alternativePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Properties", "TestData.json");
                // Checked only when the primary file is missing; if neither exists, testDataPath
                // keeps the primary path and the check below fails.
                Console.WriteLine($"Trying alternative path: {alternativePath}");
                if (File.Exists(alternativePath))
                {
                    testDataPath = alternativePath;
                    Console.WriteLine($"Using alternative path: {testDataPath}");
                }
            }
            
            // Checked again because testDataPath may still hold the missing primary path.
            if (File.Exists(testDataPath))
            {
                Console.WriteLine($"Found test data file: {testDataPath}");
                
                try
                {
                    string jsonContent = File.ReadAllText(testDataPath);
                    Console.WriteLine($"Read test data file successfully, length: {jsonContent.Length}");
                    
                    // The file must have a top-level test_data array; without it the foreach below
                    // throws and the outer catch returns null.
                    dynamic testData = JsonConvert.DeserializeObject(jsonContent);
                    Console.WriteLine("Parsed test data successfully");
                    
                    // 解析请求信息以匹配合适的测试数据
                    string issueId = string.Empty;
                    // These default to empty strings so a request that fails to parse still leaves
                    // usable values, and empty fields steer which matching branch runs.
                    string contract = string.Empty;
                    string command = string.Empty;
                    string packageId = string.Empty;
                    
                    // A malformed request is only logged; matching then runs with whatever fields
                    // were read before the failure.
                    try
                    {
                        // 添加调试信息
                        Console.WriteLine($"Original request: {request}");
                        
                        // 解析原始请求
                        dynamic requestObj = JsonConvert.DeserializeObject(request);
                        // A property missing from the request object becomes an empty string
                        // rather than null.
                        issueId = requestObj?.issueId?.ToString() ?? string.Empty;
                        contract = requestObj?.contract?.ToString() ?? string.Empty;
                        command = requestObj?.command?.ToString() ?? string.Empty;
                        
                        Console.WriteLine($"Parsed request - issueId: {issueId}, contract: {contract}, command: {command}");
                        
                        // 增强契约匹配逻辑
                        if (contract == "SystemUpdate" || contract == "SystemOptimization.SystemUpdate")
                        {
                            // 对于下载操作，解析payload中的packageId
                            if (command == "Do-DownloadAndInstallUpdates")
                            {
                                // The payload is itself a JSON string that is parsed a second
                                // time, and only the first update is used: for updateList
                                // [{packageID:"A"},{packageID:"B"}], packageId becomes "A". For
                                // any other contract or command packageId stays empty.
                                try
                                {
                                    // 尝试解析payload中的packageId进行更精确的匹配
                                    string payloadStr = requestObj?.payload?.ToString() ?? string.Empty;
                                    
                                    Console.WriteLine($"Parsing payload: {payloadStr}");
                                    
                                    dynamic payloadObj = JsonConvert.DeserializeObject(payloadStr);
                                    // The Count check keeps an empty updateList from being
                                    // indexed.
                                    if (payloadObj?.updateList != null && payloadObj.updateList.Count > 0)
                                    {
                                        packageId = payloadObj.updateList[0]?.packageID?.ToString() ?? string.Empty;
                                        Console.WriteLine($"Parsed packageId: {packageId}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine($"Error parsing payload: {ex.Message}");
                                }
                            }
                        }
                    }
                    catch (Exception reqParseEx)
                    {
                        Console.WriteLine($"Error parsing request: {reqParseEx.Message}");
                    }
                    
                    // 遍历测试数据的每一项
                    bool foundMatch = false;
                    
                    // 简化匹配逻辑，优先匹配contract和command
                    Console.WriteLine($"Searching for test data - contract: {contract}, command: {command}, packageId: {packageId}, issueId: {issueId}");
                    
                    // Entries are checked in file order and the first qualifying one wins, so a
                    // general entry listed earlier shadows a more specific later one.
                    foreach (dynamic data in testData.test_data)
                    {
                        // 首先尝试直接匹配contract和command
                        if (!string.IsNullOrEmpty(contract) && !string.IsNullOrEmpty(command))
                        {
                            // When the request carries both contract and command, only this branch
                            // runs for every entry; the continue below means issueId is never
                            // consulted.
                            string dataContract = data.contract?.ToString() ?? string.Empty;
                            string dataCommand = data.command?.ToString() ?? string.Empty;
                            string dataPackageId = data.package_id?.ToString() ?? string.Empty;
                            
                            // 对于下载操作，支持SystemUpdate和SystemOptimization.SystemUpdate契约的匹配
                            bool contractMatch = (dataContract == contract) || 
                                               (contract == "SystemOptimization.SystemUpdate" && dataContract == "SystemUpdate");
                            
                            // The contract alias works in one direction only: request
                            // "SystemOptimization.SystemUpdate" matches an entry "SystemUpdate",
                            // but request "SystemUpdate" does not match an entry
                            // "SystemOptimization.SystemUpdate".
                            Console.WriteLine($"Checking item - contract: {dataContract}, command: {dataCommand}, packageId: {dataPackageId}");
                            
                            if (contractMatch && dataCommand == command)
                            {
                                // 契约和命令匹配成功
                                Console.WriteLine($"Matched contract and command");
                                Console.WriteLine($"Contract match: {contract} -> {dataContract}");
                                
                                // 如果有packageId，尝试匹配packageId
                                if (!string.IsNullOrEmpty(dataPackageId))
                                {
                                    // An entry with a package_id matches only when the extracted
                                    // packageId is equal; otherwise the search moves to the next
                                    // entry. Since packageId is empty unless it was extracted
                                    // above, such entries never match other requests.
                                    Console.WriteLine($"Checking packageId match: {dataPackageId} vs {packageId}");
                                    if (dataPackageId == packageId)
                                    {
                                        // Only entries with a package_id replay progress; the
                                        // branch without one returns its payload at once.
                                        Console.WriteLine($"Matched packageId");
                                        // 检查是否有进度数据需要处理
                                        if (data.response.Progress != null)
                                        {
                                            Console.WriteLine($"Found progress information, simulating download and install process");
                                            
                                            // 发送进度更新
                                            foreach (dynamic progress in data.response.Progress)
                                            {
                                                try
                                                {
                                                    // A step whose percentage is not an integer, or
                                                    // whose callback throws, is logged and skipped, and
                                                    // its delay is skipped as well.
                                                    int percentage = int.Parse(progress.percentage.ToString());
                                                    string status = progress.status.ToString();
                                                    
                                                    // Each step sent successfully blocks the calling
                                                    // thread for ten seconds, so five steps delay the
                                                    // response by about fifty seconds.
                                                    Console.WriteLine($"Sending progress: {percentage}% - {status}");
                                                    
                                                    // 创建进度回调数据
                                                    dynamic progressData = new System.Dynamic.ExpandoObject();
                                                    progressData.percentage = percentage;
                                                    progressData.status = status;
                                                    
                                                    // 调用进度回调
                                                    progressCallBack(JsonConvert.SerializeObject(progressData));
                                                    
                                                    // 模拟下载延迟
                                                    System.Threading.Thread.Sleep(10000);
                                                }
                                                catch (Exception progressEx)
                                                {
                                                    Console.WriteLine($"Error sending progress: {progressEx.Message}");
                                                }
                                            }
                                        }
                                        
                                        // If the entry lacks response or Payload, the exception
                                        // reaches the outer catch and the whole call returns null
                                        // rather than trying later entries. An object payload
                                        // becomes JSON text here, while a string payload becomes
                                        // its raw value.
                                        Response response = new Response();
                                        response.Payload = data.response.Payload.ToString();
                                        result = JsonConvert.SerializeObject(response);
                                        Console.WriteLine($"Generated response: {result}");
                                        foundMatch = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    // 没有packageId要求，直接返回匹配结果
                                    Console.WriteLine($"No packageId specified, using this response");
                                    // Entries without package_id match any packageId, including an
                                    // empty one, and any Progress list they hold is ignored.
                                    Response response = new Response();
                                    response.Payload = data.response.Payload.ToString();
                                    result = JsonConvert.SerializeObject(response);
                                    Console.WriteLine($"Generated response: {result}");
                                    foundMatch = true;
                                    break;
                                }
                            }
                            // Skips the issueId check for this entry even when contract and
                            // command did not match.
                            continue;
                        }
                        
                        // 尝试通过issueId匹配
                        if (!string.IsNullOrEmpty(issueId))
                        {
                            // Reached only when the request lacks a contract or a command; if
                            // issueId is empty as well, no entry can match and the result is null.
                            string dataIssueId = data.issue_id?.ToString() ?? string.Empty;
                            Console.WriteLine($"Checking issueId match: {dataIssueId} vs {issueId}");
                            if (dataIssueId == issueId)
                            {
                                Console.WriteLine($"Matched issueId");
                                Response response = new Response();
                                response.Payload = data.response.Payload.ToString();
                                result = JsonConvert.SerializeObject(response);
                                Console.WriteLine($"Generated response: {result}");
                                foundMatch = true;
                                break;
                            }
                        }
                    }
                    
                    // 如果仍未匹配，返回默认响应
                    if (!foundMatch)
                    {
                        Console.WriteLine($"No matching test data found, using default response");
                        // The null is set explicitly so that a no-match result never returns a
                        // stale value.
                        result = null;
                        Console.WriteLine($"Generated default response: {result}");
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures in reading the file, parsing it, a missing test_data array
                    // and missing response fields alike, so all of them come back as null.
                    Console.WriteLine($"Error reading test data file: {ex.Message}");
                    Console.WriteLine($"Stack trace: {ex.StackTrace}");
                    result = null;
                    Console.WriteLine($"Generated error response: {result}");
                }
            }
            else
            {
                // A missing file gives null with no other log line besides the final one.
                result = null;
            }
            
            Console.WriteLine($"Final response: {result}");
            Console.WriteLine("Conditional symbol is defined!");
            
            return result;
        }
    }
}
