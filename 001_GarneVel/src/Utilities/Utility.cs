namespace GarneVel.Utilities
{
    public static class Utility
    {
        /// <summary>An absolute http(s) address.</summary>
        public static bool IsValidUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>
        /// Makes base64 text safe inside the web UI's "#/?protocol=" query: the characters with a meaning in a URL
        /// query (+ / =) are percent-encoded. Nothing here names another salt, so the value is otherwise unchanged.
        /// </summary>
        public static string SaltBase64String(string base64)
        {
            return Uri.EscapeDataString(base64 ?? string.Empty);
        }
    }
}
