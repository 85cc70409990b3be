// The start: stands in for the game and BepInEx, which load the plug-in. It lays out the game folder, creates the
// plug-in as BepInEx does, loads a plain map with two players, starts a round and runs frames at a fixed step.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using FishNet;
using FishNet.Managing;
using PortalGun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class Start
{
    public const float Step = 1f / 60f;
    public const string Map = "Arena";
    public static string Folder { get; private set; }

    public static int Main(string[] args)
    {
        string folder = "game";
        float seconds = -1f;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--seconds" && i + 1 < args.Length) seconds = float.Parse(args[++i], CultureInfo.InvariantCulture);
            else folder = args[i];
        }
        Boot(folder);
        Run(seconds, true);
        return 0;
    }

    /// The game folder, the loader and the plug-in, the network session, then the map with two players and a round.
    public static void Boot(string folder)
    {
        Folder = Path.GetFullPath(folder);
        foreach (string dir in new[] { "BepInEx", "BepInEx/config", "BepInEx/plugins" })
            Directory.CreateDirectory(Path.Combine(Folder, dir));
        Paths.SetRoot(Folder);
        Application.dataPath = Path.Combine(Folder, "Game_Data");
        Application.persistentDataPath = Path.Combine(Folder, "persistent");

        GameObject loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<Plugin>();

        GameObject network = new GameObject("NetworkManager");
        Object.DontDestroyOnLoad(network);
        network.AddComponent<NetworkManager>();
        network.AddComponent<FishySteamworks.FishySteamworks>();
        GameObject events = new GameObject("EventSystem");
        Object.DontDestroyOnLoad(events);
        events.AddComponent<EventSystem>();
        events.AddComponent<InputSystemUIInputModule>();

        SceneManager.RegisterScene("MainMenu", () => GameScene.BuildMainMenu(Map));
        SceneManager.RegisterScene(Map, LoadMap);
        InstanceFinder.ServerManager.StartConnection();
        InstanceFinder.ClientManager.StartConnection();
        SceneManager.LoadScene(Map);
    }

    static void LoadMap()
    {
        GameScene.Build(Map);
        GameScene.AddPlayer(InstanceFinder.ClientManager.Connection, 0, "Host");
        GameScene.AddPlayer(InstanceFinder.ServerManager.ConnectClient(), 1, "Guest");
        GameScene.OpenLobby();
        GameScene.StartRound();
    }

    /// Frames at the fixed step for the given seconds, or until the start is stopped when none is given; paced, they keep
    /// to the wall clock as the game does.
    public static void Run(float seconds, bool paced = false)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (float t = 0f; seconds < 0f || t < seconds; t += Step)
        {
            EngineLoop.Frame(Step);
            int ahead = (int)((t + Step - clock.Elapsed.TotalSeconds) * 1000);
            if (paced && ahead > 0) System.Threading.Thread.Sleep(ahead);
        }
    }
}
