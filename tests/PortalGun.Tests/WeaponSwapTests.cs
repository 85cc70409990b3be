/*
 * Plants an out-of-date "alt_portal" preset in the WeaponRemapper, selects it through the Swapper
 * window, then reloads Arena and checks the mod's log about rewriting the preset's rules and
 * selecting it again. PresetList reads the remapper's private preset list.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PortalGun.Tests
{
    public class WeaponSwapTests
    {
        const string Presets = "LobbyMenu/SwapperWindow/Presets/";

        static WeaponRemapper Remapper => Object.FindObjectOfType<WeaponRemapper>(true);

        // The remapper's presets, read as the mod reads them.
        static List<WeaponRemapPreset> PresetList(WeaponRemapper remapper) =>
            HarmonyLib.AccessTools.FieldRefAccess<WeaponRemapper, List<WeaponRemapPreset>>("_weaponRemaps")(remapper);

        [Fact]
        public void LoadingTheSaveKeepsAltPortalUpdatedAndSelected()
        {
            if (!World.Cmd("where").Contains("scene 'Arena'")) World.Cmd("explore Arena");
            // A save from an older version: the preset's rules still give the old Portal Gun.
            WeaponRemapPreset old = PresetList(Remapper).First(p => p.Name == "alt_portal");
            // Three rules for every map ("*"), two of them still giving the old Portal Gun.
            old.Maps = new List<WeaponRemapMap> { new WeaponRemapMap { MapString = "*", WeaponRemaps = new List<WeaponRemap>
            {
                new WeaponRemap { Precursor = "APMine", Result = "PortalMine" },
                new WeaponRemap { Precursor = "Shotgun", Result = "PortalGun" },
                new WeaponRemap { Precursor = "Glock", Result = "PortalGun" },
            } } };
            try
            {
                World.Cmd("click LobbyMenu/HostRow/HostSettings/ButtonBar/SwapperSettingsButton");
                Assert.StartsWith("ok", World.Cmd("click " + Presets + "Preset alt_portal"));
                World.Cmd("click " + Presets + "Close");
                // Closing the window must leave this very preset object selected.
                Assert.Same(old, WeaponRemapper.SelectedPreset);

                int from = World.Log.Length;
                // Exploring Arena again reloads the save file, which triggers the rewrite and the
                // reselection.
                World.Cmd("explore Arena");
                string log = World.Log.Substring(from);
                Assert.Contains("Weapon Swap preset 'alt_portal': 2 old Portal Gun rule(s) updated, 1 Portal Pistol rule(s) retired, 1 starter rule(s) added: "
                    + "[*] APMine -> PortalMine, [*] Shotgun -> PortalLauncher, [*] Claymore -> PortalMine", log);
                Assert.Contains("Weapon Swap preset 'alt_portal' selected again after the save file was reloaded", log);
                // The remapper is looked up again after the reload, and the selected preset must
                // be in its list.
                WeaponRemapper now = Remapper;
                Assert.Contains(WeaponRemapper.SelectedPreset, PresetList(now));
                Assert.Equal("alt_portal", WeaponRemapper.SelectedPreset.Name);
            }
            finally
            {
                // No preset, and a map whose weapons were handed out without one.
                Remapper.SelectPreset(null);
                World.Cmd("explore Arena");
            }
        }
    }
}
