/*
 * Holds the fixed mode numbers, the lookups between numbers and display names, and the ability
 * bits that CleanSoundAPIControl tests to list supported modes.
 */
using System.Collections.Generic;

namespace MultimediaAddin.ContractHandlers.CleanSound
{
    /// <summary>
    /// Maps integer mode numbers (used by CleanSoundControl) to
    /// their human-readable names.
    /// </summary>
    public static class CleanSoundMode
    {
        /// <summary>
        /// Off has no ability bit, so it never appears in a SupportedModes list.
        /// </summary>
        public const int Off        = 0;
        public const int Music      = 1;
        public const int Movie      = 2;
        public const int Gaming     = 3;
        public const int Meeting    = 4;
        public const int Headphone  = 5;

        // Lookup: integer -> name
        public static readonly Dictionary<int, string> NumberToName =
            new Dictionary<int, string>
            {
                { Off,       "Off"       },
                { Music,     "Music"     },
                { Movie,     "Movie"     },
                { Gaming,    "Games"     },
                { Meeting,   "Voip"      },
                { Headphone, "Headphone" },
            };

        // Lookup: name -> integer
        public static readonly Dictionary<string, int> NameToNumber =
            new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
            {
                { "Off",       Off        },
                { "Music",     Music      },
                { "Movie",     Movie      },
                { "Games",     Gaming     },
                { "Game",      Gaming     },
                { "Voip",      Meeting    },
                { "Meeting",   Meeting    },
                { "Headphone", Headphone  },
            };

        // Device ability bits
        public const int BitMusic      = 1;
        /// <summary>
        /// Ability is a bitmask of these powers of two: 0x1F has all five, 0x11 gives Music and
        /// Headphone. NameToNumber ignores case and also accepts Game and Meeting, which map back
        /// to Games and Voip.
        /// </summary>
        public const int BitMovie      = 2;
        public const int BitGaming     = 4;
        public const int BitMeeting    = 8;
        public const int BitHeadphone  = 16;
    }
}
