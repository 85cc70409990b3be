/*
 * Resets each entry through the untyped BoxedValue, using object Equals so boxed values with equal
 * content count as unchanged. Null entries are skipped, and only real changes are logged.
 */
using BepInEx.Configuration;

namespace PortalGun
{
    // Puts the given settings back to their defaults, logging each one that changes.
    internal static class LobbyDefaults
    {
        public static void Reset(params ConfigEntryBase[] entries)
        {
            foreach (var entry in entries)
            {
                if (entry == null || Equals(entry.BoxedValue, entry.DefaultValue))
                {
                    continue;
                }

                Plugin.Log.LogInfo("Lobby defaults: " + entry.Definition.Key + " back to " +
                                   entry.DefaultValue + " (was " + entry.BoxedValue + ")");
                entry.BoxedValue = entry.DefaultValue;
            }
        }
    }
}
