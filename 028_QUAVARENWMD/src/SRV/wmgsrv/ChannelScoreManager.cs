/*
 * Keeps, for one wireless interface, a channel table plus a base-score and a negative-score
 * calculator for each of three bands, matched by Key. Calculate maps one BSS entry's band to a
 * Key, then runs the base calculator and the negative calculator on that band's table. Penalties
 * from successive calls therefore accumulate in the same ChannelScore objects. ClearResult
 * rebuilds the tables for a new round. GetChannelScore reads entries out, and PrintChannelScores
 * formats them through a caller-supplied logger.
 */
using QUAVAREN.WMD.Models;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    public class ChannelScoreManager
    {
        private Guid m_InterfaceId;

        private List<ChannelScoreList> m_ChannelScoreLists = new List<ChannelScoreList>();
        private List<NegativeScoreCalculator> m_NegativeScoreCalculators = new List<NegativeScoreCalculator>();
        private List<BaseScoreCalculator> m_BaseScoreCalculators = new List<BaseScoreCalculator>();

        public ChannelScoreManager(Guid interfaceid)
        {
            m_InterfaceId = interfaceid;
            Init();
        }

        private void Init()
        {
            InitChannelScoreList();
            InitBaseScoreCalculator();
            InitNegativeScoreCalculator();
        }

        private void InitChannelScoreList()
        {
            m_ChannelScoreLists.Add(new ChannelScoreList2_4G());
            m_ChannelScoreLists.Add(new ChannelScoreList5G());
            m_ChannelScoreLists.Add(new ChannelScoreList6G());
            foreach (ChannelScoreList channelScorelist in m_ChannelScoreLists)
            {
                channelScorelist.Init();
            }
        }

        private void InitNegativeScoreCalculator() 
        {
            m_NegativeScoreCalculators.Add(new NegativeScoreCalculator24G());
            m_NegativeScoreCalculators.Add(new NegativeScoreCalculator5G());
            m_NegativeScoreCalculators.Add(new NegativeScoreCalculator6G());
            foreach(NegativeScoreCalculator calculator in m_NegativeScoreCalculators)
            {
                calculator.Init();
            }

        }

        private void InitBaseScoreCalculator()
        {
            m_BaseScoreCalculators.Add(new BaseScoreCalculator24G());
            m_BaseScoreCalculators.Add(new BaseScoreCalculator5G());
            m_BaseScoreCalculators.Add(new BaseScoreCalculator6G());
        }
        /// <summary>
        /// Calls Init rather than Clear, so every table gets new ChannelScore objects with a null
        /// UtilList. Lists obtained earlier from GetChannelScore no longer belong to the tables.
        /// </summary>
        public void ClearResult() 
        {
            if (m_ChannelScoreLists == null)
            {
                return;
            }
            foreach (ChannelScoreList channelScorelist in m_ChannelScoreLists)
            {
                channelScorelist.Init();
            }
        }

        /// <summary>
        /// Returns without scoring when no table or calculator has the Key. The base calculator
        /// always runs before the negative calculator on the same table.
        /// </summary>
        public void Calculate(BssNetworkInfo bni)
        {
            float band = bni.Band;
            int key = GetKey(band);
            ChannelScoreList cslist = m_ChannelScoreLists.Find(p => p.Key == key);
            if (cslist == null)
            {
                return ;
            }
            BaseScoreCalculator bcalculator = m_BaseScoreCalculators.Find(p => p.Key == key);
            if (bcalculator == null)
            {
                return;
            }
            bcalculator.Calculate(cslist);

            NegativeScoreCalculator ncalculator = m_NegativeScoreCalculators.Find(p => p.Key == key);
            if (ncalculator == null)
            {
                return;
            }

            ncalculator.Caluclate(bni, cslist);
        }

        /// <summary>
        /// Example: band 2.4 gives 6 - 2.4 = 3.6, which is not below 0.1, and 2.4 is below 5, so
        /// key 0. Band 5 gives 1 and is at least 5, so key 1. Any band above 5.9, including values
        /// above 6 where the difference is negative, gives key 2.
        /// </summary>
        private int GetKey(float band)
        {
            int ikey = 0;
            if (6 - band < 0.1)
            {
                ikey = 2;
            }
            else if (band >= 5)
            {
                ikey = 1;
            }

            return ikey;
        }

        internal List<ChannelScore> GetChannelScore(float band,List<int> subChannels)
        {
            int key = GetKey(band);
            List<ChannelScore> ret = new List<ChannelScore>();
            // GetKey only yields 0, 1 or 2, and a table for each is added at construction, so Find
            // returns a table.
            List<ChannelScore> scorelist = m_ChannelScoreLists.Find(p => p.Key == key).GetChannelScoreList();

            // Results follow the order of subChannels. Ids with no entry are skipped, and a
            // repeated id adds the same entry again.
            foreach (int sch in subChannels)
            {
                ChannelScore cs = scorelist.Find(p => p.Id == sch);
                if (cs != null)
                {
                    ret.Add(cs);
                }            
            }
            return ret;
        }

        internal void PrintChannelScores(Action<string> printlog)
        {
            if (printlog == null)
            {
                return;
            }
            string str = "";
            foreach (var cslist in m_ChannelScoreLists)
            {
                str = cslist.DispalyName + "\n";
                printlog(str);
                foreach(var cs in cslist.GetChannelScoreList()) 
                {
                    // Fields are left-aligned to fixed widths ({0,-3} pads the id to three
                    // characters) so the lines of one band line up in the log.
                    str = " [ChannelID:]" + string.Format("{0,-3}", cs.Id) +
                          " [BaseScore:]" + string.Format("{0,-4}", cs.BaseScore) +
                          " [Score:]" + string.Format("{0,-8}", cs.FinalScore) +
                          " [SameAPCount:]" + string.Format("{0,-8}", (float)cs.SameApNegativeScore) +
                          " [Noise:]" + string.Format("{0,-8}", (float)cs.NoiseNegativeScore) +
                          " [Util:]" + string.Format("{0,-8}", (float)cs.UtilNegativeScore) + "\n";

                    printlog(str);
                }
                
            }
        
        }
    }
}
