/*
 * Keeps a license record as JSON in a machine-wide application-data folder and decides from its
 * plan name and expiry whether the app is licensed. A license comes either from a one-time 14-day
 * trial or from an offline code. The trial is guarded by a marker file next to the license file.
 * The offline code is a Base64 JSON blob whose fields are checked against an RSA SHA-256 signature
 * and may be bound to a hashed e-mail and a hashed machine id. Save and a successful Load both
 * update the static Current, which IsValidNow and the status strings read before falling back to
 * disk.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace StudyGuard
{
    public static class LicenseManager
    {
        /// <summary>公開時の製品名（共通フォルダ名などに使用）</summary>
        public static readonly string AppName = "StudyGuard";
        private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        AppName);
        private static readonly string PathJson = Path.Combine(Dir, "license.json");
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Set by Save and by a successful Load; a missing or unreadable file leaves it unchanged.
        /// </summary>
        public static LicenseState Current;
        // plan から永続かを判定
        private static bool IsPerpetual(DateTime expUtc, string plan)
        {
            // Decides from the plan text alone; expUtc is unused. Order matters: school without
            // "perp" is annual, then term keywords win over perpetual ones, so "perp-1y" is not
            // perpetual and "school-perp" is. Any other plan, including "TRIAL", is not perpetual.
            string p = (plan ?? string.Empty).ToLowerInvariant();

            // 学校系（perpが含まれていなければ年額学校系）
            if (p.Contains("school") && !p.Contains("perp")) return false;

            // 明示的な年額キーワード
            if (p.Contains("1y") || p.Contains("2y") || p.Contains("3y") ||
                p.Contains("annual") || p.Contains("year") || p.Contains("12m") || p.Contains("24m"))
                return false;

            // 明示的な永続キーワード
            if (p.Contains("perp") || p.Contains("lifetime") || p.Contains("permanent"))
                return true;

            return false;
        }

        /// <summary>
        /// Only the file's existence is checked; its content, the UTC start time, is never read.
        /// </summary>
        private static readonly string TrialMarker = Path.Combine(Dir, "trial.used");
        public static bool HasTrialUsed()
        {
            // A failure to create the folder or check the file counts as not used.
            try { EnsureDir(); return File.Exists(TrialMarker); }
            catch { return false; }
        }
        private static void MarkTrialUsed()
        {
            try { EnsureDir(); File.WriteAllText(TrialMarker, DateTime.UtcNow.ToString("o")); }
            catch { }
        }
        /// <summary>
        /// 体験版を「1回だけ」開始する。すでに開始済み（TRIAL または マーカー有り）なら false。
        /// </summary>
        public static bool TryActivateTrialOnce(string email, out string message)
        {
            // Refuses when the marker exists, when the saved plan is exactly "TRIAL", or when any
            // saved license is valid right now; otherwise it saves a trial and writes the marker.
            message = null;
            if (string.IsNullOrWhiteSpace(email)) { message = "メールアドレスを入力してください"; return false; }

            var existing = Load();
            if (HasTrialUsed() || (existing != null && (existing.Plan == "TRIAL" || IsValidNow())))
            {
                message = "体験版はご利用済みです";
                return false;
            }

            // The state is saved first, so if the marker write fails silently, a later call is
            // still refused through the saved TRIAL plan.
            ActivateTrial(email);
            MarkTrialUsed();
            message = "体験版を開始しました。14日間ご利用いただけます。";
            return true;
        }
        /// <summary>
        /// Uses the all-users application-data path; an error here is not caught, so Save and Load
        /// pass it on.
        /// </summary>
        public static void EnsureDir() { if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir); }

        public static void Save(LicenseState s)
        {
            EnsureDir();
            // Current is updated only after the write succeeds; if the write throws, it keeps its
            // old value.
            File.WriteAllText(PathJson, Json.Serialize(s), Encoding.UTF8);
            Current = s;
        }
        public static LicenseState Load()
        {
            EnsureDir();
            if (!File.Exists(PathJson)) return null;
            try
            {
                var txt = File.ReadAllText(PathJson, Encoding.UTF8);
                var s = Json.Deserialize<LicenseState>(txt);
                Current = s;
                return s;
            }
            catch { return null; }
        }
        public static bool IsValidNow()
        {
            // Uses the cached state when present, so outside changes to license.json go unseen
            // until Load runs. Perpetual plans are valid on any date; others are valid up to and
            // including ExpiresAtUtc.
            var s = Current ?? Load();
            if (s == null) return false;
            if (IsPerpetual(s.ExpiresAtUtc, s.Plan)) return true; // 永久は常に有効
            return DateTime.UtcNow <= s.ExpiresAtUtc;
        }
        public static string StatusString()
        {
            var s = Current ?? Load();
            if (s == null) return "未アクティブ";
            // Only the exact plan "perp" gets the perpetual text. Other plans show remaining days
            // rounded up and clamped at 0, so 2.1 days left shows 3 and an expired license shows
            // 0.
            if (s.Plan == "perp") return "永続版（アクティブ）";
            var days = (int)Math.Ceiling((s.ExpiresAtUtc - DateTime.UtcNow).TotalDays);
            if (days < 0) days = 0;
            return $"{(s.Plan == "TRIAL" ? "体験版" : s.Plan)} / 残り {days} 日";
        }
        public static string StatusDetail()
        {
            var s = Current ?? Load();
            if (s == null) return "未アクティブ";
            var plan = s.Plan == "TRIAL" ? "体験版" : s.Plan == "perp" ? "永続版" : s.Plan;
            // IsPerpetual decides here, so a plan such as "lifetime" shows no limit even though
            // StatusString shows days for it.
            var exp = IsPerpetual(s.ExpiresAtUtc, s.Plan) ? "制限なし" : s.ExpiresAtUtc.ToLocalTime().ToString("yyyy/MM/dd");
            return $"{plan}（有効期限: {exp}）";
        }

        /* ---------- メール認証＆オフライン登録 ---------- */

        private static string ToHex(byte[] b, int take = -1)
        {
            // Two lowercase hex digits per byte. take truncates only when it is positive and
            // shorter than the text, so a 32-byte hash gives 64 characters and take 12 keeps the
            // first 6 bytes.
            var sb = new StringBuilder();
            for (int i = 0; i < b.Length; i++) sb.Append(b[i].ToString("x2"));
            string h = sb.ToString();
            if (take > 0 && take < h.Length) h = h.Substring(0, take);
            return h;
        }
        private static string EmailHash(string email)
        {
            // Trimming and lowercasing first means case and surrounding spaces do not change the
            // hash; a code's "email" field must equal this 12-character value.
            if (string.IsNullOrEmpty(email)) return "";
            string norm = email.Trim().ToLowerInvariant();
            using (var sha = SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(norm));
                return ToHex(h, 12);
            }
        }
        public static string GetMachineId()
        {
            try
            {
                // The id is built from machine name, user name and OS version text, so it changes
                // if any of these change. It falls back to a fixed string on error.
                string basis = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}";
                using (var sha = SHA256.Create())
                {
                    var h = sha.ComputeHash(Encoding.UTF8.GetBytes(basis));
                    return ToHex(h, 12);
                }
            }
            catch { return "MACHINE"; }
        }

        public static LicenseState ActivateTrial(string email)
        {
            // Saving immediately also sets Current to the new trial.
            var s = new LicenseState
            {
                Plan = "TRIAL",
                Email = email,
                Mode = "trial",
                ActivatedAtUtc = DateTime.UtcNow,
                ExpiresAtUtc = DateTime.UtcNow.AddDays(14)
            };
            Save(s);
            return s;
        }

        /// <summary>
        /// RSA public key in XML form, used only to verify offline codes.
        /// </summary>
        private static readonly string PublicKeyXml = "<RSAKeyValue><Modulus>x9dP3x1mF2XOkmF2VYlqj0JdG3e5r93G...demo...==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Normalizes and decodes the blob, then reads plan, exp, an optional email hash and
        /// machine id, and sig. It verifies the signature, checks the bindings, parses the expiry
        /// and merges everything into the saved state. Any exception gives the same generic message
        /// and saves nothing.
        /// </summary>
        public static bool TryRegisterOffline(string blobBase64, string email, out string message)
        {
            message = null;
            if (string.IsNullOrEmpty(blobBase64)) { message = "コードが空です"; return false; }
            if (string.IsNullOrEmpty(email)) { message = "メールアドレスは必須です"; return false; }

            try
            {
                // 1) 区切り文字と空白を除去し、パディングを補って Base64 デコード
                string s = blobBase64.Replace("-", "").Replace(" ", "").Replace("\n", "").Replace("\r", "");
                // Hyphens, spaces and line breaks are removed so a code split for readability
                // still decodes; PadBase64 restores missing '=' padding.
                byte[] raw = Convert.FromBase64String(PadBase64(s));
                string json = Encoding.UTF8.GetString(raw);

                var js = new JavaScriptSerializer();
                var obj = js.Deserialize<System.Collections.Generic.Dictionary<string, object>>(json);

                // 2) 正規化（署名対象）
                string plan = (string)obj["plan"];
                // plan, exp and sig are required, and a missing key throws KeyNotFoundException,
                // caught by the last handler. email and mid default to empty.
                string exp = (string)obj["exp"];
                string emailHashFromBlob = obj.ContainsKey("email") ? (string)obj["email"] : "";
                string mid = obj.ContainsKey("mid") ? (string)obj["mid"] : "";
                string sigB64 = (string)obj["sig"];

                // Absent fields become empty, so plan "perp", exp "X" and no email or mid give
                // "perp|X|||v1"; other JSON keys are not covered by the signature.
                string canon = plan + "|" + exp + "|" + emailHashFromBlob + "|" + mid + "|v1";
                byte[] data = Encoding.UTF8.GetBytes(canon);
                byte[] sig = Convert.FromBase64String(sigB64);

                // 3) RSA 公開鍵で検証（SHA256）
                var rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(PublicKeyXml);
                bool ok = rsa.VerifyData(data, "SHA256", sig);
                if (!ok) { message = "署名が無効です"; return false; }

                // 4) メール／デバイスの一致確認
                if (emailHashFromBlob != "" && emailHashFromBlob != EmailHash(email))
                { message = "メールアドレスが一致しません"; return false; }

                string localMid = GetMachineId();
                // The same rule applies to the machine: an empty mid means any PC.
                if (mid != "" && mid != localMid)
                { message = "このPCでは使えません"; return false; }

                // 5) 有効期限を解釈
                DateTime expUtc = DateTime.Parse(exp).ToUniversalTime();

                // Updates the existing saved record if there is one, so fields not set below keep
                // their old values.
                var current = Load() ?? new LicenseState();
                current.Plan = plan;
                current.Email = email;
                current.Mode = "offline";
                current.ActivatedAtUtc = DateTime.UtcNow;
                if (plan == "perp")
                {
                    // The exact plan "perp" ignores exp and gets 99 years from now.
                    current.ExpiresAtUtc = DateTime.UtcNow.AddYears(99);
                }
                else
                {
                    // ★ 学校系で5年を超える期限はローカルで短縮する
                    string p = (plan ?? string.Empty).ToLowerInvariant();
                    // Applies to school plans only: an expiry more than 5 years out is replaced. A
                    // "school-2y" code with a 10-year expiry gets now + 2 years, a plain "school"
                    // code gets now + 1 year, and expiries within 5 years are kept.
                    if (p.Contains("school") && !p.Contains("perp"))
                    {
                        var now = DateTime.UtcNow;
                        if (expUtc > now.AddYears(5))
                        {
                            // 2年キーは2年。その他の学校系は1年で切る
                            if (p.Contains("2y") || p.Contains("24m") || p.Contains("2-year") || p.Contains("2years"))
                                expUtc = now.AddYears(2);
                            else
                                expUtc = now.AddYears(1);
                        }
                    }
                    current.ExpiresAtUtc = expUtc;
                }

                // Stores the code exactly as entered, before normalization.
                current.Raw = blobBase64;
                Save(current);

                message = "ライセンスを登録しました";
                return true;
            }            
            catch (System.FormatException)
            {
                message = "入力されたコードが正しくありません。";
                return false;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                message = "入力されたコードが正しくありません。";
                return false;
            }
            catch (Exception) 
            { 
                message = "入力されたコードが正しくありません。";
                return false;
            }
        }
        private static string PadBase64(string s)
        {
            // A Base64 length must be a multiple of 4, so length 6 (remainder 2) gets "==" and
            // length 7 gets "=".
            int mod = s.Length % 4;
            if (mod == 2) return s + "==";
            else if (mod == 3) return s + "=";
            else if (mod == 1) return s + "===";
            else return s;
        }
    }
}
