/*
 * Defines the per-band channel tables that scoring works on. Each subclass fills m_ChannelScore
 * with one ChannelScore per channel id. Its Key (0 for the table shown as 2.4G, 1 for 5G, 2 for
 * 6G) lets the manager pair the table with calculators of the same Key. Init replaces the whole
 * list with new objects, while Clear zeroes the existing objects in place. So references handed
 * out earlier stay attached to the table only across Clear, not across Init.
 */
using System.Collections.Generic;

namespace QUAVAREN.WMD.SRV.wmgsrv
{
    internal abstract class ChannelScoreList
    {
        /// <summary>
        /// Null until Init runs. Clear tolerates that, but GetChannelScoreList then returns null.
        /// </summary>
        protected List<ChannelScore> m_ChannelScore;

        /// <summary>
        /// Must equal the Key of the matching BaseScoreCalculator and NegativeScoreCalculator, and
        /// the value ChannelScoreManager.GetKey produces for the band.
        /// </summary>
        internal abstract int Key
        {
            get;
        }

        internal abstract string DispalyName
        {
            get;
        }

        internal abstract void Init();

        /// <summary>
        /// Resets every score through InitScore but keeps the same ChannelScore objects, unlike
        /// Init.
        /// </summary>
        internal void Clear()
        {
            if (m_ChannelScore == null)
            {
                return;
            }
            foreach (ChannelScore score in m_ChannelScore)
            {
                score.InitScore();
            }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers that change entries change this
        /// table's scores.
        /// </summary>
        internal List<ChannelScore> GetChannelScoreList() 
        {
            return m_ChannelScore;
        }
    }

    internal class ChannelScoreList2_4G : ChannelScoreList
    {
        internal override int Key
        {
            get
            {
                return 0;
            }
        }

        internal override string DispalyName
        {
            get
            {
                return "2.4G Channels:";
            }
        }
        /// <summary>
        /// Index i holds channel i+1, so index 0 is channel 1 and index 12 is channel 13. The 2.4G
        /// negative items address entries by this index rather than by Id, so the order and the
        /// count of 13 must stay as they are.
        /// </summary>
        internal override void Init()
        {
            m_ChannelScore = new List<ChannelScore>
            {
                new ChannelScore(1),
                new ChannelScore(2),
                new ChannelScore(3),
                new ChannelScore(4),
                new ChannelScore(5),
                new ChannelScore(6),
                new ChannelScore(7),
                new ChannelScore(8),
                new ChannelScore(9),
                new ChannelScore(10),
                new ChannelScore(11),
                new ChannelScore(12),
                new ChannelScore(13),
            };
        }
    }

    internal class ChannelScoreList5G : ChannelScoreList
    {
        internal override int Key
        {
            get
            {
                return 1;
            }
        }

        internal override string DispalyName
        {
            get
            {
                return "5G Channels:";
            }
        }
        internal override void Init()
        {
            // The 5G and 6G negative items look entries up by Id, so this order only decides the
            // order in which PrintChannelScores lists them.
            m_ChannelScore = new List<ChannelScore>
            {
                new ChannelScore(32),
                new ChannelScore(36),
                new ChannelScore(40),
                new ChannelScore(44),
                new ChannelScore(48),
                new ChannelScore(52),
                new ChannelScore(56),
                new ChannelScore(60),
                new ChannelScore(64),
                new ChannelScore(68),
                new ChannelScore(96),
                new ChannelScore(100),
                new ChannelScore(104),
                new ChannelScore(108),
                new ChannelScore(112),
                new ChannelScore(116),
                new ChannelScore(120),
                new ChannelScore(124),
                new ChannelScore(128),
                new ChannelScore(132),
                new ChannelScore(136),
                new ChannelScore(140),
                new ChannelScore(144),
                new ChannelScore(149),
                new ChannelScore(153),
                new ChannelScore(157),
                new ChannelScore(161),
                new ChannelScore(165),
                new ChannelScore(169),
                new ChannelScore(173),
                new ChannelScore(177),
            };
        }
    }

    internal class ChannelScoreList6G : ChannelScoreList
    {
        internal override int Key
        {
            get
            {
                return 2;
            }
        }

        internal override string DispalyName
        {
            get
            {
                return "6G Channels:";
            }
        }
        internal override void Init()
        {
            // Id 2 comes first, then 1 and every fourth id up to 233. Lookups are by Id, so the
            // order affects printing, and Find returns the first entry with a given Id.
            m_ChannelScore = new List<ChannelScore>
            {
                new ChannelScore(2),
                new ChannelScore(1),
                new ChannelScore(5),
                new ChannelScore(9),
                new ChannelScore(13),
                new ChannelScore(17),
                new ChannelScore(21),
                new ChannelScore(25),
                new ChannelScore(29),
                new ChannelScore(33),
                new ChannelScore(37),
                new ChannelScore(41),
                new ChannelScore(45),
                new ChannelScore(49),
                new ChannelScore(53),
                new ChannelScore(57),
                new ChannelScore(61),
                new ChannelScore(65),
                new ChannelScore(69),
                new ChannelScore(73),
                new ChannelScore(77),
                new ChannelScore(81),
                new ChannelScore(85),
                new ChannelScore(89),
                new ChannelScore(93),
                new ChannelScore(97),
                new ChannelScore(101),
                new ChannelScore(105),
                new ChannelScore(109),
                new ChannelScore(113),
                new ChannelScore(117),
                new ChannelScore(121),
                new ChannelScore(125),
                new ChannelScore(129),
                new ChannelScore(133),
                new ChannelScore(137),
                new ChannelScore(141),
                new ChannelScore(145),
                new ChannelScore(149),
                new ChannelScore(153),
                new ChannelScore(157),
                new ChannelScore(161),
                new ChannelScore(165),
                new ChannelScore(169),
                new ChannelScore(173),
                new ChannelScore(177),
                new ChannelScore(181),
                new ChannelScore(185),
                new ChannelScore(189),
                new ChannelScore(193),
                new ChannelScore(197),
                new ChannelScore(201),
                new ChannelScore(205),
                new ChannelScore(209),
                new ChannelScore(213),
                new ChannelScore(217),
                new ChannelScore(221),
                new ChannelScore(225),
                new ChannelScore(229),
                new ChannelScore(233),
            };
        }
    }
}
