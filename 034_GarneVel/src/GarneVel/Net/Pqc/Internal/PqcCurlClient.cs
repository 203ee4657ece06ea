/*
 * Drives one libcurl easy handle through a single HTTP request and exposes the response status,
 * headers, protocol version, final URL and server endpoint. The constructor makes sure libcurl's
 * process-wide init has run, creates the handle and installs the header callback. Callers then set
 * the URL, method, headers, body, proxy, credentials, TLS groups and a body handler, and call
 * Perform, during which libcurl feeds body chunks to the handler and header lines to the parser.
 * Every string, body buffer, header list and rooted callback handed to libcurl is held by this
 * object until Dispose releases them together with the handle. An exception inside a callback is
 * stored and rethrown by Perform, so it never unwinds into native code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GarneVel.Net.Pqc.Internal
{
    internal class PqcCurlClient : IDisposable
    {
        /// <summary>
        /// Ordered preference for EnablePostQuantumMode: the hybrid post-quantum group comes first,
        /// then classical groups a server without it can pick. Joined, the list becomes
        /// X25519MLKEM768:X25519:P-256.
        /// </summary>
        internal static readonly string[] DefaultCurves = new[] { "X25519MLKEM768", "X25519", "P-256" };
        private static readonly Encoding HeaderEncoding = Encoding.UTF8;
        /// <summary>
        /// Cap passed to CURLOPT_MAXREDIRS while redirects are followed; a longer chain makes
        /// curl_easy_perform fail.
        /// </summary>
        private static readonly long DefaultMaxRedirects = 50L;
        /// <summary>
        /// Encodings accepted without a feature check; br and zstd are accepted only when the
        /// loaded library reports support for them.
        /// </summary>
        private static readonly HashSet<string> StandardContentEncodings = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "identity",
            "gzip",
            "x-gzip",
            "deflate"
        };

        private readonly IntPtr _easyHandle;
        /// <summary>
        /// Every HGlobal block handed to libcurl, kept until Dispose so each pointer stays valid,
        /// including the body buffer, which libcurl reads during Perform.
        /// </summary>
        private readonly List<IntPtr> _unmanagedAllocations = new List<IntPtr>();
        /// <summary>
        /// Case-insensitive, holding every value of a repeated header in arrival order. It is
        /// cleared at each status line, so after redirects it holds only the last response's
        /// headers.
        /// </summary>
        private readonly Dictionary<string, List<string>> _responseHeaders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The delegates are kept in fields and rooted by GCHandle because libcurl keeps only the
        /// function pointer; a collected delegate would leave that pointer aimed at invalid code.
        /// </summary>
        private CurlNative.CurlWriteCallback _writeCallback;
        private CurlNative.CurlWriteCallback _headerCallback;
        private GCHandle _writeCallbackHandle;
        private GCHandle _headerCallbackHandle;
        private Action<byte[]> _onData;
        /// <summary>
        /// First exception thrown inside a callback. Later ones are dropped, and Perform rethrows
        /// this one as the inner exception of an IOException.
        /// </summary>
        private Exception _callbackFailure;
        /// <summary>
        /// Head of the curl_slist of request headers. libcurl reads it during Perform, so it is
        /// freed only in Dispose.
        /// </summary>
        private IntPtr _requestHeaderList;
        private bool _disposed;

        /// <summary>
        /// Set first from the status line as headers arrive, then overwritten by libcurl's own
        /// value after Perform.
        /// </summary>
        internal long ResponseStatusCode { get; private set; }
        internal string ResponseReasonPhrase { get; private set; }
        internal Version ResponseProtocolVersion { get; private set; }
        internal Uri EffectiveRequestUri { get; private set; }
        internal string ServerIpAddress { get; private set; }
        internal int ServerPort { get; private set; }
        internal IDictionary<string, List<string>> ResponseHeaders => _responseHeaders;
        /// <summary>
        /// Recomputed from the current headers on each read. True only when a Content-Encoding
        /// header exists and every coding in it is one libcurl decodes, which matches the empty
        /// CURLOPT_ACCEPT_ENCODING set in SetRequestUri.
        /// </summary>
        internal bool ResponseBodyWasAutoDecoded => HasOnlySupportedContentEncodings();

        internal PqcCurlClient()
        {
            // Global init must come before curl_easy_init; this call only forces CurlGlobalState's
            // static constructor to run.
            CurlGlobalState.EnsureInitialized();
            _easyHandle = CurlNative.curl_easy_init();
            if (_easyHandle == IntPtr.Zero)
                throw new InvalidOperationException("curl_easy_init returned a null handle.");

            // If installing the header callback throws, Dispose frees the handle and any GCHandle
            // already taken before the exception propagates.
            try
            {
                ResponseProtocolVersion = HttpVersion.Version11;
                InitializeHeaderCapture();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// May be called again: the previous write callback's handle is freed, then the new
        /// delegate is rooted and registered. WRITEDATA is zero because the callback reaches
        /// _onData through the instance, not through libcurl's user pointer.
        /// </summary>
        internal void SetDataHandler(Action<byte[]> onData)
        {
            if (onData == null)
                throw new ArgumentNullException(nameof(onData));

            ThrowIfDisposed();
            ReleaseWriteCallback();
            _onData = onData;
            _writeCallback = OnWriteData;
            _writeCallbackHandle = GCHandle.Alloc(_writeCallback);

            SetOption((int)CurlNative.CURLOPT_WRITEFUNCTION, Marshal.GetFunctionPointerForDelegate(_writeCallback));
            SetOption((int)CurlNative.CURLOPT_WRITEDATA, IntPtr.Zero);
        }

        /// <summary>
        /// EffectiveRequestUri holds the requested URI until Perform replaces it with the final
        /// URL. The transport defaults applied here choose the HTTP version from this URI's scheme.
        /// </summary>
        internal void SetRequestUri(Uri requestUri, Version requestedHttpVersion = null)
        {
            if (requestUri == null)
                throw new ArgumentNullException(nameof(requestUri));

            if (!requestUri.IsAbsoluteUri)
                throw new ArgumentException("The request URI must be absolute.", nameof(requestUri));

            ThrowIfDisposed();
            EffectiveRequestUri = requestUri;
            SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_URL, requestUri.AbsoluteUri);
            ConfigurePreferredTransportFeatures(requestUri, requestedHttpVersion);
        }

        internal void ConfigureProxy(PqcResolvedProxy proxy)
        {
            ThrowIfDisposed();
            // With no enabled proxy the option is set to an empty string, which libcurl treats as
            // an explicit instruction to use no proxy, even one named in environment variables.
            if (proxy == null || !proxy.IsEnabled)
            {
                SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_PROXY, string.Empty);
                return;
            }

            SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_PROXY, proxy.ProxyAddress);
            // Credentials and the any-scheme mask are set only when UseAnyAuth is true; a null
            // name or password becomes an empty string.
            if (proxy.UseAnyAuth)
            {
                SetOption((int)CurlNative.CURLOPT_PROXYAUTH, CurlNative.CURLAUTH_ANY);
                SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_PROXYUSERNAME, proxy.UserName ?? string.Empty);
                SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_PROXYPASSWORD, proxy.Password ?? string.Empty);
            }
        }

        /// <summary>
        /// Lets the server pick any scheme in CURLAUTH_ANY's mask. A null userName or password
        /// becomes a zero pointer, since StringToHGlobalAnsi returns IntPtr.Zero for null.
        /// </summary>
        internal void SetServerCredentials(string userName, string password)
        {
            ThrowIfDisposed();
            SetOption((int)CurlNative.CURLOPT_HTTPAUTH, CurlNative.CURLAUTH_ANY);
            SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_USERNAME, userName);
            SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_PASSWORD, password);
        }

        /// <summary>
        /// Blank input means GET, and surrounding spaces are trimmed before a case-insensitive
        /// match, so " post " selects CURLOPT_POST. GET and POST use libcurl's own flags, while any
        /// other verb is sent as written through CURLOPT_CUSTOMREQUEST, so "Patch" goes out as
        /// Patch.
        /// </summary>
        internal void SetMethod(string method)
        {
            ThrowIfDisposed();
            var normalizedMethod = string.IsNullOrWhiteSpace(method) ? "GET" : method.Trim();
            if (string.Equals(normalizedMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                SetOption((int)CurlNative.CURLOPT_HTTPGET, 1);
                return;
            }

            if (string.Equals(normalizedMethod, "POST", StringComparison.OrdinalIgnoreCase))
            {
                SetOption((int)CurlNative.CURLOPT_POST, 1);
                return;
            }

            if (string.Equals(normalizedMethod, "HEAD", StringComparison.OrdinalIgnoreCase))
            {
                // NOBODY tells libcurl not to read a response body, and CUSTOMREQUEST puts the
                // trimmed verb on the request line.
                SetOption((int)CurlNative.CURLOPT_NOBODY, 1);
                SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_CUSTOMREQUEST, normalizedMethod);
                return;
            }

            SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_CUSTOMREQUEST, normalizedMethod);
        }

        /// <summary>
        /// libcurl reads the body during Perform rather than copying it at setopt, so it is copied
        /// to unmanaged memory that lives until Dispose. A null or empty body still gets a one-byte
        /// block, so the pointer is non-zero. The explicit size stops libcurl from measuring the
        /// data with strlen, which would misread binary bodies containing zero bytes.
        /// </summary>
        internal void SetRequestBody(byte[] body)
        {
            ThrowIfDisposed();
            var payload = body ?? Array.Empty<byte>();
            var buffer = Marshal.AllocHGlobal(payload.Length == 0 ? 1 : payload.Length);
            _unmanagedAllocations.Add(buffer);
            if (payload.Length > 0)
                Marshal.Copy(payload, 0, buffer, payload.Length);

            SetOption((int)CurlNative.CURLOPT_POSTFIELDS, buffer);
            SetOption((int)CurlNative.CURLOPT_POSTFIELDSIZE, payload.Length);
        }

        /// <summary>
        /// A blank name is silently ignored. An empty value gives "Name:", which libcurl reads as
        /// removing a header it would otherwise add itself: name Accept with an empty value yields
        /// "Accept:".
        /// </summary>
        internal void AddRequestHeader(string name, string value)
        {
            if (string.IsNullOrWhiteSpace(name))
                return;

            ThrowIfDisposed();
            var header = string.IsNullOrEmpty(value)
                ? $"{name.Trim()}:"
                : $"{name.Trim()}: {value}";

            var list = CurlNative.curl_slist_append(_requestHeaderList, header);
            if (list == IntPtr.Zero)
                throw new InvalidOperationException("curl_slist_append failed while building request headers.");

            // The returned head is stored and set on the handle again; it changes from zero to the
            // first node on the first append.
            _requestHeaderList = list;
            SetOption((int)CurlNative.CURLOPT_HTTPHEADER, _requestHeaderList);
        }

        internal void EnablePostQuantumMode(string[] preferredCurves)
        {
            if (preferredCurves == null)
                throw new ArgumentNullException(nameof(preferredCurves));

            ThrowIfDisposed();
            // Blank entries are dropped and the rest are joined with colons in the given order,
            // the form CURLOPT_SSL_EC_CURVES takes. If nothing remains, ArgumentException is
            // thrown before any TLS option is touched.
            var curves = string.Join(":", preferredCurves.Where(curve => !string.IsNullOrWhiteSpace(curve)));
            if (curves.Length == 0)
                throw new ArgumentException("At least one preferred curve must be supplied.", nameof(preferredCurves));

            SetOption((int)CurlNative.CURLOPT_SSLVERSION, PqcTlsPolicy.ToCurlSslVersion());
            SetOption((int)CurlNative.CURLOPT_SSL_OPTIONS, 16L);
            SetOption((int)CurlNative.CURLOPT_SSL_VERIFYPEER, 1);
            SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_SSL_EC_CURVES, curves);
        }

        /// <summary>
        /// Runs the transfer synchronously on the calling thread, so both callbacks fire inside
        /// this call. Without a data handler a discarding one is installed, because libcurl's
        /// default write function would otherwise send the body to standard output.
        /// </summary>
        internal void Perform()
        {
            ThrowIfDisposed();
            if (_onData == null)
                SetDataHandler(_ => { });

            // The stored callback exception is checked before the curl code: a callback's zero
            // return makes curl_easy_perform fail with a generic write error, and the stored
            // exception gives the real cause.
            _callbackFailure = null;
            var code = CurlNative.curl_easy_perform(_easyHandle);
            if (_callbackFailure != null)
                throw new IOException("A libcurl callback failed.", _callbackFailure);

            ThrowIfCurlError(code, "curl_easy_perform");

            // libcurl's final status code replaces any value parsed from status lines during the
            // transfer.
            ThrowIfCurlError(CurlNative.curl_easy_getinfo(_easyHandle, CurlNative.CURLINFO_RESPONSE_CODE, out long statusCode), "curl_easy_getinfo(CURLINFO_RESPONSE_CODE)");
            ResponseStatusCode = statusCode;

            ThrowIfCurlError(CurlNative.curl_easy_getinfo(_easyHandle, CurlNative.CURLINFO_HTTP_VERSION, out long httpVersion), "curl_easy_getinfo(CURLINFO_HTTP_VERSION)");
            // An unmapped value, such as 0 when no response arrived, keeps the version parsed from
            // the status line.
            ResponseProtocolVersion = MapCurlHttpVersion(httpVersion) ?? ResponseProtocolVersion;

            ThrowIfCurlError(
                CurlNative.curl_easy_getinfo(_easyHandle, CurlNative.CURLINFO_EFFECTIVE_URL, out IntPtr effectiveUrlPtr),
                "curl_easy_getinfo(CURLINFO_EFFECTIVE_URL)");
            var effectiveUrl = effectiveUrlPtr == IntPtr.Zero
                ? null
                : Marshal.PtrToStringAnsi(effectiveUrlPtr);
            // The final URL after redirects replaces the requested one only when it parses as an
            // absolute URI.
            if (!string.IsNullOrWhiteSpace(effectiveUrl) && Uri.TryCreate(effectiveUrl, UriKind.Absolute, out var effectiveUri))
                EffectiveRequestUri = effectiveUri;

            // IP and port are best effort: a failed lookup leaves the previous values instead of
            // throwing.
            if (CurlNative.curl_easy_getinfo(_easyHandle, CurlNative.CURLINFO_PRIMARY_IP, out IntPtr serverIpAddressPtr) == CurlCode.CURLE_OK &&
                serverIpAddressPtr != IntPtr.Zero)
            {
                ServerIpAddress = Marshal.PtrToStringAnsi(serverIpAddressPtr);
            }

            if (CurlNative.curl_easy_getinfo(_easyHandle, CurlNative.CURLINFO_PRIMARY_PORT, out long serverPort) == CurlCode.CURLE_OK)
            {
                ServerPort = (int)serverPort;
            }
        }

        /// <summary>
        /// Called from the constructor, so headers are captured even when no data handler is ever
        /// set. HEADERDATA is zero for the same reason as WRITEDATA.
        /// </summary>
        private void InitializeHeaderCapture()
        {
            _headerCallback = OnHeaderData;
            _headerCallbackHandle = GCHandle.Alloc(_headerCallback);
            SetOption(CurlNative.CURLOPT_HEADERFUNCTION, Marshal.GetFunctionPointerForDelegate(_headerCallback));
            SetOption(CurlNative.CURLOPT_HEADERDATA, IntPtr.Zero);
        }

        /// <summary>
        /// libcurl's buffer is valid only during this call, so each chunk is copied into a new
        /// array before _onData sees it. Exceptions are caught and stored rather than unwinding
        /// into native code, and the zero return makes libcurl stop the transfer.
        /// </summary>
        private UIntPtr OnWriteData(IntPtr buffer, UIntPtr size, UIntPtr itemCount, IntPtr userData)
        {
            var length = GetByteCount(size, itemCount);
            if (length == 0)
                return UIntPtr.Zero;

            try
            {
                var data = new byte[length];
                Marshal.Copy(buffer, data, 0, length);
                _onData(data);
                return new UIntPtr((ulong)length);
            }
            catch (Exception ex)
            {
                if (_callbackFailure == null)
                    _callbackFailure = ex;
                return UIntPtr.Zero;
            }
        }

        /// <summary>
        /// libcurl passes one complete header line per call, CRLF included. The line is decoded as
        /// UTF-8 and stripped of trailing CR and LF, so the blank line that ends a header block
        /// arrives as an empty string and is ignored.
        /// </summary>
        private UIntPtr OnHeaderData(IntPtr buffer, UIntPtr size, UIntPtr itemCount, IntPtr userData)
        {
            var length = GetByteCount(size, itemCount);
            if (length == 0)
                return UIntPtr.Zero;

            try
            {
                var data = new byte[length];
                Marshal.Copy(buffer, data, 0, length);
                ParseHeaderLine(HeaderEncoding.GetString(data).TrimEnd('\r', '\n'));
                return new UIntPtr((ulong)length);
            }
            catch (Exception ex)
            {
                if (_callbackFailure == null)
                    _callbackFailure = ex;
                return UIntPtr.Zero;
            }
        }

        private void ParseHeaderLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return;

            // Each status line starts a new header block, as after a redirect or an interim 100
            // response, so earlier headers and the earlier reason phrase are discarded.
            if (line.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
            {
                _responseHeaders.Clear();
                ResponseReasonPhrase = null;
                ParseStatusLine(line);
                return;
            }

            // Lines with no colon, or with the colon first, carry no header name and are skipped.
            var separator = line.IndexOf(':');
            if (separator <= 0)
                return;

            // Repeated names collect into one list keyed by the first spelling seen: "Set-Cookie:
            // a=1" followed by "set-cookie: b=2" gives one entry with values a=1 and b=2.
            var name = line.Substring(0, separator).Trim();
            var value = line.Substring(separator + 1).Trim();
            if (!_responseHeaders.TryGetValue(name, out var values))
            {
                values = new List<string>();
                _responseHeaders[name] = values;
            }

            values.Add(value);
        }

        private void ParseStatusLine(string line)
        {
            // Splitting into at most three parts keeps spaces in the reason phrase: "HTTP/1.1 404
            // Not Found" gives HTTP/1.1, 404 and "Not Found". "HTTP/2 200" gives version 2.0,
            // status 200 and no reason phrase.
            var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                return;

            ResponseProtocolVersion = ParseHttpVersion(parts[0]);
            if (long.TryParse(parts[1], out var statusCode))
                ResponseStatusCode = statusCode;

            ResponseReasonPhrase = parts.Length > 2 ? parts[2] : null;
        }

        /// <summary>
        /// Falls back to 1.1 for anything it cannot read. "HTTP/2" parses as a bare major and
        /// becomes 2.0, while "HTTP/1" and "HTTP/0" become 1.1. "HTTP/1.0" is split at the dot into
        /// 1.0.
        /// </summary>
        private static Version ParseHttpVersion(string versionToken)
        {
            if (string.IsNullOrWhiteSpace(versionToken) || !versionToken.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
                return HttpVersion.Version11;

            var versionText = versionToken.Substring(5);
            if (int.TryParse(versionText, out var majorOnly))
                return majorOnly > 1 ? new Version(majorOnly, 0) : HttpVersion.Version11;

            var separator = versionText.IndexOf('.');
            if (separator <= 0 || separator == versionText.Length - 1)
                return HttpVersion.Version11;

            if (!int.TryParse(versionText.Substring(0, separator), out var major))
                return HttpVersion.Version11;

            if (!int.TryParse(versionText.Substring(separator + 1), out var minor))
                return HttpVersion.Version11;

            return new Version(major, minor);
        }

        /// <summary>
        /// The product is computed in a checked context, so a chunk above int.MaxValue bytes throws
        /// OverflowException instead of wrapping.
        /// </summary>
        private static int GetByteCount(UIntPtr size, UIntPtr itemCount)
        {
            return checked((int)(ToUInt64(size) * ToUInt64(itemCount)));
        }

        /// <summary>
        /// Redirects are followed up to DefaultMaxRedirects. An empty ACCEPT_ENCODING makes libcurl
        /// advertise every encoding it was built with and decode the body itself, which
        /// HasOnlySupportedContentEncodings later checks against.
        /// </summary>
        private void ConfigurePreferredTransportFeatures(Uri requestUri, Version requestedHttpVersion)
        {
            SetOption((int)CurlNative.CURLOPT_FOLLOWLOCATION, 1);
            SetOption((int)CurlNative.CURLOPT_MAXREDIRS, DefaultMaxRedirects);
            SetOptionWithOwnedAnsiString((int)CurlNative.CURLOPT_ACCEPT_ENCODING, string.Empty);
            SetOption((int)CurlNative.CURLOPT_TCP_KEEPALIVE, 1L);
            SetOption((int)CurlNative.CURLOPT_HTTP_VERSION, GetPreferredHttpVersion(requestUri, requestedHttpVersion));
        }

        /// <summary>
        /// False when there is no Content-Encoding header. Each header value is split on commas and
        /// every coding must be supported, so "gzip, br" is true only when the library has Brotli.
        /// Blank headers and empty tokens do not count against the result.
        /// </summary>
        private bool HasOnlySupportedContentEncodings()
        {
            if (!_responseHeaders.TryGetValue("Content-Encoding", out var encodingHeaders) ||
                encodingHeaders == null ||
                encodingHeaders.Count == 0)
            {
                return false;
            }

            foreach (var header in encodingHeaders)
            {
                if (string.IsNullOrWhiteSpace(header))
                    continue;

                var tokens = header.Split(',');
                for (var i = 0; i < tokens.Length; i++)
                {
                    if (!IsSupportedContentEncoding(tokens[i]))
                        return false;
                }
            }

            return true;
        }

        private static bool IsSupportedContentEncoding(string encodingName)
        {
            var normalized = (encodingName ?? string.Empty).Trim();
            if (normalized.Length == 0 || StandardContentEncodings.Contains(normalized))
                return true;

            if (string.Equals(normalized, "br", StringComparison.OrdinalIgnoreCase))
                return (CurlRuntimeCapabilities.Features & CurlNative.CURL_VERSION_BROTLI) != 0;

            if (string.Equals(normalized, "zstd", StringComparison.OrdinalIgnoreCase))
                return (CurlRuntimeCapabilities.Features & CurlNative.CURL_VERSION_ZSTD) != 0;

            return false;
        }

        /// <summary>
        /// Plain HTTP and a null URI get NONE, leaving the choice to libcurl. A requested major of
        /// 3 or more gets HTTP/3 only, and 2 gets HTTP/2 over TLS, each dropping to NONE when the
        /// library lacks it. Any other request, 1.1 included, is offered the best version built in:
        /// with HTTP/2 but no HTTP/3, an https URI gets 2TLS.
        /// </summary>
        private static long GetPreferredHttpVersion(Uri requestUri, Version requestedHttpVersion)
        {
            if (requestUri == null || !string.Equals(requestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return CurlNative.CURL_HTTP_VERSION_NONE;

            var curlFeatures = CurlRuntimeCapabilities.Features;
            if (requestedHttpVersion != null && requestedHttpVersion.Major >= 3)
            {
                return (curlFeatures & CurlNative.CURL_VERSION_HTTP3) != 0
                    ? CurlNative.CURL_HTTP_VERSION_3ONLY
                    : CurlNative.CURL_HTTP_VERSION_NONE;
            }

            if (requestedHttpVersion != null && requestedHttpVersion.Major == 2)
            {
                return (curlFeatures & CurlNative.CURL_VERSION_HTTP2) != 0
                    ? CurlNative.CURL_HTTP_VERSION_2TLS
                    : CurlNative.CURL_HTTP_VERSION_NONE;
            }

            if ((curlFeatures & CurlNative.CURL_VERSION_HTTP3) != 0)
                return CurlNative.CURL_HTTP_VERSION_3;

            if ((curlFeatures & CurlNative.CURL_VERSION_HTTP2) != 0)
                return CurlNative.CURL_HTTP_VERSION_2TLS;

            return CurlNative.CURL_HTTP_VERSION_NONE;
        }

        /// <summary>
        /// CURLINFO_HTTP_VERSION reports the CURL_HTTP_VERSION numbers. Any other value, 0
        /// included, gives null so that Perform keeps the version it already has.
        /// </summary>
        private static Version MapCurlHttpVersion(long httpVersion)
        {
            switch (httpVersion)
            {
                case CurlNative.CURL_HTTP_VERSION_1_0:
                    return new Version(1, 0);
                case CurlNative.CURL_HTTP_VERSION_1_1:
                    return HttpVersion.Version11;
                case CurlNative.CURL_HTTP_VERSION_2_0:
                case CurlNative.CURL_HTTP_VERSION_2TLS:
                case CurlNative.CURL_HTTP_VERSION_2_PRIOR_KNOWLEDGE:
                    return new Version(2, 0);
                case CurlNative.CURL_HTTP_VERSION_3:
                case CurlNative.CURL_HTTP_VERSION_3ONLY:
                    return new Version(3, 0);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads the size_t value at the process's pointer width before the byte count is
        /// multiplied.
        /// </summary>
        private static ulong ToUInt64(UIntPtr value)
        {
            return UIntPtr.Size == sizeof(ulong)
                ? value.ToUInt64()
                : value.ToUInt32();
        }

        /// <summary>
        /// Every option result is checked, and the option number goes into the exception message to
        /// identify the failing call.
        /// </summary>
        private void SetOption(int option, long value)
        {
            ThrowIfCurlError(CurlNative.curl_easy_setopt(_easyHandle, option, value), $"curl_easy_setopt({option})");
        }

        private void SetOption(int option, IntPtr value)
        {
            ThrowIfCurlError(CurlNative.curl_easy_setopt(_easyHandle, option, value), $"curl_easy_setopt({option})");
        }

        /// <summary>
        /// The copy is recorded before the call, so Dispose frees it even when setopt fails.
        /// </summary>
        private void SetOptionWithOwnedAnsiString(int option, string value)
        {
            var copy = Marshal.StringToHGlobalAnsi(value);
            _unmanagedAllocations.Add(copy);
            SetOption(option, copy);
        }

        private static void ThrowIfCurlError(CurlCode code, string operation)
        {
            if (code == CurlCode.CURLE_OK)
                return;

            throw new InvalidOperationException($"{operation} failed with CURLcode {(int)code} ({code}).");
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(PqcCurlClient));
        }

        /// <summary>
        /// Only frees the root while libcurl still holds the old pointer, so this runs just before
        /// a new callback is registered or during Dispose.
        /// </summary>
        private void ReleaseWriteCallback()
        {
            if (_writeCallbackHandle.IsAllocated)
                _writeCallbackHandle.Free();

            _writeCallback = null;
        }

        private void ReleaseHeaderCallback()
        {
            if (_headerCallbackHandle.IsAllocated)
                _headerCallbackHandle.Free();

            _headerCallback = null;
        }

        /// <summary>
        /// Repeat calls return at once. The callback roots, the header list and every recorded
        /// allocation are released, then the easy handle is cleaned up. Afterwards, methods that
        /// call ThrowIfDisposed throw ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            ReleaseWriteCallback();
            ReleaseHeaderCallback();

            if (_requestHeaderList != IntPtr.Zero)
            {
                CurlNative.curl_slist_free_all(_requestHeaderList);
                _requestHeaderList = IntPtr.Zero;
            }

            for (var i = _unmanagedAllocations.Count - 1; i >= 0; i--)
            {
                // Zero entries come from null strings, for which StringToHGlobalAnsi returns
                // IntPtr.Zero.
                if (_unmanagedAllocations[i] != IntPtr.Zero)
                    Marshal.FreeHGlobal(_unmanagedAllocations[i]);
            }

            _unmanagedAllocations.Clear();

            if (_easyHandle != IntPtr.Zero)
                CurlNative.curl_easy_cleanup(_easyHandle);
        }

        /// <summary>
        /// Features is read once from curl_version_info and shared by all instances. When no
        /// version data is returned it is 0, so every feature test fails: neither HTTP/2 nor HTTP/3
        /// is requested, and br and zstd count as unsupported.
        /// </summary>
        private static class CurlRuntimeCapabilities
        {
            private static int ReadFeatures()
            {
                var versionInfo = CurlNative.curl_version_info(CurlNative.CURLVERSION_NOW);
                if (versionInfo == IntPtr.Zero)
                    return 0;

                var data = (CurlNative.CurlVersionInfoData)Marshal.PtrToStructure(
                    versionInfo,
                    typeof(CurlNative.CurlVersionInfoData));
                return data.Features;
            }

            internal static readonly int Features = ReadFeatures();
        }

        /// <summary>
        /// The static constructor runs curl_global_init once per process and registers cleanup for
        /// shutdown. If init fails, the resulting TypeInitializationException is thrown again on
        /// every later client construction.
        /// </summary>
        private static class CurlGlobalState
        {
            private static int _cleanupState;

            static CurlGlobalState()
            {
                // Preload once per process because libcurl-pqc performs process-wide dependency setup
                // and cleanup in curl_global_init/curl_global_cleanup.
                var code = CurlNative.curl_global_init(CurlNative.CURL_GLOBAL_DEFAULT);
                if (code != CurlCode.CURLE_OK)
                    throw new InvalidOperationException($"curl_global_init failed with CURLcode {(int)code} ({code}).");

                AppDomain.CurrentDomain.ProcessExit += OnShutdown;
                AppDomain.CurrentDomain.DomainUnload += OnShutdown;
            }

            /// <summary>
            /// Has no body; calling it is enough to make the runtime run the static constructor
            /// first.
            /// </summary>
            internal static void EnsureInitialized()
            {
            }

            /// <summary>
            /// ProcessExit and DomainUnload can both fire, and the exchange lets only the first
            /// caller run curl_global_cleanup.
            /// </summary>
            private static void OnShutdown(object sender, EventArgs e)
            {
                if (Interlocked.Exchange(ref _cleanupState, 1) != 0)
                    return;

                CurlNative.curl_global_cleanup();
            }
        }
    }
}
