using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PortalGun
{
    // The "alt_portal" Weapon Swap preset: on every map, each weapon the game hands out
    // becomes the Portal Mine and the Revolver becomes the Portal Launcher.
    // An existing preset of that name is kept and brought up to date:
    //   * rules whose result is the old PortalGun are renamed to the Portal Pistol (for the
    //     pistol precursors) or the Portal Launcher;
    //   * Portal Pistol rules are taken back off;
    //   * starter rules are added when no portal rule is left.
    internal static class AltPortalPreset
    {
        public const string PresetName = "alt_portal";
        // Every map.
        private const string EveryMap = "*";

        /// <summary>
        /// True only during a map: the preset is selected and the active scene is not the main
        /// menu.
        /// </summary>
        public static bool IsSelectedInMap()
        {
            return WeaponRemapper.SelectedPreset != null && IsAltPortal(WeaponRemapper.SelectedPreset)
                   && SceneManager.GetActiveScene().name != "MainMenu";
        }

        // Adds the preset to every Weapon Swap remapper in a scene, or updates it there, and
        // when asked selects it again if no preset is selected.
        public static void EnsureExists(bool reselect)
        {
            // One exception ends the whole loop, so remappers after a failing one are left as they
            // were.
            try
            {
                // This has to run first, because MinePrecursors and AddRules read AllWeapons and
                // NameToWeaponDict.
                SpawnerManager.PopulateAllWeapons();
                // FindObjectsOfTypeAll also returns prefabs and assets, which have no valid scene
                // and are skipped below.
                foreach (WeaponRemapper remapper in Resources.FindObjectsOfTypeAll<WeaponRemapper>())
                {
                    // Only remappers that live in a scene and have their preset list.
                    if (remapper == null || !remapper.gameObject.scene.IsValid())
                        continue;
                    List<WeaponRemapPreset> presets = GameAccess.WeaponRemaps.Invoke(remapper);
                    if (presets == null)
                        continue;
                    // The name is matched ignoring case, so a preset named "ALT_PORTAL" is treated
                    // as this one and updated.
                    WeaponRemapPreset preset = presets.Find(IsAltPortal);
                    if (preset == null)
                    {
                        preset = new WeaponRemapPreset { Name = PresetName };
                        int added = AddStarterRules(preset);
                        remapper.AddPreset(preset);
                        Plugin.Log.LogInfo("Added Weapon Swap preset '" + PresetName + "' with " + added + " starter rule(s): " + Describe(preset));
                    }
                    else
                    {
                        // Legacy results, renamed on sight.
                        int renamed = RenameLegacyResults(preset);
                        // Pistol rules are taken back off; the mine's rules are added again if they
                        // would otherwise be missing.
                        int pistolsRetired = RetirePistolRules(preset);
                        // Renaming runs before retiring, so an old rule such as Glock -> PortalGun
                        // becomes PortalPistol and is then removed in the same pass. HasPortalRule
                        // looks at every map, not only "*".
                        int added = HasPortalRule(preset) ? 0 : AddStarterRules(preset);
                        // AddRules skips precursors that already have a rule, so this gives
                        // PortalMine only to the weapons left without one, such as the retired
                        // pistol precursors.
                        if (pistolsRetired > 0 && added == 0)
                            added = AddRules(EveryMapEntry(preset), MinePrecursors(), "PortalMine");
                        if (renamed > 0 || pistolsRetired > 0 || added > 0)
                            Plugin.Log.LogInfo("Weapon Swap preset '" + PresetName + "': " + renamed + " old Portal Gun rule(s) updated, " + pistolsRetired + " Portal Pistol rule(s) retired, " + added + " starter rule(s) added: " + Describe(preset));
                    }
                    // Once one remapper has reselected the preset, SelectedPreset is no longer
                    // null, so later remappers skip this.
                    if (reselect && WeaponRemapper.SelectedPreset == null)
                        Reselect(remapper, preset);
                }
            }
            catch (Exception exc)
            {
                Plugin.Log.LogError("Could not set up the '" + PresetName + "' Weapon Swap preset: " + exc);
            }
        }

        private static bool IsAltPortal(WeaponRemapPreset preset)
        {
            return preset != null && string.Equals(preset.Name, PresetName, StringComparison.OrdinalIgnoreCase);
        }
        private static bool HasPortalRule(WeaponRemapPreset preset)
        {
            foreach (WeaponRemapMap map in preset.Maps)
                if (map != null)
                    foreach (WeaponRemap rule in map.WeaponRemaps)
                        if (rule != null && PortalGunFamily.IsFamily(rule.Result, out _))
                            return true;
            return false;
        }
        private static int RenameLegacyResults(WeaponRemapPreset preset)
        {
            int renamed = 0;
            foreach (WeaponRemapMap map in preset.Maps)
                if (map != null)
                    foreach (WeaponRemap rule in map.WeaponRemaps)
                        if (rule != null && rule.Result == "PortalGun")
                        {
                            // Precursors are compared exactly, including case.
                            rule.Result = Array.IndexOf(PistolPrecursors, rule.Precursor) >= 0 ? "PortalPistol" : "PortalLauncher";
                            renamed++;
                        }
            return renamed;
        }
        // Portal Pistol is retired: rules directed at it are dropped.
        private static int RetirePistolRules(WeaponRemapPreset preset)
        {
            int retired = 0;
            foreach (WeaponRemapMap map in preset.Maps)
                if (map != null)
                    retired += map.WeaponRemaps.RemoveAll(rule => rule != null && rule.Result == "PortalPistol");
            return retired;
        }

        // Every weapon the game hands out, except the Portal Gun family and the Spirit Guns.
        private static string[] MinePrecursors()
        {
            List<string> precursors = new List<string>();
            if (SpawnerManager.AllWeapons != null)
                foreach (GameObject weapon in SpawnerManager.AllWeapons)
                    if (weapon != null && !PortalGunFamily.IsFamily(weapon.name, out _) && !SpiritGuns.IsName(weapon.name) && weapon.GetComponent<WeaponHandSpawner>())
                        precursors.Add(weapon.name);
            return precursors.ToArray();
        }
        private static WeaponRemapMap EveryMapEntry(WeaponRemapPreset preset)
        {
            // The map string must be exactly "*". If no such entry exists, one is appended, so
            // later calls find and reuse it.
            WeaponRemapMap every = preset.Maps.Find(map => map != null && map.MapString == EveryMap);
            if (every == null)
            {
                every = new WeaponRemapMap { MapString = EveryMap };
                preset.Maps.Add(every);
            }
            return every;
        }
        private static int AddStarterRules(WeaponRemapPreset preset)
        {
            WeaponRemapMap every = EveryMapEntry(preset);
            // Launcher rules are added first. A precursor that is in both lists keeps the first result
            // it gets, because AddRules never adds a second rule for a precursor.
            return AddRules(every, LauncherPrecursors, "PortalLauncher") + AddRules(every, MinePrecursors(), "PortalMine");
        }
        // Only weapons the game has are added, each precursor at most once per map.
        private static int AddRules(WeaponRemapMap map, string[] precursors, string result)
        {
            int added = 0;
            // A weapon the game lacks is logged again on every call.
            foreach (string precursor in precursors)
                if (!SpawnerManager.NameToWeaponDict.ContainsKey(precursor))
                    Plugin.Log.LogWarning("Weapon Swap preset '" + PresetName + "': the game has no weapon '" + precursor + "', starter rule skipped");
                else if (!map.WeaponRemaps.Exists(rule => rule != null && rule.Precursor == precursor))
                {
                    map.WeaponRemaps.Add(new WeaponRemap { Precursor = precursor, Result = result });
                    added++;
                }
            return added;
        }

        // Selects the preset again through its own entry in the remapper's preset list.
        private static void Reselect(WeaponRemapper remapper, WeaponRemapPreset preset)
        {
            RectTransform presetParent = GameAccess.PresetParent.Invoke(remapper);
            if (presetParent == null)
                return;
            foreach (WeaponRemapperPresetUI ui in presetParent.GetComponentsInChildren<WeaponRemapperPresetUI>(true))
            {
                if (ui == null || ui.inputField == null || ui.inputField.text != preset.Name)
                    continue;
                // This selects the preset through the UI's own onSelect handler. Whether it worked
                // is checked afterwards against SelectedPreset.
                ui.inputField.onSelect.Invoke(preset.Name);
                break;
            }
            // This is logged even when no matching UI entry was found.
            Plugin.Log.LogInfo(WeaponRemapper.SelectedPreset == preset
                ? "Weapon Swap preset '" + PresetName + "' selected again after the save file was reloaded"
                : "Weapon Swap preset '" + PresetName + "' was selected before the save file was reloaded, but could not be selected again");
        }

        private static string Describe(WeaponRemapPreset preset)
        {
            List<string> rules = new List<string>();
            foreach (WeaponRemapMap map in preset.Maps)
                if (map != null)
                    foreach (WeaponRemap rule in map.WeaponRemaps)
                        if (rule != null)
                            rules.Add("[" + map.MapString + "] " + rule.Precursor + " -> " + rule.Result);
            return rules.Count > 0 ? string.Join(", ", rules) : "(no rules)";
        }

        // Old Portal Gun rules from these weapons were Portal Pistol rules.
        private static readonly string[] PistolPrecursors = { "Gun", "Glock", "Silenzzio" };
        // The weapons that become the Portal Launcher.
        private static readonly string[] LauncherPrecursors = { "Revolver" };
    }
}
