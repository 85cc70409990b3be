/*
 * Binds the developer settings for a local two-copy session. Only when LocalTransport is on at
 * Init does it patch the FishySteamworks transport and two name RPCs with Harmony. Before each
 * StartConnection, a prefix rewrites the transport's private fields through reflection to a
 * localhost setup without peer-to-peer on the set port, then pushes fake send lag and loss into
 * Steam's global networking config. A postfix widens four-byte address results to sixteen bytes,
 * and the name postfixes assign each player a name by player ID. A hidden persistent object keeps
 * the window out of full screen, and the debug commands report ping and pass a lobby ID between
 * copies through a temp file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

using BepInEx.Configuration;

using FishNet.Managing.Timing;

using FishySteamworks;

using HarmonyLib;

using Steamworks;

using UnityEngine;

namespace PortalGun
{
    // Developer-only test switch: runs the client-server transport over localhost instead of
    // Steam's peer-to-peer sockets (PeerToPeer=false), with a distinct player name per player
    // ID, so two game copies on one PC plus one Steam account make a real two-player session.
    //
    // - The client address is the loopback address written as a number; GetIPBytes's 4-byte
    //   results are repacked as IPv4-mapped IPv6 addresses ("::ffff:a.b.c.d").
    // - The server binds to exactly 127.0.0.1.
    // - Each copy is kept out of full screen, so both windows can be used side by side.
    internal static class LocalTwoPlayer
    {
        private const string Section = "Dev two player";
        private const string Loopback = "2130706433";
        private const string LoopbackBind = "127.0.0.1";
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _port;
        private static ConfigEntry<string> _names;
        private static ConfigEntry<int> _latencyMs;
        private static ConfigEntry<float> _lossPercent;

        /// <summary>
        /// Path.GetTempPath is per user, so copies run by the same user share this file.
        /// </summary>
        private static string LobbyFile => Path.Combine(Path.GetTempPath(), "straftat-local-lobby.txt");

        /// <summary>
        /// All five entries are bound even when the tool is off, so they show in the config file.
        /// The patches are applied only when LocalTransport is on, which is why a change needs a
        /// restart.
        /// </summary>
        public static void Init(ConfigFile config, Harmony harmony)
        {
            _enabled = config.Bind(
                Section,
                "LocalTransport",
                false,
                "Developer tool. Two copies of the game on one PC and one Steam account connect over localhost instead of Steam's peer-to-peer network. Both copies need it on; nobody else can join. Takes effect on the next game start.");
            _port = config.Bind(
                Section,
                "Port",
                7790,
                "The UDP port the host listens on with LocalTransport.");
            _names = config.Bind(
                Section,
                "PlayerNames",
                "P1,P2,P3,P4",
                "With LocalTransport: the names players are shown by, in join order (the host first), separated by commas. Otherwise both copies show the one Steam name.");
            _latencyMs = config.Bind(
                Section,
                "LatencyMs",
                0,
                "With LocalTransport: milliseconds added to everything this copy sends (Steam's fake lag). Set it on both copies for a round trip of twice this. The host's own player is never delayed.");
            _lossPercent = config.Bind(
                Section,
                "PacketLossPercent",
                0f,
                "With LocalTransport: percent of this copy's packets dropped (0-100). Reliable messages are resent, so on those it shows as extra delay.");

            if (!_enabled.Value)
            {
                return;
            }

            // The explicit parameter type picks the StartConnection(bool) overload, and the prefix
            // runs on both server and client starts.
            harmony.Patch(AccessTools.Method(typeof(FishySteamworks.FishySteamworks), nameof(FishySteamworks.FishySteamworks.StartConnection), new[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(LocalTwoPlayer), nameof(BeforeStartConnection)));
            harmony.Patch(AccessTools.Method(typeof(CommonSocket), "GetIPBytes"),
                postfix: new HarmonyMethod(typeof(LocalTwoPlayer), nameof(AfterGetIPBytes)));
            var nameSetPostfix = new HarmonyMethod(typeof(LocalTwoPlayer), nameof(AfterNameSet));
            // Both name RPC handlers share one postfix, so a name set by either is overwritten
            // afterwards with the configured one.
            harmony.Patch(AccessTools.Method(typeof(ClientInstance), "RpcLogic___AddNewPlayer_2166193949"),
                postfix: nameSetPostfix);
            harmony.Patch(AccessTools.Method(typeof(ClientInstance), "RpcLogic___UpdateNameGradientClient_3316948804"),
                postfix: nameSetPostfix);

            // One persistent watcher keeps this copy windowed; the saved setting is never written.
            var watcher = new GameObject("LocalTwoPlayerWindow")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            // DontDestroyOnLoad keeps the watcher across scene loads, and HideAndDontSave keeps it
            // out of the hierarchy and unsaved.
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            watcher.AddComponent<StayWindowed>();

            Plugin.Log.LogInfo($"Local two player: on, localhost port {_port.Value}");
        }

        /// <summary>
        /// Harmony passes the transport as __instance and the original's server argument by name.
        /// The fields written here are in place before the original method runs.
        /// </summary>
        private static void BeforeStartConnection(FishySteamworks.FishySteamworks __instance, bool server)
        {
            PeerToPeer.SetValue(__instance, false);
            // The int setting is cast to ushort, so a value outside 0 to 65535 wraps.
            Port.SetValue(__instance, (ushort) _port.Value);
            BindAddress.SetValue(__instance, LoopbackBind);
            ClientAddress.SetValue(__instance, Loopback);
            Plugin.Log.LogInfo($"Local two player: starting the {(server ? "server" : "client")} on localhost port {_port.Value}");
            // Runs on every server or client start, so changed lag settings take effect on the
            // next connection.
            ApplyLag();
        }

        // Fake lag through Steam's own networking settings. Both values are applied on every
        // start; the defaults are zero, so off costs nothing.
        private static void ApplyLag()
        {
            // Negative latency becomes 0 and loss is clamped to 0-100, so -5 ms gives 0 and 150%
            // gives 100.
            int latency = Math.Max(0, _latencyMs.Value);
            float loss = Math.Max(0f, Math.Min(100f, _lossPercent.Value));
            // latency stays an int and loss a float, so each boxed value matches the Int32 or
            // Float type Steam is told to read.
            bool lagApplied = SteamConfig(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLag_Send, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, latency);
            bool lossApplied = SteamConfig(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_FakePacketLoss_Send, ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Float, loss);
            if (!lagApplied || !lossApplied)
            {
                Plugin.Log.LogWarning($"Local two player: Steam refused the fake lag (lag {lagApplied}, loss {lossApplied})");
            }
            else if (latency > 0 || loss > 0f)
            {
                Plugin.Log.LogInfo($"Local two player: lag on what this copy sends: {latency} ms, {loss:0.#}% lost");
            }
        }

        private static bool SteamConfig(ESteamNetworkingConfigValue what, ESteamNetworkingConfigDataType type, object value)
        {
            // The boxed value is pinned so Steam can read it through a pointer.
            var handle = GCHandle.Alloc(value, GCHandleType.Pinned);
            try
            {
                // Global scope with a zero connection handle applies to every connection. The
                // pinned address is valid only until Free runs in finally.
                return SteamNetworkingUtils.SetConfigValue(what, ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero, type, handle.AddrOfPinnedObject());
            }
            finally { handle.Free(); }
        }

        private static void AfterNameSet(ClientInstance __instance)
        {
            // Names are indexed by PlayerId from 0, so id 0 gets the first entry. A missing or
            // blank entry falls back to P plus id+1, so id 4 with four names becomes P5.
            string[] names = _names.Value.Split(',');
            int id = __instance.PlayerId;
            string name = id >= 0 && id < names.Length && names[id].Trim().Length > 0 ? names[id].Trim() : $"P{id + 1}";
            // Both the player name and the GameObject name are replaced.
            __instance.PlayerName = name;
            __instance.name = name;
        }

        /// <summary>
        /// ref lets the postfix replace the returned array. Only four-byte results change: bytes 10
        /// and 11 become 255, the four IPv4 bytes go to 12 through 15, and the first ten stay zero.
        /// Null or other lengths pass through.
        /// </summary>
        private static void AfterGetIPBytes(ref byte[] __result)
        {
            if (__result == null || __result.Length != 4)
            {
                return;
            }
            // ::ffff:a.b.c.d
            byte[] mapped = new byte[16];
            mapped[10] = 255;
            mapped[11] = 255;
            Array.Copy(__result, 0, mapped, 12, 4);
            __result = mapped;
        }

        // The client's round trip to the host.
        internal static string DebugPing()
        {
            TimeManager time = FishNet.InstanceFinder.TimeManager;
            if (time == null || !FishNet.InstanceFinder.IsClient)
            {
                return "error: not connected";
            }
            // A host is both server and client, so it passes the first check and gets this error
            // instead.
            if (FishNet.InstanceFinder.IsServer)
            {
                return "error: the host's own player has no round trip (run it on the client)";
            }
            return $"ok round trip {time.RoundTripTime} ms";
        }

        // Writes the current lobby ID to a temp file, for local-join in the other copy.
        internal static string DebugLobby()
        {
            // _enabled is null before Init runs, and that counts as off.
            if (_enabled == null || !_enabled.Value)
            {
                return "error: [Dev two player] LocalTransport is off";
            }
            var lobby = SteamLobby.Instance;
            // A lobby ID of 0 counts as no lobby.
            if (lobby == null || !lobby.inSteamLobby || lobby.CurrentLobbyID == 0)
            {
                return "error: not in a lobby";
            }
            // Overwrites any ID left by an earlier call.
            File.WriteAllText(LobbyFile, lobby.CurrentLobbyID.ToString());
            return $"ok lobby {lobby.CurrentLobbyID} players {lobby.players.Count} (written to {LobbyFile})";
        }

        // Joins the lobby given as the argument, or without one the lobby local-lobby wrote.
        internal static string DebugJoin(string arg)
        {
            if (_enabled == null || !_enabled.Value)
            {
                return "error: [Dev two player] LocalTransport is off";
            }
            if (SteamLobby.Instance == null)
            {
                return "error: no SteamLobby";
            }
            // An empty argument reads the trimmed file text if the file exists. Otherwise it falls
            // through to the parse check and gets the error.
            if (arg.Length == 0 && File.Exists(LobbyFile))
            {
                arg = File.ReadAllText(LobbyFile).Trim();
            }
            // Anything but a nonzero unsigned 64-bit number is rejected before JoinLobby is
            // called.
            if (!ulong.TryParse(arg, out var id) || id == 0)
            {
                return "error: local-join needs a lobby ID (run local-lobby on the host first)";
            }
            SteamLobby.Instance.JoinLobby(new CSteamID(id));
            return $"ok joining lobby {id}";
        }

        /// <summary>
        /// Private transport fields are located by name once, and BeforeStartConnection writes
        /// through them.
        /// </summary>
        private static readonly FieldInfo PeerToPeer = AccessTools.Field(typeof(FishySteamworks.FishySteamworks), "_peerToPeer");
        private static readonly FieldInfo Port = AccessTools.Field(typeof(FishySteamworks.FishySteamworks), "_port");
        private static readonly FieldInfo BindAddress = AccessTools.Field(typeof(FishySteamworks.FishySteamworks), "_serverBindAddress");
        private static readonly FieldInfo ClientAddress = AccessTools.Field(typeof(FishySteamworks.FishySteamworks), "_clientAddress");

        // Turns full screen off whenever the game's settings switch it on.
        private sealed class StayWindowed : MonoBehaviour
        {
            /// <summary>
            /// Checks every frame and steps in only when the game's setting says full screen.
            /// </summary>
            private void Update()
            {
                Settings settings = Settings.Instance;
                if (settings == null || !settings.isFullscreen)
                {
                    return;
                }
                // Clearing the in-memory flag stops this branch on the next frame, so the log
                // appears once for each switch to full screen.
                settings.isFullscreen = false;
                if (Screen.fullScreen)
                {
                    Screen.fullScreen = false;
                }
                Plugin.Log.LogInfo("Local two player: full screen off for this test copy (the saved setting is unchanged)");
            }
        }
    }
}
