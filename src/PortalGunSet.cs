using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FishNet;
using FishNet.Managing;
using Steamworks;
using UnityEngine;

namespace PortalGun
{
    /// <summary>
    /// The host's Portal Gun set (README > Portal Gun set): which Portal Gun the MAP'S spawners
    /// can show when Portal mode is off. Portal mode's assignment replaces the choice entirely.
    /// The choice lives in the host's lobby data ("PortalGunSet");
    /// the menus read it in every client: exclude from the random-spawn pool (the weights the
    /// game draws from, SpawnerManager.weaponInfo) and hide from the Weapons & Gear rows.
    /// Off is the base game.
    /// </summary>
    internal static class PortalGunSet
    {
        /// <summary>
        /// The host writes these keys and clients read the same keys, so both sides must use
        /// identical strings.
        /// </summary>
        private const string LobbyKey = "PortalGunSet";
        private const string RiftLobbyKey = "PortalRiftWeapons";
        private const float PollInterval = 0.5f;

        private static ConfigEntry<PortalGunSetChoice> _hostChoice;
        private static ConfigEntry<bool> _hostRift;
        private static PortalGunSetChoice _current = PortalGunSetChoice.Off;
        private static bool _rift = true;
        private static bool _applied;
        private static float _nextPoll;
        private static string _published;
        private static string _publishedRift;

        public static PortalGunSetChoice Current => _current;

        /// <summary>The host's Rift weapons toggle (Settings > Portal Settings). Portal mode's own
        /// assignment owns the pool when Portal mode is on and takes the rifts out.</summary>
        public static bool RiftWeapons => _rift;

        public static bool IsChooser
        {
            get
            {
                NetworkManager nm = InstanceFinder.NetworkManager;
                // Offline (no network manager), the server, or anything that is not a client
                // counts as the chooser. Only a pure client follows the lobby data instead.
                return nm == null || nm.IsServer || !nm.IsClient;
            }
        }

        public static string Describe(PortalGunSetChoice choice) =>
            choice == PortalGunSetChoice.Off ? "Off"
            : choice == PortalGunSetChoice.Mine ? "Portal Mine"
            : choice == PortalGunSetChoice.Rail ? "Rail"
            : "Launcher";

        public static void Init(ConfigFile config)
        {
            _hostChoice = config.Bind("Portal Gun set", LobbyKey, PortalGunSetChoice.Off,
                "Which Portal Gun can spawn from the map in matches you host with no Portal mode: Off (none, the base game), Rail, Launcher or Mine (the Portal Mine). Set in the lobby's Portal Settings; back to Off at every game start.");
            _hostRift = config.Bind("Portal Gun set", "RiftWeapons", true,
                "Rift weapons (Lucky Rift, Rift Blade) in the random weapon pool of matches you host with no Portal mode. Set in the lobby's Portal Settings; back to on at every game start.");
            // Reset every toggle, then read the results.
            LobbyDefaults.Reset(new ConfigEntryBase[] { _hostChoice, _hostRift });
            // The fields are read after the reset, so they start from the reset config values.
            _current = _hostChoice.Value;
            _rift = _hostRift.Value;
        }

        /// <summary>True when the prefab is a Portal Gun (or portal world object) the current Portal
        /// Gun set does not spawn.</summary>
        public static bool Excludes(string prefabName)
        {
            // Spirit guns are left out in every mode and set.
            if (SpiritGuns.IsName(prefabName))
            {
                return true;
            }
            if (RiftFamily.IsFamily(prefabName))
            {
                // Rift weapons are out whenever Portal mode is on or the host turned them off.
                return PortalModeSettings.ModeOn || !_rift;
            }
            if (!PortalGunFamily.IsFamily(prefabName, out PortalGunKind kind))
            {
                return false;
            }
            if (PortalModeSettings.ModeOn)
            {
                return true; // Portal mode decides portal weapons outright
            }
            if (kind == PortalGunKind.Door)
            {
                return true; // doors are portal world objects, never part of the gun set
            }
            // Off leaves every Portal Gun out. Any other set keeps only its own kind, e.g. Rail
            // keeps the Rail and drops Launcher and Mine.
            return _current == PortalGunSetChoice.Off ||
                kind != KindOf(_current);
        }

        /// <summary>
        /// Off falls through to Launcher here. Callers must test for Off first, as Excludes does.
        /// </summary>
        public static PortalGunKind KindOf(PortalGunSetChoice choice) =>
            choice == PortalGunSetChoice.Mine ? PortalGunKind.Mine
            : choice == PortalGunSetChoice.Rail ? PortalGunKind.Rail
            : PortalGunKind.Launcher;

        /// <summary>Host: change the spawner set and publish it to the lobby.</summary>
        public static void Choose(PortalGunSetChoice choice)
        {
            if (!IsChooser || _hostChoice == null)
            {
                return;
            }
            _hostChoice.Value = choice;
            // Clearing the poll time makes Tick publish and apply the new choice at once instead
            // of up to 0.5 s later.
            _nextPoll = 0f; // publish and apply now
            Tick();
        }

