// Stand-in for the game's managers: rounds (Takes), pause/log, teams, settings, maps, sounds, input and the lobby (plain).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Object;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Runs a take loop and the shared game state around it. StartRound bumps a generation counter,
/// spawns every client in player-id order at spawn points taken in turn (or along x when there are
/// none), and marks them alive. A death counts only if it carries the current generation and the
/// player is still alive. Once at most one team is left alive, WaitForDraw waits 2 seconds, then
/// picks a result. If anyone is alive, their team wins. Otherwise the draw is every player who died
/// within drawWindow of the last death, and it still counts as a win if all of them share one team.
/// The result adds a point, writes the log and, 4 seconds later, starts the next take. The other
/// classes set a static Instance in Awake and hold plain state: teams default to the player id,
/// keys and mouse buttons are polled straight from fixed bindings, and the lobby tracks its id and
/// current map.
/// </summary>
public struct Death
{
    public int PlayerId;
    public float TimeOfDeath;
}

public class GameManager : NetworkBehaviour
{
    public static GameManager Instance;
    public List<int> alivePlayers = new List<int>();
    public float drawWindow = 0.5f;
    private List<Death> recentDeaths = new List<Death>();
    private Coroutine waitForDrawCoroutine;
    private uint currentTakeGeneration;
    private bool roundWasWon;

    public uint sync___get_value_currentTakeGeneration() => currentTakeGeneration;
    public void sync___set_value_currentTakeGeneration(uint value, bool asServer) => currentTakeGeneration = value;
    public bool sync___get_value_roundWasWon() => roundWasWon;
    public void sync___set_value_roundWasWon(bool value, bool asServer) => roundWasWon = value;

    private void Awake() => Instance = this;

    public int[] GetConnectedTeams()
    {
        ScoreManager scores = ScoreManager.Instance;
        return ClientInstance.playerInstances.Keys.Select(id => scores != null ? scores.GetTeamId(id) : id).Distinct().OrderBy(t => t).ToArray();
    }

    public void StartRound()
    {
        PauseManager.BetweenRounds = true;
        PauseManager.RaiseBeforeSpawn();
        sync___set_value_currentTakeGeneration(currentTakeGeneration + 1, true);
        sync___set_value_roundWasWon(false, true);
        alivePlayers.Clear();
        recentDeaths.Clear();
        SpawnPoint[] points = FindObjectsOfType<SpawnPoint>();
        int n = 0;
        foreach (ClientInstance client in ClientInstance.playerInstances.Values.OrderBy(c => c.PlayerId).ToList())
        {
            PlayerManager manager = client != null ? client.GetComponent<PlayerManager>() : null;
            if (manager == null) continue;
            Transform at = points.Length > 0 ? points[n % points.Length].transform : null;
            Vector3 position = at != null ? at.position : new Vector3(n * 3f, 1f, 0f);
            Quaternion rotation = at != null ? at.rotation : Quaternion.identity;
            int team = ScoreManager.Instance != null ? ScoreManager.Instance.GetTeamId(client.PlayerId) : client.PlayerId;
            manager.SpawnPlayer(client.PlayerId, team, position, rotation);
            alivePlayers.Add(client.PlayerId);
            n++;
        }
        ObserversRoundSpawn();
    }

    public void ObserversRoundSpawn() => RpcLogic___ObserversRoundSpawn_1480387414();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___ObserversRoundSpawn_1480387414()
    {
        if (PauseManager.Instance != null) PauseManager.Instance.onEndRoundScreen = false;
        foreach (FirstPersonController body in FindObjectsOfType<FirstPersonController>()) body.SetRoundStarted(true);
        PauseManager.BetweenRounds = false;
        if (PauseManager.Instance != null && PauseManager.Instance.startMatchClip != null && SoundManager.Instance != null)
            SoundManager.Instance.PlaySound(PauseManager.Instance.startMatchClip);
        PauseManager.RaiseRoundStarted();
    }

    public void PlayerDied(int playerId, uint spawnGeneration) => RecordPlayerDeath(playerId, spawnGeneration);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RecordPlayerDeath(int playerId, uint spawnGeneration)
    {
        if (spawnGeneration != currentTakeGeneration || !alivePlayers.Remove(playerId)) return;
        recentDeaths.Add(new Death { PlayerId = playerId, TimeOfDeath = Time.time });
        ScoreManager scores = ScoreManager.Instance;
        int aliveTeams = alivePlayers.Select(id => scores != null ? scores.GetTeamId(id) : id).Distinct().Count();
        if (aliveTeams <= 1 && waitForDrawCoroutine == null) waitForDrawCoroutine = StartCoroutine(WaitForDraw());
    }

