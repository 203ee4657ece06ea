/*
 * Declares read-only endpoint settings and an enum numbering three of them from 0. Bucket and
 * AliOssUrl have no enum member.
 */
using Evritra.VantageService.Utilities;
using Microsoft.Win32;

namespace ValdeRel.Env
{
    public interface GlobalEnv
    {
        string ServerUrl { get; }
        string AliYunUrl { get; }
        string Bucket { get; }
        string ShopPubGateWayUrl { get; }
        string AliOssUrl { get; }
    }

    public enum GlobalServer
    {
        ServerUrl = 0,
        AliYunUrl = 1,
        ShopPubGateWayUrl = 2,
    }
}
