using System.Collections.Generic;

namespace QUAVAREN.WMD.ProcCat
{
    /// <summary>
    /// Each classifier adds the rules it matched to result, which is passed by ref.
    /// </summary>
    public interface IProcessClassifier
    {
        /// <summary>
        /// 分类优先级（数值越小优先级越高）
        /// </summary>
        int Priority { get; }

        void Classify(ProcListItem processItem, List<TzzModel> tzz, ref RecognitionResult result);
    }
}
