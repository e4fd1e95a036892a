/*
 * Keeps one plugin's licence on this PC: it gets a signed token through sign-in, a free trial or
 * an imported file, and checks that token offline against a bundled RSA public key. Each token is
 * tied to a per-plugin device hash. The token sits in a .lic file, and an HMAC-sealed .state file
 * beside it holds a clock high-water mark, the last refresh time and the day of the last reminder.
 * Status verifies the token, checks the clock against that mark and maps the exp, warn, grace and
 * chk fields to a LicState. Guard runs TamperOk and Status, then shows a reminder or opens
 * LicenceDialog. Post serves Activate, StartTrial, Refresh and Deactivate, and every token that
 * verifies is stored through SaveToken; the token's dk field also keys the AES decryption in
 * DecryptData.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace MIROREX.Licence
{
    #region Licence client

    /// <summary>
    /// Result of Status: the state, whole calendar days to expiry (negative once past) and the
    /// verified payload. Usable covers exactly the states Guard lets through.
    /// </summary>
    public class LicStatus
    {
        public LicState State;
        public int DaysLeft;
        public Dictionary<string, object> Payload;
        public bool Usable { get { return State == LicState.Ok || State == LicState.Warn || State == LicState.Grace; } }
    }

    /// <summary>
    /// Parsed result of Post. Code is the server's code, or NET for a transport or parse failure,
    /// or NONE, SKIP or BAD_TOKEN set locally by Refresh and Take.
    /// </summary>
    public class ServerReply
    {
        public bool Ok;
        public string Code = "", Message = "", Token, Latest, Url;
        public Dictionary<string, object> Raw;
    }

    /// <summary>
    /// One plugin's licence: sign-in + machine-bound token, offline verification,
    /// anti-tamper, renewal window, reminder popup.
    /// </summary>
    public class LicenceClient
    {
        /// <summary>
        /// Seconds the local clock may sit below the high-water mark before Status reports Clock.
        /// </summary>
        public const int ClockSlack = 7200;               // 2 h
        /// <summary>
        /// Status lowers the clock floor to iat minus this, so a token issued ahead of a slow local
        /// clock still passes. Example: with iat 1,000,000 the floor is 913,600, and Clock is
        /// reported only when now is below 906,400.
        /// </summary>
        public const int IatSlack = 86400;
        /// <summary>
        /// Minimum seconds between unforced Refresh calls, counted from last_refresh, which
        /// SaveToken writes.
        /// </summary>
        public const int RefreshEvery = 86400;            // refresh automatic — 1 din me ek baar
        public readonly string Code, Name, Version, Server, StoreUrl;
        /// <summary>
        /// Verify checks every token signature with this key, which comes from the PEM given to the
        /// constructor.
        /// </summary>
        private readonly RSA _pub;
        private readonly JavaScriptSerializer _js = new JavaScriptSerializer();
        /// <summary>
        /// One client is shared by all instances. A timeout throws, which Post turns into a NET
        /// reply and DownloadUpdate passes to its caller.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Folder holding &lt;Code&gt;.lic and &lt;Code&gt;.state; by default it lives under the
        /// roaming AppData folder.
        /// </summary>
        private readonly string _dir;

        /// <summary>
        /// Latest is the newest version the server reported through Take or Refresh. HostApp, when
        /// set, replaces .NET as the app name sent in DeviceInfo.
        /// </summary>
        public string Latest, HostApp;

        public LicenceClient(string code, string name, string version, string server,
                             string publicKeyPem, string storeUrl = null, string dataDir = null)
        {
            Code = code; Name = name; Version = version;
            // When the environment variable is set it takes the place of the configured server.
            // The trailing slash is trimmed because every call appends /api/plugin/v1/<path>.
            Server = (Environment.GetEnvironmentVariable("MIROREX_TEST_SERVER") ?? server).TrimEnd('/'); StoreUrl = storeUrl;   // local test hook
            // Throws when the PEM is not an RSA SPKI key, so a bad key makes construction fail.
            _pub = RsaFromPem(publicKeyPem);
            _dir = dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                           "MIROREX", "licences");
        }

        /// <summary>Client built from the plugin's LicenceConfig class.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LicenceClient FromConfig(string version)
        {
            // caller's assembly first, then the entry assembly, then this one
            Type config = System.Reflection.Assembly.GetCallingAssembly().GetType("MIROREX.Licence.LicenceConfig", false)
                          ?? System.Reflection.Assembly.GetEntryAssembly()?.GetType("MIROREX.Licence.LicenceConfig", false)
                          ?? typeof(LicenceClient).Assembly.GetType("MIROREX.Licence.LicenceConfig", false);
            // Reached only when none of the three assemblies defines the type. NoInlining keeps
            // this method's own stack frame, so GetCallingAssembly reports the plugin that called
            // it.
            if (config == null) throw new InvalidOperationException(
                "LicenceConfig.cs is missing -- add it (Admin -> Plugin Store -> Licence library) to the plugin project.");
            return FromConfig(config, version);
        }

        /// <summary>
        /// Reads public static string fields or constants by name. Code, Server and PublicKey are
        /// required, Name falls back to Code, and StoreUrl may stay null.
        /// </summary>
        public static LicenceClient FromConfig(Type config, string version)
        {
            string F(string n)
            {
                var f = config.GetField(n, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                // Constants need GetRawConstantValue. An absent field or a value that is not a
                // string yields null.
                return f == null ? null : (f.IsLiteral ? f.GetRawConstantValue() : f.GetValue(null)) as string;
            }
            string code = F("Code"), server = F("Server"), pub = F("PublicKey");
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(server) || string.IsNullOrEmpty(pub))
                throw new InvalidOperationException("LicenceConfig.cs needs Code, Server and PublicKey.");
            return new LicenceClient(code, F("Name") ?? code, version, server, pub, F("StoreUrl"));
        }

        // --- device identity -----------------------------------------------------
        public string MachineId()
        {
            // Prefers the Windows MachineGuid, read through the 64-bit registry view so that
            // 32-bit and 64-bit processes see the same value. Any registry error just falls
            // through to the next source.
            string id = null;
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                              .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    id = k?.GetValue("MachineGuid") as string;
            }
            catch { }
            // Next comes an environment variable, and last the machine name joined to the user
            // name.
            if (string.IsNullOrEmpty(id))
                id = Environment.GetEnvironmentVariable("MIROREX_TEST_MACHINE_ID");   // local test hook
            if (string.IsNullOrEmpty(id))
                id = Environment.MachineName + "|" + Environment.UserName;
            // Trimmed and lower-cased, so a change in letter case at the source does not change
            // DeviceHash.
            return id.Trim().ToLowerInvariant();
        }

        /// <summary>Per plugin — each addon tracks devices on its own.</summary>
        public string DeviceHash() =>
            Sha256Hex(Encoding.UTF8.GetBytes("mirorex|" + MachineId() + "|" + Code));

        /// <summary>
        /// Describes the device for activate and trial requests and for DeviceCode. Only the hash
        /// is checked again later: Verify compares it with the token's dev field.
        /// </summary>
        private Dictionary<string, object> DeviceInfo() => new Dictionary<string, object>
        {
            { "hash", DeviceHash() },
            { "name", Environment.MachineName },
            { "os",   "Windows " + Environment.OSVersion.Version?.ToString() },
            { "app",  HostApp ?? ".NET" },
            { "ver",  Version },
        };

        // --- storage (token + state) ---------------------------------------------
        private string LicPath => Path.Combine(_dir, Code + ".lic");
        /// <summary>
        /// The .state file holds hwm, last_refresh and popup_day, sealed with StateMac.
        /// </summary>
        private string StatePath => Path.Combine(_dir, Code + ".state");

        /// <summary>
        /// Returns the stored token text without verifying it. A missing file, bad JSON or a
        /// missing token key all give null.
        /// </summary>
        public string Token()
        {
            try
            {
                if (!File.Exists(LicPath)) return null;
                var d = _js.Deserialize<Dictionary<string, object>>(File.ReadAllText(LicPath));
                return d["token"] as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Writes the .lic wrapper first and then updates the sealed state. Every caller here
        /// (Take, Refresh and ImportFile) uses the default fromServer = true, so an imported file
        /// also restarts the refresh interval.
        /// </summary>
        private void SaveToken(string tok, bool fromServer = true)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(LicPath, _js.Serialize(new Dictionary<string, object>
            {
                { "type", "mirorex-plugin-licence" }, { "plugin", Code }, { "token", tok }
            }));
            // high-water mark — sirf server se aaya naya token iat se badhta hai
            var st = State();
            var p = Verify(tok);
            if (fromServer)
            {
                // The stored mark is set to the later of the token's iat and now. For example, a
                // token issued 600 s ahead of the local clock sets hwm to its iat. A null payload
                // counts iat as 0.
                st["hwm"] = Math.Max(p != null ? ToLong(p["iat"]) : 0, Now());
                st["last_refresh"] = Now();
            }
            SaveState(st);
        }

        /// <summary>Remove everything (deactivate) — the next run asks for a login.</summary>
        public void Forget()
        {
            // The two deletes are tried separately, so a failure on one still removes the other.
            // Afterwards Token returns null and Status reports None.
            try { File.Delete(LicPath); } catch { }
            try { File.Delete(StatePath); } catch { }
        }

        /// <summary>Keyed with DeviceHash + Code bytes — a manual edit cannot be re-signed.</summary>
        private string StateMac(string body)
        {
            // The key is derived from this machine's DeviceHash and Code, so a state file copied
            // from another PC or another plugin fails the check and reads as empty.
            var key = Encoding.UTF8.GetBytes(DeviceHash() + "|" + Code);
            using (var h = new HMACSHA256(key))
                return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(body)));
        }

        /// <summary>
        /// Returns an empty dictionary when the file is absent, unreadable or its MAC does not
        /// match. Callers read empty as no hwm, no last_refresh and no popup_day.
        /// </summary>
        private Dictionary<string, object> State()
        {
            try
            {
                if (!File.Exists(StatePath)) return new Dictionary<string, object>();
                var outer = _js.Deserialize<Dictionary<string, object>>(File.ReadAllText(StatePath));
                string body = outer["s"] as string;
                if (StateMac(body) != outer["m"] as string)
                    return new Dictionary<string, object>();        // edited → seal broken
                return _js.Deserialize<Dictionary<string, object>>(body);
            }
            catch { return new Dictionary<string, object>(); }
        }

        /// <summary>
        /// Stores the JSON body as a string under s, with its MAC under m, so State re-hashes
        /// exactly the text that was sealed. Write errors are swallowed.
        /// </summary>
        private void SaveState(Dictionary<string, object> st)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                string body = _js.Serialize(st);
                File.WriteAllText(StatePath, _js.Serialize(new Dictionary<string, object>
                {
                    { "s", body }, { "m", StateMac(body) }
                }));
            }
            catch { }
        }

        // --- token verify (offline, bundled public key) --------------------------
        public static byte[] B64D(string s)
        {
            // Turns URL-safe, unpadded base64 back into the standard form. For example, a
            // 6-character input gets two '=' to reach 8.
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Inverse of B64D: standard base64 with the padding removed and + and / replaced by - and
        /// _.
        /// </summary>
        public static string B64E(byte[] b) =>
            Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Checks signature, plugin and device only; expiry and the clock are left to Status. Any
        /// exception, such as bad base64 or JSON or a missing p or dev key, yields null.
        /// </summary>
        public Dictionary<string, object> Verify(string tok)
        {
            try
            {
                var parts = (tok ?? "").Trim().Split('.');
                if (parts.Length != 3 || parts[0] != "CL1") return null;
                // The signature covers the text of the first two segments, so the payload is
                // decoded only after the signature holds.
                var msg = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
                if (!_pub.VerifyData(msg, B64D(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return null;
                var p = _js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(B64D(parts[1])));
                if ((p["p"] as string) != Code) return null;                    // wrong plugin
                if ((p["dev"] as string) != DeviceHash()) return null;          // another machine
                return p;
            }
            catch { return null; }
        }

        /// <summary>A generated "paid" token must never verify → tamper guard works.</summary>
        public bool TamperOk()
        {
            try
            {
                // Builds a token with the right plugin and device but a made-up signature. The
                // result is true only if Verify rejects it, which proves the signature check is
                // still in force.
                string fake = "CL1." + B64E(Encoding.UTF8.GetBytes(
                    "{\"p\":\"" + Code + "\",\"dev\":\"" + DeviceHash() + "\",\"exp\":\"2999-01-01\"}"))
                    + "." + B64E(Encoding.UTF8.GetBytes("not-a-signature"));
                return Verify(fake) == null;
            }
            catch { return false; }
        }

        // --- status / enforcement ------------------------------------------------
        public LicStatus Status()
        {
            // Order matters: no token gives None, a token that fails Verify gives Invalid, and
            // only a verified payload reaches the clock and expiry checks.
            string tok = Token();
            if (tok == null) return new LicStatus { State = LicState.None };
            var p = Verify(tok);
            if (p == null) return new LicStatus { State = LicState.Invalid };

            var st = State();
            long now = Now();
            // The clock floor is the larger of the stored mark and iat minus IatSlack. Example:
            // with a stored hwm of 5,000,000 and iat 4,950,000 the floor is 5,000,000, so Clock is
            // reported when now is below 4,992,800.
            long hwm = Math.Max(ToLong(st.ContainsKey("hwm") ? st["hwm"] : 0),
                                ToLong(p["iat"]) - IatSlack);
            if (now + ClockSlack < hwm)
                return new LicStatus { State = LicState.Clock, Payload = p };
            // Moves the stored mark forward to now, so a clock set back later is caught. The
            // comparison is against the stored value, not the computed floor.
            if (now > ToLong(st.ContainsKey("hwm") ? st["hwm"] : 0)) { st["hwm"] = now; SaveState(st); }

            // exp is a calendar date and days counts local dates, so an exp of today gives 0,
            // which is still usable.
            var exp = DateTime.ParseExact((string)p["exp"], "yyyy-MM-dd", null);
            int days = (int)(exp.Date - DateTime.Now.Date).TotalDays;
            LicState s;
            // Example with warn 14 and grace 7: 20 days left gives Ok, 10 gives Warn, -5 gives
            // Grace and -8 gives Expired.
            if (days >= 0) s = days <= ToLong(p["warn"]) ? LicState.Warn : LicState.Ok;
            else if (-days <= ToLong(p["grace"])) s = LicState.Grace;
            else s = LicState.Expired;

            // chk is a Unix-time deadline for an online check; a value of 0 turns it off. Once it
            // has passed, every state except Expired becomes NeedOnline, which is not Usable.
            if (s != LicState.Expired && ToLong(p["chk"]) > 0 && now > ToLong(p["chk"]))
                s = LicState.NeedOnline;

            return new LicStatus { State = s, DaysLeft = days, Payload = p };
        }

        /// <summary>
        /// Same decision as Guard, but without the tamper check and without any UI.
        /// </summary>
        public bool Allowed() => Status().Usable;

        /// <summary>
        /// Call as the first thing in the plugin's entry point.
        /// OK/Warn/Grace -> true (reminder popup inside a window). Anything else -> message, false.
        /// </summary>
        public bool Guard()
        {
            // Runs before Status, so a Verify that stops rejecting bad signatures blocks use even
            // when Status would pass.
            if (!TamperOk())
            {
                MessageBox.Show(Name + ": the licence check looks tampered with. Reinstall the plugin from the website.", Name);
                return false;
            }
            var s = Status();
            // Warn and Grace still return true, with at most one reminder per day (see Remind).
            if (s.Usable) { if (s.State == LicState.Warn || s.State == LicState.Grace) Remind(s); return true; }
            // Opens the modal licence dialog with the matching message. The result stays false
            // even if the user signs in inside the dialog.
            Show(MessageFor(s));
            return false;
        }

        public string MessageFor(LicStatus s)
        {
            // Payload is null for None and Invalid, hence the empty fallback. Ok, Warn and Grace
            // have no case and return the empty string.
            var p = s.Payload ?? new Dictionary<string, object>();
            bool trial = p.ContainsKey("trial") && ToLong(p["trial"]) == 1;
            switch (s.State)
            {
                case LicState.None: return "Log in once to use " + Name + " on this PC.";
                case LicState.Invalid: return "The licence on this PC is not valid -- please log in again.";
                case LicState.Clock: return "This PC's date / time looks wrong. Correct it, or connect to the internet and click Refresh.";
                case LicState.NeedOnline: return "Connect to the internet once and click Refresh -- the licence must be checked online.";
                case LicState.Expired:
                    return trial ? "Your free trial ended on " + Fmt(p["exp"]) + ". Buy a licence to continue."
                                 : "Your licence ended on " + Fmt(p["exp"]) + ". Renew it to continue.";
            }
            return "";
        }

        /// <summary>
        /// Renders a yyyy-MM-dd string as day, short month name and year in the current culture. A
        /// value that does not parse is returned via ToString, and null stays null.
        /// </summary>
        public static string Fmt(object d)
        {
            try { var dt = DateTime.ParseExact((string)d, "yyyy-MM-dd", null); return dt.ToString("dd MMM yyyy"); }
            catch { return d != null ? d.ToString() : null; }
        }

        private void Remind(LicStatus s)
        {
            // popup_day is saved before the box is shown, so that day's reminder is used up even
            // if the box is dismissed. If the seal is broken, popup_day reads as absent and the
            // reminder appears again.
            var st = State();
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            if (st.ContainsKey("popup_day") && (string)st["popup_day"] == today) return;
            st["popup_day"] = today; SaveState(st);

            var p = s.Payload;
            bool trial = p.ContainsKey("trial") && ToLong(p["trial"]) == 1;
            string msg = trial
                ? "Your " + Name + " free trial ends on " + Fmt(p["exp"]) + " (" + s.DaysLeft + " day(s) left). Buy a licence to keep using it."
                : s.State == LicState.Grace
                    ? "Your " + Name + " licence ended on " + Fmt(p["exp"]) + ". It still works for a few days -- please renew now."
                    : "Your " + Name + " licence ends on " + Fmt(p["exp"]) + " (" + s.DaysLeft + " day(s) left). Renew now -- the new period starts after this date.";
            // Yes opens the payload's renew link; Open ignores it unless it starts with http.
            if (MessageBox.Show(msg + "\n\nOpen the " + (trial ? "shop" : "renewal") + " page now?",
                                Name, MessageBoxButtons.YesNo) == DialogResult.Yes)
                Open(p["renew"] as string);
        }

        public static void Open(string url)
        {
            // Launches through the shell, so the system's default handler opens the link.
            if (!string.IsNullOrEmpty(url) && url.StartsWith("http"))
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        // --- server calls --------------------------------------------------------
        private ServerReply Post(string path, Dictionary<string, object> data)
        {
            // Blocks on both the POST and the body read. Any exception, including a timeout or
            // unparsable JSON, becomes Ok false with code NET. A non-2xx status is not treated as
            // an error here; its JSON body is read like any other.
            var r = new ServerReply();
            try
            {
                var body = new StringContent(_js.Serialize(data), Encoding.UTF8, "application/json");
                string txt = Http.PostAsync(Server + "/api/plugin/v1/" + path, body).GetAwaiter().GetResult()
                                 .Content.ReadAsStringAsync().GetAwaiter().GetResult();
                r.Raw = _js.Deserialize<Dictionary<string, object>>(txt);
            }
            catch (Exception ex)
            {
                r.Ok = false; r.Code = "NET";
                r.Message = "Cannot reach the licence server (" + ex.GetType().Name + ").";
                return r;
            }
            // ok counts only when present and a JSON true; a missing key gives false.
            r.Ok = r.Raw.ContainsKey("ok") && (bool)r.Raw["ok"];
            r.Code = r.Raw.ContainsKey("code") ? r.Raw["code"] as string : "";
            r.Message = r.Raw.ContainsKey("message") ? r.Raw["message"] as string : "";
            r.Token = r.Raw.ContainsKey("token") ? r.Raw["token"] as string : null;
            r.Latest = r.Raw.ContainsKey("latest") ? r.Raw["latest"] as string : null;
            // Url takes the first of these keys that is present, in this order.
            foreach (var k in new[] { "renew_url", "manage_url", "buy_url" })
                if (r.Url == null && r.Raw.ContainsKey(k)) r.Url = r.Raw[k] as string;
            return r;
        }

        /// <summary>
        /// The login is trimmed, while the password is sent exactly as typed.
        /// </summary>
        public ServerReply Activate(string login, string password) =>
            Take(Post("activate", new Dictionary<string, object>
            { {"login", login.Trim()}, {"password", password}, {"plugin", Code}, {"device", DeviceInfo()} }));

        /// <summary>One free trial per plugin per login; the server creates the trial licence.</summary>
        public ServerReply StartTrial(string login, string password) =>
            Take(Post("trial", new Dictionary<string, object>
            { {"login", login.Trim()}, {"password", password}, {"plugin", Code}, {"device", DeviceInfo()} }));

        private ServerReply Take(ServerReply r)
        {
            // A reply that says ok but carries no token that verifies for this plugin and PC
            // becomes BAD_TOKEN, and nothing is saved.
            if (r.Ok && Verify(r.Token ?? "") != null) SaveToken(r.Token);
            else if (r.Ok) { r.Ok = false; r.Code = "BAD_TOKEN"; r.Message = "The licence from the server could not be checked (plugin key?)."; }
            if (r.Latest != null) Latest = r.Latest;
            return r;
        }

        /// <summary>Re-validates the stored token with the server at most once a day (unless forced or an online check is due).
        /// A removed device, a suspended licence or a bad token also clears the local licence (forced logout).</summary>
        public ServerReply Refresh(bool force = false)
        {
            string tok = Token();
            if (tok == null) return new ServerReply { Ok = false, Code = "NONE" };
            var st = State();
            long last = ToLong(st.ContainsKey("last_refresh") ? st["last_refresh"] : 0);
            // Skips the network while the last server token is under RefreshEvery seconds old,
            // unless forced or Status says NeedOnline. SKIP counts as Ok.
            if (!force && Now() - last < RefreshEvery && Status().State != LicState.NeedOnline)
                return new ServerReply { Ok = true, Code = "SKIP" };
            var r = Post("refresh", new Dictionary<string, object>
            { { "token", tok }, { "device_hash", DeviceHash() }, { "ver", Version } });
            // A new verified token replaces the old one. Only these three codes clear the licence,
            // so a NET failure leaves the stored token working offline.
            if (r.Ok && Verify(r.Token ?? "") != null) SaveToken(r.Token);
            else if (r.Code == "DEVICE_REMOVED" || r.Code == "SUSPENDED" || r.Code == "BAD_TOKEN")
                Forget();
            if (r.Latest != null) Latest = r.Latest;
            return r;
        }

        public ServerReply Deactivate()
        {
            string tok = Token();
            if (tok == null) return new ServerReply { Ok = false, Message = "Not activated on this PC." };
            // Only an ok reply from the server clears the local files; on any failure the licence
            // stays on this PC.
            var r = Post("deactivate", new Dictionary<string, object>
            { { "token", tok }, { "device_hash", DeviceHash() } });
            if (r.Ok) Forget();
            return r;
        }

        /// <summary>Fire-and-forget refresh — call from Init, never blocks the host.</summary>
        public void Start() => Task.Run(() =>
        {
            // Runs on a thread-pool thread. Exceptions, including ones from Status inside Refresh,
            // are swallowed, so a failed refresh shows up only through later Status results.
            try { Refresh(false); }
            catch { }
        });

        public string UpdateAvailable()
        {
            // Compares with System.Version, so 1.10 ranks above 1.9. A version string that does
            // not parse gives null.
            try { return Latest != null && new Version(Latest) > new Version(Version) ? Latest : null; }
            catch { return null; }
        }

        /// <summary>Download the paid update into the temp folder, verify SHA-256, return the path.</summary>
        public string DownloadUpdate()
        {
            // Unlike Post, network and HTTP errors here go straight to the caller.
            string tok = Token() ?? throw new InvalidOperationException("Activate the plugin first.");
            var body = new StringContent(_js.Serialize(new Dictionary<string, object>
            { {"token", tok}, {"device_hash", DeviceHash()} }), Encoding.UTF8, "application/json");
            var resp = Http.PostAsync(Server + "/api/plugin/v1/download", body).GetAwaiter().GetResult();
            byte[] data = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            // A JSON body means the server refused the download; its message becomes the exception
            // text.
            if (resp.Content.Headers.ContentType?.MediaType?.Contains("json") == true)
            {
                var err = _js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                throw new InvalidOperationException(err.ContainsKey("message") ? (string)err["message"] : "Update not available.");
            }
            // Multiple header values are joined, and with no header the hash check is skipped. The
            // comparison is exact against lower-case hex from Sha256Hex.
            string want = resp.Headers.Contains("X-Plugin-Sha256") ? string.Join("", resp.Headers.GetValues("X-Plugin-Sha256")) : "";
            if (!string.IsNullOrEmpty(want) && Sha256Hex(data) != want)
                throw new InvalidOperationException("The download was damaged -- please try again.");
            // GetFileName drops any directory part of the server's name. An empty name, . or ..
            // falls back to <Code>_update.bin.
            string fn = Path.GetFileName(resp.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "");
            if (string.IsNullOrWhiteSpace(fn) || fn == "." || fn == "..") fn = Code + "_update.bin";
            // The resolved path must sit directly in the temp folder or the default name is used.
            // An existing file with the same name is overwritten.
            string tempDir = Path.GetFullPath(Path.GetTempPath());
            string path = Path.GetFullPath(Path.Combine(tempDir, fn));
            if (!string.Equals(Path.GetDirectoryName(path)?.TrimEnd(Path.DirectorySeparatorChar),
                               tempDir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(tempDir, Code + "_update.bin");
            File.WriteAllBytes(path, data);
            return path;
        }

        // --- offline activation (2nd PC / hotspot) -------------------------------
        /// <summary>Short code this PC shows to the buyer ("CD1-..." URL-safe, copy-pasteable).</summary>
        public string DeviceCode()
        {
            var info = DeviceInfo();
            // Packs the DeviceInfo fields under one-letter keys as JSON. B64E then makes the
            // result free of padding and of + and /, so it can be pasted into a URL.
            var raw = _js.Serialize(new Dictionary<string, object>
            {
                { "p", Code }, { "h", info["hash"] }, { "n", info["name"] },
                { "o", info["os"] }, { "a", info["app"] }, { "v", info["ver"] }
            });
            return "CD1-" + B64E(Encoding.UTF8.GetBytes(raw));
        }

        /// <summary>Load a licence token file — for activation without internet.</summary>
        public bool ImportFile(string path, out string message)
        {
            try
            {
                // Expects the same JSON wrapper SaveToken writes. Verify does not check expiry, so
                // an expired file for this plugin and PC is still saved.
                var d = _js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                string tok = d["token"] as string;
                var p = Verify(tok);
                if (p == null) { message = "This licence file is not for this plugin / this PC."; return false; }
                SaveToken(tok);
                message = "Licence saved -- valid till " + Fmt(p["exp"]) + ".";
                return true;
            }
            catch { message = "This is not a licence file."; return false; }
        }

        /// <summary>Decrypts data with the key carried in the token. Returns plaintext or null.</summary>
        public byte[] DecryptData(byte[] cipher)
        {
            try
            {
                // The key material is the hex string dk from the currently verified token. No
                // token, a token that fails Verify or a missing dk all return null.
                var p = Verify(Token());
                string dk = p == null ? null : p["dk"] as string;
                if (string.IsNullOrEmpty(dk)) return null;
                string txt = Encoding.ASCII.GetString(cipher);
                // An optional header line is stripped. The rest is base64 of a 16-byte IV followed
                // by AES-CBC ciphertext.
                if (txt.StartsWith("CDATA1\n")) txt = txt.Substring(7);
                byte[] raw = Convert.FromBase64String(txt.Trim());
                byte[] iv = new byte[16];
                Array.Copy(raw, 0, iv, 0, 16);
                // Input under 16 bytes makes this length negative and throws, which returns null;
                // a wrong key fails on padding the same way.
                byte[] ct = new byte[raw.Length - 16];
                Array.Copy(raw, 16, ct, 0, ct.Length);
                using (var sha = SHA256.Create())
                using (var aes = System.Security.Cryptography.Aes.Create())
                {
                    // The 256-bit key is the SHA-256 of the bytes decoded from dk, not those bytes
                    // themselves.
                    aes.Key = sha.ComputeHash(FromHex(dk));
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (var dec = aes.CreateDecryptor())
                        return dec.TransformFinalBlock(ct, 0, ct.Length);
                }
            }
            catch { return null; }
        }

        /// <summary>Decrypt a file in memory; returns the text or null.</summary>
        public string DecryptFile(string path)
        {
            // File read errors reach the caller; decryption failures return null.
            byte[] p = DecryptData(File.ReadAllBytes(path));
            return p == null ? null : Encoding.UTF8.GetString(p);
        }

        /// <summary>Open the activation dialog directly (menu item).</summary>
        public void Show(string message = null)
        {
            // Modal: returns only after the dialog is closed.
            using (var dlg = new LicenceDialog(this, message)) dlg.ShowDialog();
        }

        // --- helpers -------------------------------------------------------------
        private static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        /// <summary>
        /// Null or non-numeric values read as 0. Doubles are rounded to the nearest whole number.
        /// </summary>
        private static long ToLong(object o) { try { return Convert.ToInt64(o); } catch { return 0; } }
        /// <summary>
        /// Lower-case hex, two characters per byte; StateMac and DownloadUpdate compare against
        /// this form.
        /// </summary>
        private static string Hex(byte[] b) { var sb = new StringBuilder(); foreach (var x in b) sb.Append(x.ToString("x2")); return sb.ToString(); }
        /// <summary>
        /// Reads pairs of hex digits; a trailing odd character is ignored.
        /// </summary>
        private static byte[] FromHex(string h) { var b = new byte[h.Length / 2]; for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16); return b; }
        private static string Sha256Hex(byte[] b) { using (var s = SHA256.Create()) return Hex(s.ComputeHash(b)); }

        private static RSA RsaFromPem(string pem)
        {
            // Strips the PEM armour and line breaks, decodes the DER with BouncyCastle and copies
            // the modulus and exponent into a platform RSA object.
            string b = pem.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "")
                          .Replace("\r", "").Replace("\n", "").Trim();
            byte[] der = Convert.FromBase64String(b);
            var rsa = RSA.Create();
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(
                (RsaKeyParameters)PublicKeyFactory.CreateKey(der)));    // SPKI DER
            return rsa;
        }
    }

    #endregion
}
