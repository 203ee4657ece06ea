/*
 * Merges feature-row probabilities into a RecognitionResult, category by category, treating each
 * row as an independent chance.
 */
using System.Collections.Generic;
using System.Linq;

namespace QUAVAREN.WMD.ProcCat
{
    public class ProbalilityCalcultor
    {
        public static void CalculateProbability(List<TzzModel> tzzmodels, RecognitionResult result)
        {
            // A null or empty list leaves the result unchanged.
            if (tzzmodels == null || tzzmodels.Count == 0)
            {
                return;
            }
            // Rows are grouped by Class, so each category is merged once per call.
            List<IGrouping<int, TzzModel>> classGroups = tzzmodels.GroupBy(c => c.Class).ToList();
            foreach (var classGroup in classGroups)
            {
                if (result.CategoryProbabilities.ContainsKey(classGroup.Key))
                {
                    // The existing score joins the product: 1 - (1-old)·Π(1-p). Example: an old
                    // score of 0.5 with rows 0.6 and 0.5 gives 1 - 0.5·0.4·0.5 = 0.9.
                    double probilityTimes = (1 - result.CategoryProbabilities[classGroup.Key]);
                    foreach (var cm in classGroup)
                    {
                        probilityTimes *= (1 - cm.Probability);
                    }
                    probilityTimes = (1 - probilityTimes);

                    result.CategoryProbabilities[classGroup.Key] = probilityTimes;

                }
                else
                {
                    // A new category gets 1 - Π(1-p). Rows 0.6 and 0.5 give 1 - 0.4·0.5 = 0.8, and
                    // any row with probability 1 makes the score 1.
                    double probilityTimes = 1;
                    foreach (var cm in classGroup)
                    {
                        probilityTimes *= (1 - cm.Probability);
                    }
                    probilityTimes = (1 - probilityTimes);

                    result.CategoryProbabilities.Add(classGroup.Key, probilityTimes);
                }
            }
        }
    }
}
