/*
 * Holds the score table for one process. Classifiers fill it through ref, and the manager reads it
 * after each classifier.
 */
using System.Collections.Generic;
using System.Linq;

namespace QUAVAREN.WMD.ProcCat
{
    /// <summary>
    /// 进程识别结果
    /// </summary>
    public class RecognitionResult
    {
        public string ProcessName { get; set; }
        public Dictionary<int, double> CategoryProbabilities { get; set; } = new Dictionary<int, double>();

        public KeyValuePair<int, double> GetMaxCategoryProbability()
        {
            if (CategoryProbabilities == null || CategoryProbabilities.Count == 0)
            {
                return new KeyValuePair<int, double>(0, 0.0);
            }
            // Strict > keeps the earlier pair on ties, so the first category enumerated wins.
            return CategoryProbabilities.Aggregate((x, y) => x.Value > y.Value ? x : y);
        }
    }
}
