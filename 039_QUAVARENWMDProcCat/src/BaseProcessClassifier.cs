/*
 * Base for pluggable classifiers. It stores the priority given to its constructor, which
 * ProcessClassifierManager sorts in ascending order, and leaves Classify abstract for subclasses
 * that add scores to the shared result.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QUAVAREN.WMD.ProcCat
{
    /// <summary>
    /// 流程分类器基类
    /// </summary>
    public abstract class BaseProcessClassifier : IProcessClassifier
    {
        protected readonly int _priority;
        /// <summary>
        /// 流程分类器优先级
        /// </summary>
        public int Priority => _priority;
        /// <summary>
        /// 尝试对进程名称进行分类
        /// </summary>
        public abstract void Classify(ProcListItem processItem, List<TzzModel> tzz, ref RecognitionResult result);

        protected BaseProcessClassifier(int priority)
        {
            _priority = priority;
        }
    }
}
