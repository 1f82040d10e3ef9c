using System;

namespace StudyGuard
{
    /// <summary>
    /// Plain field holder; unset strings stay null, dates DateTime.MinValue.
    /// </summary>
    public class LicenseState
    {
        public string Plan;            // 例: "1y" / "perp" / "TRIAL"
        public string Email;
        public DateTime ActivatedAtUtc;
        public DateTime ExpiresAtUtc;
        public string Mode;            // 例: "online"
        public string Raw;             // 例: ライセンス応答の原文
    }
}
