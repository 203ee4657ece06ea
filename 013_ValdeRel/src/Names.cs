/*
 * Shared constants: an enum of channel names, a list of four fixed key strings, and short
 * abbreviation and function name strings. AppKeysList is read-only only as a reference, so its
 * contents can still change at run time.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities;

namespace ValdeRel
{
    public class Names
    {
        public enum ChannelsEnum
        {
            pc,
            preload,
            pc_pre_install,
            daas,
            chinamobile
        }

        public static readonly List<string> AppKeysList = new List<string>
        {
            "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB000}_is1",
            "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB5A9}_is1",
            "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB001}_is1",
            "{8465B8DC-186B-4A1E-BFE2-AECE1E9BB002}_is1"
        };

        public const string AbbrName = "baiying";
        public const string FuncName = "im";
    }
}
