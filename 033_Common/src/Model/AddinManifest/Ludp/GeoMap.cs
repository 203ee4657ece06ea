using System;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace Common.Model.AddinManifest.Ludp
{
    /// <summary>
    /// The telemetry server (Uri) that takes the uploads of machines in a region (Geo, a two-letter region code,
    /// or "default" for the regions no other entry names).
    /// </summary>
    public class GeoMap : Serialization<GeoMap>
    {
        public string Geo { get; set; }

        public string Uri { get; set; }

        public bool Valid()
        {
            return System.Uri.TryCreate(Uri, UriKind.Absolute, out var uri)
                && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps);
        }
    }
}
