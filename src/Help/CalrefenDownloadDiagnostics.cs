/*
 * Collects timing, size, network and error details for a download whose host matches CalrefenHost,
 * and reports them as JSON events. Begin resets the per-download state, resolves DNS, waits on the
 * shared geo lookup, sends a HEAD probe and then sends a "begin" event. RecordProgress and
 * RecordFailure only update fields, and SendCalrefenFailBeforeFallback or SendComplete later send
 * the closing event. Every public member except BuildJson does nothing unless the URL most
 * recently given to Begin is on that host. Country and ISP live in static fields shared by all
 * instances, and lookups that fill them run one at a time under GeoLock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ScreeRecSetup.Common;
using ScreeRecSetup.Models;
using ScreeRecSetup.Until;
using System.Web.Script.Serialization;

namespace ScreeRecSetup.Help
{
    public class CalrefenDownloadDiagnostics
    {
        /// <summary>
        /// Compared case-insensitively with the host parsed from the URL, so scheme, port and path
        /// play no part.
        /// </summary>
        private const string CalrefenHost = "download.setup-files.example";
        /// <summary>
        /// LoadGeoInfo tries these in order and stops at the first response that yields a country
        /// or an ISP.
        /// </summary>
        private static readonly string[] GeoIpUrls = new string[] {
            "https://ipapi.co/json/",
            "https://ipinfo.io/json",
            "http://ip-api.com/json/?fields=status,countryCode,country,isp,org,as,query"
        };
        /// <summary>
        /// Guards geoRequested and also serializes every geo lookup, so the background task and a
        /// caller on another thread never write country and isp at the same time.
        /// </summary>
        private static readonly object GeoLock = new object();
        /// <summary>
        /// Set once and never cleared, so only the first mirror download in the process starts the
        /// background lookup.
        /// </summary>
        private static bool geoRequested = false;
        /// <summary>
        /// Static and shared by every instance; stays empty until a lookup returns a value.
        /// </summary>
        private static string country = "";
        private static string isp = "";
        /// <summary>
        /// DateTime.MinValue means "not recorded yet"; GetDurationMs and GetFirstByteMs test for
        /// it. All three times come from the local clock.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;
        private DateTime firstByteTime = DateTime.MinValue;
        private DateTime endTime = DateTime.MinValue;
        private string downloadUrl = "";
        private string downloadHost = "";
        private string dnsResult = "";
        private string cdnServer = "";
        private long bytesReceived = 0;
        /// <summary>
        /// -1 means the size is unknown; GetDownloadPercent reports an empty string for any value
        /// of zero or less.
        /// </summary>
        private long contentLength = -1;
        private string httpStatusCode = "";
        private string webExceptionStatus = "";
        private string errorType = "";
        private string rawError = "";
        private string cancelSource = "";
        private string fallbackReason = "";

        public bool IsCalrefenDownload
        {
            // GetHost returns an empty string for a URL it cannot parse, and that never equals the
            // host constant.
            get { return string.Equals(downloadHost, CalrefenHost, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Resets all per-download fields only for mirror downloads; a non-mirror URL still
        /// overwrites downloadUrl and downloadHost, which turns IsCalrefenDownload off for later
        /// calls.
        /// </summary>
        public void Begin(string url)
        {
            // A null URL becomes an empty string, so GetHost fails and the download is treated as
            // a non-mirror one.
            downloadUrl = url ?? "";
            downloadHost = GetHost(downloadUrl);
            if (!IsCalrefenDownload)
            {
                return;
            }

            // Starts the background geo lookup before the blocking DNS and HEAD probes so it can
            // overlap them; LoadGeoInfoIfEmpty below waits for it, and fetches again only if it
            // left the values empty.
            EnsureGeoInfoAsync();
            startTime = DateTime.Now;
            firstByteTime = DateTime.MinValue;
            endTime = DateTime.MinValue;
            bytesReceived = 0;
            contentLength = -1;
            httpStatusCode = "";
            webExceptionStatus = "";
            errorType = "";
            rawError = "";
            cancelSource = "";
            fallbackReason = "";
            cdnServer = "";
            // Blocks while resolving; a failed lookup is stored as text starting with "dns_error:"
            // instead of being thrown.
            dnsResult = ResolveDns(downloadHost);
            // If the background task holds GeoLock, this waits until its lookup finishes; each geo
            // URL may use its own 2500 ms timeouts.
            LoadGeoInfoIfEmpty();
            // Runs after contentLength has been reset to -1, so a positive Content-Length from the
            // HEAD reply can fill it; RecordProgress later overwrites it with the caller's total.
            ProbeHttpHeaders();
            Send("begin");
        }

        public void RecordProgress(long received, long total)
        {
            if (!IsCalrefenDownload)
            {
                return;
            }

            // Both values replace the stored ones rather than adding to them, so received is taken
            // as a running total; a total of 0 or -1 leaves the percent empty.
            bytesReceived = received;
            contentLength = total;
            // Recorded only once per Begin, at the first report with any bytes.
            if (received > 0 && firstByteTime == DateTime.MinValue)
            {
                firstByteTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Records the failure without sending; SendCalrefenFailBeforeFallback or SendComplete
        /// sends the event later.
        /// </summary>
        public void RecordFailure(string reason, Exception error, string source)
        {
            if (!IsCalrefenDownload)
            {
                return;
            }

            // SendCalrefenFailBeforeFallback keeps this time, so the reported duration runs to the
            // failure rather than to the send.
            endTime = DateTime.Now;
            fallbackReason = reason ?? "";
            cancelSource = source ?? "";
            webExceptionStatus = GetWebExceptionStatus(error);
            // Fills httpStatusCode and cdnServer from the error response; the classification below
            // uses only reason and error.
            RecordErrorResponse(error);
            errorType = ClassifyError(reason, error);
            rawError = BuildRawError(reason, error);
        }

        public void SendCalrefenFailBeforeFallback(string reason)
        {
            if (!IsCalrefenDownload)
            {
                return;
            }

            // Only fills endTime when RecordFailure was not called first.
            if (endTime == DateTime.MinValue)
            {
                endTime = DateTime.Now;
            }
            // A null reason keeps whatever RecordFailure stored.
            fallbackReason = reason ?? fallbackReason;
            // Keeps the class RecordFailure found; otherwise classifies the reason alone, e.g.
            // "no_progress_timeout" gives "no_progress_timeout".
            if (string.IsNullOrEmpty(errorType))
            {
                errorType = ClassifyError(reason, null);
            }
            Send("fionFail");
        }

        public void SendComplete(long finalFileSize)
        {
            if (!IsCalrefenDownload)
            {
                return;
            }

            endTime = DateTime.Now;
            // The larger value wins, e.g. a last progress report of 900 and a final size of 1000
            // gives 1000; contentLength is left unchanged.
            bytesReceived = Math.Max(bytesReceived, finalFileSize);
            // Clears failure details so an earlier RecordFailure does not appear in the completion
            // event; httpStatusCode and cdnServer are kept.
            errorType = "";
            rawError = "";
            webExceptionStatus = "";
            cancelSource = "";
            fallbackReason = "";
            Send("Complet");
        }

        /// <summary>
        /// Builds a snapshot of the current fields with no host check; country and isp come from
        /// the shared static fields.
        /// </summary>
        public string BuildJson()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["country"] = country;
            dict["isp"] = isp;
            dict["download_role"] = SetupInfo.Current.DownloadCdnRole;
            dict["download_url"] = downloadUrl;
            dict["download_host"] = downloadHost;
            dict["duration_ms"] = GetDurationMs();
            dict["time_to_first_byte_ms"] = GetFirstByteMs();
            dict["bytes_received"] = bytesReceived;
            dict["download_percent"] = GetDownloadPercent();
            dict["error_type"] = errorType;
            dict["raw_error"] = rawError;
            dict["web_exception_status"] = webExceptionStatus;
            dict["http_status_code"] = httpStatusCode;
            dict["cancel_source"] = cancelSource;
            dict["dns_result"] = dnsResult;
            dict["cdn_server"] = cdnServer;
            dict["fallback_reason"] = fallbackReason;

            // ClipValue turns every value into a string, so numbers such as duration_ms are
            // serialized as JSON strings, e.g. "1234" rather than 1234, and null becomes "".
            Dictionary<string, object> clippedDict = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> item in dict)
            {
                clippedDict[item.Key] = ClipValue(item.Value);
            }

            return new JavaScriptSerializer().Serialize(clippedDict);
        }

        private void Send(string statue)
        {
            try
            {
                // Tries the geo lookup again before each event, so empty geo values from an
                // earlier attempt can still be filled, at the cost of delaying the send.
                LoadGeoInfoIfEmpty();
                string fionMsg = BuildJson();
                // The local copy is written before posting, and SaveFionMsg swallows its own
                // errors, so a failed write does not stop the post.
                SaveFionMsg(statue, fionMsg);
                PostClient.SendCalrefenClineDown(statue, fionMsg);
            }
            catch
            {
            }
        }

        private void SaveFionMsg(string statue, string fionMsg)
        {
            try
            {
                string filePath = Utils.CreatUserRoleFilePath("calrefen_download_event.txt", SetupInfo.Current.Role_OutermostFolder);
                // One tab-separated line per event: local time to the millisecond, status, then
                // the JSON; the file is appended to and keeps growing.
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\tstatue={1}\tFionMsg={2}", DateTime.Now, statue, fionMsg);
                System.IO.File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }

        private long GetDurationMs()
        {
            // Returns 0 while either end is missing, e.g. for the "begin" event, which is sent
            // before endTime is set.
            if (startTime == DateTime.MinValue || endTime == DateTime.MinValue)
            {
                return 0;
            }
            // Clamps to 0 if the local clock moved backwards during the download.
            return Math.Max(0, (long)(endTime - startTime).TotalMilliseconds);
        }

        private long GetFirstByteMs()
        {
            if (startTime == DateTime.MinValue || firstByteTime == DateTime.MinValue)
            {
                // -1 separates "no byte received yet" from a first byte that arrived at 0 ms.
                return -1;
            }
            return Math.Max(0, (long)(firstByteTime - startTime).TotalMilliseconds);
        }

        private string GetDownloadPercent()
        {
            if (contentLength <= 0)
            {
                return "";
            }
            // E.g. 512 of 2048 bytes gives "25" and 1 of 3 gives "33.33"; the invariant culture
            // keeps the dot as decimal separator.
            return (bytesReceived * 100.0 / contentLength).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string ClipValue(object value)
        {
            return AnalysisData.ClipStringToShort(value == null ? "" : value.ToString());
        }

        private static string GetHost(string url)
        {
            try
            {
                // The Uri constructor throws on an empty, relative or malformed string, which
                // lands in the catch.
                return new Uri(url).Host;
            }
            catch
            {
                return "";
            }
        }

        private static string ResolveDns(string host)
        {
            try
            {
                // Joins every resolved address with commas, in the order the resolver returned
                // them.
                return string.Join(",", Dns.GetHostAddresses(host).Select(ip => ip.ToString()));
            }
            catch (Exception ex)
            {
                return "dns_error:" + ex.Message;
            }
        }

        private static string GetWebExceptionStatus(Exception error)
        {
            WebException webEx = error as WebException;
            // Gives the enum name, e.g. "Timeout", or an empty string when the error is not a
            // WebException.
            return webEx == null ? "" : webEx.Status.ToString();
        }

        /// <summary>
        /// Produces semicolon-joined key=value pairs, e.g.
        /// "reason=x;type=System.Net.WebException;message=...;hresult=...;web_status=ProtocolError;http_status=404;http_status_desc=Not
        /// Found"; only one level of inner exception is included.
        /// </summary>
        private static string BuildRawError(string reason, Exception error)
        {
            try
            {
                List<string> parts = new List<string>();
                if (!string.IsNullOrEmpty(reason))
                {
                    parts.Add("reason=" + reason);
                }
                if (error != null)
                {
                    parts.Add("type=" + error.GetType().FullName);
                    parts.Add("message=" + error.Message);
                    parts.Add("hresult=" + error.HResult);
                    if (error.InnerException != null)
                    {
                        parts.Add("inner_type=" + error.InnerException.GetType().FullName);
                        parts.Add("inner_message=" + error.InnerException.Message);
                        parts.Add("inner_hresult=" + error.InnerException.HResult);
                    }
                    WebException webEx = error as WebException;
                    if (webEx != null)
                    {
                        parts.Add("web_status=" + webEx.Status.ToString());
                        HttpWebResponse response = webEx.Response as HttpWebResponse;
                        if (response != null)
                        {
                            parts.Add("http_status=" + ((int)response.StatusCode));
                            parts.Add("http_status_desc=" + response.StatusDescription);
                        }
                    }
                }
                return string.Join(";", parts);
            }
            catch (Exception ex)
            {
                // A property that throws while being read is reported as text instead of escaping.
                return "raw_error_build_failed:" + ex.Message;
            }
        }

        private void RecordErrorResponse(Exception error)
        {
            try
            {
                WebException webEx = error as WebException;
                // Only a WebException carrying an HTTP response has a status; other errors leave
                // the fields untouched, so values from the HEAD probe can remain.
                HttpWebResponse response = webEx == null ? null : webEx.Response as HttpWebResponse;
                if (response == null)
                {
                    return;
                }
                httpStatusCode = ((int)response.StatusCode).ToString();
                string server = response.Headers["Server"];
                // An empty Server header keeps any earlier value.
                if (!string.IsNullOrEmpty(server))
                {
                    cdnServer = server;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends a blocking HEAD request with 3-second timeouts through the default proxy and
        /// default credentials, and fills the status code, Server header and content length from
        /// the reply.
        /// </summary>
        private void ProbeHttpHeaders()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(downloadUrl);
                request.Method = "HEAD";
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.Proxy = WebRequest.DefaultWebProxy;
                if (request.Proxy != null)
                {
                    request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    httpStatusCode = ((int)response.StatusCode).ToString();
                    string server = response.Headers["Server"];
                    if (!string.IsNullOrEmpty(server))
                    {
                        cdnServer = server;
                    }
                    // Only fills a still-unknown size, which after Begin's reset to -1 means any
                    // positive Content-Length is taken.
                    if (contentLength <= 0 && response.ContentLength > 0)
                    {
                        contentLength = response.ContentLength;
                    }
                }
            }
            catch (WebException ex)
            {
                // A non-success reply arrives as a WebException with a Response; its status and
                // Server header are recorded, then the response is closed to release the
                // connection.
                RecordErrorResponse(ex);
                ex.Response?.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lowercases reason plus message and checks substrings in a fixed order, first match
        /// winning, before falling back to the WebException status. E.g. "The remote server
        /// returned an error: (404) Not Found." gives "http_404", and "cancelled after 403" gives
        /// "client_cancel" because "cancel" is checked first.
        /// </summary>
        private static string ClassifyError(string reason, Exception error)
        {
            string raw = (reason + " " + (error == null ? "" : error.Message)).ToLowerInvariant();
            WebException webEx = error as WebException;

            if (raw.Contains("first_response_timeout"))
            {
                return "first_response_timeout";
            }
            if (raw.Contains("no_progress_timeout"))
            {
                return "no_progress_timeout";
            }
            if (raw.Contains("file_incomplete"))
            {
                return "file_incomplete";
            }
            if (raw.Contains("cancel"))
            {
                return "client_cancel";
            }
            if (raw.Contains("403"))
            {
                return "http_403";
            }
            if (raw.Contains("404"))
            {
                return "http_404";
            }
            if (raw.Contains("416"))
            {
                return "http_416";
            }
            if (raw.Contains("reset") || raw.Contains("forcibly closed"))
            {
                return "connection_reset";
            }
            if (raw.Contains("tls") || raw.Contains("ssl") || raw.Contains("trust"))
            {
                return "tls_error";
            }
            if (raw.Contains("dns") || raw.Contains("name resolution"))
            {
                return "dns_error";
            }
            if (webEx != null)
            {
                if (webEx.Status == WebExceptionStatus.Timeout)
                {
                    return "connect_timeout";
                }
                if (webEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    return "dns_error";
                }
                if (webEx.Status == WebExceptionStatus.TrustFailure || webEx.Status == WebExceptionStatus.SecureChannelFailure)
                {
                    return "tls_error";
                }
                if (webEx.Status == WebExceptionStatus.ReceiveFailure || webEx.Status == WebExceptionStatus.ConnectionClosed)
                {
                    return "connection_reset";
                }
            }
            // With no reason and no error, raw is a single space, which trims to empty and yields
            // "".
            return string.IsNullOrEmpty(raw.Trim()) ? "" : "unknown";
        }

        private static void EnsureGeoInfoAsync()
        {
            // The check and set happen under the lock, so concurrent first calls start only one
            // task; the task itself runs outside the lock.
            lock (GeoLock)
            {
                if (geoRequested)
                {
                    return;
                }
                geoRequested = true;
            }

            // Not awaited; LoadGeoInfo catches its own request errors.
            Task.Run(() => LoadGeoInfoIfEmpty());
        }

        private static void LoadGeoInfoIfEmpty()
        {
            // One lookup at a time: the background task and Begin or Send share the static fields.
            lock (GeoLock)
            {
                // Both values must be present; if only the country was found, the next call
                // repeats the whole lookup.
                if (!string.IsNullOrEmpty(country) && !string.IsNullOrEmpty(isp))
                {
                    return;
                }
                LoadGeoInfo();
            }
        }

        /// <summary>
        /// Writes the shared static fields; called only from LoadGeoInfoIfEmpty, under GeoLock.
        /// </summary>
        private static void LoadGeoInfo()
        {
            // Each service failure (timeout, error status or unparsable JSON) is caught and the
            // next URL is tried; every parsed response overwrites country and isp, and the loop
            // stops at the first one that gives either.
            foreach (string url in GeoIpUrls)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";
                    request.Timeout = 2500;
                    request.ReadWriteTimeout = 2500;
                    request.Proxy = WebRequest.DefaultWebProxy;
                    if (request.Proxy != null)
                    {
                        request.Proxy.Credentials = CredentialCache.DefaultCredentials;
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        string json = reader.ReadToEnd();
                        Dictionary<string, object> obj = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                        // The keys are tried in the listed order, so whichever is present first in
                        // that order supplies the value.
                        country = GetFirstValue(obj, "country", "countryCode", "country_code", "country_code2", "c");
                        isp = GetFirstValue(obj, "isp", "org", "organization", "asn_org", "as_name", "as");
                        if (!string.IsNullOrEmpty(country) || !string.IsNullOrEmpty(isp))
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns "" for a null dictionary or when no key has a non-null value; non-string values
        /// are turned into text with ToString.
        /// </summary>
        private static string GetFirstValue(Dictionary<string, object> dict, params string[] keys)
        {
            if (dict == null)
            {
                return "";
            }
            foreach (string key in keys)
            {
                if (dict.ContainsKey(key) && dict[key] != null)
                {
                    return dict[key].ToString();
                }
            }
            return "";
        }
    }
}
