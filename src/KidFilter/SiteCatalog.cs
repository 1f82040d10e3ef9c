/*
 * Holds the fixed set of services offered for blocking, each pairing a display name with one or
 * more bare domains.
 */
using System.Collections.Generic;

namespace KidFilter
{
    // ブロックリストに並ぶ定番サービス（表示名 → ドメイン。www. 形は MainForm が足す）
    public static class SiteCatalog
    {
        public static readonly KeyValuePair<string, string[]>[] Builtin =
        {
            Site("YouTube", "youtube.com", "youtu.be"),
            Site("TikTok", "tiktok.com", "tiktokv.com"),
            Site("Instagram", "instagram.com"),
            Site("X（旧Twitter）", "x.com", "twitter.com", "t.co"),
            Site("Facebook", "facebook.com", "fb.com"),
            Site("ニコニコ動画", "nicovideo.jp", "nico.ms"),
            Site("Twitch", "twitch.tv"),
            Site("Discord", "discord.com", "discord.gg", "discordapp.com"),
            Site("Roblox", "roblox.com"),
            Site("LINE", "line.me"),
        };

        /// <summary>
        /// The params array is stored as the pair's value, so an entry can list any number of
        /// domains, for example X with three.
        /// </summary>
        private static KeyValuePair<string, string[]> Site(string name, params string[] domains)
        {
            return new KeyValuePair<string, string[]>(name, domains);
        }
    }
}
