/*
 * Copies the game profile's nickname into Plugin.PlayerName. Tick rereads it at most once per
 * Plugin.Now unit, and only while the player name still equals the last copied value and no client
 * exists. Refresh forces a reread, renames the player on any existing client, clears the custom
 * flag and bumps Revision.
 */
using System;
using CommonSingleton = PlatinaLab.Common.Singleton.Singleton<PlatinaLab.Main.Repository.RuntimeDatabase>;

namespace PlatinaLabMultiplayer
{
    internal static class ProfileNickname
    {
        /// <summary>
        /// Plugin.Now deadline; Tick returns early until it passes, then sets it one unit ahead.
        /// </summary>
        private static double nextRead;
        /// <summary>
        /// Latches true once PlayerName differs from lastDefault and stops automatic rereads; only
        /// a successful Refresh clears it.
        /// </summary>
        private static bool custom;
        private static string lastDefault = "Player";
        public static int Revision { get; private set; }

        public static void Refresh()
        {
            if (!ReadProfile()) { Plugin.Status = "프로필을 아직 불러오지 못했다. 잠시 뒤 다시 갱신해줘"; return; }
            Plugin.Client?.RenamePlayer(Plugin.PlayerName);
            custom = false;
            // Counts successful Refresh calls only; a failed read returns before this.
            Revision++;
            Plugin.Status = "디코더 이름으로 닉네임을 갱신했다";
        }

        public static void Tick()
        {
            if (Plugin.Now < nextRead) return;
            nextRead = Plugin.Now + 1;
            if (Plugin.PlayerName != lastDefault) custom = true;
            if (!custom && Plugin.Client == null) ReadProfile();
        }

        private static bool ReadProfile()
        {
            try
            {
                var db = CommonSingleton.Instance;
                if (db == null || db.IsUserProfileLoaded?.Value != true) return false;
                var name = db.UserNickname?.Value?.Trim();
                if (string.IsNullOrWhiteSpace(name)) return false;
                // Cuts to 24 UTF-16 units, or 23 when index 23 is a high surrogate, so a pair is
                // not split; a 30-unit name with an emoji at indexes 23–24 keeps 23 units.
                if (name.Length > 24) name = name.Substring(0, char.IsHighSurrogate(name[23]) ? 23 : 24);
                Plugin.PlayerName = lastDefault = name;
                return true;
            }
            catch { }
            // An exception while reading the database is treated as "profile not loaded yet".
            return false;
        }
    }
}
