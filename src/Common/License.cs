/*
 * Decides whether this install holds a valid paid or trial license by checking codes that bind a
 * serial, an expiration and a machine fingerprint. All state lives under one current-user registry
 * key: two random salts created by the static constructor, the serial, and a cached expiration
 * (time1) and check code. GetOnlineLicense asks a licensing service for a code and accepts it only
 * after CheckRegistration recomputes it locally. SaveCached stores that code; GetCachedLicense or
 * CheckTrial later re-verify the stored pair against the current Fingerprint. CheckExpiration then
 * maps an expiration to registered, grace or expired.
 */
using TelmeLix.Models;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace TelmeLix.Common
{

    internal static class License
    {
        /// <summary>
        /// Single key holding the salts, the serial and the cached time1 and code; the serial is
        /// also looked up under the local-machine hive.
        /// </summary>
        internal const string REGKEY = @"SOFTWARE\LorreLia\Oml";
        /// <summary>
        /// Result of an online check: the check code returned by the service and the expiration
        /// decoded from its 14-digit timestamp.
        /// </summary>
        public class LicenseTuple
        {
            public string CheckCode { get; set; }
            public DateTime Expiration { get; set; }
        }

        /// <summary>
        /// Cached expirations are stored as the timestamp divided by this and restored by
        /// multiplying and rounding, so readers and writers must use the same value; e.g. a stored
        /// 10000 reads back as 73737.
        /// </summary>
        private const decimal TIMEDIVIDER = 7.3737M;
        private const uint license_k0 = 305436568u;
        private const uint license_k1 = 2560129415u;
        private const uint license_k2 = 2253951843u;
        private const uint license_k3 = 2190612008u;
        private const uint license_l0 = 1164391961u;
        private const uint license_l1 = 2452902546u;
        private const uint license_m0 = 286660994u;
        private const uint license_m1 = 2488871209u;

        /// <summary>
        /// Per-install salts mixed into Fingerprint; regenerating them changes the fingerprint, and
        /// every cached code then fails verification.
        /// </summary>
        private static readonly string r1;
        private static readonly string r2;
        /// <summary>
        /// Computed lazily by Fingerprint and reused for the life of the process.
        /// </summary>
        static string fingerprint = null;

        /// <summary>
        /// Reads the salts and creates any missing one as a random integer from 10000000 up to
        /// int.MaxValue - 1, storing it so it persists across runs. This runs before any other
        /// member, so Fingerprint sees both salts whenever the key could be opened or created.
        /// </summary>
        static License()
        {
            using (var licenseKey = Registry.CurrentUser.OpenSubKey(REGKEY, false))
            {
                if (licenseKey != null)
                {
                    licenseKey.TryGetValue("r1", out r1);
                    licenseKey.TryGetValue("r2", out r2);
                }
            }

            if (string.IsNullOrEmpty(r1) || string.IsNullOrEmpty(r2))
            {
                using (var licenseKey = Registry.CurrentUser.CreateSubKey(REGKEY, true))
                {
                    if (licenseKey != null)
                    {
                        var r = new Random();
                        if (string.IsNullOrEmpty(r1))
                        {
                            r1 = r.Next(10000000, int.MaxValue).ToString();
                            licenseKey.SetValue("r1", r1, RegistryValueKind.String);
                        }
                        if (string.IsNullOrEmpty(r2))
                        {
                            r2 = r.Next(10000000, int.MaxValue).ToString();
                            licenseKey.SetValue("r2", r2, RegistryValueKind.String);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Searches for a serial in this order: current user, local machine, then, for a 32-bit
        /// process on a 64-bit OS, the 64-bit views of local machine and current user. The first
        /// hit is returned trimmed and lower-cased; an empty string means none was found.
        /// </summary>
        public static string GetRegistrySerial()
        {
            using (var licenseKey = Registry.CurrentUser.OpenSubKey(REGKEY, false))
            {
                if (licenseKey.TryGetValue("serial", out string x) && !string.IsNullOrWhiteSpace(x))
                {
                    return x.Trim().ToLowerInvariant();
                }
            }
            using (var licenseKey = Registry.LocalMachine.OpenSubKey(REGKEY, false))
            {
                if (licenseKey.TryGetValue("serial", out string y))
                {
                    return y.Trim().ToLowerInvariant();
                }
            }
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
            {
                using (var licenseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = licenseKey.OpenSubKey(REGKEY))
                {
                    if (key.TryGetValue("serial", out string x) && !string.IsNullOrWhiteSpace(x))
                    {
                        return x.Trim().ToLowerInvariant();
                    }
                }

                using (var licenseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                using (var key = licenseKey.OpenSubKey(REGKEY))
                {
                    if (key.TryGetValue("serial", out string x) && !string.IsNullOrWhiteSpace(x))
                    {
                        return x.Trim().ToLowerInvariant();
                    }
                }

            }
            return "";
        }

        /// <summary>
        /// Writes the serial as given; readers lower-case it when they load it.
        /// </summary>
        public static void SetRegistrySerial(string serial)
        {
            using (var licenseKey = Registry.CurrentUser.OpenSubKey(REGKEY, true))
            {
                licenseKey.SetValue("serial", serial);
            }
        }

        /// <summary>
        /// Returns null for a blank key, a non-success response, a body that is not exactly
        /// "code,timestamp", or a code that fails local verification. Any exception, including an
        /// unparsable timestamp, is logged as a warning and also gives null. The reply is accepted
        /// only after CheckRegistration recomputes the code from the same key and this machine's
        /// fingerprint.
        /// </summary>
        public static async Task<LicenseTuple> GetOnlineLicense(string productKey)
        {
            if (productKey.IsNullOrWhiteSpace())
            {
                return null;
            }
            try
            {
                var uri = $"https://licensing.example/api/License/Check?key={Uri.EscapeDataString(productKey)}&identity={Uri.EscapeDataString(Fingerprint())}";
                var client = Http.GetClient();
                var res = await client.GetAsync(uri);

                if (res.IsSuccessStatusCode)
                {
                    var txt = await res.Content.ReadAsStringAsync();

                    var spl = txt.Split(',');
                    if (spl.Length == 2 && long.TryParse(spl[1], out var tim))
                    {
                        if (!CheckRegistration(spl[0], tim, Fingerprint(), productKey))
                        {
                            return null;
                        }
                        return new LicenseTuple
                        {
                            Expiration = ExpirationFromLong(tim),
                            CheckCode = spl[0]
                        };
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                await Globals.ThisAddIn.LogEvent(ex, ElmahHandler.Severity.Warning);
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the cached expiration and returns it only if the stored code matches this
        /// serial and fingerprint. It does not check whether the date has passed; that is left to
        /// CheckExpiration. Returns null when the key, either value or a match is missing.
        /// </summary>
        public static DateTime? GetCachedLicense(string serial)
        {
            using (var licenseKey = Registry.CurrentUser.OpenSubKey(REGKEY, false))
            {
                if (licenseKey != null &&
                licenseKey.TryGetValue("time1", CultureInfo.InvariantCulture, out decimal time) &&
                licenseKey.TryGetValue("code", out string code))
                {
                    Trace.TraceInformation("Loaded registry information");
                    // Undoes the division done in SaveCached; rounding absorbs the decimal
                    // precision loss, so the exact 14-digit timestamp that was hashed into the
                    // code is recovered.
                    var timei = (long)Math.Round(time * TIMEDIVIDER);
                    var expr = ExpirationFromLong(timei);
                    var fprs = Fingerprint();
                    Trace.TraceInformation("Evaluating cached check codes");
                    if (CheckRegistration(code, timei, fprs, serial))
                    {
                        return expr;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Zeroes time1 and removes code; without code, both GetCachedLicense and CheckTrial reach
        /// their no-license result before any timestamp is parsed.
        /// </summary>
        public static void DeleteCached()
        {
            using (var licenseKey = Registry.CurrentUser.OpenSubKey(REGKEY, true))
            {
                if (licenseKey != null)
                {
                    licenseKey.SetValue("time1", 0);
                    licenseKey.DeleteValue("code", false);
                }
            }
        }

        /// <summary>
        /// Shares time1 and code with the trial, so saving a paid license replaces any trial entry.
        /// </summary>
        public static void SaveCached(string serial, DateTime expiration, string code)
        {
            using (var licenseKey = Registry.CurrentUser.OpenSubKey(REGKEY, true))
            {
                if (licenseKey != null)
                {
                    var exprl = ExpirationToLong(expiration);
                    decimal tim = exprl / TIMEDIVIDER;
                    licenseKey.SetValue("time1", tim.ToString(CultureInfo.InvariantCulture));
                    licenseKey.SetValue("code", code);
                    licenseKey.SetValue("serial", serial);
                }
            }
        }

        /// <summary>
        /// SHA-256 over the first salt, a fixed architecture tag, three processor environment
        /// variables and the second salt. The result is cached, so changes to those variables
        /// during the process are not seen.
        /// </summary>
        public static string Fingerprint()
        {
            if (fingerprint.IsNullOrWhiteSpace())
            {
                Trace.TraceInformation("Generating machine code");
                fingerprint = Hashing.Sha256(r1 +
                "x86" // must be x86, because the 64, may be registered from a 32 bit process
                + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER")
                + Environment.GetEnvironmentVariable("PROCESSOR_LEVEL")
                + Environment.GetEnvironmentVariable("PROCESSOR_REVISION")
                + r2);
            }
            return fingerprint;
        }

        /// <summary>
        /// Recomputes the MD5 of the serial, expiration and fingerprint in a fixed template and
        /// compares it case-insensitively with the code. Changing the template, the timestamp
        /// format or any input invalidates every code already issued or cached.
        /// </summary>
        public static bool CheckRegistration(string checkCode, long expiration, string fingerprint, string serial)
        {

            if (Hashing.Md5($"t{serial}d{expiration}im{fingerprint}").ToLowerInvariant() == checkCode.ToLowerInvariant())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Trial codes carry one leading character before the hash and are checked against the
        /// fixed serial TRIAL. A valid code maps Registered to Trial, Grace to TrialGrace and
        /// anything else to Expired; a missing or mismatched code gives Unregistered.
        /// </summary>
        public static RegistrationEnum CheckTrial()
        {
            using (var licenseKey = Registry.CurrentUser.OpenSubKey(REGKEY, false))
            {
                if (licenseKey != null &&
                licenseKey.TryGetValue("time1", CultureInfo.InvariantCulture, out decimal time) &&
                licenseKey.TryGetValue("code", out string code))
                {
                    var timei = (long)Math.Round(time * TIMEDIVIDER);
                    var expr = ExpirationFromLong(timei);
                    var original = Fingerprint();
                    // Drops the prefix added in SetTrialExpiration before comparing.
                    if (CheckRegistration(code.Substring(1), timei, original, "TRIAL"))
                    {
                        var status = CheckExpiration(expr);
                        if (status == RegistrationEnum.Registered)
                        {
                            return RegistrationEnum.Trial;
                        }
                        else if (status == RegistrationEnum.Grace)
                        {
                            return RegistrationEnum.TrialGrace;
                        }
                        return RegistrationEnum.Expired;
                    }
                }
            }
            return RegistrationEnum.Unregistered;
        }

        /// <summary>
        /// Starts a seven-day trial from now by writing the scaled timestamp and a prefixed code
        /// built with the same template as CheckRegistration. It overwrites any cached paid
        /// license.
        /// </summary>
        public static void SetTrialExpiration()
        {
            using (var licenseKey = Registry.CurrentUser.OpenSubKey(REGKEY, true))
            {
                if (licenseKey != null)
                {
                    var time = ExpirationToLong(DateTime.Now.AddDays(7));
                    var fprs = Fingerprint();
                    var serial = "TRIAL";

                    decimal tim = time / TIMEDIVIDER;
                    licenseKey.SetValue("time1", tim.ToString(CultureInfo.InvariantCulture));
                    var ck = $"t{serial}d{time}im{fprs}";
                    var check = $"t{Hashing.Md5(ck)}";
                    licenseKey.SetValue("code", check);
                }
            }
        }

        /// <summary>
        /// Encodes a date to whole seconds as a 14-digit number whose digits read year, month, day,
        /// hour, minute and second, so larger numbers are later times.
        /// </summary>
        private static long ExpirationToLong(DateTime date)
        {
            return long.Parse(date.ToString("yyyyMMddHHmmss"));
        }
        /// <summary>
        /// Inverse of ExpirationToLong, read as local time; any number that is not a valid 14-digit
        /// stamp, such as 0, throws ArgumentOutOfRangeException.
        /// </summary>
        private static DateTime ExpirationFromLong(long expiration)
        {
            if (!DateTime.TryParseExact(expiration.ToString(), "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
      DateTimeStyles.AssumeLocal, out var stamp))
            {
                throw new ArgumentOutOfRangeException("not a valid time");
            }
            return stamp;
        }

        /// <summary>
        /// Future expirations count as registered, and ones that passed within the last 30 days
        /// count as grace; e.g. an expiration 10 days ago gives Grace. Anything older is expired.
        /// </summary>
        public static RegistrationEnum CheckExpiration(DateTime expiration)
        {
            if (expiration > DateTime.Now)
            {
                return RegistrationEnum.Registered;
            }
            else if (expiration > DateTime.Now.AddDays(-30))
            {
                return RegistrationEnum.Grace;
            }
            else
            {
                return RegistrationEnum.Expired;
            }
        }


    }
}
