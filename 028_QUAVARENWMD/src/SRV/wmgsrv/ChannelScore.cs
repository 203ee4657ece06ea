/*
 * Holds one channel's score components and combines them. FinalScore is the base score plus three
 * penalties, and the utilization penalty comes from the largest value in UtilList.
 */
using System.Collections.Generic;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    internal class ChannelScore
    {
        public ChannelScore(int id)
        {
            Id = id;
            BaseScore = 0;
        }

        public int Id { get; set; }
        public float BaseScore { get; set; }
        public float SameApNegativeScore { get; set; }
        public float UtilNegativeScore { get; set; }
        public List<float> UtilList { get; set; }
        public float NoiseNegativeScore { get; set; }
        public float FinalScore { get; set; }

        /// <summary>
        /// Example: UtilList {0.2, 0.5} gives max 0.5 and UtilNegativeScore = -0.5*10*3 = -15. An
        /// empty or all non-positive list falls back to 0.3, giving -9. A null list leaves
        /// UtilNegativeScore unchanged.
        /// </summary>
        public void CalculateChannelScore()
        {
            if (UtilList != null)
            {
                float max=0;
                for (int i = 0; i < UtilList.Count; i++)
                {
                    if (UtilList[i] > max)
                    {
                        max = UtilList[i];
                    }
                }

                if (max == 0)
                {
                    max = 0.3f;
                }
                UtilNegativeScore =  - max * 10*3;
            }

            FinalScore = BaseScore + SameApNegativeScore + UtilNegativeScore + NoiseNegativeScore;
        }

        public void InitScore()
        {
            BaseScore = 0;
            SameApNegativeScore = 0;
            UtilNegativeScore = 0;
            NoiseNegativeScore = 0;
            FinalScore = 0;
            // The list instance is kept and only emptied. A later CalculateChannelScore therefore
            // sees an empty list and applies the -9 default.
            UtilList?.Clear();
        }
    }
}
