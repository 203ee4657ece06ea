/*
 * Holds the classifier plug-in model and the recognition pipeline. ProcessClassificationRecognizer
 * loads the classifier types named in a JSON file into a ProcessClassifierManager and caches the
 * Tzz feature rows from SQLite. It takes a snapshot of running processes, filtered to the
 * requested names, and asks the manager for one category per process name. The manager runs its
 * classifiers in ascending Priority order over a single RecognitionResult, where each one adds to
 * the probability table, and it stops early once a category passes 0.9. PathHelper places the
 * config and database files next to the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace QUAVAREN.WMD.ProcCat
{
    /// <summary>
    /// 流程分类器配置
    /// </summary>
    public class ClassifierConfig
    {
        public string TypeName { get; set; }
        public int Priority { get; set; }
        public string DllName { get; set; }
    }

    /// <summary>
    /// 流程分类器接口
    /// </summary>
    public interface IProcessClassifier
    {
        /// <summary>
        /// 流程分类器优先级
        /// </summary>
        int Priority { get; }
        /// <summary>
        /// 尝试对进程名称进行分类
        /// </summary>
        void Classify(ProcListItem processList, List<TzzModel> tzz, ref RecognitionResult result);
    }

    /// <summary>
    /// 流程分类器过滤器
    /// </summary>
    public class ProcessClassifierManager
    {
        /// <summary>
        /// Classifiers are kept in insertion order. Classify sorts a view of them by Priority on
        /// each call, so the list itself is never reordered.
        /// </summary>
        private readonly List<IProcessClassifier> _classifiers = new List<IProcessClassifier>();

        /// <summary>
        /// 添加流程分类器
        /// </summary>
        /// <param name="classifier">流程分类器</param>
        public void AddClassifier(IProcessClassifier classifier)
        {
            // Contains uses the classifier's Equals, which means the same instance for types that
            // don't override it, so adding one instance twice is ignored.
            if (classifier != null && !_classifiers.Contains(classifier))
            {
                _classifiers.Add(classifier);
            }
        }

        /// <summary>
        /// 移除流程分类器
        /// </summary>
        /// <param name="classifier">流程分类器</param>
        public void RemoveClassifier(IProcessClassifier classifier)
        {
            if (classifier != null)
            {
                _classifiers.Remove(classifier);
            }
        }

        /// <summary>
        /// 清除所有流程分类器
        /// </summary>
        public void Clear()
        {
            _classifiers.Clear();
        }

        #region 一期代码

        /// <summary>
        /// 尝试对进程名称进行分类
        /// </summary>
        /// <param name="processItem">进程项</param>
        /// <param name="tzz">特征值列表</param>
        /// <returns>分类ID</returns>
        public int Classify(ProcListItem processItem, List<TzzModel> tzz)
        {
            // Lower Priority values run first. OrderBy is stable, so classifiers with equal
            // Priority run in the order they were added.
            var sortedClassifiers = _classifiers.OrderBy(c => c.Priority);

            // All classifiers share one result through ref, so each one sees and builds on the
            // probabilities left by the earlier ones.
            RecognitionResult result = new RecognitionResult { ProcessName = processItem.ProcessName, CategoryProbabilities = new Dictionary<int, double>() };
            KeyValuePair<int, double> maxCategoryP = new KeyValuePair<int, double>(0, 0);
            foreach (var classifier in sortedClassifiers)
            {
                classifier.Classify(processItem, tzz, ref result);
                maxCategoryP = result.GetMaxCategoryProbability();
                // A category above 0.9 ends the loop, and the later classifiers are not run.
                if (maxCategoryP.Value > 0.9)
                {
                    return maxCategoryP.Key;
                }
            }
            // Example: if the best score after all classifiers is category 3 at 0.85, 3 is
            // returned. At exactly 0.8, or with no classifiers at all, the bar is not passed and 0
            // is returned.
            if (maxCategoryP.Value > 0.8)
            {
                return maxCategoryP.Key;
            }
            return 0;

        }
        #endregion
    }

    public class PathHelper
    {
        public static string GetCurrentDirectory()
        {
            // This is the executing assembly's location, so the paths below follow this library's
            // folder and not the working directory.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            string currentDirectory = Path.GetDirectoryName(assemblyPath);
            return currentDirectory;
        }
        public static string GetConfigFilePath() //程序目录/classifiers.json
        {
            return GetConfigFilePath("classifiers.json");
        }

        public static string GetDBFilePath()
        {
            // The database file is named tzz, with no extension, and sits in the same folder.
            return GetConfigFilePath("tzz");
        }

        private static string GetConfigFilePath(string fileName)
        {
            string configFilePath = Path.Combine(GetCurrentDirectory(), fileName);
            return configFilePath;
        }
    }
    /// <summary>
    /// 流程分类识别器
    /// </summary>
    public class ProcessClassificationRecognizer
    {
        private readonly SQLiteHelper _dbHelper;
        private readonly ProcessClassifierManager _classifierManager;
        /// <summary>
        /// Feature rows are loaded lazily by RecognizeProcessCategories and then reused. The list
        /// stays null until the first call.
        /// </summary>
        private List<TzzModel> m_TZZList = null;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dbHelper">数据库帮助类</param>
        /// <param name="classifierManager">分类器管理器</param>
        /// <exception cref="ArgumentNullException">如果参数为空</exception>
        public ProcessClassificationRecognizer(SQLiteHelper dbHelper, ProcessClassifierManager classifierManager)
        {
            _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
            _classifierManager = classifierManager ?? throw new ArgumentNullException(nameof(classifierManager));
        }

        private List<TzzModel> LoadProcessClassificationConfig()
        {
            //从数据库中加载流程分类配置
            TzzModelRepository repository = new TzzModelRepository(_dbHelper);
            return repository.GetAll();
        }

        /// <summary>
        /// 实时获取流程列表
        /// </summary>
        /// <returns></returns>
        public List<ProcListItem> GetCurrentProcessList(List<Models.ProcessModel> needCategoryProcesses)
        {
            // Each call takes a fresh snapshot of the running processes.
            return ProcessListHelper.GetProcessList(needCategoryProcesses);
        }

        /// <summary>
        /// 流程分类识别
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, int> RecognizeProcessCategories(List<Models.ProcessModel> needCategoryProcesses)
        {
            // If the table is empty, the list stays empty and the load is retried on every call.
            // Rows added after a non-empty load are not seen.
            if (m_TZZList == null || m_TZZList.Count == 0)
            {
                //重新从数据库中加载流程分类配置
                m_TZZList = LoadProcessClassificationConfig();
            }
            List<ProcListItem> processList = GetCurrentProcessList(needCategoryProcesses);
            Dictionary<string,int> retData = new Dictionary<string, int>();

            foreach (var process in processList)
            {
                // Several processes can share a name. Only the first one is classified, and the
                // key is case-sensitive because the dictionary uses the default comparer.
                if (!retData.ContainsKey(process.ProcessName))
                {
                    int categoryId = _classifierManager.Classify(process, m_TZZList);
                    retData.Add(process.ProcessName, categoryId);
                }
            }
            return retData;
        }

        /// <summary>
        /// 从配置文件加载分类器
        /// </summary>
        /// <param name="configFilePath">配置文件路径</param>
        public void LoadClassifiersFromConfigFile(string configFilePath)
        {
            // Every failure, including a missing file, is traced and not rethrown. An entry whose
            // library fails to load is skipped and the remaining entries are still loaded.
            try
            {
                if (!File.Exists(configFilePath))
                {
                    throw new FileNotFoundException("分类器配置文件未找到", configFilePath);
                }

                string configContent = File.ReadAllText(configFilePath);
                // If the JSON is the literal null, classifierConfigs is null and the foreach
                // throws. The outer catch traces it, and no classifiers are added.
                var classifierConfigs = JsonConvert.DeserializeObject<List<ClassifierConfig>>(configContent);

                foreach (var config in classifierConfigs)
                {
                    // Entries without a type name are skipped without a trace.
                    if (string.IsNullOrWhiteSpace(config.TypeName))
                    {
                        continue;
                    }

                    // 动态加载分类器类型
                    Type classifierType;
                    try
                    {
                        // GetType returns null when the library lacks the type, and the check
                        // below then skips the entry.
                        classifierType = Assembly.LoadFrom(config.DllName).GetType(config.TypeName);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceError("加载分类器失败: " + config.TypeName + " (" + config.DllName + "): " + ex);
                        continue;
                    }
                    // 检查类型是否实现了 IProcessClassifier 接口
                    if (classifierType != null && typeof(IProcessClassifier).IsAssignableFrom(classifierType))
                    {
                        // 动态创建分类器实例
                        IProcessClassifier classifier = null;
                        try
                        {
                            // The first attempt uses a constructor that takes the configured
                            // priority, matching BaseProcessClassifier's argument. If it fails, a
                            // parameterless constructor is tried, and the instance then keeps its
                            // own Priority. If both fail, the entry is dropped with no trace.
                            classifier = Activator.CreateInstance(classifierType, config.Priority) as IProcessClassifier;
                        }
                        catch
                        {
                            try
                            {
                                classifier = Activator.CreateInstance(classifierType) as IProcessClassifier;
                            }
                            catch
                            {
                            }
                        }

                        if (classifier != null)
                        {
                            _classifierManager.AddClassifier(classifier);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("加载分类器配置失败: " + configFilePath + ": " + ex);
            }
        }
    }
}
