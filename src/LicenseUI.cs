/*
 * Guards actions behind the parent PIN by showing the PIN prompt modally and remembering a
 * successful check for two minutes, so further checks within that window pass without a dialog.
 * Two shared static fields hold the last success time and whether a prompt is already open.
 */
using System;
using System.Windows.Forms;

namespace StudyGuard
{
    /// <summary>
    /// License UI hooks and PIN re-verification for the main form.
    /// </summary>
    public static class LicenseUI
    {
        // Skip re-prompt if verified within this window
        private static DateTime _lastVerifiedAt = DateTime.MinValue;
        /// <summary>
        /// While a prompt is open, further requests return false instead of stacking another
        /// dialog.
        /// </summary>
        private static bool _prompting = false;
        private static readonly TimeSpan _reverifySpan = TimeSpan.FromMinutes(2);

        public static void AttachTo(Form host)
        {
        }

        public static void ResetSession()
        {
            // MinValue means "never verified", so the next non-forced check prompts.
            _lastVerifiedAt = DateTime.MinValue;
        }

        private static bool RequirePin(IWin32Window owner, bool forceAlways)
        {
            if (!PinManager.IsPinSet()) return true;
            if (_prompting) return false;
            // Example: verified at 10:00:00, a non-forced call at 10:01:30 returns true silently;
            // at 10:02:00 the span is no longer shorter, so it prompts.
            if (!forceAlways && _lastVerifiedAt != DateTime.MinValue)
            {
                if (DateTime.Now - _lastVerifiedAt < _reverifySpan) return true;
            }
            _prompting = true;
            try
            {
                using (var dlg = new PinPromptForm())
                {
                    var result = dlg.ShowDialog(owner);
                    bool ok = (result == DialogResult.OK && dlg.Verified);
                    if (ok) _lastVerifiedAt = DateTime.Now;
                    return ok;
                }
            }
            catch { return false; }
            finally { _prompting = false; }
        }

        public static bool RequirePinAlways(IWin32Window owner)
        {
            return RequirePin(owner, true);
        }
    }
}
