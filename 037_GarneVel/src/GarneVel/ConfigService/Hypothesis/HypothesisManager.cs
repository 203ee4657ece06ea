using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Model;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis.Roll;
using Evritra.VantageService.Utilities;
using GarneVel.ConfigService.ConfigService;
using GarneVel.ConfigService.RESX;

namespace GarneVel.ConfigService.Hypothesis
{
    /// <summary>
    /// The machine's A/B groups: for each hypothesis group of the built-in configuration that applies here, one
    /// choice drawn by its percentages and kept (Hypothesis.json) so the machine stays in its group. Groups are drawn
    /// again when the filter data changes, for groups not drawn yet; groups that no longer apply are dropped.
    /// </summary>
    public class HypothesisManager : IDisposable
    {
        private static readonly string CachePath =
            VantageConfigUtil.ServiceConfigRoot + @"\SystemData\Hypothesis\Hypothesis.json";

        public HypothesisManager(IServiceEventAgent serviceEventAgent)
        {
            var dataSource = FilterDataSource.GetInstance();
            dataSource.SetServiceAgent(serviceEventAgent);
            dataSource.OnDataSourceChanged += Roll;
            Roll();
        }

        /// <summary>
        /// Group name to the choice drawn for this machine (empty before the first draw).
        /// </summary>
        public static Dictionary<string, string> Load()
        {
            try
            {
                return LoadModel().Choiceses ?? new Dictionary<string, string>();
            }
            catch (Exception)
            {
                return new Dictionary<string, string>();
            }
        }

        public void Dispose()
        {
            FilterDataSource.GetInstance().OnDataSourceChanged -= Roll;
        }

        private static HypothesisModel LoadModel()
        {
            return File.Exists(CachePath)
                ? HypothesisModel.FromJson(FileCacheHelper.ReadCacheContent(CachePath)) ?? new HypothesisModel()
                : new HypothesisModel();
        }

        private void Roll()
        {
            try
            {
                var configuration = HypothesisConfiguration.FromXml(Resource.HypothesisGroups);
                var model = LoadModel();
                var previous = model.Choiceses ?? new Dictionary<string, string>();
                model.Choiceses = configuration.Groups.ToDictionary(g => g.Key, g =>
                {
                    if (previous.TryGetValue(g.Key, out var drawn) && g.Value.ChoicesMap.ContainsKey(drawn))
                    {
                        return drawn;
                    }

                    var dice = new Dice(100);
                    foreach (var choice in g.Value.Choices)
                    {
                        dice.AddChoice(choice.Name, choice.Percentage);
                    }

                    return DiceBox.Roll(dice);
                });
                model.CurrentConfiguration = Resource.HypothesisGroups;
                model.LastUpdateTime = DateTime.UtcNow.ToString("o");
                FileCacheHelper.WriteIfChanged(model.ToIntentedJson(), CachePath);
                FilterDataSource.GetInstance().RefreshData();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("Hypothesis roll failed: " + e.Message);
            }
        }
    }
}
