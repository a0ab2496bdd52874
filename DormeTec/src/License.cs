/*
 * Keeps the program's license state. It derives a LicStatus locally from the stored license data,
 * the signed token and the last network error, and it periodically asks the license server to
 * renew that data. Start runs Check once and then every three minutes. Check queues Work on the
 * thread pool; Work evaluates, asks Due whether to post and to which endpoint, retries transient
 * failures, stores the outcome through Apply and Accept, and evaluates again. Evaluate, Due, Apply
 * and the stored parts of Activate and Release read and write LicenseStore under the Sync lock,
 * while netCode carries Apply's last error code into Evaluate.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace DormeTec
{
    /// <summary>
    /// Only Trial and Active count as licensed; Unknown is the default of a new LicStatus and is
    /// what Evaluate leaves when none of its branches match.
    /// </summary>
    internal enum LicState { Unknown, Trial, Active, TrialExpired, Blocked, NotActivated, Offline }

    // Stan licencji wyliczany lokalnie; jego odczyt nigdy nie laczy sie z serwerem.
    internal class LicStatus
    {
        public LicState State;
        public DateTime? Expires;
        /// <summary>
        /// Stays 0 unless Expires is set; for a past expiry Evaluate clamps it to 0.
        /// </summary>
        public int DaysLeft;
        /// <summary>
        /// Seats and SeatsUsed are filled only for a non-trial valid token and stay 0 otherwise.
        /// </summary>
        public int Seats;
        public int SeatsUsed;
        /// <summary>
        /// Holds the block reason, the network code or a local code such as CLOCK; it stays empty
        /// for a plain valid token.
        /// </summary>
        public string Code = "";

        public bool Licensed { get { return State == LicState.Trial || State == LicState.Active; } }
    }

    internal static class License
    {
        /// <summary>
        /// The 32 characters give each key digit its value for the checksum; they match the regex
        /// class in IsKeyFormatValid, which leaves out I, L, O and U.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Held in a static field so that the periodic timer stays referenced for the life of the
        /// process.
        /// </summary>
        static Timer timer;
        /// <summary>
        /// Set to 1 once by Interlocked.Exchange, so Start creates only one timer.
        /// </summary>
        static int started;
        /// <summary>
        /// Is 1 while an attempt is queued or running, and Check drops any call made in that time.
        /// </summary>
        static int busy;

        // Zglaszane, gdy zmieni sie wyliczony stan licencji.
        public static event EventHandler Changed;

        public static LicStatus Current { get { return current; } }

        public static void Log(string message)
        {
            Util.Log(AgentContext.LogFile, "Licencja: " + message);
        }

        public static void Start()
        {
            // Exchange returns the previous value, so only the first caller goes on and later
            // calls return at once.
            if (Interlocked.Exchange(ref started, 1) == 1) return;
            // The first check runs at once instead of after the first three-minute period.
            Check(false);
            // Every tick only requests a check; Work and Due then decide whether the server is
            // actually contacted.
            timer = new Timer(delegate { Check(false); }, null,
                TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(3));
        }

        public static void Check(bool manual)
        {
            // A call made while another attempt is busy is dropped rather than queued, manual ones
            // included.
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
            // The reset happens before queueing, so a caller that waits right after Check returns
            // cannot pass on a signal left from the previous attempt.
            Idle.Reset();   // zaczyna sie proba: oczekujacy czekaja na jej koniec
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    Work(manual);
                }
                catch (Exception ex) { Log("sprawdzenie: " + ex.GetType().Name + " " + ex.Message); }
                finally
                {
                    // busy is cleared before Idle is set, so a thread woken by Idle can start a
                    // new Check at once.
                    Interlocked.Exchange(ref busy, 0);
                    Idle.Set();
                }
            });
        }

        /// <summary>
        /// Starts unsignalled; Check resets it when an attempt starts and the worker sets it when
        /// the attempt ends.
        /// </summary>
        static readonly ManualResetEvent Idle = new ManualResetEvent(false);

        // Czeka do 15 s na zakonczenie biezacej proby i ocenia stan ponownie.
        public static bool NeedsWatermark()
        {
            try
            {
                // Makes sure the timer and a first check exist even if nothing called Start
                // before.
                Start();
                LicStatus s = Evaluate();
                // A licensed state returns at once without waiting.
                if (s.Licensed) return false;
                // Stan nierozstrzygniety: wymus probe.
                if (s.State == LicState.Unknown || s.State == LicState.Offline ||
                    s.State == LicState.NotActivated)
                    Check(false);
                // If no attempt is running, Idle is already set and this returns at once; a
                // timeout is not treated differently, and the second Evaluate just uses whatever
                // is stored by then.
                Idle.WaitOne(15000);
                return !Evaluate().Licensed;
            }
            catch (Exception ex)
            {
                Log("ocena stanu: " + ex.GetType().Name + " " + ex.Message);
                // Any exception while evaluating makes the method return false, so no watermark is
                // requested in that case.
                return false;
            }
        }

        /// <summary>
        /// The Unix epoch in UTC, used to turn times into the seconds that LicenseToken.Verify
        /// takes.
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Czas ostatniej proby; trzymany tylko w pamieci procesu.
        static DateTime lastAttempt = DateTime.MinValue;

        /// <summary>
        /// The last status built by Evaluate, replaced under Sync; it starts in the Unknown state.
        /// </summary>
        static LicStatus current = new LicStatus();

        /// <summary>
        /// Guards every read-modify-write of LicenseStore and the replacement of current.
        /// </summary>
        static readonly object Sync = new object();

        static long Unix(DateTime d)
        {
            // Whole seconds since the epoch, truncated by the cast; d is expected to be UTC.
            return (long)(d - Epoch).TotalSeconds;
        }

        static bool ClockBack(LicenseData d, DateTime now)
        {
            // True only when now is more than two days before the stored high-water mark: with the
            // mark at noon of day 10, 11:00 on day 8 counts as rolled back and 13:00 on day 8 does
            // not. Without a mark it is always false.
            return d.HighWater.HasValue && now < d.HighWater.Value.AddDays(-2);
        }

        /// <summary>
        /// Builds the status from local data only: branches are checked in priority order, the
        /// first match wins, and Changed fires afterwards outside the lock when any shown field
        /// differs.
        /// </summary>
        public static LicStatus Evaluate()
        {
            LicStatus s = new LicStatus();
            bool changed;
            lock (Sync)
            {
                LicenseData d = LicenseStore.Read();
                // ServerOffset shifts the local clock to the server's clock; Due and Accept
                // compute now the same way.
                DateTime now = DateTime.UtcNow.AddSeconds(d.ServerOffset);
                TokenData td;
                // The token is checked against this machine's id and the shifted time; r and td
                // decide the branches below.
                TokenResult r = LicenseToken.Verify(LicenseStore.ReadToken(), HardwareId.Machine(d.Smbios),
                    Unix(now), out td);

                // A stored block wins even over a token that still verifies.
                if (d.Kind == "blocked")
                {
                    s.State = d.BlockReason == "TRIAL_EXPIRED" ? LicState.TrialExpired : LicState.Blocked;
                    s.Code = d.BlockReason;
                }
                else if (r == TokenResult.OK && ClockBack(d, now))
                {
                    // A valid token is not honoured while the clock looks rolled back.
                    s.State = LicState.Blocked;
                    s.Code = "CLOCK";
                }
                else if (r == TokenResult.OK)
                {
                    s.State = td.Trial ? LicState.Trial : LicState.Active;
                    // The stored expiry wins; a trial falls back to the token's expiry, and a
                    // license with no stored expiry has none.
                    s.Expires = d.ExpiresAt ?? (td.Trial ? (DateTime?)td.ExpUtc : null);
                    if (s.Expires.HasValue)
                        s.DaysLeft = Math.Max(0, (int)Math.Ceiling((s.Expires.Value - now).TotalDays));
                    if (!td.Trial)
                    {
                        // A positive stored seat count wins over the one in the token.
                        s.Seats = d.Seats > 0 ? d.Seats : td.Seats;
                        s.SeatsUsed = d.SeatsUsed;
                    }
                }
                else if (d.Kind == "license")
                {
                    // The token failed to verify for any reason while a license was stored, so the
                    // license counts as not activated.
                    s.State = LicState.NotActivated;
                    s.Code = "TOKEN_EXPIRED";
                }
                else if (d.Kind == "trial")
                {
                    s.State = LicState.TrialExpired;
                    s.Code = "TOKEN_EXPIRED";
                }
                else if (d.TrialUsed)
                {
                    s.State = LicState.TrialExpired;
                    s.Code = "TRIAL_USED";
                }
                else if (netCode == "DENIED_ENVIRONMENT" || netCode == "NOT_ACTIVATED")
                {
                    s.State = LicState.NotActivated;
                    s.Code = netCode;
                }
                else if (netCode != null)
                {
                    s.State = LicState.Offline;
                    s.Code = netCode;
                }

                // Expires is compared by HasValue first, so the Value comparison runs only when
                // both statuses have one.
                changed = s.State != current.State || s.Code != current.Code ||
                    s.DaysLeft != current.DaysLeft || s.Seats != current.Seats ||
                    s.SeatsUsed != current.SeatsUsed ||
                    s.Expires.HasValue != current.Expires.HasValue ||
                    (s.Expires.HasValue && s.Expires.Value != current.Expires.Value);
                current = s;
            }
            // The delegate is copied into a local before the null check, so an unsubscribe on
            // another thread cannot empty it in between.
            EventHandler h = Changed;
            if (changed && h != null)
            {
                // Handlers get a null sender; their exceptions are logged and do not reach the
                // caller of Evaluate.
                try { h(null, EventArgs.Empty); }
                catch (Exception ex) { Log("obsluga zmiany: " + ex.GetType().Name); }
            }
            return s;
        }

        // Kod bledu ostatniej proby sieciowej; null po sukcesie.
        static string netCode;
        /// <summary>
        /// Set by a successful Activate; Key falls back to it only when LicenseStore.ReadKey
        /// returns null.
        /// </summary>
        static string memoryKey;
        public static string NormalizeKey(string key)
        {
            // Null becomes an empty string, so a null key fails the format check instead of
            // throwing.
            return (key ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// A key is PPDF plus four dash-separated groups of five alphabet characters; the 20th
        /// character is the checksum: the sum of the alphabet indices of the first 19, modulo 32.
        /// For example, nineteen 1s sum to 19, so PPDF-11111-11111-11111-1111K is valid.
        /// </summary>
        public static bool IsKeyFormatValid(string key)
        {
            string k = NormalizeKey(key);
            if (!Regex.IsMatch(k, "^PPDF(-[0-9A-HJKMNP-TV-Z]{5}){4}$")) return false;
            // Removing the prefix and dashes leaves exactly the 20 characters the regex allowed.
            string body = k.Substring("PPDF".Length).Replace("-", "");
            int sum = 0;
            for (int i = 0; i < 19; i++) sum += Alphabet.IndexOf(body[i]);
            return body[19] == Alphabet[sum % 32];
        }

        // Zwraca endpoint do odpytania albo null, gdy proba nie jest potrzebna.
        static string Due(bool manual)
        {
            // Besides choosing an endpoint, Due also updates the stored hardware string and the
            // high-water mark, so it writes the store even when it returns null.
            lock (Sync)
            {
                LicenseData d = LicenseStore.Read();
                DateTime now = DateTime.UtcNow.AddSeconds(d.ServerOffset);
                TokenData td;
                TokenResult r = LicenseToken.Verify(LicenseStore.ReadToken(), HardwareId.Machine(d.Smbios),
                    Unix(now), out td);

                bool save = false;
                // The stored SMBIOS string is refreshed only when the hardware reports a non-empty
                // value that differs from it.
                if (!string.IsNullOrEmpty(HardwareId.SmbiosRaw) && HardwareId.SmbiosRaw != d.Smbios)
                {
                    d.Smbios = HardwareId.SmbiosRaw;
                    save = true;
                }
                // The mark moves only forward, at most once every ten minutes, and never while the
                // clock looks rolled back, so ClockBack keeps reporting until a server reply
                // resets it in Accept.
                if (!ClockBack(d, now) && (!d.HighWater.HasValue || now > d.HighWater.Value.AddMinutes(10)))
                {
                    d.HighWater = now;
                    save = true;
                }
                if (save) LicenseStore.Write(d);

                // The validate endpoint needs a key, so every path that would send one returns
                // null without it.
                bool hasKey = Key != null;
                if (d.Kind == "blocked")
                {
                    if (d.BlockReason == "TRIAL_EXPIRED")
                        return manual || (d.NextCheckAt.HasValue && now >= d.NextCheckAt.Value) ? "trial" : null;
                    // Any other block is checked again only on manual request with a key.
                    return manual && hasKey ? "validate" : null;
                }
                if (r == TokenResult.OK)
                {
                    // With a valid token a check is due on manual request, on a rolled-back clock,
                    // when the token expires within two days (for example, in 36 hours), or once
                    // NextCheckAt is reached.
                    bool due = manual || ClockBack(d, now) || td.ExpUtc < now.AddDays(2) ||
                        (d.NextCheckAt.HasValue && now >= d.NextCheckAt.Value);
                    if (!due) return null;
                    return td.Trial ? "trial" : (hasKey ? "validate" : null);
                }
                // From here on no token verifies; a stored kind picks the endpoint that could
                // renew it.
                if (d.Kind == "license") return hasKey ? "validate" : null;
                if (d.Kind == "trial") return "trial";
                if (d.TrialUsed) return null;
                // Nothing is stored and no trial was used, so a trial is requested.
                return "trial";
            }
        }

        /// <summary>
        /// Runs one full attempt on a pool thread; the two Evaluate calls around it let Changed
        /// report the state before and after the server reply.
        /// </summary>
        static void Work(bool manual)
        {
            Evaluate();
            string endpoint = Due(manual);
            if (endpoint == null) return;
            // Offline means a network code that Evaluate does not map to NotActivated.
            bool offline = netCode != null && netCode != "DENIED_ENVIRONMENT" && netCode != "NOT_ACTIVATED";
            // Automatic attempts wait 2 minutes after the last one while offline and 29 minutes
            // otherwise; manual checks skip this wait.
            if (!manual && DateTime.UtcNow - lastAttempt < TimeSpan.FromMinutes(offline ? 2 : 29)) return;
            lastAttempt = DateTime.UtcNow;
            // Adds a random delay of 0 to 3000 ms before the first post.
            Thread.Sleep(new Random().Next(0, 3001));

            // At most three posts are made: the first, then retries after 2 s and 5 s, only while
            // the result is Retryable.
            int[] delays = { 2000, 5000 };
            LicenseResult r;
            int attempt = 0;
            while (true)
            {
                // The key is sent only to validate; trial posts carry no key.
                r = LicenseClient.Post(endpoint, endpoint == "validate" ? Key : null);
                if (!r.Retryable || attempt >= delays.Length) break;
                Thread.Sleep(delays[attempt]);
                attempt++;
            }
            Log(endpoint + " -> " + (r.Ok ? "OK" : r.Code + " (HTTP " + r.HttpStatus + ")"));
            Apply(r, endpoint);
            // A second Evaluate picks up what Apply stored and the new netCode.
            Evaluate();
        }

        /// <summary>
        /// Stores the server's answer under Sync: server clock, last try, and either the accepted
        /// token or the effect of the error code.
        /// </summary>
        static void Apply(LicenseResult r, string endpoint)
        {
            lock (Sync)
            {
                LicenseData d = LicenseStore.Read();
                // A trial answer is dropped whole when a license is stored by then, such as one
                // written by Activate, so it cannot overwrite it.
                if (endpoint == "trial" && d.Kind == "license") return;
                if (r.ServerDate.HasValue)
                    d.ServerOffset = (r.ServerDate.Value - DateTime.UtcNow).TotalSeconds;
                d.LastTry = DateTime.UtcNow.AddSeconds(d.ServerOffset);
                d.LastEndpoint = endpoint;
                if (r.Ok)
                {
                    // A success whose token fails Accept is recorded as SERVER_ERROR; for every
                    // endpoint except trial, Accept also refuses a trial token.
                    netCode = Accept(r, d, endpoint != "trial") ? null : "SERVER_ERROR";
                }
                else
                {
                    // Error codes not listed below only set netCode and leave the stored kind as
                    // it was.
                    netCode = r.Code;
                    switch (r.Code)
                    {
                        case "TRIAL_EXPIRED":
                            // The token is kept, but the blocked kind makes Evaluate report
                            // TrialExpired ahead of it.
                            d.Kind = "blocked";
                            d.BlockReason = r.Code;
                            d.TrialUsed = true;
                            if (r.TrialExpiresAt.HasValue) d.ExpiresAt = r.TrialExpiresAt;
                            break;
                        case "LICENSE_BLOCKED":
                        case "SEAT_BLOCKED":
                        case "LICENSE_EXPIRED":
                            // Deleting the token keeps it from being honoured on the next
                            // Evaluate.
                            LicenseStore.DeleteToken();
                            d.Kind = "blocked";
                            d.BlockReason = r.Code;
                            break;
                        case "NOT_ACTIVATED":
                            LicenseStore.DeleteToken();
                            // Resets to no license; with TrialUsed set, Due then posts only to
                            // validate once this kind ends.
                            d.Kind = "none";
                            d.BlockReason = "";
                            break;
                    }
                }
                // The data is written on failure too, so LastTry and LastEndpoint are kept.
                LicenseStore.Write(d);
            }
        }

        /// <summary>
        /// Checks a token returned by the server and, if it passes, stores it and copies license or
        /// trial details into d; the caller writes d.
        /// </summary>
        static bool Accept(LicenseResult r, LicenseData d, bool expectLicense)
        {
            string machine = HardwareId.Machine(d.Smbios);
            DateTime now = DateTime.UtcNow.AddSeconds(d.ServerOffset);
            TokenData td;
            // The first check uses the clock shifted by the Date header offset.
            TokenResult tr = LicenseToken.Verify(r.Token, machine, Unix(now), out td);
            if (td != null)
            {
                // Zegar wyrownany do czasu wystawienia tokena.
                d.ServerOffset = td.Iat - Unix(DateTime.UtcNow);
                now = DateTime.UtcNow.AddSeconds(d.ServerOffset);
                tr = LicenseToken.Verify(r.Token, machine, Unix(now), out td);
            }
            if (tr != TokenResult.OK)
            {
                Log("token z serwera odrzucony (" + tr + ")");
                return false;
            }
            // Validate and activate require a license token, so a trial token here is refused.
            if (expectLicense && td.Trial)
            {
                Log("serwer zwrocil token triala zamiast licencji");
                return false;
            }
            // The token is written only after every check has passed.
            LicenseStore.WriteToken(r.Token);
            d.Kind = td.Trial ? "trial" : "license";
            d.BlockReason = "";
            d.LastOkCheck = now;
            d.NextCheckAt = r.NextCheckAt;
            // Setting the mark to the server-aligned time clears any clock-rollback block.
            d.HighWater = now;
            if (td.Trial)
            {
                d.TrialUsed = true;
                // The trial expiry from the response wins over the token's expiry.
                d.ExpiresAt = r.TrialExpiresAt ?? td.ExpUtc;
                d.Seats = d.SeatsUsed = 0;
                d.Type = "";
            }
            else
            {
                // The stored expiry is replaced only when the response carried license details; it
                // then becomes null if the response gave no expiry date.
                if (r.Seats >= 0 || r.LicenseExpiresAt.HasValue || r.LicenseType.Length > 0)
                    d.ExpiresAt = r.LicenseExpiresAt;
                // -1 means the response had no seat count, so the token's count is used.
                d.Seats = r.Seats >= 0 ? r.Seats : td.Seats;
                if (r.SeatsUsed >= 0) d.SeatsUsed = r.SeatsUsed;
                d.Type = r.LicenseType;
            }
            return true;
        }

        /// <summary>
        /// Runs the activate post on the calling thread and returns the server result, turned into
        /// SERVER_ERROR when the returned token is not accepted.
        /// </summary>
        public static LicenseResult Activate(string key)
        {
            key = NormalizeKey(key);
            if (!IsKeyFormatValid(key))
                return new LicenseResult { Code = "INVALID_KEY" };
            Start();
            // After 5 s the activation goes ahead even if the background attempt is still running.
            Idle.WaitOne(5000);               // nie mieszaj dwoch prob na jednym offset
            LicenseResult r = LicenseClient.Post("activate", key);
            Log("activate -> " + (r.Ok ? "OK" : r.Code + " (HTTP " + r.HttpStatus + ")"));
            if (r.Ok)
            {
                lock (Sync)
                {
                    LicenseData d = LicenseStore.Read();
                    if (r.ServerDate.HasValue)
                        d.ServerOffset = (r.ServerDate.Value - DateTime.UtcNow).TotalSeconds;
                    d.LastEndpoint = "activate";
                    // Activation must yield a license token; a trial token is rejected here.
                    if (Accept(r, d, true))
                    {
                        LicenseStore.Write(d);
                        // The key is kept in memory as well, so Key still returns it if
                        // LicenseStore.ReadKey yields null.
                        memoryKey = key;
                        LicenseStore.WriteKey(key);
                        // Clears the last network code so an old error no longer shapes Evaluate.
                        netCode = null;
                    }
                    else
                    {
                        // Rejestracja miejsca uznana, ale brak poprawnego podpisanego
                        // licence tokena - wywolujacy nie moze pokazac sukcesu.
                        r.Ok = false;
                        r.Code = "SERVER_ERROR";
                    }
                }
                // Runs outside the lock, so Changed fires for the new state.
                Evaluate();
            }
            return r;
        }

        /// <summary>
        /// The key used for validation, or null when neither the store nor memory holds one.
        /// </summary>
        public static string SavedKey { get { return Key; } }

        // Zapisany klucz ma pierwszenstwo przed kluczem z pamieci.
        static string Key { get { return LicenseStore.ReadKey() ?? memoryKey; } }

        // Klucz do wyswietlenia: widoczne tylko ostatnie 5 znakow.
        public static string Masked(string key)
        {
            // key must not be null; it keeps the last five characters, so
            // PPDF-11111-11111-11111-1111K shows as PPDF-*****-*****-*****-1111K, and shorter
            // strings are returned unmasked.
            return key.Length >= 5 ? "PPDF-*****-*****-*****-" + key.Substring(key.Length - 5) : key;
        }

        public static LicenseResult Release(string key)
        {
            key = NormalizeKey(key);
            if (!IsKeyFormatValid(key))
                return new LicenseResult { Code = "INVALID_KEY" };
            // Re-evaluates first so the trial check uses fresh state.
            LicStatus s = Evaluate();
            // Trial nie zajmuje miejsca na serwerze, wiec nie ma czego zwalniac.
            if (s.State == LicState.Trial)
                return new LicenseResult { Code = "TRIAL_NO_RELEASE" };
            // Deactivation is sent for every non-trial state, blocked ones included.
            LicenseResult r = LicenseClient.Post("deactivate", key);
            Log("deactivate -> " + (r.Ok ? "OK" : r.Code + " (HTTP " + r.HttpStatus + ")"));
            // NOT_ACTIVATED means the server holds no seat for this key, so local data is cleared
            // just as on success.
            if (r.Ok || r.Code == "NOT_ACTIVATED")
            {
                lock (Sync)
                {
                    // Token, stored key, memory key and license kind are all cleared together
                    // under Sync.
                    LicenseStore.DeleteToken();
                    LicenseStore.DeleteKey();
                    memoryKey = null;
                    LicenseData d = LicenseStore.Read();
                    d.Kind = "none";
                    d.BlockReason = "";
                    d.ExpiresAt = null;
                    LicenseStore.Write(d);
                }
                Evaluate();
                r.Ok = true;    // NOT_ACTIVATED tez konczy lokalny zwrot
            }
            return r;
        }

        /// <summary>
        /// Turns a status into one localized line of text; for an unlisted state it returns the
        /// checking text.
        /// </summary>
        public static string Describe(LicStatus s)
        {
            switch (s.State)
            {
                case LicState.Trial:
                    return L.T("lic_trial_left", s.DaysLeft);
                case LicState.Active:
                    // Active shows the expiry as a local short date, or the plain active text, and
                    // adds the seat usage only when Seats is above 0.
                    return (s.Expires.HasValue
                            ? L.T("lic_valid", s.Expires.Value.ToLocalTime().ToString("d"))
                            : L.T("lic_active"))
                        + (s.Seats > 0 ? "  |  " + L.T("lic_seats", s.SeatsUsed, s.Seats) : "");
                case LicState.TrialExpired:
                    return L.T("lic_trial_expired");
                case LicState.Blocked:
                    if (s.Code == "CLOCK") return L.T("lic_err_clock");
                    if (s.Code == "LICENSE_BLOCKED") return L.T("lic_err_license_blocked");
                    if (s.Code == "SEAT_BLOCKED") return L.T("lic_err_seat_blocked");
                    if (s.Code == "LICENSE_EXPIRED") return L.T("lic_err_license_expired");
                    return L.T("lic_blocked");
                case LicState.NotActivated:
                    return s.Code == "DENIED_ENVIRONMENT"
                        ? L.T("lic_err_denied_environment") : L.T("lic_not_activated");
                case LicState.Offline:
                    // Offline network failures get their own text; other codes go through
                    // MessageFor with a temporary result, whose seat counts of -1 give the plain
                    // seat-limit text.
                    return s.Code == "NO_NETWORK" || s.Code == "TIMEOUT"
                        ? L.T("lic_err_no_network_trial") : MessageFor(new LicenseResult { Code = s.Code });
                default:
                    return L.T("lic_checking");
            }
        }

        /// <summary>
        /// Maps a server or local error code to localized text; unknown codes show the server's
        /// message when it is not empty.
        /// </summary>
        public static string MessageFor(LicenseResult r)
        {
            switch (r.Code)
            {
                case "INVALID_KEY": return L.T("lic_err_invalid_key");
                case "SEAT_LIMIT":
                    // Seat numbers are shown only when the reply had both counts, since -1 means
                    // absent.
                    return r.Seats >= 0 && r.SeatsUsed >= 0
                        ? L.T("lic_err_seat_limit", r.SeatsUsed, r.Seats)
                        : L.T("lic_err_seat_limit_plain");
                case "LICENSE_BLOCKED": return L.T("lic_err_license_blocked");
                case "LICENSE_EXPIRED": return L.T("lic_err_license_expired");
                case "SEAT_BLOCKED": return L.T("lic_err_seat_blocked");
                case "DENIED_ENVIRONMENT": return L.T("lic_err_denied_environment");
                case "NO_NETWORK":
                case "TIMEOUT": return L.T("lic_err_no_network");
                case "PRODUCT_INACTIVE": return L.T("lic_err_product_inactive");
                case "RATE_LIMITED": return L.T("lic_err_rate_limited");
                case "TRIAL_EXPIRED": return L.T("lic_trial_expired");
                case "NOT_ACTIVATED": return L.T("lic_not_activated");
                case "TRIAL_NO_RELEASE": return L.T("lic_msg_trial_no_release");
                case "SERVER_ERROR": return L.T("lic_err_server");
                default:
                    return r.Message.Length > 0 ? r.Message : L.T("lic_err_server");
            }
        }
    }
}
