/*
 * Classifies a batch of process models in two stages. ProcessClassifyManager answers at once from
 * a name cache or the WhiteList table and hands the rest to ClassifyTaskManager, which queues them
 * and runs one background task at a time. Each ClassifyTask runs the feature-based recognizer and
 * writes the category and its priority back onto the same ProcessModel objects and into the shared
 * cache. Later calls then resolve those names in the first stage. Results for queued processes
 * arrive after ClassifyProcesses has returned.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using QUAVAREN.WMD.ProcCat.Models;
using QUAVAREN.WMD.Logger;

namespace QUAVAREN.WMD.ProcCat
{
    public class ProcessClassifyManager
    {
        private ClassifyTaskManager m_ClassifyTaskManager = null;
        /// <summary>
        /// The task manager and every task share this name-to-category cache, so background results
        /// are seen by later calls. Its keys are case-sensitive.
        /// </summary>
        private ConcurrentDictionary<string, int> _processClassificationCache = new ConcurrentDictionary<string, int>();

        public ProcessClassifyManager()
        {
            m_ClassifyTaskManager = new ClassifyTaskManager(_processClassificationCache);
        }

        public bool ClassifyProcesses(List<ProcessModel> processList)
        {
            if (processList == null)
                throw new ArgumentNullException("Process list or classification config cannot be null.");

            try
            {
                WhiteListModelRepository repository = new WhiteListModelRepository(new SQLiteHelper(PathHelper.GetDBFilePath()));
                // The whitelist is read from the database on every call.
                List<WhiteListModel> whiteList = repository.GetAll();

                //快速分类，如果进程名称在白名单中，直接返回白名单信息，否则需要后续再分类
                List<ProcessModel> needreglist = new List<ProcessModel>();
                foreach (ProcessModel process in processList)
                {
                    string processName = process.Name;
                    int categoryId;
                    // A cache hit, including a cached 0, skips both the whitelist and recognition.
                    if (_processClassificationCache.TryGetValue(processName, out categoryId))
                    {
                        process.CategoryId = categoryId;
                        process.Priority = PriorityClassMappings.GetPriorityByClassId(categoryId);
                    }
                    else
                    {
                        // The whitelist match ignores case, but the cache entry is stored under
                        // the name as given.
                        var whitelistItem = whiteList.FirstOrDefault(c => c.ProcessName.Equals(processName, StringComparison.OrdinalIgnoreCase));
                        if (whitelistItem != null)
                        {
                            categoryId = whitelistItem.Class;
                            process.CategoryId = categoryId;
                            process.Priority = PriorityClassMappings.GetPriorityByClassId(categoryId);
                            _processClassificationCache[processName] = categoryId;
                        }
                        else
                        {
                            needreglist.Add(process);
                        }
                    }
                }
                // The batch is queued even when empty. That task then matches no running processes
                // and returns nothing.
                m_ClassifyTaskManager.AddTask(needreglist);

            }
            catch (Exception ex)
            {
                throw ex;
            }

            // True means the batch was queued, not that recognition has finished.
            return true;
        }
    }

    public class ClassifyTaskManager
    {
        /// <summary>
        /// Pending batches in FIFO order. Every access happens under m_Lock.
        /// </summary>
        private Queue<ClassifyTask> m_ClassifyTasks { get; }

        private string m_Dbfilepath;
        private ProcessClassificationRecognizer m_ProcessClassificationRecognizer;
        private ConcurrentDictionary<string, int> _processClassificationCache;

        /// <summary>
        /// True while a worker runs, which keeps at most one worker active.
        /// </summary>
        private bool m_IsRunning = false;
        private readonly object m_Lock = new object();

        public ClassifyTaskManager(ConcurrentDictionary<string, int> processClassificationCache)
        {
            m_ClassifyTasks = new Queue<ClassifyTask>();
            m_Dbfilepath = PathHelper.GetDBFilePath();
            // One recognizer serves every task, and its classifiers are loaded once from the
            // config file here.
            m_ProcessClassificationRecognizer = new ProcessClassificationRecognizer(new SQLiteHelper(m_Dbfilepath), new ProcessClassifierManager());
            m_ProcessClassificationRecognizer.LoadClassifiersFromConfigFile(PathHelper.GetConfigFilePath());
            _processClassificationCache = processClassificationCache;
        }

        public void AddTask(List<ProcessModel> needreglist)
        {
            Log.LogDebug("PriorityManager", "Process Classify AddTask,Process Count:" + needreglist.Count.ToString());
            ClassifyTask task = new ClassifyTask(needreglist, _processClassificationCache);
            lock (m_Lock)
            {
                m_ClassifyTasks.Enqueue(task);
            }
            DoTask();
        }

        private ClassifyTask GetTask()
        {
            lock (m_Lock)
            {
                return m_ClassifyTasks.Dequeue();
            }
        }

        /// <summary>
        /// A worker starts only when work is queued and no worker is running. A batch queued during
        /// a run is picked up by the worker's own call to DoTask when it ends, so batches run one
        /// after another.
        /// </summary>
        public void DoTask()
        {
            lock (m_Lock)
            {
                if (m_ClassifyTasks.Count == 0)
                    return;

                if (m_IsRunning)
                    return;

                m_IsRunning = true;
            }

            Task.Factory.StartNew(() =>
            {
                // m_IsRunning is set under m_Lock before StartNew, and the queue is accessed
                // under m_Lock.
                try
                {
                    Log.LogDebug("PriorityManager", "Process Classify Task Begin Run");
                    GetTask().DoClassifyFromTzz(m_ProcessClassificationRecognizer,m_Dbfilepath);
                }
                catch (Exception ex)
                {
                    // The error is only logged. This batch is dropped, and the next one still
                    // runs.
                    Log.LogDebug("PriorityManager", "Process Classify Task Error:" + ex.ToString());
                }
                finally
                {
                    lock (m_Lock)
                    {
                        m_IsRunning = false;
                    }
                }
                Log.LogDebug("PriorityManager", "Process Classify Task Compeleted");

                // Moves on to the next queued batch, if there is one.
                DoTask();

            });
        }
    }

    public class ClassifyTask
    {
        private List<ProcessModel> needRecProcesses;
        private ConcurrentDictionary<string, int> _processClassificationCache;

        public ClassifyTask(List<ProcessModel> processModels, ConcurrentDictionary<string, int> processClassificationCache)
        {
            needRecProcesses = processModels;
            _processClassificationCache = processClassificationCache;
        }

        public void DoClassifyFromTzz(ProcessClassificationRecognizer processClassificationRecognizer,string dbfilepath)
        {
            // There is one entry per running process name from the batch. Names with no running
            // process get no entry and are neither updated nor cached, so they are queued again on
            // the next call.
            var classificationResults = processClassificationRecognizer.RecognizeProcessCategories(needRecProcesses);
            if (classificationResults != null)
            {
                foreach (var result in classificationResults)
                {
                    string processName = result.Key;
                    int categoryId = result.Value;

                    //查找进程对象并更新分类结果
                    ProcessModel process = needRecProcesses.FirstOrDefault(p => p.Name.Equals(processName, StringComparison.OrdinalIgnoreCase));
                    // Only the first model with a matching name is updated. A result of 0 is
                    // cached too, so later calls take it from the cache.
                    if (process != null)
                    {
                        process.CategoryId = categoryId;
                        process.Priority = PriorityClassMappings.GetPriorityByClassId(categoryId);
                        // 更新缓存
                        _processClassificationCache[processName] = categoryId;
                    }
                }
            }
        }

    }
}
