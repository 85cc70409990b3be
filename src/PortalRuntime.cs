/*
 * Drives the mod's per-frame work from one Unity component: every frame Update runs a fixed list
 * of static ticks in array order, and when the performance probe is on it times each tick under
 * its name. OnEnable and OnDisable hook round and scene events to handlers that clear per-round or
 * per-scene state in many systems. Update also reads F8, F9 and F10 as debug keys, handing item
 * spawns to DebugGive, which only the host can use.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using FishNet;
using FishNet.Object;

namespace PortalGun
{
    // Per-frame work for the mod lives here.
    internal sealed class PortalRuntime : MonoBehaviour
    {
        // Named ticks, so the performance probe can time each one. They run in this order.
        private static readonly (string, Action)[] Ticks =
        {
            ("PortalGunFamily", PortalGunFamily.Tick),
            ("RiftFamily", RiftFamily.Tick),
            ("PortalGunSet", PortalGunSet.Tick),
            ("ModeNet", ModeNet.Tick),
            ("PortalModeSettings", PortalModeSettings.Tick),
            ("PortalSettingsUi", PortalSettingsUi.Tick),
            ("DebugTestMode", DebugTestMode.Tick),
            ("TerritoryMode", TerritoryMode.Tick),
            ("PortalModes", PortalModes.Tick),
            ("ModeClient", ModeClient.Tick),
            ("BlindSound", BlindSound.Tick),
            ("PocketPortalsMode", PocketPortalsMode.ClientTick),
            ("DimensionMode", DimensionMode.ClientTick),
            ("TerritoryClient", TerritoryClient.Tick),
            ("TerritoryLook", TerritoryLook.Tick),
            ("PhaseHud", PhaseHud.Tick),
            ("ModeCards", ModeCards.Tick),
            ("GunHints", GunHints.Tick),
            ("TrickShots", TrickShots.Tick),
            ("PrimedMines", PrimedMines.Tick),
            ("RiftCuts", RiftCuts.Tick),
            ("PortalManager", PortalManager.Tick),
            ("DimensionNet", DimensionNet.Tick),
            ("DimensionHost", DimensionHost.Tick),
            ("Powerups", Powerups.Tick),
            ("DimensionItems", DimensionItems.Tick),
            ("PaleLoot", PaleLoot.Tick),
            ("PaleSpeed", PaleSpeed.Tick),
            ("DimensionBodies", DimensionBodies.Tick),
            ("DimensionSound", DimensionSound.Tick),
            ("SpiritProjectiles", SpiritProjectiles.Tick),
            ("DimensionLook", DimensionLook.Tick),
            ("DimensionWarmup", DimensionWarmup.Tick),
            ("PaleLook", PaleLook.Tick),
            ("DimensionHud", DimensionHud.Tick),
            ("MapTeleporters", MapTeleporters.Tick),
            ("PortalRendering", PortalRendering.Tick),
        };

        private void OnEnable()
        {
            // Multicast delegates call handlers in the order they were added, so OnRoundBoundary
            // clears state before the PortalModes handlers run for the same event.
            PauseManager.OnRoundStarted += OnRoundBoundary;
            // The same clearing handler sits on both OnRoundStarted and OnBeforeSpawn, so state is
            // dropped at whichever boundary fires, and again if both do.
            PauseManager.OnBeforeSpawn += OnRoundBoundary;
            PauseManager.OnBeforeSpawn += PortalModes.OnBeforeSpawn;
            PauseManager.OnRoundStarted += PortalModes.OnRoundStarted;
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        private void OnDisable()
        {
            // Each subscription is removed exactly as it was added, so disabling and re-enabling
            // the component never leaves duplicate handlers on these events.
            PauseManager.OnRoundStarted -= OnRoundBoundary;
            PauseManager.OnBeforeSpawn -= OnRoundBoundary;
            PauseManager.OnBeforeSpawn -= PortalModes.OnBeforeSpawn;
            PauseManager.OnRoundStarted -= PortalModes.OnRoundStarted;
            SceneManager.activeSceneChanged -= OnSceneChanged;
        }

        // New round: every portal is gone, so drop the per-round state.
        private static void OnRoundBoundary()
        {
            // Compared with a scene change, a round boundary passes true to PortalManager.ClearAll
            // and starts a new DimensionWarmup take, but keeps DimensionItems and PaleLoot.
            RailBolt.Clear();
            PortalShell.ClearAll("new round");
            PrimedMines.ClearAll("new round");
            MinePull.Reset();
            RiftCuts.ClearAll();
            LuckyRift.ClearAll();
            PortalManager.ClearAll("new round", true);
            DimensionNet.Reset("new round");
            DimensionHost.Reset();
            Powerups.Reset();
            DimensionWarmup.NewTake();
        }

        // A scene change: drop anything that lives with a scene.
        private static void OnSceneChanged(Scene from, Scene to)
        {
            // Compared with a round boundary, a scene change also clears DimensionItems and
            // PaleLoot, passes false to PortalManager.ClearAll and starts no new warmup take.
            RailBolt.Clear();
            PortalShell.ClearAll("scene change");
            PrimedMines.ClearAll("scene change");
            MinePull.Reset();
            RiftCuts.ClearAll();
            LuckyRift.ClearAll();
            PortalManager.ClearAll("scene change", false);
            DimensionNet.Reset("scene change");
            DimensionHost.Reset();
            Powerups.Reset();
            DimensionItems.Clear();
            PaleLoot.Clear();
        }

        private void Update()
        {
            // Frame is called every frame before any tick, whether or not the probe is on.
            PerfProbe.Frame();
            // With the probe off, the ticks run in a bare loop, so timing costs nothing.
            if (!PerfProbe.On)
                for (int i = 0; i < Ticks.Length; i++)
                    Ticks[i].Item2();
            else
                for (int i = 0; i < Ticks.Length; i++)
                {
                    long t0 = PerfProbe.Now;
                    Ticks[i].Item2();
                    // The elapsed count is the difference of two reads of PerfProbe.Now taken
                    // around a single tick and is filed under that tick's name, so the probe can
                    // report the cost of each system separately.
                    PerfProbe.AddTick(Ticks[i].Item1, PerfProbe.Now - t0);
                }

            // Debug giving (F8):
            //   F8                   portal gun
            //   Shift+F8             portal launcher
            //   Ctrl/Alt+F8          portal rail
            //   F9                   door (needs debug commands on)
            // None give into the hands.
            var kb = UnityEngine.InputSystem.Keyboard.current;
            // Keyboard.current is null when no keyboard is present, and wasPressedThisFrame is
            // true only in the frame of the press, so holding F8 spawns one item.
            if (kb != null && kb.f8Key.wasPressedThisFrame)
            {
                // Shift is tested first, so Shift+Ctrl+F8 gives the Launcher. Plain F8 with no modifier
                // gives Door.
                PortalGunKind kind = kb.shiftKey.isPressed ? PortalGunKind.Launcher
                    : (kb.ctrlKey.isPressed || kb.altKey.isPressed) ? PortalGunKind.Rail
                    : PortalGunKind.Door;
                // Every F8 branch passes inHand false and leaves anyMap at false, so TryGive drops
                // the item on the ground and refuses outside exploration maps.
                DebugGive.TryGive(kind, inHand: false);
            }

            // Door give: own key, does NOT auto-grab.
            if (kb != null && kb.f9Key.wasPressedThisFrame && DebugCommands.On)
                DebugGive.TryGive(PortalGunKind.Door, inHand: false);

            // F10 (host, exploration map): reset the dimension state, host lockouts and powerups.
            if (kb != null && kb.f10Key.wasPressedThisFrame && DebugCommands.On
                && GameAccess.InExplorationMap() && ModeNet.IsServer)
            {
                // This runs only for the host in an exploration map with debug commands on, and it
                // resets the same dimension, host and powerup state that a round boundary resets,
                // while leaving portals, mines and rifts alone.
                DimensionNet.Reset("F10");
                DimensionHost.Reset();
                Powerups.Reset();
                Plugin.Log.LogInfo("F10: everyone is in Real and nobody is locked out");
            }
        }

        private void LateUpdate()
        {
            // LateUpdate runs after every Update in the frame, so these four ticks see the results
            // of this frame's Ticks list.
            Traversal.Tick();
            MinePull.Tick();
            RiftCuts.LateTick();
            ModeClient.LateTick();
        }

        /// <summary>
        /// FixedUpdate follows the physics step, so ObjectTraversal.FixedTick can run zero, one or
        /// several times in a single rendered frame.
        /// </summary>
        private void FixedUpdate() { ObjectTraversal.FixedTick(); }
    }

    internal static class DebugGive
    {
        // kind = which item to spawn. inHand: also give it into the local player's hands instead of
        // only dropping it 1.2 m in front. anyMap: also works outside exploration maps.
        public static void TryGive(PortalGunKind kind, bool inHand = false, bool anyMap = false)
        {
            // The checks run in order: map, local player, host, then prefab; each failure logs a
            // message and returns before anything is created.
            if (!anyMap && !GameAccess.InExplorationMap()) { Plugin.Log.LogInfo("F8 ignored: only available in exploration maps"); return; }
            var player = GameAccess.LocalPlayer();
            if (player == null) { Plugin.Log.LogInfo("F8 ignored: no local player"); return; }
            var nm = InstanceFinder.NetworkManager;
            if (nm == null || !nm.IsServer) { Plugin.Log.LogInfo("F8 ignored: only the host can spawn weapons"); return; }
            PortalGunFamily.EnsureBuilt();
            var prefab = PortalGunFamily.Prefab(kind);
            if (prefab == null) { Plugin.Log.LogWarning($"F8: the {PortalGunFamily.PrefabName(kind)} prefab is not available"); return; }

            var t = player.transform;
            // A player at the origin facing +z gets the item at (0, 1.4, 1.2), and
            // LookRotation(t.right) turns the item's forward axis toward the player's right.
            var pos = t.position + Vector3.up * 1.4f + t.forward * 1.2f;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(t.right));
            // Spawning happens before the drop and before the ObjectId is read, so the object is
            // already networked when GiveLocal gets its id.
            nm.ServerManager.Spawn(go);
            // The drop vector is 0.3 forward plus 0.3 up, which tosses the item gently ahead of
            // the player.
            go.GetComponent<ItemBehaviour>().DispenserDrop(t.forward * 0.3f + Vector3.up * 0.3f);
            if (inHand)
                ModeClient.GiveLocal(go.GetComponent<NetworkObject>().ObjectId, true);
            Plugin.Log.LogInfo($"F8: spawned a {PortalGunFamily.PrefabName(kind)} at {pos:F1}{(inHand ? ", into the player's hands" : "")}");
        }
    }
}
