/*
 * Rule directions numbered from 1: in is 1, out is 2 and MAX is 3. No member has the value 0.
 */
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [TypeIdentifier("58fbcf7c-e7a9-467c-80b3-fc65e8fcca08", "NetFwTypeLib.NET_FW_RULE_DIRECTION_")]
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT,
        NET_FW_RULE_DIR_MAX
    }
}
