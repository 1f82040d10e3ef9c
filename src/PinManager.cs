/*
 * Stores and checks a parent PIN as a salted SHA-256 digest in a JSON file under the roaming
 * application-data folder, together with an optional email and a creation timestamp. SetPin writes
 * a fresh salt and digest over any earlier file. VerifyPin recomputes the digest with the stored
 * salt, IsPinSet reports whether a usable record exists, and ClearPin deletes the file. Every
 * public member swallows exceptions and reports failure through its return value or by doing
 * nothing.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace StudyGuard
{
    // 保護者PINの保存・検証
    // - 保存先: %APPDATA%\KidFilter\pin.json
    // - 初回設定者の email も保持
    public static class PinManager
    {
        private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KidFilter");
        private static readonly string PathJson = Path.Combine(Dir, "pin.json");
        /// <summary>
        /// This is set even when creating the directory fails, so a failed attempt is not retried
        /// in this process; SetPin then fails at the file write and returns false.
        /// </summary>
        private static bool _initialized = false;

        public static void Initialize()
        {
            if (_initialized) return;
            try { Directory.CreateDirectory(Dir); } catch { }
            _initialized = true;
        }

        public static bool IsPinSet()
        {
            try
            {
                if (!File.Exists(PathJson)) return false;
                var json = File.ReadAllText(PathJson, Encoding.UTF8);
                var ser = new JavaScriptSerializer();
                var d = ser.Deserialize<PinData>(json);
                // A file that parses but lacks either the hash or the salt counts as not set,
                // while a parse failure falls to the catch and counts as set.
                return d != null && !string.IsNullOrEmpty(d.Hash) && !string.IsNullOrEmpty(d.Salt);
            }
            catch { return true; } // 読めないPINファイルは「未設定」扱いにしない
        }

        public static bool SetPin(string pin, string emailIfAny)
        {
            if (string.IsNullOrEmpty(pin) || !System.Text.RegularExpressions.Regex.IsMatch(pin, @"^\d{4,12}$")) return false;
            try
            {
                Initialize();
                // Format N gives 32 hex digits without hyphens, so each call stores a new salt and
                // therefore a different digest, even for the same PIN.
                string salt = Guid.NewGuid().ToString("N");
                string hash = Hash(pin, salt);
                var ser = new JavaScriptSerializer();
                var d = new PinData { Hash = hash, Salt = salt, Email = emailIfAny ?? "", CreatedAt = DateTime.UtcNow.ToString("u") };
                var json = ser.Serialize(d);
                File.WriteAllText(PathJson, json, Encoding.UTF8);
                return true;
            }
            catch { return false; }
        }

        public static bool VerifyPin(string pin)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                var path = File.Exists(PathJson) ? PathJson : null;
                if (path == null) return false;
                var json = File.ReadAllText(path, Encoding.UTF8);
                var d = ser.Deserialize<PinData>(json);
                // A null pin still hashes, because string concatenation treats null as empty, but
                // SetPin rejects an empty PIN, so a null pin cannot match a record it wrote.
                if (d == null || string.IsNullOrEmpty(d.Salt) || string.IsNullOrEmpty(d.Hash)) return false;
                string h = Hash(pin, d.Salt);
                return string.Equals(h, d.Hash, StringComparison.Ordinal);
            }
            catch { return false; }
        }

        public static void ClearPin()
        {
            try { if (File.Exists(PathJson)) File.Delete(PathJson); } catch { }
        }

        private static string Hash(string pin, string salt)
        {
            // On failure this returns an empty string, which VerifyPin cannot match because it has
            // already required a non-empty stored hash.
            try
            {
                using (var sha = SHA256.Create())
                {
                    // The salt comes first, then a colon, then the PIN; changing this layout would
                    // make every stored digest fail VerifyPin, which rebuilds the string here.
                    byte[] input = Encoding.UTF8.GetBytes(salt + ":" + pin);
                    byte[] dig = sha.ComputeHash(input);
                    return Convert.ToBase64String(dig);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// Public fields let JavaScriptSerializer read and write them by name as the JSON keys.
        /// </summary>
        private class PinData
        {
            public string Hash;
            public string Salt;
            public string Email;
            public string CreatedAt;
        }
    }
}
