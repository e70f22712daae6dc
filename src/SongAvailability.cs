/*
 * Decides whether the local account can play a song identity: it returns null when the song is
 * playable, otherwise a reason that sends the player to spectate. It reads the profile-loaded flag
 * and the song's catalog entry, hands four flags to SongAccess.SpectatorReason, and logs the
 * decision only when it changes.
 */
using PlatinaLab.Common.Singleton;
using PlatinaLab.Main.Endpoint.Model;
using PlatinaLab.Main.Repository;
using PlatinaLabMultiplayer.Lifecycle;
using PlatinaLabMultiplayer.Network;

namespace PlatinaLabMultiplayer
{
    internal static class SongAvailability
    {
        private static string lastDecision = "";

        internal static string? SpectatorReason(string identity)
        {
            string song = SongIdentity.Song(identity);
            // These stay false when the profile or the entry cannot be read, so SongAccess sees
            // them as missing.
            bool loaded = false, present = false, hasEsd = false, owned = false;
            string? reason;
            try
            {
                var db = Singleton<RuntimeDatabase>.Instance;
                loaded = db?.IsUserProfileLoaded?.Value ?? false;
                RuntimeDatabaseDictionary<string, UserContentAvailableState>? collection = db?.UserSongCatalog;
                UserContentAvailableState state = null;
                // The catalog is looked up only for a loaded profile and a non-empty song id; a
                // found but null state leaves present false.
                if (loaded && collection != null && song.Length > 0 &&
                    collection.TryGetValue(song, ref state) && state != null) { present = true; hasEsd = state.IsESDAvailable; owned = state.IsUserOwned; }
                reason = SongAccess.SpectatorReason(loaded, present, hasEsd, owned);
            }
            catch { reason = "account_catalog_read_failed"; }
            // Repeated decisions are not logged; "A:playable" twice yields one event, but
            // switching to song B and back to A logs A again.
            string decision = identity + ":" + (reason ?? "playable");
            if (decision != lastDecision)
            {
                lastDecision = decision;
                Plugin.Event("song_access_decision", new { identity, decision = reason ?? "playable", loaded, present, hasEsd, owned });
            }
            return reason;
        }
    }
}
