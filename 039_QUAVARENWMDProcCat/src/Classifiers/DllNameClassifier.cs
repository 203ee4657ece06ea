/*
 * Six classifiers, each comparing one running process against a list of TzzModel rules on a
 * different field: loaded module names, file description, main window title, process-name
 * keywords, exact process name, and signature company. Each one collects the rules that match.
 * Only when at least one rule matches does it pass them, with the shared result, to
 * ProbalilityCalcultor.CalculateProbability. All but the DLL classifier then add one to the
 * process item's HitCount. Each hands its own default priority to the base class.
 */
using QUAVAREN.WMD.Logger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QUAVAREN.WMD.ProcCat.Classifiers
{
    public class DllNameClassifier : BaseProcessClassifier
    {
        public DllNameClassifier(int priority = 4) : base(priority) { }

        /// <summary>
        /// All module names are read and joined before any rule is tested, so one scan of the
        /// process serves every rule. Unlike the other classifiers, this one leaves HitCount
        /// unchanged.
        /// </summary>
        public override void Classify(ProcListItem processItem, List<TzzModel> tzz, ref RecognitionResult result)
        {
            if (processItem == null || tzz == null || processItem.Process == null)
                return;
            // 过滤出所有有DLL检测要求的模型
            var dllRuleList = tzz.Where(model => !string.IsNullOrWhiteSpace(model.DLLNames)).ToList();
            // This list is declared outside the try so the scoring step below still runs after a
            // caught exception. Because the module names are all read before the loop, a failed
            // read leaves the list empty.
            List<TzzModel> targetModels = new List<TzzModel>();
            try
            {
                // Joining with ';' and testing for the rule name, ignoring case, is a substring test,
                // so a rule may name a module by part of its name, e.g. "libavcodec".
                string procDllNameList = string.Join(";",
                    processItem.Process.Modules
                        .Cast<System.Diagnostics.ProcessModule>()
                        .Select(m => m.ModuleName));
                Logger.Log.LogInfo("Special", $"DllNameClassifier: 识别进程 {processItem.ProcessName} 包含的DLL： {procDllNameList}");
                foreach (var model in dllRuleList)
                {
                    if (!string.IsNullOrWhiteSpace(model.DLLNames))
                    {
                        // 支持多个DLL名，用空格分割
                        var ruleDlls = model.DLLNames.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // For example, DLLNames "d3d9 opengl32" gives two names, and a process
                        // that loads OPENGL32.dll matches on the second one because the test
                        // ignores case.
                        foreach (var dll in ruleDlls)
                        {
                            // 只要进程模块列表中包含规则DLL名即匹配
                            if (procDllNameList.IndexOf(dll, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                targetModels.Add(model);
                                // Stopping at the first matching name means a rule is added only
                                // once, however many of its names appear.
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
                // 某些进程可能没有权限获取模块列表，忽略异常
            }
            // An empty list means either no rule matched or the module list could not be read; in
            // both cases the calculator is not called.
            if (targetModels.Count > 0)
            {
                ProbalilityCalcultor.CalculateProbability(targetModels, result);
            }
        }

    }
    public class DescriptionClassifier : BaseProcessClassifier
    {
        public DescriptionClassifier(int priority = 3) : base(priority) { }
        /// <summary>
        /// Each rule's Description is split on spaces, and the rule matches when any keyword occurs
        /// as a substring of the process description, with both sides lowercased using the
        /// invariant culture. For example, the description "Media Player Pro" and the rule keywords
        /// "player video" match on "player".
        /// </summary>
        public override void Classify(ProcListItem processItem, List<TzzModel> tzz, ref RecognitionResult result)
        {
            if (processItem == null || tzz == null || string.IsNullOrEmpty(processItem.Description))
                return;
            string procDesc = processItem.Description.ToLowerInvariant();
            var targetModels = tzz.Where(model => !string.IsNullOrWhiteSpace(model.Description) &&
                model.Description.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(keyword => !string.IsNullOrWhiteSpace(keyword) &&
                        procDesc.Contains(keyword.ToLowerInvariant()))).ToList();

            if (targetModels == null || targetModels.Count == 0)
                return;
            ProbalilityCalcultor.CalculateProbability(targetModels, result);
            // HitCount goes up once per call, however many rules matched.
            processItem.HitCount++;
        }
    }
    public class MainWindowTitleClassifier : BaseProcessClassifier
    {
        public MainWindowTitleClassifier(int priority = 2) : base(priority) { }
        /// <summary>
        /// This uses the same keyword test as the description classifier, applied to the main
        /// window title against each rule's MainWindowsTitle. For example, the title "Report -
        /// Editor" matches the rule keywords "viewer editor".
        /// </summary>
        public override void Classify(ProcListItem processItem, List<TzzModel> tzz, ref RecognitionResult result)
        {
            if (processItem == null || tzz == null || string.IsNullOrEmpty(processItem.MainWindowTitle))
                return;
            string titleDesc = processItem.MainWindowTitle.ToLowerInvariant();
            var targetModels = tzz.Where(model => !string.IsNullOrWhiteSpace(model.MainWindowsTitle) &&
                model.MainWindowsTitle.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(keyword => !string.IsNullOrWhiteSpace(keyword) &&
                        titleDesc.Contains(keyword.ToLowerInvariant()))).ToList();

            if (targetModels == null || targetModels.Count == 0)
                return;
            ProbalilityCalcultor.CalculateProbability(targetModels, result);
            processItem.HitCount++;
        }
    }
    public class ProcessKeyWordsClassifier : BaseProcessClassifier
    {
        public ProcessKeyWordsClassifier(int priority = 4) : base(priority) { }
        /// <summary>
        /// Keywords are matched as substrings of the lowercased process name. For example, the
        /// keyword "svc" matches a process named "UpdateSvc".
        /// </summary>
        public override void Classify(ProcListItem processItem, List<TzzModel> tzz, ref RecognitionResult result)
        {
            if (processItem == null || tzz == null || string.IsNullOrEmpty(processItem.ProcessName))
                return;
            string procDesc = processItem.ProcessName.ToLowerInvariant();
            var targetModels = tzz.Where(model => !string.IsNullOrWhiteSpace(model.ProNameKeyWords) && 
            model.ProNameKeyWords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(keyword => !string.IsNullOrWhiteSpace(keyword) &&
                        procDesc.Contains(keyword.ToLowerInvariant()))).ToList();

            if (targetModels == null || targetModels.Count == 0)
                return;
            ProbalilityCalcultor.CalculateProbability(targetModels, result);
            processItem.HitCount++;
        }
    }
    /// <summary>
    /// 进程名识别(区分大小写)
    /// </summary>
    public class ProcessNameClassifier : BaseProcessClassifier
    {
        // 完全匹配优先级比较高
        public ProcessNameClassifier(int priority=0) : base(priority) { }

        public override void Classify(ProcListItem processItem, List<TzzModel> tzz, ref RecognitionResult result)
        {
            if (string.IsNullOrEmpty(processItem?.ProcessName)) return;

            // Plain == compares the whole name ordinally and with case, so "App" does not match a
            // rule whose ProName is "app". Every rule with exactly that name is taken.
            var targetModels = tzz.FindAll(p => processItem.ProcessName == p.ProName);

            if (targetModels == null || targetModels.Count == 0)
                return;
            ProbalilityCalcultor.CalculateProbability(targetModels, result);
            processItem.HitCount++;
        }
    }

    public class SignatureBasedClassifier : BaseProcessClassifier
    {
        public SignatureBasedClassifier(int priority = 1) : base(priority) { }

        public override void Classify(ProcListItem processItem, List<TzzModel> tzz, ref RecognitionResult result)
        {
            if (string.IsNullOrEmpty(processItem?.SignatureCompany)) return;
            // Rules with a null or empty SignInfo are skipped.
            var targetModels = tzz.FindAll(p => !string.IsNullOrEmpty(p.SignInfo) && processItem.SignatureCompany.Contains(p.SignInfo));
            if (targetModels == null || targetModels.Count == 0)
                return;
            ProbalilityCalcultor.CalculateProbability(targetModels, result);
            processItem.HitCount++;
        }
    }
}
