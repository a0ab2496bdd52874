/*
 * Sends one JSON POST to the license server and turns the reply, or the failure to get one, into a
 * LicenseResult. Post builds the body with Body from the hardware fingerprint, app data,
 * environment and an optional key, then sends it with 8-second timeouts. HTTP error responses are
 * read like any other reply, and the Date header gives the server clock. The text then goes to
 * Parse, which fills the success flag, error code, seat counts, license and trial dates and, on
 * success, the token. Failures without a response are caught and reported through NetworkError and
 * a TIMEOUT or NO_NETWORK code, so Post returns a result rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace DormeTec
{
    // Odpowiedz serwera licencji. Retryable = blad, ktory ma sens ponowic
    // (timeout, 5xx) - odrzucenie klucza nigdy nie jest ponawiane.
    internal class LicenseResult
    {
        /// <summary>
        /// True only for a 2xx status whose JSON has a boolean ok set to true.
        /// </summary>
        public bool Ok;
        public string Code = "";      // kod bledu serwera, np. SEAT_LIMIT
        public string Message = "";
        public int HttpStatus;        // 0 = blad na poziomie sieci
        public bool NetworkError;
        /// <summary>
        /// Set only on success, from the reply's token field.
        /// </summary>
        public string Token;
        public DateTime? ServerDate;
        public DateTime? NextCheckAt;
        public DateTime? TrialExpiresAt;
        public DateTime? LicenseExpiresAt;
        /// <summary>
        /// Seats and SeatsUsed stay at -1 when the reply does not contain them.
        /// </summary>
        public int Seats = -1;
        public int SeatsUsed = -1;
        public string LicenseType = "";

        public bool Retryable
        {
            // NO_NETWORK and 429 are not retried; Work uses this to decide whether to post again.
            get { return (NetworkError && Code == "TIMEOUT") || HttpStatus >= 500; }
        }
    }

    internal static class LicenseClient
    {
        public static LicenseResult Post(string endpoint, string key)
        {
            LicenseResult r = new LicenseResult();
            try
            {
                // The OR adds TLS 1.2 to the protocols already enabled for the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                byte[] body = Encoding.UTF8.GetBytes(Body(key));

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://licensing.vendor.example/api/v1/" + endpoint);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.UserAgent = "Print-to-PDF/" + LicenseOptions.AppVersion;
                // 8000 ms bounds both getting the response and each stream read or write.
                req.Timeout = 8000;
                req.ReadWriteTimeout = 8000;
                // A 3xx reply is parsed like any other response instead of being followed.
                req.AllowAutoRedirect = false;
                // Skips the Expect: 100-continue round trip before the body is sent.
                req.ServicePoint.Expect100Continue = false;
                // A configured proxy gets the current Windows user's credentials.
                if (req.Proxy != null) req.Proxy.Credentials = CredentialCache.DefaultCredentials;
                using (var stream = req.GetRequestStream())
                    stream.Write(body, 0, body.Length);

                HttpWebResponse resp;
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException we)
                {
                    // A 4xx or 5xx status raises WebException with the response attached; it is
                    // read as an ordinary reply.
                    resp = we.Response as HttpWebResponse;
                    if (resp == null) throw;   // brak odpowiedzi - to blad sieci
                }
                using (resp)
                using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    r.HttpStatus = (int)resp.StatusCode;
                    DateTimeOffset server;
                    // A missing or unparsable Date header leaves ServerDate null; a date without a
                    // zone is taken as UTC.
                    if (DateTimeOffset.TryParse(resp.Headers["Date"], System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal, out server))
                        r.ServerDate = server.UtcDateTime;
                    Parse(r, reader.ReadToEnd());
                }
            }
            catch (WebException ex)
            {
                r.NetworkError = true;
                // Only a WebException timeout becomes TIMEOUT; every other status becomes
                // NO_NETWORK.
                r.Code = ex.Status == WebExceptionStatus.Timeout ? "TIMEOUT" : "NO_NETWORK";
                License.Log(endpoint + ": " + ex.Status);
            }
            catch (Exception ex)
            {
                // Any other exception is also reported as a network failure with NO_NETWORK.
                r.NetworkError = true;
                r.Code = "NO_NETWORK";
                License.Log(endpoint + ": " + ex.GetType().Name);
            }
            return r;
        }

        private static string Body(string key)
        {
            var fp = new Dictionary<string, object>();
            // The machine id is derived from the stored SMBIOS string the same way Evaluate and
            // Accept derive it.
            fp["machine"] = HardwareId.Machine(LicenseStore.Read().Smbios);
            if (HardwareId.Smbios != null) fp["smbios"] = HardwareId.Smbios;

            var d = new Dictionary<string, object>();
            d["app"] = "print-to-pdf";
            d["app_version"] = LicenseOptions.AppVersion;
            d["locale"] = L.Current;
            d["fingerprint"] = fp;
            d["identity"] = new Dictionary<string, object>
            {
                { "hostname", Environment.MachineName },
            };
            d["env"] = HardwareId.Env;
            // The key is included only when one is given; trial posts omit it.
            if (key != null) d["key"] = key;
            return new JavaScriptSerializer().Serialize(d);
        }

        private static void Parse(LicenseResult r, string text)
        {
            Dictionary<string, object> d = null;
            // Invalid JSON, or JSON that is not an object, leaves d null.
            try { d = new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch (Exception) { }
            if (d == null)
            {
                // With no JSON object, 429 becomes RATE_LIMITED and every other status becomes
                // SERVER_ERROR.
                r.Code = r.HttpStatus == 429 ? "RATE_LIMITED" : "SERVER_ERROR";
                return;
            }
            object okVal;
            r.Ok = r.HttpStatus >= 200 && r.HttpStatus < 300
                && d.TryGetValue("ok", out okVal) && okVal is bool && (bool)okVal;
            if (!r.Ok)
            {
                r.Code = Json.Str(d, "code");
                if (r.Code.Length == 0)
                    r.Code = r.HttpStatus == 429 ? "RATE_LIMITED" : (r.HttpStatus >= 500 ? "SERVER_ERROR" : "INVALID_REQUEST");
                r.Message = Json.Str(d, "message");
            }
            Dictionary<string, object> license = Json.Dict(d, "license");
            // Seat counts come from the license object when present, otherwise from the top level,
            // and they are read on failures too, so SEAT_LIMIT can show them.
            Dictionary<string, object> stamp = license ?? d;
            r.Seats = Json.Int(stamp, "seats", -1);
            r.SeatsUsed = Json.Int(stamp, "seats_used", -1);
            if (license != null)
            {
                r.LicenseType = Json.Str(license, "type");
                r.LicenseExpiresAt = Json.Date(license, "expires_at");
            }
            Dictionary<string, object> trial = Json.Dict(d, "trial");
            if (trial != null) r.TrialExpiresAt = Json.Date(trial, "expires_at");
            if (r.Ok)
            {
                // Token and next check time are taken only from a successful reply.
                r.Token = Json.Str(d, "token");
                r.NextCheckAt = Json.Date(d, "next_check_at");
            }
        }
    }
}
