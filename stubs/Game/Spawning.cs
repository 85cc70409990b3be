// Stand-in for the game's weapon tables, map spawners, items on the floor and the weapon menus (plain).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Weapon prefabs under the RandomWeapons resource folder are loaded into a name-sorted array with
/// name and index lookups, and each name gets a default WeaponData entry (weight 10, spawnable)
/// unless it already has one. On the server, each spawner waits until its last item is taken, runs
/// a countdown, and then picks a prefab. The prefab is the spawner's own when it has one and
/// randomising is off. Otherwise it is a weighted draw from the list the randomisation menu last
/// pushed through SyncRandomSettings, or from all weaponInfo when nothing was pushed. For example,
/// weights 10 and 30 give a roll of 0 to 39, and a roll of 15 drops to 5 and then to -25, so the
/// second weapon is picked. Before placing the prefab half a unit along the spawner's up axis, the
/// spawner applies the selected preset's swaps, which ApplyPreset rebuilds from the rules for the
/// current map and for "*", with later rules overwriting earlier ones for the same precursor name.
/// </summary>
[Serializable]
public class WeaponData
{
    public string WeaponName;
    public uint SpawnChance = 10;
    public bool IsSpawnable = true;
}

public class SpawnerManager : NetworkBehaviour
{
    public static SpawnerManager Instance;
    public static GameObject[] AllWeapons;
    public static Dictionary<string, GameObject> NameToWeaponDict = new Dictionary<string, GameObject>();
    public static Dictionary<string, int> NameToIndexDict = new Dictionary<string, int>();
    public static Dictionary<string, WeaponData> weaponInfo = new Dictionary<string, WeaponData>();
    public Dictionary<string, string> Swaps = new Dictionary<string, string>();
    private bool randomiseWeapons;
    private List<WeaponData> pool = new List<WeaponData>();
    private uint poolWeight;

    public bool sync___get_value_randomiseWeapons() => randomiseWeapons;
    public void sync___set_value_randomiseWeapons(bool value, bool asServer) => randomiseWeapons = value;

