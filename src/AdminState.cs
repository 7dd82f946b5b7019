using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BelneLix
{
    /// <summary>
    /// What the studio admin has asked this desktop app to do — feature switches, maintenance, a notice,
    /// branding and a published update — merged from the fields the web app sends back. Every method is safe
    /// to call from any thread.
    /// </summary>
    public class AdminState
    {
        // Page names as the web app keys its feature switches by.
        public const string Pairing = "pc";
        public const string Terminal = "terminal";
        public const string Programmers = "devices";
        public const string Builds = "builds";
        public const string Ai = "ai";
        public const string Code = "code";

        /// <summary>
        /// Guards every field below. Handlers of Changed may read properties, which take this lock,
        /// so it must be released before raising.
        /// </summary>
        private readonly object gate = new object();
        // Every update replaces the set rather than changing it.
        private HashSet<string> off = new HashSet<string>();

        // null when the web server sent none.
        private AdminNotice notice;
        private UpdateOffer update;
        private UpdateOffer installer;
        private int? appLatest;
        private string appLatestName = "";
        private int? appMinSupported;
        private bool maintenance;
        private string maintenanceMessage;
        private int? maintenanceIn;
        private DateTime maintenanceSeen = DateTime.MinValue;
        private AdminBrand brand = new AdminBrand();

        /// <summary>
        /// Rises after a change, never inside the lock.
        /// </summary>
        public event Action Changed;

        /// <summary>True when the studio admin hasn't switched the page off on this desktop app.</summary>
        public bool Allows(string feature)
        {
            // A null feature name counts as allowed.
            lock (gate) { return feature == null || !off.Contains(feature); }
        }

        /// <summary>Switched-off pages, sorted.</summary>
        public List<String> Off
        {
            // A sorted copy, so callers can't alter the live set.
            get { lock (gate) { return off.OrderBy(x => x).ToList(); } }
        }

        public AdminNotice Notice { get { lock (gate) { return notice; } } }
        public UpdateOffer Update { get { lock (gate) { return update; } } }
        // the manual-install build the studio published, or null
        public UpdateOffer Installer { get { lock (gate) { return installer; } } }

        /// <summary>True when the studio admin marked the update as mandatory.</summary>
        public bool UpdateRequired { get { lock (gate) { return update != null && update.Required; } } }

        /// <summary>True while the studio has the site down for maintenance.</summary>
        public bool Maintenance { get { lock (gate) { return maintenance; } } }
        /// <summary>The studio's own words for why — may be empty.</summary>
        public string MaintenanceMessage { get { lock (gate) { return maintenanceMessage; } } }

        /// <summary>What this studio shows in place of Selletec's name and its contact links. A default when
        /// the studio set none.</summary>
        public AdminBrand Brand { get { lock (gate) { return brand; } } }

        /// <summary>What the studio admin published as the desktop app's current release — null when none is
        /// published. This build is 11 (1.0.10).</summary>
        public int? AppLatest { get { lock (gate) { return appLatest; } } }
        /// <summary>The version name of that release — may be empty.</summary>
        public string AppLatestName { get { lock (gate) { return appLatestName; } } }
        /// <summary>The oldest desktop app the site still accepts, or null when it accepts any.</summary>
        public int? AppMinSupported { get { lock (gate) { return appMinSupported; } } }
        /// <summary>
        /// ServerLink.VersionCode (11) is this build's version code. Published
        /// latest 12 makes this true; 11 does not.
        /// </summary>
        public bool AppOutdated { get { lock (gate) { return appLatest.HasValue && appLatest.Value > ServerLink.VersionCode; } } }
        /// <summary>
        /// A minimum of 12 makes this build unsupported; a minimum of 11 does not.
        /// </summary>
        public bool AppUnsupported { get { lock (gate) { return appMinSupported.HasValue && ServerLink.VersionCode < appMinSupported.Value; } } }

        /// <summary>Whole seconds left of the scheduled outage, counted from when the site last reported it;
        /// null when none is scheduled, and never below zero.</summary>
        public int? MaintenanceIn
        {
            get
            {
                lock (gate)
                {
                    if (!maintenanceIn.HasValue) return null;
                    // Counts down from the last report. If 120 was reported 45.7 s ago, this gives
                    // 75 (the fraction is truncated), and 0 once 120 s have passed.
                    return Math.Max(0, maintenanceIn.Value - (int)(DateTime.UtcNow - maintenanceSeen).TotalSeconds);
                }
            }
        }

        /// <summary>The features whose switched-off platforms include the desktop app.</summary>
        public static HashSet<string> DesktopOff(object featuresOff)
        {
            // Expects a map of feature to a list of platforms. For example, {"ai":
            // ["web","desktop"], "code": ["web"]} gives {"ai"}. Anything but a map switches
            // everything on.
            var hidden = new HashSet<string>();
            var features = featuresOff as IDictionary<string, object>;
            if (features == null) return hidden;
            foreach (var feature in features)
            {
                var platforms = feature.Value as IEnumerable;
                // A string is enumerable as characters, so a bare "desktop" string doesn't count
                // as a list.
                if (platforms == null || feature.Value is string) continue;
                foreach (var platform in platforms)
                    if (Convert.ToString(platform) == "desktop") { hidden.Add(feature.Key); break; }
            }
            return hidden;
        }

        /// <summary>Replaces the switched-off pages with those a session response carries; raises a change
        /// only when the set differs.</summary>
        public void ApplySession(IDictionary<string, object> features)
        {
            // A missing or null "off" entry switches every page back on.
            HashSet<string> fresh = DesktopOff(features != null && features.ContainsKey("off") ? features["off"] : null);
            bool changed;
            lock (gate)
            {
                // Compares membership only, so the order the server lists features in never raises
                // a change.
                changed = !fresh.SetEquals(off);
                off = fresh;
            }
            if (changed) Raise();
        }

        /// <summary>Merges what a health response carried: maintenance, notice, branding and the published
        /// app versions.</summary>
        public void ApplyHealth(IDictionary<string, object> health)
        {
            if (health == null) return;
            int? endsIn = null;
            int seconds;
            // A negative or non-integer countdown counts as none scheduled.
            if (health.ContainsKey("maintenanceIn") && health["maintenanceIn"] != null && int.TryParse(Convert.ToString(health["maintenanceIn"]), out seconds) && seconds >= 0)
                endsIn = seconds;
            // Only a boolean true counts; the string "true" or the number 1 do not.
            bool down = health.ContainsKey("maintenance") && true.Equals(health["maintenance"]);
            string whyDown = health.ContainsKey("maintenanceMessage") ? Convert.ToString(health["maintenanceMessage"]) : null;
            AdminNotice freshNotice = ParseNotice(health.ContainsKey("notice") ? health["notice"] : null);
            // brand always rides with it, so a dropped name can't outlive the studio that chose it
            AdminBrand freshBrand = ParseBrand(health.ContainsKey("brand") ? health["brand"] : null);
            var app = ParseAppVersions(health.ContainsKey("appVersions") ? health["appVersions"] : null);
            bool changed;
            lock (gate)
            {
                // The countdown is compared by presence only, and the notice by Id only. A new
                // countdown value or edited notice text under the same Id is stored without
                // raising.
                changed = endsIn.HasValue != maintenanceIn.HasValue || down != maintenance
                    || whyDown != maintenanceMessage
                    || !((freshNotice == null) ? (notice == null) : (notice != null && freshNotice.Id == notice.Id))
                    || freshBrand.AppName != brand.AppName || freshBrand.SupportEmail != brand.SupportEmail
                    || freshBrand.SupportPhone != brand.SupportPhone || freshBrand.Website != brand.Website
                    // publishing a different release, or clearing one, reaches a running app here
                    || app.Item1 != appLatest || app.Item2 != appLatestName || app.Item3 != appMinSupported;
                maintenanceIn = endsIn;
                // Reset on every health response, so MaintenanceIn always counts from the latest
                // reported value.
                maintenanceSeen = DateTime.UtcNow;
                maintenance = down;
                maintenanceMessage = whyDown;
                notice = freshNotice;
                brand = freshBrand;
                appLatest = app.Item1;
                appLatestName = app.Item2;
                appMinSupported = app.Item3;
            }
            if (changed) Raise();
        }

        /// <summary>The branding the site carries: the name capped at 60 characters and kept as the default
        /// when none is given; the website kept only when it is an https link.</summary>
        public static AdminBrand ParseBrand(object value)
        {
            var brand = new AdminBrand();
            var d = value as IDictionary<string, object>;
            if (d == null) return brand;
            string name = Field(d, "appName");
            // Field has already cut this to 200 characters; the name is capped again at 60.
            if (name.Length > 0) brand.AppName = name.Length > 60 ? name.Substring(0, 60) : name;
            brand.SupportEmail = Field(d, "supportEmail");
            brand.SupportPhone = Field(d, "supportPhone");
            // only an https link is kept; anything else hides the website link
            string site = Field(d, "website");
            brand.Website = site.StartsWith("https://", StringComparison.Ordinal) ? site : "";
            return brand;
        }

        /// <summary>One trimmed string field: empty when the key is missing or null, and at most 200
        /// characters.</summary>
        private static string Field(IDictionary<string, object> d, string key)
        {
            if (!d.ContainsKey(key) || d[key] == null) return "";
            string raw = Convert.ToString(d[key]).Trim();
            return raw.Length > 200 ? raw.Substring(0, 200) : raw;
        }

        /// <summary>The desktop app's published latest version, its name and the oldest supported version;
        /// a version that isn't a positive integer counts as not published.</summary>
        public static Tuple<int?, string, int?> ParseAppVersions(object value)
        {
            var all = value as IDictionary<string, object>;
            var d = all != null && all.ContainsKey("desktop") ? all["desktop"] as IDictionary<string, object> : null;
            if (d == null) return Tuple.Create((int?)null, "", (int?)null);
            int latest = 0, min = 0;
            // A missing or unparsable value leaves 0, which maps to null below.
            int.TryParse(d.ContainsKey("latest") ? Convert.ToString(d["latest"]) : "0", out latest);
            int.TryParse(d.ContainsKey("minSupported") && d["minSupported"] != null ? Convert.ToString(d["minSupported"]) : "0", out min);
            string name = d.ContainsKey("latestName") ? Convert.ToString(d["latestName"]) : "";
            return Tuple.Create(latest > 0 ? (int?)latest : null, name, min > 0 ? (int?)min : null);
        }

        /// <summary>Notice shown to every web user, if the admin sent one that targets the desktop platform.</summary>
        public static AdminNotice ParseNotice(object value)
        {
            var d = value as IDictionary<string, object>;
            // Both text and id keys are required.
            if (d == null || !d.ContainsKey("text") || !d.ContainsKey("id")) return null;
            var platforms = d.ContainsKey("platforms") ? d["platforms"] as IEnumerable : null;
            // The platforms must be a list, not a string, and contain "desktop".
            if (platforms == null || d["platforms"] is string
                || !platforms.Cast<object>().Any(p => Convert.ToString(p) == "desktop"))
                return null;
            string text = Convert.ToString(d["text"]).Trim();
            if (text.Length == 0) return null;
            // Trimmed before the 300-character cap, so surrounding spaces don't use up the limit.
            if (text.Length > 300) text = text.Substring(0, 300);
            string level = d.ContainsKey("level") ? Convert.ToString(d["level"]) : "info";
            if (level != "info" && level != "warn" && level != "urgent") level = "info";
            return new AdminNotice { Id = Convert.ToString(d["id"]), Text = text, Level = level };
        }

        // ----- Offered update -----

        /// <summary>The exact bytes the offer's signature is made over, built from the offer's own values.</summary>
        public static string UpdatePayload(string platform, int versionCode, string versionName, string sha256, long sizeBytes, bool required)
        {
            // Newline-joined fields in a fixed order. Any change here invalidates every signature
            // already issued. For example ("desktop", 12, "1.0.11", "AB…", 1048576, true) gives
            // "selletec-update.v1\ndesktop\n12\n1.0.11\nab…\n1048576\n1". Invariant culture keeps
            // the digits independent of the machine's locale.
            return "selletec-update.v1\n" + platform + "\n" + versionCode.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "\n" + versionName + "\n" + sha256.ToLowerInvariant() + "\n" + sizeBytes.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "\n" + (required ? "1" : "0");
        }

        private const string UpdateKeyModulus = "5FdmqbFdNcR6jK9rbvZq4zGurbsLWTVcM9SNU5gFT98T8MfL4v1j/M2b2hM78K7R34sXzSQf20o8qVhjnvA+lt0Qsg6E1XF4WiKNdDPR8m4HKupsfPJz4PvYlcwrNI0FUD5JTgR/BGtRqOTCrh/fTDaccfC1bror0Dp701dZi0WCiD51Vf54MMlYwEX/EVqLPqRPGmY7DRnhzJNtT/dFDtkJVMMPWY53ADy90UzdVVAoGjb3kIWrKpH5mOMMPpe+boPMmChkDeLWVUWolLyC7WG5h4Z/ucThFNXcd3+dhVcWf2llh1EMV/DnGDJ5scaVp8WtuW/pXtMge2FQ7KpvUw==";
        /// <summary>
        /// Only the public part, so this key can verify but never sign.
        /// </summary>
        internal static System.Security.Cryptography.RSAParameters UpdateVerifyKey = new System.Security.Cryptography.RSAParameters
        { Modulus = Convert.FromBase64String(UpdateKeyModulus), Exponent = Convert.FromBase64String("AQAB") };

        /// <summary>True when sig is an RSA-SHA256 signature of the platform's payload under the build's key.
        /// A throw or a malformed signature is a refusal — there's nothing to fall back to.</summary>
        public static bool UpdateSignatureOk(string sig, string platform, int versionCode, string versionName, string sha256, long sizeBytes, bool required)
        {
            try
            {
                if (string.IsNullOrEmpty(sig)) return false;
                // Bad Base64 throws and is caught below as a refusal. Surrounding whitespace is
                // tolerated.
                byte[] raw = Convert.FromBase64String(sig.Trim());
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(UpdateVerifyKey);
                    // Hashes the UTF-8 payload with SHA-256 and checks it against raw under the
                    // key above.
                    return rsa.VerifyData(
                        System.Text.Encoding.UTF8.GetBytes(UpdatePayload(platform, versionCode, versionName, sha256, sizeBytes, required)),
                        "SHA256", raw);
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>Desktop-app update the studio admin published — only a version newer than this build, with a
        /// hex digest and a valid signature, builds one. The download URL is always the site's own
        /// download page for that version.</summary>
        public static UpdateOffer ParseUpdate(object value)
        {
            var d = value as IDictionary<string, object>;
            if (d == null) return null;
            int code;
            // Only a version newer than this build (11) is offered.
            if (!d.ContainsKey("versionCode") || !int.TryParse(Convert.ToString(d["versionCode"]), out code) || code <= ServerLink.VersionCode) return null;
            string sha256 = d.ContainsKey("sha256") ? Convert.ToString(d["sha256"]).ToLowerInvariant() : "";
            // Lowercased first, so an uppercase digest is accepted and signed in lowercase.
            if (sha256.Length != 64 || sha256.Any(c => !Uri.IsHexDigit(c))) return null;
            // An unparsable size becomes 0, and that 0 is what the signature must cover.
            long size; long.TryParse(d.ContainsKey("sizeBytes") ? Convert.ToString(d["sizeBytes"]) : "0", out size);
            // A missing name defaults to the code's digits, which is also what gets verified.
            string name = d.ContainsKey("versionName") ? Convert.ToString(d["versionName"]) : code.ToString();
            bool required = d.ContainsKey("required") && true.Equals(d["required"]);
            string sig = d.ContainsKey("sig") ? Convert.ToString(d["sig"]) : "";
            // The signed values are exactly those passed here. Notes and URL are not among them.
            if (!UpdateSignatureOk(sig, "desktop", code, name, sha256, size, required)) return null;
            // The URL is always derived from the verified code, never taken from the response.
            return new UpdateOffer
            {
                VersionCode = code, VersionName = name,
                Notes = d.ContainsKey("notes") ? Convert.ToString(d["notes"]) : "",
                Sha256 = sha256, SizeBytes = size, Required = required,
                Url = "app-download.php?v=" + code,
            };
        }

        /// <summary>The manual-install build a studio published. Same digest and signature checks as the
        /// update, with any positive version; it is never required.</summary>
        public static UpdateOffer ParseInstaller(object value)
        {
            var d = value as IDictionary<string, object>;
            if (d == null) return null;
            int code;
            if (!d.ContainsKey("versionCode") || !int.TryParse(Convert.ToString(d["versionCode"]), out code) || code < 1) return null;
            string sha256 = d.ContainsKey("sha256") ? Convert.ToString(d["sha256"]).ToLowerInvariant() : "";
            if (sha256.Length != 64 || sha256.Any(c => !Uri.IsHexDigit(c))) return null;
            long size; long.TryParse(d.ContainsKey("sizeBytes") ? Convert.ToString(d["sizeBytes"]) : "0", out size);
            string name = d.ContainsKey("versionName") ? Convert.ToString(d["versionName"]) : code.ToString();
            string sig = d.ContainsKey("sig") ? Convert.ToString(d["sig"]) : "";
            // Signed as platform "setup" and never required. A desktop update signature therefore
            // can't pass as an installer, or the reverse.
            if (!UpdateSignatureOk(sig, "setup", code, name, sha256, size, false)) return null;
            string carried = d.ContainsKey("url") ? Convert.ToString(d["url"]) : "";
            return new UpdateOffer
            {
                VersionCode = code, VersionName = name,
                Notes = d.ContainsKey("notes") ? Convert.ToString(d["notes"]) : "",
                Sha256 = sha256, SizeBytes = size, Required = false,
                // the site's own download path, never an arbitrary URL
                Url = carried.StartsWith("app-download.php?app=setup&v=", StringComparison.Ordinal) ? carried
                    : "app-download.php?app=setup&v=" + code,
            };
        }

        public void ApplyUpdate(UpdateOffer offer)
        {
            bool changed;
            lock (gate)
            {
                // When exactly one side is null, the first test decides it, so the second only
                // runs with both non-null. Only version and Required are compared.
                changed = (offer == null) != (update == null)
                    || (offer != null && (offer.VersionCode != update.VersionCode || offer.Required != update.Required));
                update = offer;
            }
            if (changed) Raise();
        }

        /// <summary>Sets the manual-install build the studio published, or null.</summary>
        public void ApplyInstaller(UpdateOffer offer)
        {
            bool changed;
            lock (gate)
            {
                // Compared by version and digest. Other field changes are stored without raising.
                changed = (offer == null) != (installer == null)
                    || (offer != null && (offer.VersionCode != installer.VersionCode || offer.Sha256 != installer.Sha256));
                installer = offer;
            }
            if (changed) Raise();
        }

        /// <summary>The admin state as the browser page's script holds it.</summary>
        public Dictionary<string, object> ToJson()
        {
            // Taken once, so the null check and the field reads below use the same object.
            var currentNotice = Notice;
            var currentUpdate = Update;
            var currentInstaller = Installer;
            return new Dictionary<string, object> {
                { "off", Off },
                // the outage and why, so the desktop window can present itself the way the web page can
                { "maintenance", Maintenance }, { "maintenanceIn", MaintenanceIn }, { "maintenanceMessage", MaintenanceMessage },
                { "brand", new Dictionary<string, object> {
                    { "appName", Brand.AppName }, { "supportEmail", Brand.SupportEmail },
                    { "supportPhone", Brand.SupportPhone }, { "website", Brand.Website } } },
                { "notice", currentNotice == null ? null : new Dictionary<string, object> {
                    { "id", currentNotice.Id }, { "text", currentNotice.Text }, { "level", currentNotice.Level } } },
                { "update", currentUpdate == null ? null : new Dictionary<string, object> {
                    { "versionName", currentUpdate.VersionName }, { "notes", currentUpdate.Notes }, { "required", currentUpdate.Required }, { "sizeBytes", currentUpdate.SizeBytes } } },
                { "installer", currentInstaller == null ? null : new Dictionary<string, object> {
                    { "versionName", currentInstaller.VersionName }, { "notes", currentInstaller.Notes }, { "sizeBytes", currentInstaller.SizeBytes } } },
                // this build's version against the published ones
                { "appVersion", AppVersionJson() },
            };
        }

        /// <summary>The version warning, if any, with the published versions and this build's own.</summary>
        private Dictionary<string, object> AppVersionJson()
        {
            // Unsupported wins over outdated. For example, latest 14 with minimum 12 gives
            // "unsupported".
            string warn =
                AppUnsupported ? "unsupported" :
                AppOutdated ? "outdated" : null;
            return new Dictionary<string, object>
            {
                { "warn", warn }, { "latest", AppLatest }, { "latestName", AppLatestName },
                { "minSupported", AppMinSupported }, { "current", ServerLink.VersionCode }, { "currentName", ServerLink.Version },
            };
        }

        private void Raise()
        {
            // Copied first, so an unsubscribe between the check and the call can't leave it null.
            var handler = Changed;
            if (handler != null) handler();
        }
    }
}