    private IEnumerator WaitForDraw()
    {
        yield return new WaitForSeconds(2f);
        ScoreManager scores = ScoreManager.Instance;
        int winner = -1;
        int[] draw = new int[0];
        if (alivePlayers.Count > 0) winner = scores != null ? scores.GetTeamId(alivePlayers[0]) : alivePlayers[0];
        else if (recentDeaths.Count > 0)
        {
            float last = recentDeaths.Max(d => d.TimeOfDeath);
            draw = recentDeaths.Where(d => d.TimeOfDeath >= last - drawWindow).Select(d => d.PlayerId).Distinct().ToArray();
            int[] teams = draw.Select(id => scores != null ? scores.GetTeamId(id) : id).Distinct().ToArray();
            if (teams.Length == 1) winner = teams[0];
        }
        AchievementTakeResult(winner, draw);
        yield return new WaitForSeconds(4f);
        waitForDrawCoroutine = null;
        StartRound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AchievementTakeResult(int winningTeamId, int[] drawPlayers) => RpcLogic___AchievementTakeResult_2430291472(winningTeamId, drawPlayers);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___AchievementTakeResult_2430291472(int winningTeamId, int[] drawPlayers)
    {
        sync___set_value_roundWasWon(true, true);
        PauseManager.BetweenRounds = true;
        ScoreManager scores = ScoreManager.Instance;
        if (winningTeamId >= 0 && scores != null) scores.AddPoint(winningTeamId);
        PauseManager pause = PauseManager.Instance;
        if (pause == null) return;
        pause.onEndRoundScreen = true;
        string Names(IEnumerable<int> ids) => string.Join(", ", ids.Select(id => ClientInstance.playerInstances.TryGetValue(id, out ClientInstance c) && c != null ? c.PlayerNameTag : "?"));
        if (alivePlayers.Count > 0) pause.WriteLog(Names(alivePlayers) + " won the take");
        else pause.WriteLog(drawPlayers != null && drawPlayers.Length > 0 ? "A draw happened between " + Names(drawPlayers) : "A draw happened");
    }
}

public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public static event Action OnBeforeSpawn;
    public static event Action OnRoundStarted;
    public static bool BetweenRounds;
    public bool pause, chatting, inMainMenu, inVictoryMenu, onEndRoundScreen;
    public TMP_Text minimalistHealthText;
    public string selfNameLogColor = "FFD700";
    public AudioClip genericMenuClip, pressMenuClip;
    [SerializeField] internal AudioClip startMatchClip;
    public readonly List<string> log = new List<string>();

    private void Awake() => Instance = this;

    public static void RaiseBeforeSpawn() => OnBeforeSpawn?.Invoke();
    public static void RaiseRoundStarted() => OnRoundStarted?.Invoke();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteLog(string text)
    {
        text = ClientInstance.ReplaceAllPlayerNameTags(text);
        log.Add(text);
        Debug.Log("[game log] " + text);
    }

    public void WriteOfflineLog(string text) => WriteLog(text);
}

public class ScoreManager : NetworkBehaviour
{
    public static ScoreManager Instance;
    private readonly Dictionary<int, int> teamOf = new Dictionary<int, int>();
    private readonly Dictionary<int, int> points = new Dictionary<int, int>();

    private void Awake() => Instance = this;

    public void SetTeam(int playerId, int teamId) => teamOf[playerId] = teamId;
    public int GetTeamId(int playerId) => teamOf.TryGetValue(playerId, out int team) ? team : playerId;
    public List<int> GetPlayerIdsForTeam(int teamId)
    {
        List<int> ids = ClientInstance.playerInstances.Keys.Where(id => GetTeamId(id) == teamId).ToList();
        ids.Sort();
        return ids;
    }
    public void AddPoint(int teamId) => points[teamId] = GetPoints(teamId) + 1;
    public int GetPoints(int teamId) => points.TryGetValue(teamId, out int p) ? p : 0;
}

public class Settings : MonoBehaviour
{
    public static Settings Instance;
    public FirstPersonController localPlayer;
    public float normalFovValue = 90f;
    public bool inverseFireBinding, isFullscreen, reduceVFX;
    public int headshots, bodyshots;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseHeadshotsAmount() => headshots++;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseBodyshotsAmount() => bodyshots++;
}

public class SceneMotor : MonoBehaviour
{
    public static SceneMotor Instance;
    public bool testMap;
    private void Awake() => Instance = this;
}

[Serializable]
public class Map
{
    public int index;
    public string mapName;
    public bool isAltMap, isDlcExclusive, isUnlocked = true;
}

public class MapsManager : MonoBehaviour
{
    public static MapsManager Instance;
    public Map[] allMaps = new Map[0];
    public Dictionary<string, Map> allMapsDict = new Dictionary<string, Map>();
    public bool inExplorationMap;
    private void Awake() => Instance = this;

    public void SetMaps(params string[] names)
    {
        allMaps = names.Select((n, i) => new Map { index = i, mapName = n }).ToArray();
        allMapsDict = allMaps.ToDictionary(m => m.mapName);
    }
}

[Serializable]
public class ProgressInstance
{
    public int index, xpToUnlock;
    public bool dlcExlusive;
    public string[] maps = new string[0];
}

