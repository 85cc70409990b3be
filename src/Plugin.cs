/*
 * Runs once when the plugin loads. It sets the shared log, applies Harmony patches and lets the
 * modules bind their config entries. It then creates a hidden object that is kept across scene
 * loads and carries the runtime components, and passes the config to the remaining modules.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PortalGun
{
    /// <summary>
    /// The mod's entry point: binds every module's settings, applies the patches and creates the
    /// runtime object that lives across scenes.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "teltedor.straftat.portalgun";
        public const string Name = "Portal Gun";
        public const string Version = "1.26.4";

        internal static ManualLogSource Log;
        private Harmony _harmony;
        private GameObject _runtime;

        private void Awake()
        {
            // Set first, since the modules below log through Plugin.Log; PlayerKeys, for one,
            // warns through it while it initialises.
            Log = Logger;
            _harmony = new Harmony(Guid);
            // Applies the attribute-marked patches in this assembly, such as PlacementPreview's
            // postfix. The later Apply and Init calls receive the same Harmony instance.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            ShootThroughPatches.Apply(_harmony);
            PortalRendering.Init(Config);
            MapTeleporters.Init(Config);
            PortalEffects.Init(Config);
            PortalSounds.Init(Config);
            PortalShellTuning.Init(Config);
            HeadshotWarp.Init(Config);
            PortalGunSet.Init(Config);
            PortalModeSettings.Init(Config);
            DebugTestMode.Init(Config);
            ArenaMode.Init();
            HideAndSeekMode.Init(Config);
            HiderLook.Init(Config);
            HiderView.Init(Config);
            HiderReveal.Init(Config);
            ModeCards.Init(Config);
            TerritoryMode.Init(Config);
            TerritoryLook.Init(Config);
            TrickShotsMode.Init();
            PocketPortalsMode.Init(Config);
            DimensionMode.Init(Config);
            // PlayerKeys only collects entries that already exist. The Pocket key is bound in
            // PocketPortalsMode.Init above, so moving this line earlier would leave that key out
            // of the settings window with a warning.
            PlayerKeys.Init(Config);
            PortalLook.Init(Config);
            ModePatches.Apply(_harmony);
            TrickShotsPool.Apply(_harmony);
            LocalTwoPlayer.Init(Config, _harmony);
            PortalSettingsUi.Init(Config);

            // HideAndDontSave keeps the object out of the hierarchy and unsaved, and
            // DontDestroyOnLoad keeps it and its components alive across scene loads.
            // DebugCommands is later handed this same object.
            _runtime = new GameObject("PortalGunRuntime") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(_runtime);
            _runtime.AddComponent<PortalRuntime>();
            _runtime.AddComponent<HiderLook>();
            _runtime.AddComponent<HiderView>();
            _runtime.AddComponent<HiderReveal>();
            DimensionHost.Init(Config);
            DrainSound.Init(Config);
            PaleLoot.Init(Config);
            SpiritGuns.Init(Config);
            Powerups.Init(Config);
            DebugCommands.Init(Config, _runtime);
            Log.LogInfo($"{Name} {Version} loaded");
        }
    }
}
