/*
 * Tracks background applicability checks for tools marked as dynamically added.
 * StartCheckApplicable keys a shared cache by the tool config's JSON text and answers from it for
 * three minutes. Otherwise it starts ApplicableChecker.Check on a worker thread and reports
 * InPorgess. Results surface only after NotifyToolChangeWhenDynamicToolApplicabeResolved has
 * awaited every cached task and marked it complete. That method sends a tool-list notification
 * when any check has finished since the previous notification.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using VantageMCPServer.Utils;

namespace VantageMCPServer.Utils
{
    public static class DynamicTool
    {
        public class CacheApplicable
        {
            public Task<bool> Task { get; set; }

            public DateTimeOffset CreateTime { get; set; }

            public bool IsCompelete { get; set; }
        }

        public enum DynamicToolApplicable
        {
            InPorgess,
            Applicable,
            NotApplicable,
        }

        private static ConcurrentDictionary<string, CacheApplicable> cacheToolApplicable = new ConcurrentDictionary<string, CacheApplicable>();


        // 缓存时间设置为3分钟
        private const int cacheDurationMinutes = 3;

        // 统计动态工具增加数量然后发送notification 过滤工具列表
        private static int toolsCountNeedNotify = 0;
        public static bool IsDynamicTool(JsonElement toolConfig)
        {
            // 查找一个属性叫：isDynamicAdd 并且为true
            if (toolConfig.TryGetProperty("isDynamicAdd", out var p))
            {
                // A property that exists but is not a JSON boolean makes GetBoolean throw.
                if (p.GetBoolean())
                {
                    return true;
                }
            }

            return false;
        }

        public static DynamicToolApplicable StartCheckApplicable(JsonElement toolConfig)
        {
            // 检查是否已经有缓存
            if (cacheToolApplicable.TryGetValue(toolConfig.ToString(), out var cache))
            {
                // 缓存是否过期：3分钟
                if (cache.CreateTime > DateTimeOffset.Now.AddMinutes(-cacheDurationMinutes))
                {
                    // A finished task still reports InPorgess until the notify method marks it
                    // complete; after that, Result is read without blocking.
                    if (cache.IsCompelete)
                    {
                        if (!cache.Task.Result)
                        {
                            return DynamicToolApplicable.NotApplicable;
                        }

                        return DynamicToolApplicable.Applicable;
                    }
                    else
                    {
                        return DynamicToolApplicable.InPorgess;
                    }
                }
            }

            // 开始检查动态工具的适用性
            cacheToolApplicable.TryRemove(toolConfig.ToString(), out var _);

            var c = System.Threading.Tasks.Task.Run(() =>
            {
                var r =  ApplicableChecker.Check(toolConfig.GetProperty("applicable"));

                // Counts every finished check, whether it passed or failed.
                Interlocked.Increment(ref toolsCountNeedNotify);

                return r;
            });

            cacheToolApplicable.TryAdd(toolConfig.ToString(), new CacheApplicable {
                Task = c,
                CreateTime = DateTimeOffset.Now,
            });

            return DynamicToolApplicable.InPorgess;
        }

        // 动态工具的 applicable 事件解析完成 发送工具列表
        public static async void NotifyToolChangeWhenDynamicToolApplicabeResolved()
        {


            await System.Threading.Tasks.Task.WhenAll(cacheToolApplicable.Values.Select(o => o.Task).ToArray());

            foreach (var cache in cacheToolApplicable.Values)
            {
                cache.IsCompelete = true;
            }

            // Reads and resets the counter atomically, so each finished check is reported once.
            var count = Interlocked.Exchange(ref toolsCountNeedNotify,0);

            
            if (count > 0)
            {
                Logger.Log($"Dynamic tool applicable check resolved, send tool list change notification.{count} tools added.");

                MCPNotification.SendToolListNotification();
            }


        }


    }
}
