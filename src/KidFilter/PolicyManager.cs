/*
 * Turns browser protections on and off by writing Chrome and Edge policy values under the current
 * user's registry hive. Each protection is a flag: on writes DWORD 1 and off deletes the value, so
 * a flag that was never set and one that was turned off read back the same. The URL blocklist goes
 * through RegList, with the same domain list written to both browsers. Where a method writes both
 * browsers, Chrome is written first, so an exception there leaves Edge unwritten.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace KidFilter
{
    // ===== Chrome / Edge のブラウザポリシー（HKCU\Software\Policies） =====
    public static class PolicyManager
    {
        private const string ChromeKey = @"Software\Policies\Google\Chrome";
        private const string EdgeKey = @"Software\Policies\Microsoft\Edge";
        private const string UrlBlocklist = "URLBlocklist";

        public static void ApplySafeSearchPolicy(bool on)
        {
            SetFlag(ChromeKey, "ForceGoogleSafeSearch", on);
            SetFlag(EdgeKey, "ForceGoogleSafeSearch", on);
        }

        public static void ApplyYouTubeRestrictedPolicy(bool on)
        {
            SetFlag(ChromeKey, "ForceYouTubeRestrict", on);
            SetFlag(EdgeKey, "ForceYouTubeRestrict", on);
        }

        /// <summary>
        /// Setting and reading these two use the same value name, so IsEdgeInPrivateDisabled and
        /// IsChromeIncognitoDisabled report exactly what these setters last wrote.
        /// </summary>
        public static void SetEdgeInPrivateDisabled(bool on) { SetFlag(EdgeKey, "InPrivateModeAvailability", on); }
        public static void SetChromeIncognitoDisabled(bool on) { SetFlag(ChromeKey, "IncognitoModeAvailability", on); }

        public static bool IsEdgeInPrivateDisabled() { return IsFlagSet(EdgeKey, "InPrivateModeAvailability"); }
        public static bool IsChromeIncognitoDisabled() { return IsFlagSet(ChromeKey, "IncognitoModeAvailability"); }

        public static void ApplyUrlBlocklist(List<string> domains)
        {
            RegList.SetList(Registry.CurrentUser, ChromeKey, UrlBlocklist, domains);
            RegList.SetList(Registry.CurrentUser, EdgeKey, UrlBlocklist, domains);
        }

        public static void ClearUrlPolicies()
        {
            RegList.Delete(Registry.CurrentUser, ChromeKey, UrlBlocklist);
            RegList.Delete(Registry.CurrentUser, EdgeKey, UrlBlocklist);
        }

        /// <summary>
        /// Steps run in order with no catch, so if one write throws, the steps after it are not
        /// attempted and the policies that follow stay as they were.
        /// </summary>
        public static void ResetAllPolicies()
        {
            ApplySafeSearchPolicy(false);
            ApplyYouTubeRestrictedPolicy(false);
            SetEdgeInPrivateDisabled(false);
            SetChromeIncognitoDisabled(false);
            ClearUrlPolicies();
        }

        // on: DWORD 1 を書く／off: 値を削除
        private static void SetFlag(string subkey, string name, bool on)
        {
            // CreateSubKey also creates a missing key; DeleteValue with false does not throw when
            // the value is absent, so turning off a flag that was never set is harmless.
            using (var key = Registry.CurrentUser.CreateSubKey(subkey))
            {
                if (key == null) return;
                if (on) key.SetValue(name, 1, RegistryValueKind.DWord);
                else key.DeleteValue(name, false);
            }
        }

        private static bool IsFlagSet(string subkey, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(subkey))
            {
                // A missing key or value reads as 0 and is therefore off; only a stored 1 counts
                // as set.
                return key != null && Convert.ToInt32(key.GetValue(name, 0)) == 1;
            }
        }
    }
}