    private void Awake()
    {
        Instance = this;
        PopulateAllWeapons();
        ApplyPreset(WeaponRemapper.SelectedPreset, SteamLobby.Instance != null ? SteamLobby.Instance.currentMap : "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PopulateAllWeapons()
    {
        AllWeapons = Resources.LoadAll<GameObject>("RandomWeapons").Where(w => w != null).OrderBy(w => w.name, StringComparer.Ordinal).ToArray();
        NameToWeaponDict.Clear();
        NameToIndexDict.Clear();
        for (int i = 0; i < AllWeapons.Length; i++)
        {
            string name = AllWeapons[i].name;
            NameToWeaponDict[name] = AllWeapons[i];
            NameToIndexDict[name] = i;
            if (!weaponInfo.ContainsKey(name)) weaponInfo[name] = new WeaponData { WeaponName = name };
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncRandomSettings(IEnumerable<WeaponData> weaponData, uint totalWeight)
    {
        pool = weaponData != null ? weaponData.ToList() : new List<WeaponData>();
        poolWeight = totalWeight;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject GetRandomSpawnableWeapon()
    {
        List<WeaponData> from = pool.Count > 0 ? pool : weaponInfo.Values.ToList();
        List<WeaponData> spawnable = from.Where(d => d.IsSpawnable && d.SpawnChance > 0 && NameToWeaponDict.ContainsKey(d.WeaponName)).ToList();
        uint total = 0;
        foreach (WeaponData d in spawnable) total += d.SpawnChance;
        if (total == 0) return null;
        int roll = UnityEngine.Random.Range(0, (int)total);
        foreach (WeaponData d in spawnable)
        {
            roll -= (int)d.SpawnChance;
            if (roll < 0) return NameToWeaponDict[d.WeaponName];
        }
        return NameToWeaponDict[spawnable[spawnable.Count - 1].WeaponName];
    }

    public GameObject Swapped(GameObject prefab)
    {
        if (prefab == null || Swaps == null || !Swaps.TryGetValue(prefab.name, out string to)) return prefab;
        return NameToWeaponDict.TryGetValue(to, out GameObject swapped) && swapped != null ? swapped : prefab;
    }

    public void ApplyPreset(WeaponRemapPreset preset, string mapName)
    {
        Swaps = new Dictionary<string, string>();
        if (preset == null) return;
        foreach (WeaponRemapMap map in preset.Maps)
            if (map != null && (map.MapString == "*" || map.MapString == mapName))
                foreach (WeaponRemap rule in map.WeaponRemaps)
                    if (rule != null && !string.IsNullOrEmpty(rule.Precursor)) Swaps[rule.Precursor] = rule.Result;
    }
}

public abstract class Spawner : NetworkBehaviour
{
    public float CountdownTimer;
    [SerializeField] private float weaponRespawnTimeInSeconds = 10f;
    protected ItemBehaviour spawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void Update()
    {
        if (!IsServer) return;
        if (spawned != null) { if (!spawned.isTaken) return; spawned = null; CountdownTimer = weaponRespawnTimeInSeconds; }
        if (CountdownTimer > 0f) { CountdownTimer -= Time.deltaTime; return; }
        CountdownTimer = weaponRespawnTimeInSeconds;
        Spawn();
    }

    public abstract void Spawn();

    protected ItemBehaviour Put(GameObject prefab)
    {
        if (prefab == null) return null;
        if (SpawnerManager.Instance != null) prefab = SpawnerManager.Instance.Swapped(prefab);
        GameObject go = Object.Instantiate(prefab, transform.position + transform.up * 0.5f, transform.rotation);
        go.name = prefab.name;
        go.SetActive(true);
        if (InstanceFinder.ServerManager != null) InstanceFinder.ServerManager.Spawn(go);
        spawned = go.GetComponent<ItemBehaviour>();
        return spawned;
    }
}

public class ItemSpawner : Spawner
{
    public GameObject itemToSpawn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Spawn()
    {
        SpawnerManager manager = SpawnerManager.Instance;
        GameObject prefab = manager != null && (itemToSpawn == null || manager.sync___get_value_randomiseWeapons()) ? manager.GetRandomSpawnableWeapon() : itemToSpawn;
        Put(prefab);
    }
}

public class WeaponDropper : Spawner
{
    public GameObject[] itemsToSpawn = new GameObject[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Spawn()
    {
        SpawnerManager manager = SpawnerManager.Instance;
        GameObject prefab = manager != null && (itemsToSpawn.Length == 0 || manager.sync___get_value_randomiseWeapons())
            ? manager.GetRandomSpawnableWeapon()
            : itemsToSpawn[UnityEngine.Random.Range(0, itemsToSpawn.Length)];
        Put(prefab);
    }
}

public class ItemBehaviour : NetworkBehaviour
{
    public string weaponName = "";
    public GameObject rootObject;
    public bool aimWeapon = true;
    public float aimFOV = 50f;
    public int aimIndex, camChildIndex;
    public Transform gripLeft, gripRight;
    public bool isTaken;
    [SerializeField] private GameObject aimCrosshair;
    private bool alreadyPlayed;
    private Rigidbody body;
    private AudioSource audio;
    public AudioClip landClip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        audio = GetComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        isTaken = rootObject != null;
        if (isTaken) { alreadyPlayed = false; return; }
        if (alreadyPlayed || body == null || body.isKinematic) return;
        if (body.velocity.sqrMagnitude < 0.01f && Physics.Raycast(transform.position, Vector3.down, out RaycastHit _, 0.6f, Physics.DefaultRaycastLayers))
        {
            alreadyPlayed = true;
            if (audio != null && landClip != null) audio.PlayOneShot(landClip);
        }
    }

    public void DispenserDrop(Vector3 force)
    {
        if (body == null) body = GetComponent<Rigidbody>();
        if (body == null) return;
        body.isKinematic = false;
        body.velocity = force;
    }
}

[Serializable]
public class WeaponRemap
{
    public string Precursor, Result;
}

[Serializable]
public class WeaponRemapMap
{
    public string MapString = "*";
    public List<WeaponRemap> WeaponRemaps = new List<WeaponRemap>();
}

[Serializable]
public class WeaponRemapPreset
{
    public string Name = "";
    public List<WeaponRemapMap> Maps = new List<WeaponRemapMap>();
}

public interface ISaveable
{
    object CaptureState();
    void RestoreState(object state);
}

public class SaveableEntity : MonoBehaviour
{
    public string id = "";
}

public class WeaponRemapper : MonoBehaviour, ISaveable
{
    public static WeaponRemapPreset SelectedPreset;
    public GameObject helpScreen;
    [SerializeField] private List<WeaponRemapPreset> _weaponRemaps = new List<WeaponRemapPreset>();
    [SerializeField] private RectTransform presetParent, selectorParent, mapParent;
    [SerializeField] private WeaponRemapperSelector weaponRemapperSelectorTemplate;
    [SerializeField] private WeaponRemapperPresetUI presetTemplate;
    [SerializeField] private TMP_Text selectedPresetText, selectedMapText;

    public void SetParts(RectTransform presets, RectTransform selectors, RectTransform maps, WeaponRemapperSelector selectorTemplate,
        WeaponRemapperPresetUI presetUiTemplate, TMP_Text presetText, TMP_Text mapText)
    {
        presetParent = presets; selectorParent = selectors; mapParent = maps;
        weaponRemapperSelectorTemplate = selectorTemplate; presetTemplate = presetUiTemplate;
        selectedPresetText = presetText; selectedMapText = mapText;
    }

    public void AddPreset(WeaponRemapPreset preset)
    {
        if (preset == null || _weaponRemaps.Contains(preset)) return;
        _weaponRemaps.Add(preset);
        if (presetParent == null || presetTemplate == null) return;
        WeaponRemapperPresetUI ui = Instantiate(presetTemplate, presetParent, false);
        ui.gameObject.name = "Preset " + preset.Name;
        ui.gameObject.SetActive(true);
        ui.Bind(this, preset);
    }

    public void AddNewPreset()
    {
        AddPreset(new WeaponRemapPreset { Name = "preset " + (_weaponRemaps.Count + 1) });
        if (SaveLoadSystem.Instance != null) SaveLoadSystem.Instance.Save();
    }

    public void SelectPreset(WeaponRemapPreset preset)
    {
        SelectedPreset = preset;
        if (selectedPresetText != null) selectedPresetText.text = preset != null ? preset.Name : "";
        SteamLobby lobby = SteamLobby.Instance;
        if (SpawnerManager.Instance != null) SpawnerManager.Instance.ApplyPreset(preset, lobby != null ? lobby.currentMap : "");
        if (SaveLoadSystem.Instance != null) SaveLoadSystem.Instance.Save();
    }

    public object CaptureState() => new List<WeaponRemapPreset>(_weaponRemaps);

    public void RestoreState(object state)
    {
        if (!(state is List<WeaponRemapPreset> presets)) return;
        // The loaded presets replace the old ones; the selection is not part of the save.
        SelectedPreset = null;
        _weaponRemaps.Clear();
        if (presetParent != null) foreach (WeaponRemapperPresetUI ui in presetParent.GetComponentsInChildren<WeaponRemapperPresetUI>(true)) if (ui != presetTemplate) Destroy(ui.gameObject);
        foreach (WeaponRemapPreset preset in presets) AddPreset(preset);
    }
}

public class WeaponRemapperPresetUI : MonoBehaviour
{
    public TMP_InputField inputField;
    private WeaponRemapper owner;
    private WeaponRemapPreset preset;

    public void Bind(WeaponRemapper remapper, WeaponRemapPreset target)
    {
        owner = remapper;
        preset = target;
        if (inputField == null) return;
        inputField.text = target.Name;
        inputField.onSelect.AddListener(OnSelected);
    }

    private void OnSelected(string text)
    {
        if (owner != null && preset != null) owner.SelectPreset(preset);
    }
}

public class WeaponRemapperSelector : MonoBehaviour
{
    public TMP_Dropdown oldWeaponDropDown, newWeaponDropDown;
    public Button deleteButton;
}

public class SaveLoadSystem : MonoBehaviour
{
    public static SaveLoadSystem Instance;
    private readonly Dictionary<string, object> saved = new Dictionary<string, object>();

    private void Awake() => Instance = this;

    public void Save()
    {
        foreach (SaveableEntity entity in FindObjectsOfType<SaveableEntity>(true))
            foreach (ISaveable part in entity.GetComponents<ISaveable>()) saved[entity.id + "/" + part.GetType().Name] = part.CaptureState();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load()
    {
        foreach (SaveableEntity entity in FindObjectsOfType<SaveableEntity>(true))
            foreach (ISaveable part in entity.GetComponents<ISaveable>())
                if (saved.TryGetValue(entity.id + "/" + part.GetType().Name, out object state)) part.RestoreState(state);
    }
}

public class WeaponRow : MonoBehaviour
{
    public string WeaponName = "";
    public TMP_Text probabilityText;
    public float probability;
}

public class WeaponRandomizationMenu : MonoBehaviour
{
    private static List<WeaponRow> weaponRows = new List<WeaponRow>();
    public static uint CachedTotalSpawnableWeight;

    // The menu shows the odds afresh whenever it comes up.
    private void OnEnable() => UpdateAllSpawnProbabilities();

    public static void AddRow(WeaponRow row)
    {
        if (row == null || weaponRows.Contains(row)) return;
        weaponRows.Add(row);
        if (!SpawnerManager.weaponInfo.ContainsKey(row.WeaponName)) SpawnerManager.weaponInfo[row.WeaponName] = new WeaponData { WeaponName = row.WeaponName };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void UpdateCachedTotalWeight()
    {
        uint total = 0;
        foreach (WeaponData data in SpawnerManager.weaponInfo.Values) if (data.IsSpawnable) total += data.SpawnChance;
        CachedTotalSpawnableWeight = total;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void UpdateAllSpawnProbabilities()
    {
        UpdateCachedTotalWeight();
        foreach (WeaponRow row in weaponRows)
        {
            if (row == null) continue;
            row.probability = SpawnerManager.weaponInfo.TryGetValue(row.WeaponName, out WeaponData data) && data.IsSpawnable && CachedTotalSpawnableWeight > 0
                ? (float)data.SpawnChance / CachedTotalSpawnableWeight : 0f;
            if (row.probabilityText != null) row.probabilityText.text = (row.probability * 100f).ToString("0.#") + "%";
        }
        if (SpawnerManager.Instance != null) SpawnerManager.Instance.SyncRandomSettings(SpawnerManager.weaponInfo.Values, CachedTotalSpawnableWeight);
    }
}

public class CustomizeButton : MonoBehaviour
{
    [SerializeField] private WeaponRemapper weaponRemapper;
    public void SetWindow(WeaponRemapper window) => weaponRemapper = window;
    public void Toggle() { if (weaponRemapper != null) weaponRemapper.gameObject.SetActive(!weaponRemapper.gameObject.activeSelf); }
}

public class ButtonSizeTween : MonoBehaviour
{
    public string customText = "";
    public float hoverScale = 1.05f;
}