public class ProgressManager : MonoBehaviour
{
    public static ProgressManager Instance;
    public ProgressInstance[] instances = new ProgressInstance[0];
    private void Awake() => Instance = this;
}

public class PlaylistPreset : UnityEngine.Object
{
    public string Name;
    public bool IsDlcExclusive;
    public string[] Maps = new string[0];
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    private AudioSource source;
    private void Awake()
    {
        Instance = this;
        source = GetComponent<AudioSource>() ?? gameObject.AddComponent<AudioSource>();
    }
    public void PlaySound(AudioClip clip) { if (clip != null) source.PlayOneShot(clip); }
}

public class Crosshair : MonoBehaviour
{
    public static Crosshair Instance;
    private void Awake() => Instance = this;
}

public class FirstToWinsText : MonoBehaviour
{
    public int rounds = 5;
}

public class PlayerControls
{
    public readonly InputActionAsset asset = new InputActionAsset();
    public readonly PlayerActions Player;

    public struct PlayerActions
    {
        public InputAction Move, Look, Jump, Run, Crouch, MoveUp, LeanLeft, LeanRight, Fire1, Fire2, Interact, Drop;
    }

    public PlayerControls()
    {
        InputActionMap map = asset.AddActionMap("Player");
        InputAction move = map.AddAction("Move", InputActionType.Value);
        move.AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
        Player = new PlayerActions
        {
            Move = move,
            Look = map.AddAction("Look", InputActionType.Value, "<Mouse>/delta"),
            Jump = map.AddAction("Jump", InputActionType.Button, "<Keyboard>/space"),
            Run = map.AddAction("Run", InputActionType.Button, "<Keyboard>/leftShift"),
            Crouch = map.AddAction("Crouch", InputActionType.Button, "<Keyboard>/leftCtrl"),
            MoveUp = map.AddAction("MoveUp", InputActionType.Button, "<Keyboard>/space"),
            LeanLeft = map.AddAction("LeanLeft", InputActionType.Button, "<Keyboard>/z"),
            LeanRight = map.AddAction("LeanRight", InputActionType.Button, "<Keyboard>/c"),
            Fire1 = map.AddAction("Fire1", InputActionType.Button, "<Mouse>/leftButton"),
            Fire2 = map.AddAction("Fire2", InputActionType.Button, "<Mouse>/rightButton"),
            Interact = map.AddAction("Interact", InputActionType.Button, "<Keyboard>/e"),
            Drop = map.AddAction("Drop", InputActionType.Button, "<Keyboard>/q"),
        };
        foreach (InputAction action in map.actions) action.Enable();
    }

    private static ButtonControl Control(InputBinding binding)
    {
        string path = binding.effectivePath;
        if (string.IsNullOrEmpty(path) || binding.isComposite) return null;
        InputDevice device = path.StartsWith("<Mouse>") ? Mouse.current : path.StartsWith("<Keyboard>") ? (InputDevice)Keyboard.current : null;
        return device != null ? InputControlPath.TryFindControl(device, path) as ButtonControl : null;
    }

    // Whether a binding of the action (or of the named composite part) is held, or went down this frame.
    public static bool Held(InputAction action, string part = null) => Any(action, part, false);
    public static bool Pressed(InputAction action, string part = null) => Any(action, part, true);

    private static bool Any(InputAction action, string part, bool edge)
    {
        if (action == null || !action.enabled) return false;
        foreach (InputBinding binding in action.bindings)
        {
            if (part != null && binding.name != part) continue;
            ButtonControl control = Control(binding);
            if (control != null && (edge ? control.wasPressedThisFrame : control.isPressed)) return true;
        }
        return false;
    }
}

public static class InputManager
{
    public static PlayerControls inputActions = new PlayerControls();
}

public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public bool inSteamLobby, isInExplorationMap;
    public ulong CurrentLobbyID;
    public List<CSteamID> players = new List<CSteamID>();
    public Toggle midMatchJoiningToggle, enemyOutlineToggle, friendlyFireToggle;
    public string currentMap = "";

    private void Awake() => Instance = this;

    public void EnterLobby(ulong lobbyId, params CSteamID[] members)
    {
        CurrentLobbyID = lobbyId;
        inSteamLobby = lobbyId != 0;
        players = new List<CSteamID>(members);
    }

    public void JoinLobby(CSteamID lobby)
    {
        CurrentLobbyID = lobby.m_SteamID;
        inSteamLobby = CurrentLobbyID != 0;
    }

    public void MarkInMap(string map)
    {
        currentMap = map;
        isInExplorationMap = true;
        if (MapsManager.Instance != null) MapsManager.Instance.inExplorationMap = true;
    }

    public void EnterExplorationMap(string map)
    {
        MarkInMap(map);
        SceneManager.LoadScene(map);
    }

    public void LeaveMatch()
    {
        currentMap = "";
        isInExplorationMap = false;
        if (MapsManager.Instance != null) MapsManager.Instance.inExplorationMap = false;
        SceneManager.LoadScene("MainMenu");
    }
}
