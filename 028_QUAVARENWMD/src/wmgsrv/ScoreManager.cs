/*
 * Turns per-channel scores into one 0–100 rating for an access point. GetApScore expands the AP's
 * channel into the sub-channels it spans and asks the ChannelScoreManager for their scores.
 * GetScore averages those scores, adds a bandwidth bonus, then scales the result by
 * signal-strength and protocol factors before rounding and clamping. Along the way it fills an
 * APCalculatorResult with the ratios that went into the rating.
 */
using System;
using System.Collections.Generic;
using QUAVAREN.WMD.Models;
using QUAVAREN.WMD.SRV.wmgsrv;

namespace QUAVAREN.WMD.wmgsrv
{
    public class ScoreManager
    {
        /// <summary>
        /// this method calculte all the bss score a list for a channel and given band, score > 0~100,strenth of signnal
        /// protocol
        /// </summary>
        public static int GetApScore(ChannelScoreManager csm, BssNetworkInfo bssinfo, 
            out APCalculatorResult scoreresult)
        {
            scoreresult = new APCalculatorResult();
            // A wide channel is rated on the average over every channel it spans, not on its
            // primary channel alone.
            List<int> chlist = ChannelManager.GetSubChannels(bssinfo.ChannelId, bssinfo.Band, bssinfo.Bandwidth, true);
            List<ChannelScore> css = csm.GetChannelScore(bssinfo.Band, chlist);
            return (int)GetScore(bssinfo,css,scoreresult);
        }

        private const float m_self_ex_bias3 = 2;
        private const float m_self_ex40_bias3 = 4;
        private const float m_self_ex80_bias3 = 8;
        private const float m_self_ex160_bias3 = 8;
        /// <summary>
        /// 根据ChannelScore对象的信息计算出该Ap的评分
        /// 1、Bonus,例如带宽为40MHz在原基础上加2
        /// 2、兼容协议带来的评分
        /// 3、与信号的好坏带来的评分
        /// </summary>
        private static float GetScore(BssNetworkInfo bni,List<ChannelScore> css, APCalculatorResult result)
        {
            float score = 0;
            float sameAPNegitiveScore = 0;
            float noiseNegitiveScore = 0;
            float utilConstNagitiveScore = 0;

            foreach (ChannelScore cs in css)
            {
                cs.CalculateChannelScore();
                score += cs.FinalScore;
                sameAPNegitiveScore += cs.SameApNegativeScore;
                noiseNegitiveScore += cs.NoiseNegativeScore;
                utilConstNagitiveScore += cs.UtilNegativeScore;
            }

            // Turns the totals into averages, e.g. scores of 80 and 60 on a 40 MHz AP average to
            // 70 before the bonus below.
            int count = css.Count;
            score /= count;
            sameAPNegitiveScore /= count;
            noiseNegitiveScore /= count;
            utilConstNagitiveScore /= count;

            // Bonus by bandwidth: 40 MHz adds 2, 80 adds 4, 160 and 320 each add 8, and other
            // widths add nothing.
            switch (bni.Bandwidth)
            {
                case 40:
                    score += m_self_ex_bias3;
                    break;

                case 80:
                    score += m_self_ex40_bias3;
                    break;

                case 160:
                    score += m_self_ex80_bias3;
                    break;

                case 320:
                    score += m_self_ex160_bias3;
                    break;
                default:
                    break;
            }

            // Each ratio is 1 plus the averaged penalty divided by the score after the bonus, so
            // the sign of the penalty decides whether the ratio falls below 1.
            result.CongestionRatio = 1 + utilConstNagitiveScore / score;
            result.NoiseRatio = 1 + noiseNegitiveScore / score;
            result.SameChAPCountRatio = 1 + sameAPNegitiveScore / score;
            float signalratio = GetSingalRatio(bni.SignalStrength);
            float protocolratio = GetProtocolRatio(bni.Protocol);
            result.SignalRatio = signalratio;
            result.ProtocolRatio = protocolratio;
            // Adding 0.5 before Math.Round pushes results upward: 72 × 0.75 × 0.95 = 51.3, plus
            // 0.5 gives 51.8, which rounds to 52; the result is then clamped to 0–100.
            score = (float)Math.Round((score * signalratio * protocolratio) + 0.5);
            score = score > 100 ? 100 : score;
            score = score < 0 ? 0 : score;
            return score;
        }

        /// <summary>
        /// Piecewise-linear map from dBm to a factor: at or below -85 it gives 0.3, above -35 it
        /// gives 1, and between them exactly one half-open band contributes to the sum; -75 dBm
        /// gives 0.75.
        /// </summary>
        private static float GetSingalRatio(int signalStrength)
        {
            float result = 0;
            if (signalStrength <= -85)
            {
                return 0.3f;
            }
            result += GetSignalRatio(signalStrength, -85, -80, 0.45f, 0.7f);
            result += GetSignalRatio(signalStrength, -80, -70, 0.7f, 0.8f);
            result += GetSignalRatio(signalStrength, -70, -60, 0.8f, 0.9f);
            result += GetSignalRatio(signalStrength, -60, -45, 0.9f, 0.97f);
            result += GetSignalRatio(signalStrength, -45, -35, 0.97f, 1);
            if (signalStrength > -35)
            {
                return 1f;
            }
            return result;
        }

        /// <summary>
        /// Interpolates from minr at minsignal down toward maxr as the signal nears maxsignal;
        /// maxsignal itself is excluded, so -85 falls to the caller's earlier case.
        /// </summary>
        private static float GetSignalRatio(int signalStrength, int maxsignal, int minsignal, float maxr, float minr)
        {
            if (signalStrength > maxsignal && signalStrength <= minsignal)
            {
                return ((maxr - minr) / (maxsignal - minsignal) * (signalStrength - minsignal)) + minr;
            }
            return 0;
        }

        /// <summary>
        /// Matching is exact and case-sensitive: 802.11a, b, g and n give 0.9, ac gives 0.95, ax
        /// gives 0.97, and be or any other string gives 1.
        /// </summary>
        private static float GetProtocolRatio(string potocol)
        {
            float a_svalue1 = 0.9f;
            float b_svalue1 = 0.9f;
            float n_svalue1 = 0.9f;
            float ac_svalue1 = 0.95f;
            float ax_svalue1 = 0.97f;
            float be_svalue1 = 1;

            if (potocol.Equals("802.11n"))
            {
                return n_svalue1;
            }
            else if (potocol.Equals("802.11ac"))
            {
                return ac_svalue1;
            }
            else if (potocol.Equals("802.11ax"))
            {
                return ax_svalue1;
            }
            else if (potocol.Equals("802.11a"))
            {
                return a_svalue1;
            }
            else if (potocol.Equals("802.11b"))
            {
                return b_svalue1;
            }
            else if (potocol.Equals("802.11g"))
            {
                return a_svalue1;
            }
            else if (potocol.Equals("802.11be"))
            {
                return be_svalue1;
            }
            else
            {
                return 1;
            }
        }
    }
}