        /// <summary>Host: the Rift weapons toggle changed (Settings > Portal Settings).</summary>
        public static void ChooseRift(bool on)
        {
            if (!IsChooser || _hostRift == null)
            {
                return;
            }
            _hostRift.Value = on;
            _nextPoll = 0f; // publish and apply now
            Tick();
        }

        /// <summary>Follow the host's lobby data; apply once per change.</summary>
        public static void Tick()
        {
            // Unscaled time keeps polling while the game's time scale is zero. Tick runs at most
            // once per PollInterval (0.5 s) unless _nextPoll is reset.
            if (Time.unscaledTime < _nextPoll)
            {
                return;
            }
            _nextPoll = Time.unscaledTime + PollInterval;

            // Start from the values in force, so a missing or unreadable lobby value keeps the
            // previous choice.
            PortalGunSetChoice chosen = _current;
            bool rift = _rift;
            if (IsChooser)
            {
                if (_hostChoice != null)
                {
                    chosen = _hostChoice.Value;
                }
                if (_hostRift != null)
                {
                    rift = _hostRift.Value;
                }
                Publish(LobbyKey, chosen.ToString(), ref _published);
                Publish(RiftLobbyKey, rift ? "On" : "Off", ref _publishedRift);
            }
            else
            {
                // Text that is not a PortalGunSetChoice name leaves the choice unchanged.
                if (TryReadLobby(LobbyKey, out string text) &&
                    Enum.TryParse(text, out PortalGunSetChoice parsed))
                {
                    chosen = parsed;
                }
                if (TryReadLobby(RiftLobbyKey, out string riftText))
                {
                    rift = riftText != "Off"; // anything but Off reads as on
                }
            }

            // _applied forces the first Tick to apply even when the values equal the field
            // defaults. After that, Apply runs only when the choice or the toggle changes.
            if (_applied && chosen == _current && rift == _rift)
            {
                return;
            }
            _current = chosen;
            _rift = rift;
            _applied = true;
            Plugin.Log.LogInfo($"Portal Gun set: {Describe(_current)}, Rift weapons {(_rift ? "on" : "off")} ({(IsChooser ? "chosen here" : "from the host's lobby data")})");
            Apply();
        }

        /// <summary>Apply the current set again, once one has been applied.</summary>
        public static void Refresh()
        {
            if (_applied)
            {
                Apply();
            }
        }

        /// <summary>Patch hook inside SpawnerManager.SyncRandomSettings: leaves the excluded
        /// weapons and their weight out of the random pool. Doors out of every
        /// non-Portal-Mode set; Launcher/Rail/Mine sets keep only their own gun; Portal mode and
        /// the Off set leave every Portal Gun out.</summary>
        public static void Filter(ref IEnumerable<WeaponData> weapons, ref uint totalWeight)
        {
            if (weapons == null)
            {
                return;
            }
            List<WeaponData> kept = new List<WeaponData>();
            uint keptWeight = 0;
            int excluded = 0;
            foreach (WeaponData data in weapons)
            {
                if (Excludes(data.WeaponName))
                {
                    // Excluded weapons are dropped whether or not they are spawnable. Only
                    // spawnable ones are counted for the log.
                    if (data.IsSpawnable)
                    {
                        excluded++;
                    }
                    continue;
                }
                kept.Add(data);
                if (data.IsSpawnable)
                {
                    // The total is rebuilt from the kept spawnable weights rather than subtracted.
                    // E.g. kept weights 10 and 30 give a total of 40, whatever totalWeight was
                    // before.
                    keptWeight += data.SpawnChance;
                }
            }
            weapons = kept;
            totalWeight = keptWeight;
            if (excluded > 0)
            {
                Plugin.Log.LogInfo($"Random weapon pool: {excluded} Portal Gun(s) outside the '{Describe(_current)}' set and Spirit gun(s) left out, total weight {keptWeight}");
            }
        }

        /// <summary>The Portal Gun weight currently excluded from spawner pools.</summary>
        public static uint ExcludedWeight()
        {
            uint weight = 0;
            foreach (WeaponData data in SpawnerManager.weaponInfo.Values)
            {
                // Uses the same test as Filter (spawnable and excluded), so the menu total matches
                // the filtered pool.
                if (data.IsSpawnable && Excludes(data.WeaponName))
                {
                    weight += data.SpawnChance;
                }
            }
            return weight;
        }

        /// <summary>Hides (or, with showIncluded, restores) the excluded weapons' rows in the
        /// Weapons & Gear menu.</summary>
        public static void HideExcludedRows(bool showIncluded)
        {
            List<WeaponRow> rows = GameAccess.WeaponRows();
            if (rows == null)
            {
                return;
            }
            foreach (WeaponRow row in rows)
            {
                if (row == null)
                {
                    continue;
                }
                // Only Portal Gun family and Spirit gun rows are touched; every other row's
                // visibility is left alone.
                bool isGun = PortalGunFamily.IsFamily(row.WeaponName, out _) ||
                    SpiritGuns.IsName(row.WeaponName);
                if (!isGun)
                {
                    continue;
                }
                bool excluded = Excludes(row.WeaponName);
                // With showIncluded false, rows are only ever hidden, never shown again.
                if (excluded && row.gameObject.activeSelf)
                {
                    row.gameObject.SetActive(false);
                }
                else if (!excluded && showIncluded && !row.gameObject.activeSelf)
                {
                    row.gameObject.SetActive(true);
                }
            }
        }

        private static void Apply()
        {
            // Spawner pools rebuild from the filtered weapon data.
            try
            {
                HideExcludedRows(true);
                NetworkManager nm = InstanceFinder.NetworkManager;
                // The probability refresh needs the spawner manager, a network manager and loaded
                // weapon data. Without these, only the rows are updated.
                if (SpawnerManager.Instance != null && nm != null && SpawnerManager.weaponInfo.Count > 0)
                {
                    WeaponRandomizationMenu.UpdateAllSpawnProbabilities();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Portal Gun set: could not refresh the random weapon pool: {ex.Message}");
            }
            // This sits outside the try so the settings UI is refreshed even if the pool refresh
            // throws.
            PortalSettingsUi.Refresh();
        }

        private static bool TryLobby(out CSteamID lobby)
        {
            lobby = default;
            SteamLobby sl = SteamLobby.Instance;
            if (sl == null || !sl.inSteamLobby || sl.CurrentLobbyID == 0)
            {
                return false;
            }
            lobby = new CSteamID(sl.CurrentLobbyID);
            return true;
        }

        private static void Publish(string key, string value, ref string published)
        {
            try
            {
                if (!TryLobby(out CSteamID lobby))
                {
                    // Clearing the cache when there is no lobby makes the next lobby get the value
                    // published afresh.
                    published = null;
                    return;
                }
                // Checks the lobby's real value as well as the cached one, so lobby data changed
                // by anything else is written again.
                if (published == value && SteamMatchmaking.GetLobbyData(lobby, key) == value)
                {
                    return;
                }
                // The cache changes only on success, so a failed write is retried on the next
                // poll.
                if (SteamMatchmaking.SetLobbyData(lobby, key, value))
                {
                    published = value;
                    Plugin.Log.LogInfo($"Portal Gun set: published {key} '{value}' as lobby data");
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Portal Gun set: could not publish lobby data: {ex.Message}");
                // Backs off for 10 s after a Steam error. This overrides the 0.5 s poll time Tick
                // set just before calling here.
                _nextPoll = Time.unscaledTime + 10f;
            }
        }

        private static bool TryReadLobby(string key, out string value)
        {
            value = null;
            try
            {
                if (!TryLobby(out CSteamID lobby))
                {
                    return false;
                }
                value = SteamMatchmaking.GetLobbyData(lobby, key);
                // An empty value means nothing has been published yet, and the current choice is
                // kept.
                return !string.IsNullOrEmpty(value); // empty: nothing published yet, keep the choice
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Portal Gun set: could not read lobby data: {ex.Message}");
                _nextPoll = Time.unscaledTime + 10f;
                return false;
            }
        }

    }

    /// <summary>Filters the random-weapon pool on every SyncRandomSettings call.</summary>
    [HarmonyLib.HarmonyPatch(typeof(SpawnerManager), nameof(SpawnerManager.SyncRandomSettings), typeof(IEnumerable<WeaponData>), typeof(uint))]
    internal static class RandomPoolSetPatch
    {
        /// <summary>
        /// Runs before the original, which then receives the filtered list and its recomputed
        /// total.
        /// </summary>
        private static void Prefix(ref IEnumerable<WeaponData> weaponData, ref uint totalWeight)
        {
            PortalGunSet.Filter(ref weaponData, ref totalWeight);
        }
    }

    /// <summary>Keep the menu's odds right: take the excluded weight out of the cached total
    /// spawnable weight.</summary>
    [HarmonyLib.HarmonyPatch(typeof(WeaponRandomizationMenu), "UpdateCachedTotalWeight")]
    internal static class RandomMenuWeightPatch
    {
        private static void Postfix()
        {
            uint excluded = PortalGunSet.ExcludedWeight();
            // Guards the unsigned subtraction against wrapping. E.g. a total of 100 with 20
            // excluded gives 80, but a total of 15 is left as it is.
            if (excluded > 0 && WeaponRandomizationMenu.CachedTotalSpawnableWeight >= excluded)
            {
                WeaponRandomizationMenu.CachedTotalSpawnableWeight -= excluded;
            }
        }
    }

    /// <summary>Hide the excluded rows again after every spawn probability refresh.</summary>
    [HarmonyLib.HarmonyPatch(typeof(WeaponRandomizationMenu), nameof(WeaponRandomizationMenu.UpdateAllSpawnProbabilities))]
    internal static class RandomMenuRowsPatch
    {
        private static void Postfix()
        {
            // Hide-only: rows that are now in the set are restored only by Apply.
            PortalGunSet.HideExcludedRows(false);
        }
    }
}
