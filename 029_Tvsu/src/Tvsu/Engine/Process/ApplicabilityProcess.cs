using System;
using System.Collections;
using System.IO;
using System.Linq;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.VantageService.Utilities;
using Tvsu.Beans;
using Tvsu.Gur;

namespace Tvsu.Engine.Process
{
    /// <summary>
    /// Runs the rules of each loaded update: it is for this machine when its dependency rules hold, and wanted when
    /// its detect-install rules don't (not installed yet). The response is the updates wanted here, as candidates,
    /// those whose package the user ignored (the ignore list the addin keeps in its session folder) marked so.
    /// </summary>
    public class ApplicabilityProcess : EngineStepProcess
    {
        public ApplicabilityProcess() : base("ApplicabilityProcess", "DetectionGroup")
        {
        }

        public override void Start()
        {
            var applicable = new ArrayList();
            var ignored = IgnoredPackageNames();
            foreach (Update update in session.UpdateRequest ?? new ArrayList())
            {
                var gur = GUR2.CreateGur(update);
                string hardwareId = string.Empty;
                if (gur.EvaluateDependencies() && !gur.EvaluateDetectInstall(ref hardwareId, false, true))
                {
                    update.Status = UpdateStatus.CANDIDATE;
                    update.IngoreUpdate = ignored.Contains(update.Package?.Name);
                    DataBase.Instance.ChangeStatus(update, UpdateStatus.CANDIDATE);
                    applicable.Add(update);
                }
            }
            session.UpdateResponse = applicable;
        }

        private static string[] IgnoredPackageNames()
        {
            try
            {
                string path = Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "session", "IgnoredUpdates.xml");
                return File.Exists(path)
                    ? Tvt.Util.Serializer.Deserialize<IgnoredUpdateResponse>(File.ReadAllText(path)).IgnoredUpdates.Select(u => u.PackageName).ToArray()
                    : new string[0];
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("ApplicabilityProcess: can't read the ignore list: " + ex.Message);
                return new string[0];
            }
        }
    }
}
