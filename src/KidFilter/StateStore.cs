/*
 * Saves the filter settings as JSON in a per-user application-data folder, writes numbered
 * registry list values under policy keys, and installs or removes a generated proxy auto-config
 * (PAC) script that sends blocked hosts to an unreachable proxy. AppState is the object that
 * StateStore.Load and Save round-trip, and RegList writes or deletes one registry list policy.
 * PacManager builds PAC text from a domain list and writes it to rules.pac in the same folder as
 * state.json. It then points the per-user Internet Settings, WinINET's per-connection options and
 * two browser ProxySettings policies at that file's URL. Disable undoes the registry and policy
 * parts and refreshes WinINET, and most failures here are swallowed without reaching the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace KidFilter
{
    /// <summary>
    /// Plain settings object serialized by JavaScriptSerializer through its public fields; a fresh
    /// instance means every filter is off and both maps are empty.
    /// </summary>
    public class AppState
    {
        public bool SafeDnsEnabled = false;
        public bool ForceSafeSearch = false;
        public bool YoutubeRestricted = false;
        public bool AllowlistMode = false;
        /// <summary>
        /// Keys compare case-insensitively, so one domain written in different cases is a single
        /// entry; Load recreates the map with the same comparer when the JSON left it null.
        /// </summary>
        public Dictionary<string, bool> BlockMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, bool> CustomBlockMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    }

    public static class StateStore
    {
        /// <summary>
        /// The folder sits under the roaming application-data path. PacManager.PacDir builds the
        /// same path, so rules.pac sits next to state.json.
        /// </summary>
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "StudyGuard");
        private static readonly string PathJson = Path.Combine(Dir, "state.json");

        /// <summary>
        /// Returns the saved settings, or a new AppState with all defaults when the file is
        /// missing, unreadable or unparsable, or when it deserializes to null; no exception reaches
        /// the caller.
        /// </summary>
        public static AppState Load()
        {
            try
            {
                if (File.Exists(PathJson))
                {
                    var js = new JavaScriptSerializer();
                    var txt = File.ReadAllText(PathJson);
                    var s = js.Deserialize<AppState>(txt);
                    if (s != null)
                    {
                        // JSON without these keys, or with null for them, leaves the maps null, so
                        // they are replaced and callers can index them without null checks.
                        if (s.BlockMap == null)
                            s.BlockMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                        if (s.CustomBlockMap == null)
                            s.CustomBlockMap = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                        return s;
                    }
                }
            }
            catch { }
            return new AppState();
        }

        /// <summary>
        /// Creates the folder if needed and overwrites state.json with the whole object; any I/O or
        /// serialization error is ignored, so a failed save is silent.
        /// </summary>
        public static void Save(AppState s)
        {
            try
            {
                Directory.CreateDirectory(Dir);
                var js = new JavaScriptSerializer();
                File.WriteAllText(PathJson, js.Serialize(s));
            }
            catch { }
        }

        /// <summary>
        /// Deletes only state.json; the folder and rules.pac stay, and the next Load returns
        /// defaults.
        /// </summary>
        public static void Reset()
        {
            try
            {
                if (File.Exists(PathJson)) File.Delete(PathJson);
            }
            catch { }
        }

        /// <summary>
        /// Returns the folder path without creating it.
        /// </summary>
        public static string DataDir() => Dir;
    }

    internal static class RegList
    {
        /// <summary>
        /// Replaces a registry list policy by opening or creating root\subkeyPath\policyName,
        /// deleting every existing value, then writing the items as string values named "1", "2"
        /// and so on. Blank or whitespace items are skipped without using up a number, so ["a", "
        /// ", "b"] becomes 1=a, 2=b. A null items argument clears the list but keeps the key.
        /// Unlike the other helpers here, errors from CreateSubKey or SetValue reach the caller.
        /// </summary>
        public static void SetList(RegistryKey root, string subkeyPath, string policyName, IEnumerable<string> items)
        {
            using (var baseKey = root.CreateSubKey(subkeyPath))
            {
                if (baseKey == null) return;
                using (var key = baseKey.CreateSubKey(policyName))
                {
                    if (key == null) return;
                    // Clearing first keeps stale higher-numbered values from surviving when the
                    // new list is shorter than the old one.
                    foreach (var v in key.GetValueNames())
                        try { key.DeleteValue(v, false); } catch { }

                    int i = 1;
                    if (items != null)
                    {
                        foreach (var v in items)
                        {
                            if (string.IsNullOrWhiteSpace(v)) continue;
                            key.SetValue(i.ToString(), v, RegistryValueKind.String);
                            i++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the policy subkey with all its children. If the tree delete throws, it clears
        /// the values and retries with DeleteSubKey, which only succeeds when no child subkeys
        /// remain; a missing parent key and any error are ignored.
        /// </summary>
        public static void Delete(RegistryKey root, string subkeyPath, string policyName)
        {
            try
            {
                using (var baseKey = root.OpenSubKey(subkeyPath, writable: true))
                {
                    if (baseKey == null) return;
                    // サブキーを削除
                    try { baseKey.DeleteSubKeyTree(policyName); }
                    catch {
                        // 削除できなかった場合は値を消してからサブキーを削除
                        using (var key = baseKey.OpenSubKey(policyName, writable: true))
                        {
                            if (key != null)
                            {
                                foreach (var v in key.GetValueNames())
                                {
                                    try { key.DeleteValue(v, false); } catch { }
                                }
                            }
                            // false makes a missing subkey not an error.
                            baseKey.DeleteSubKey(policyName, false);
                        }
                    }
                }
            }
            catch { }
        }
    }

    // ===== WPAD/PAC インストーラ（ブロック=0.0.0.0:0、ホワイトリストは明示DIRECT） =====
    public static class PacManager
    {
        // WinINET 更新用
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        /// <summary>
        /// RefreshWinInet passes this and SETTINGS_CHANGED with a null handle and no buffer.
        /// </summary>
        private const int INTERNET_OPTION_REFRESH = 37;
        // per-connection オプション（OS にPAC URLを適用させる）
        private const int INTERNET_OPTION_PER_CONNECTION_OPTION = 75;

        /// <summary>
        /// Option ids placed in dwOption of each per-connection entry: the flags word and the PAC
        /// URL string.
        /// </summary>
        private const int INTERNET_PER_CONN_FLAGS = 1;
        private const int INTERNET_PER_CONN_AUTOCONFIG_URL = 4;

        // PROXY_TYPE_DIRECT / PROXY_TYPE_AUTO_PROXY_URL の値
        private const int PROXY_TYPE_DIRECT = 0x00000001;
        /// <summary>
        /// Added together as the flags value 5 (1 + 4), which enables direct connections plus the
        /// automatic configuration URL.
        /// </summary>
        private const int PROXY_TYPE_AUTO_PROXY_URL = 0x00000004;

        // 厳格拒否用のブラックホールプロキシ
        private static readonly string STRICT_BLOCK = "HTTPS 0.0.0.0:0; PROXY 0.0.0.0:0";

        /// <summary>
        /// None of the callers in this file check the return value.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll", EntryPoint = "InternetSetOption", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private struct INTERNET_PER_CONN_OPTION
        {
            /// <summary>
            /// Option id followed by the 8-byte union value, in native field order.
            /// </summary>
            public int dwOption;
            // x86/x64 とも 8 バイト幅で扱えるよう Union を 8 バイトに
            public INTERNET_PER_CONN_OPTION_Union Value;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private struct INTERNET_PER_CONN_OPTION_LIST
        {
            /// <summary>
            /// Set to the marshaled size of this struct, as the native API expects.
            /// </summary>
            public int Size;
            public IntPtr Connection;   // NULL で既定接続
            public int OptionCount;
            public int OptionError;
            public IntPtr pOptions;
        }

        /// <summary>
        /// Only one field is meaningful per entry: dwValue for the flags option and pszValue for
        /// the URL option.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct INTERNET_PER_CONN_OPTION_Union
        {
            [System.Runtime.InteropServices.FieldOffset(0)] public int dwValue;
            [System.Runtime.InteropServices.FieldOffset(0)] public IntPtr pszValue;
            [System.Runtime.InteropServices.FieldOffset(0)] public long ftValue; // 64bit 値
        }

        /// <summary>
        /// Builds and creates the same folder StateStore uses; creation errors are ignored, so a
        /// later file write is where they surface.
        /// </summary>
        private static string PacDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StudyGuard");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
        /// <summary>
        /// Each call recreates the folder if needed.
        /// </summary>
        private static string PacPath() => Path.Combine(PacDir(), "rules.pac");

        /// <summary>
        /// The first call signals that settings changed and the second makes WinINET reload them;
        /// errors are ignored.
        /// </summary>
        private static void RefreshWinInet()
        {
            try
            {
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
            }
            catch { }
        }

        // ===== ブラウザが参照する ProxySettings(JSON) ポリシーを直接設定 =====
        private static void SetBrowserProxySettingsJson(string url)
        {
            // Backslashes become forward slashes, so the path needs no JSON escaping.
            string json = "{\"ProxyMode\":\"pac_script\",\"ProxyPacUrl\":\"" + url.Replace("\\", "/") + "\"}";
            // Writes the same value under both browser policy keys in the current user's hive;
            // errors here propagate to ApplyPac's caller.
            using (var ch = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Policies\Google\Chrome"))
            { if (ch != null) ch.SetValue("ProxySettings", json, Microsoft.Win32.RegistryValueKind.String); }
            using (var eg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Policies\Microsoft\Edge"))
            { if (eg != null) eg.SetValue("ProxySettings", json, Microsoft.Win32.RegistryValueKind.String); }
        }

        /// <summary>
        /// Removes only the ProxySettings value from both keys and leaves the keys in place;
        /// missing values and errors are ignored.
        /// </summary>
        private static void ClearBrowserProxySettingsJson()
        {
            try
            {
                using (var ch = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Policies\Google\Chrome"))
                { if (ch != null) ch.DeleteValue("ProxySettings", false); }
                using (var eg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Policies\Microsoft\Edge"))
                { if (eg != null) eg.DeleteValue("ProxySettings", false); }
            }
            catch { }
        }

        /// <summary>ホワイトリスト（許可したドメインのみ通信。その他は厳格拒否）</summary>
        public static void ApplyWhitelist(IEnumerable<string> allowDomains)
        {
            // ApplyPac decides where the script is written and which settings point at it.
            var pac = BuildAllowPac(allowDomains);
            ApplyPac(pac);
        }

        /// <summary>ブロックリスト（指定ドメインのみ厳格拒否。それ以外は許可）</summary>
        public static void ApplyBlocklist(IEnumerable<string> blockDomains)
        {
            // Same install path as ApplyWhitelist, with the inverse script.
            var pac = BuildBlockPac(blockDomains);
            ApplyPac(pac);
        }

        // ===== WinINET の per-connection オプションで PAC を有効化 =====
        private static void ForceEnablePacViaWinInet(string url)
        {
            // Native memory owned by this method: the URL string, the option array and the list
            // struct. The finally block frees each one even if a step fails partway.
            IntPtr pszUrl = IntPtr.Zero;
            IntPtr pOptions = IntPtr.Zero;
            IntPtr pList = IntPtr.Zero;

            try
            {
                // Two options for the default connection: the flags word and the URL. The URL
                // entry is filled in once the string has been copied to native memory.
                var opts = new[]
                {
            new INTERNET_PER_CONN_OPTION() {
                dwOption = INTERNET_PER_CONN_FLAGS,
                // PROXY_TYPE_DIRECT | PROXY_TYPE_AUTO_PROXY_URL
                Value = new INTERNET_PER_CONN_OPTION_Union { dwValue = PROXY_TYPE_DIRECT + PROXY_TYPE_AUTO_PROXY_URL }
            },
            new INTERNET_PER_CONN_OPTION() {
                dwOption = INTERNET_PER_CONN_AUTOCONFIG_URL,
                Value = new INTERNET_PER_CONN_OPTION_Union { pszValue = IntPtr.Zero }
            },
        };
                // 文字列は Unmanaged に置いて pszValue に設定
                pszUrl = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(url); // bstr ではなく wchar
                // The UTF-16 copy must stay allocated until InternetSetOption returns, which is
                // why it is freed only in finally.
                opts[1].Value = new INTERNET_PER_CONN_OPTION_Union { pszValue = pszUrl };

                // Copies both structs back to back into one native block, with entry i at pOptions
                // + i × opSize; if opSize is 16, the second entry starts 16 bytes in.
                int opSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION));
                pOptions = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(opSize * opts.Length);
                for (int i = 0; i < opts.Length; i++)
                {
                    // false is used because the destination is fresh memory with nothing to
                    // release first.
                    System.Runtime.InteropServices.Marshal.StructureToPtr(opts[i], new IntPtr(pOptions.ToInt64() + i * opSize), false);
                }

                var list = new INTERNET_PER_CONN_OPTION_LIST
                {
                    Size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(INTERNET_PER_CONN_OPTION_LIST)),
                    Connection = IntPtr.Zero, // 既定接続
                    OptionCount = opts.Length,
                    OptionError = 0,
                    pOptions = pOptions
                };

                // The list itself also goes to native memory, and its size is passed as the buffer
                // length.
                int listSize = list.Size;
                pList = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(listSize);
                System.Runtime.InteropServices.Marshal.StructureToPtr(list, pList, false);

                // The result is not checked, and any exception is swallowed by the catch below.
                InternetSetOption(IntPtr.Zero, INTERNET_OPTION_PER_CONNECTION_OPTION, pList, listSize);

                // 最後に一発アップデート
                RefreshWinInet();
            }
            catch { }
            finally
            {
                try { if (pszUrl != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeHGlobal(pszUrl); } catch { }
                try { if (pOptions != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pOptions); } catch { }
                try { if (pList != IntPtr.Zero) System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pList); } catch { }
            }
        }


        /// <summary>
        /// Reverts ApplyPac's registry settings by clearing the browser policies and the
        /// AutoConfigURL value, then refreshing WinINET. rules.pac stays on disk and ProxyEnable
        /// stays 0.
        /// </summary>
        public static void Disable()
        {
            try
            {
                // ブラウザ ProxySettings(JSON) ポリシーも確実に掃除
                ClearBrowserProxySettingsJson();
                // CreateSubKey opens the key and creates it only if it is absent; DeleteValue with
                // false ignores a missing value.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
                {
                    if (key != null) key.DeleteValue("AutoConfigURL", false);

                }
                RefreshWinInet();
            }
            catch { }
        }

        // Whitelist用：許可以外 → 厳格拒否（DIRECTは明示的に返す）
        private static string BuildAllowPac(IEnumerable<string> allow)
        {
            // Domains are trimmed, lowercased and stripped of double quotes so each fits inside a
            // quoted JavaScript string. The set drops duplicates, and empty entries are skipped,
            // so " Example.COM " and "example.com" give the single entry "example.com".
            var list = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (allow != null)
            {
                foreach (var d in allow)
                {
                    var s = (d ?? "").Trim().ToLowerInvariant();
                    if (s.Length > 0) list.Add(s.Replace("\"", ""));
                }
            }
            var sb = new System.Text.StringBuilder();
            // In the generated script, plain host names and *.local always go direct and each
            // allowed domain matches itself or any subdomain. Every other host gets STRICT_BLOCK,
            // so with an empty list only local names are reachable.
            sb.AppendLine("function FindProxyForURL(url, host) {");
            sb.AppendLine("  var h = host.toLowerCase();");
            sb.AppendLine("  if (isPlainHostName(h) || shExpMatch(h, \"*.local\")) return \"DIRECT\";");
            foreach (var d in list)
            {
                // 完全一致＋サブドメイン一致
                sb.AppendLine("  if (h == \"" + d + "\" || shExpMatch(h, \"*." + d + "\")) return \"DIRECT\";");
            }
            // 明示的に 0.0.0.0 を返して到達不能（ネットが見える状態でも繋がらない）
            sb.AppendLine("  return \"" + STRICT_BLOCK + "\";");
            sb.AppendLine("}");
            return sb.ToString();
        }

        // Blacklist用：指定のみ厳格拒否／他はDIRECT
        private static string BuildBlockPac(IEnumerable<string> block)
        {
            // Same normalization as BuildAllowPac.
            var list = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (block != null)
            {
                foreach (var d in block)
                {
                    var s = (d ?? "").Trim().ToLowerInvariant();
                    if (s.Length > 0) list.Add(s.Replace("\"", ""));
                }
            }
            var sb = new System.Text.StringBuilder();
            // The inverse of the allow script: listed domains and their subdomains get
            // STRICT_BLOCK and everything else goes direct, with no special case for local names.
            // With an empty list every host is direct.
            sb.AppendLine("function FindProxyForURL(url, host) {");
            sb.AppendLine("  var h = host.toLowerCase();");
            foreach (var d in list)
            {
                sb.AppendLine("  if (h == \"" + d + "\" || shExpMatch(h, \"*." + d + "\")) return \"" + STRICT_BLOCK + "\";");
            }
            sb.AppendLine("  return \"DIRECT\";");
            sb.AppendLine("}");
            return sb.ToString();
        }

        // PACファイル配置＋WinINETによる適用・更新を共通化
        private static void ApplyPac(string pac)
        {
            // Overwrites rules.pac on every apply; an error here or in the registry write
            // propagates, and then nothing further is applied.
            File.WriteAllText(PacPath(), pac, System.Text.Encoding.UTF8);
            string url = "file:///" + PacPath().Replace("\\", "/");

            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                if (key != null)
                {
                    // The per-user AutoConfigURL value points WinINET-based clients at the script.
                    key.SetValue("AutoConfigURL", url, Microsoft.Win32.RegistryValueKind.String);
                    // PACを効かせる場合はプロキシを無効化（誤爆回避）
                    key.SetValue("ProxyEnable", 0, Microsoft.Win32.RegistryValueKind.DWord);
                    // With the manual proxy server removed, the PAC is the only proxy source.
                    key.DeleteValue("ProxyServer", false);
                }
            }
            // OS側（WinINET）へも即時適用＆ブラウザPolicyに直接記録
            ForceEnablePacViaWinInet(url);
            // The browser policy is written last, after the WinINET options are applied.
            SetBrowserProxySettingsJson(url);
        }
    }
}
