// Stand-in for the game's player scripts: body movement, health, hands, setup and the per-connection client (plain).
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public class FirstPersonController : NetworkBehaviour
{
    public CharacterController characterController;
    public Camera playerCamera;
    public GameObject playerCameraHolder;
    public PlayerPickup playerPickupScript;
    public CustomAddForce customForceScript;
    public LayerMask landLayer;
    public InputAction fire1, fire2;
    public bool isAiming, isScopeAiming, isZooming, isKinematic;
    public float defaultFOV = 90f, zoomFOV = 60f, rotationX;
    public Vector2 currentInput;
    public Vector3 moveDirection, force, forceAdded, customForceFinal;
    public float forceFactor;
    public float gravity = 20f, jumpForce = 7f, mouseSensitivity = 0.1f;

    private float walkSpeed = 6f, sprintSpeed = 9f, crouchSpeed = 3f, slopeSpeed = 8f, airSpeed = 6f, sprintAirSpeed = 9f;
    private float upperLookLimit = 85f, lowerLookLimit = 85f;
    private Vector3 dirForward = Vector3.forward, dirRight = Vector3.right;
    private Vector3 bforcefinal, bdirection;
    private float bfactor, bdecay = 5f, fallDistance, lastY;
    private bool canJump = true, roundHasStarted;
    private Vector2 mouseInput;
    private Animator animator;
    private AudioSource audio;
    [SerializeField] private AudioClip[] tauntClip = new AudioClip[6];
    private GameObject torso, legLeft, legRight;
    private bool canMove = true;
    private ControllerColliderHit lastHit;

    public bool sync___get_value_canMove() => canMove;
    public void sync___set_value_canMove(bool value, bool asServer) => canMove = value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (characterController == null) characterController = GetComponent<CharacterController>();
        if (playerPickupScript == null) playerPickupScript = GetComponent<PlayerPickup>();
        if (customForceScript == null) customForceScript = GetComponent<CustomAddForce>();
        if (audio == null) audio = GetComponent<AudioSource>();
        if (animator == null) animator = GetComponentInChildren<Animator>(true);
        if (playerCamera == null) playerCamera = GetComponentInChildren<Camera>(true);
        if (playerCameraHolder == null && playerCamera != null) playerCameraHolder = playerCamera.transform.parent != null ? playerCamera.transform.parent.gameObject : playerCamera.gameObject;
        torso = Child("Torso"); legLeft = Child("LegLeft"); legRight = Child("LegRight");
        if (landLayer.value == 0) landLayer = LayerMask.GetMask("Ground", "Default");
        lastY = transform.position.y;
    }

    private GameObject Child(string name)
    {
        foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t.name == name) return t.gameObject;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStartClient()
    {
        base.OnStartClient();
        fire1 = InputManager.inputActions.Player.Fire1;
        fire2 = InputManager.inputActions.Player.Fire2;
    }

    public void SetRoundStarted(bool started) => roundHasStarted = started;
    public void SetTaunts(AudioClip[] clips) => tauntClip = clips;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!IsOwner || isKinematic) return;
        HandleMovementInput();
        HandleMouseLook();
        ApplyFinalMovements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleMovementInput()
    {
        dirForward = transform.TransformDirection(Vector3.forward);
        dirRight = transform.TransformDirection(Vector3.right);
        PlayerControls.PlayerActions p = InputManager.inputActions.Player;
        Vector2 move = Vector2.zero;
        if (canMove)
            move = new Vector2((PlayerControls.Held(p.Move, "Right") ? 1f : 0f) - (PlayerControls.Held(p.Move, "Left") ? 1f : 0f),
                               (PlayerControls.Held(p.Move, "Up") ? 1f : 0f) - (PlayerControls.Held(p.Move, "Down") ? 1f : 0f));
        if (move.sqrMagnitude > 1f) move.Normalize();
        bool grounded = characterController != null && characterController.isGrounded;
        bool sprint = PlayerControls.Held(p.Run), crouch = PlayerControls.Held(p.Crouch);
        float speed = grounded ? (crouch ? crouchSpeed : sprint ? sprintSpeed : walkSpeed) : (sprint ? sprintAirSpeed : airSpeed);
        currentInput = new Vector2(move.y * speed, move.x * speed);
        float y = moveDirection.y;
        moveDirection = dirForward * currentInput.x + dirRight * currentInput.y;
        moveDirection.y = y;
        if (grounded && canJump && canMove && PlayerControls.Pressed(p.Jump)) moveDirection.y = jumpForce;
    }

    private void HandleMouseLook()
    {
        PlayerControls.PlayerActions p = InputManager.inputActions.Player;
        mouseInput = canMove && p.Look.enabled && Mouse.current != null ? Mouse.current.delta.ReadValue() * mouseSensitivity : Vector2.zero;
        rotationX = Mathf.Clamp(rotationX - mouseInput.y, -upperLookLimit, lowerLookLimit);
        if (playerCameraHolder != null)
            playerCameraHolder.transform.localRotation = Quaternion.Euler(rotationX, 0f, playerCameraHolder.transform.localEulerAngles.z);
        transform.rotation *= Quaternion.Euler(0f, mouseInput.x, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyFinalMovements()
    {
        if (characterController == null || !characterController.enabled) return;
        float dt = Time.deltaTime;
        if (!characterController.isGrounded) moveDirection.y -= gravity * dt;
        else if (moveDirection.y < -1f) moveDirection.y = -1f;
        forceAdded = force * forceFactor;
        forceFactor = Mathf.MoveTowards(forceFactor, 0f, dt);
        bforcefinal = bdirection * bfactor;
        bfactor = Mathf.MoveTowards(bfactor, 0f, bdecay * dt);
        customForceFinal = customForceScript != null ? customForceScript.Step(dt) : Vector3.zero;
        characterController.Move((moveDirection + forceAdded + bforcefinal + customForceFinal) * dt);
        float yNow = transform.position.y;
        fallDistance = characterController.isGrounded ? 0f : fallDistance + Mathf.Max(0f, lastY - yNow);
        lastY = yNow;
    }

    public void BForce(Vector3 direction, float strength, bool resetVertical, bool additive, float decay, bool grounded)
    {
        if (resetVertical) moveDirection.y = 0f;
        bdirection = additive ? (bdirection * bfactor + direction * strength).normalized : direction;
        bfactor = additive ? (bdirection * bfactor + direction * strength).magnitude : strength;
        bdecay = decay;
    }

    public void Teleport(Vector3 position, float yaw, bool setYaw, Transform lookAt, float upSpeed, float forwardSpeed, bool resetVelocity)
    {
        transform.position = position;
        if (setYaw) transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (lookAt != null) transform.rotation = Quaternion.Euler(0f, Quaternion.LookRotation(lookAt.position - position).eulerAngles.y, 0f);
        if (resetVelocity) { moveDirection = Vector3.zero; force = forceAdded = bforcefinal = customForceFinal = Vector3.zero; bfactor = forceFactor = 0f; }
        moveDirection += transform.forward * forwardSpeed + Vector3.up * upSpeed;
        lastY = position.y;
        fallDistance = 0f;
    }

    public void DespawnObject(GameObject obj)
    {
        if (obj == null) return;
        PlayerHealth health = obj.GetComponent<PlayerHealth>();
        if (health != null && !health.sync___get_value_isKilled()) health.Die();
        NetworkObject nob = obj.GetComponent<NetworkObject>();
        if (nob != null && nob.IsSpawned) nob.Despawn();
        else Destroy(obj);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider col)
    {
        if (col.CompareTag("Killz"))
        {
            if (roundHasStarted && IsServer) GetComponent<PlayerHealth>()?.RemoveHealth(1000f);
            return;
        }
        if (!col.CompareTag("Teleport")) return;
        Teleporter teleporter = col.GetComponent<Teleporter>();
        if (teleporter == null || teleporter.teleportPoint == null) return;
        bool on = characterController != null && characterController.enabled;
        if (on) characterController.enabled = false;
        Teleport(teleporter.teleportPoint.position, teleporter.teleportPoint.eulerAngles.y, true, null, 0f, 0f, false);
        if (on) characterController.enabled = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        DamageZone zone = other.GetComponentInParent<DamageZone>();
        if (zone == null || !IsServer) return;
        zone.Hurt(GetComponent<PlayerHealth>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnControllerColliderHit(ControllerColliderHit collision)
    {
        lastHit = collision;
        Rigidbody body = collision.collider != null ? collision.collider.attachedRigidbody : null;
        if (body != null && !body.isKinematic) body.velocity += collision.moveDirection * 0.5f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___AboubiPlayServer_2645530410(int index)
    {
        if (audio == null || tauntClip == null || index < 0 || index >= tauntClip.Length || tauntClip[index] == null) return;
        audio.PlayOneShot(tauntClip[index]);
    }
}

public class PlayerHealth : NetworkBehaviour
{
    public float health = 4f;
    public float fullHealth = 4f;
    public uint spawnGeneration;
    private bool isKilled;
    private Transform killer;
    private PlayerValues playerValues;
    private HealthTween tweenScript;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        playerValues = GetComponent<PlayerValues>();
        tweenScript = FindObjectOfType<HealthTween>();
    }

    public float sync___get_value_health() => health;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sync___set_value_health(float value, bool asServer)
    {
        health = value;
        if (IsOwner && tweenScript != null) tweenScript.health = value;
    }
    public bool sync___get_value_isKilled() => isKilled;
    public void sync___set_value_isKilled(bool value, bool asServer) => isKilled = value;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void sync___set_value_killer(Transform value, bool asServer) => killer = value;
    public PlayerValues sync___get_value_playerValues() => playerValues;

    public void SetKiller(Transform who) => sync___set_value_killer(who, true);
    public void ChangeKilledState(bool killed) => sync___set_value_isKilled(killed, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveHealth(float amount)
    {
        if (isKilled) return;
        sync___set_value_health(health - amount, true);
        if (health > 0f) return;
        ChangeKilledState(true);
        Explode(false, true, gameObject.name, Vector3.up, 1f, transform.position, false);
    }

    public void Explode(bool headshot, bool makeRagdoll, string playerName, Vector3 direction, float strength, Vector3 from, bool fromMelee)
    {
        if (makeRagdoll)
        {
            GameObject body = new GameObject(playerName + " ragdoll");
            body.transform.SetPositionAndRotation(transform.position, transform.rotation);
            body.AddComponent<RagdollDress>().push = direction.normalized * strength;
        }
        Die();
    }

    public void Die()
    {
        if (!isKilled) ChangeKilledState(true);
        if (health > 0f) health = 0f;
        ClientInstance client = playerValues != null ? playerValues.sync___get_value_playerClient() : null;
        if (GameManager.Instance != null && client != null) GameManager.Instance.PlayerDied(client.PlayerId, spawnGeneration);
        if (gameObject.activeInHierarchy) StartCoroutine(SwitchOff());
    }

    // The body stays a moment after the death, while its ragdoll takes over, then goes.
    private IEnumerator SwitchOff()
    {
        yield return new WaitForSeconds(0.1f);
        gameObject.SetActive(false);
    }
}

public class PlayerValues : NetworkBehaviour
{
    private ClientInstance playerClient;
    public ClientInstance sync___get_value_playerClient() => playerClient;
    public void sync___set_value_playerClient(ClientInstance value, bool asServer) => playerClient = value;
}

public class PlayerSetup : NetworkBehaviour
{
    public Transform hatToWearPosition;
    [SerializeField] private Camera[] cameras = new Camera[0];
    [SerializeField] private GameObject[] gameObjectsToDisableForMe = new GameObject[0];

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (cameras.Length == 0) cameras = GetComponentsInChildren<Camera>(true);
        foreach (Camera cam in cameras) if (cam != null) cam.enabled = IsOwner;
        if (IsOwner) foreach (GameObject part in gameObjectsToDisableForMe) if (part != null) part.SetActive(false);
    }

    public void SetParts(Camera[] cams, GameObject[] hiddenForOwner) { cameras = cams; gameObjectsToDisableForMe = hiddenForOwner; }
}

public class PlayerController : MonoBehaviour
{
}

public class HandRig
{
    public int Builds { get; private set; }
    public void Build() => Builds++;
}

public class PlayerPickup : NetworkBehaviour
{
    public Transform[] pickupPositionBothHand = new Transform[0], pickupPositionLeftHand = new Transform[0];
    public float pickupDistance = 3f;
    private Weapon weaponInHand;
    private GameObject objInHand, objInLeftHand;
    private bool hasObjectInHand, hasObjectInLeftHand;
    private Transform rightIKTarget, leftIKTarget;
    private HandRig RigBuilder = new HandRig();
    [SerializeField] private AudioClip dropClip, switchWeaponsClip;
    private AudioSource audio;

    public GameObject sync___get_value_objInHand() => objInHand;
    public void sync___set_value_objInHand(GameObject value, bool asServer) => objInHand = value;
    public GameObject sync___get_value_objInLeftHand() => objInLeftHand;
    public void sync___set_value_objInLeftHand(GameObject value, bool asServer) => objInLeftHand = value;
    public bool sync___get_value_hasObjectInHand() => hasObjectInHand;
    public void sync___set_value_hasObjectInHand(bool value, bool asServer) => hasObjectInHand = value;
    public bool sync___get_value_hasObjectInLeftHand() => hasObjectInLeftHand;
    public void sync___set_value_hasObjectInLeftHand(bool value, bool asServer) => hasObjectInLeftHand = value;

    private void Awake() => audio = GetComponent<AudioSource>();

    private void Update()
    {
        if (!IsOwner) return;
        if (PlayerControls.Pressed(InputManager.inputActions.Player.Interact)) TryPickUp();
        if (PlayerControls.Pressed(InputManager.inputActions.Player.Drop)) { if (hasObjectInHand) RightHandDrop(); else if (hasObjectInLeftHand) LeftHandDrop(); }
    }

    private void TryPickUp()
    {
        FirstPersonController body = GetComponent<FirstPersonController>();
        Camera cam = body != null ? body.playerCamera : null;
        Transform eye = cam != null ? cam.transform : transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, pickupDistance, Physics.DefaultRaycastLayers)) return;
        ItemBehaviour item = hit.collider.GetComponentInParent<ItemBehaviour>();
        Weapon weapon = item != null ? item.GetComponent<Weapon>() : null;
        if (weapon == null || item.rootObject != null) return;
        bool right = weapon.requireBothHands || !hasObjectInHand;
        if (right && hasObjectInHand) RightHandDrop();
        if ((weapon.requireBothHands || !right) && hasObjectInLeftHand) LeftHandDrop();
        if (right) { sync___set_value_objInHand(item.gameObject, true); sync___set_value_hasObjectInHand(true, true); }
        else { sync___set_value_objInLeftHand(item.gameObject, true); sync___set_value_hasObjectInLeftHand(true, true); }
        SetObjectInHandServer(item.gameObject, item.transform.position, item.transform.rotation, cam != null ? cam.gameObject : gameObject, right);
    }

    public void SetObjectInHandServer(GameObject obj, Vector3 position, Quaternion rotation, GameObject cam, bool rightHand)
        => RpcLogic___SetObjectInHandServer_2817493156(obj, position, rotation, cam, rightHand);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___SetObjectInHandServer_2817493156(GameObject obj, Vector3 position, Quaternion rotation, GameObject cam, bool rightHand)
    {
        if (obj == null) return;
        FirstPersonController body = GetComponent<FirstPersonController>();
        Transform[] mounts = rightHand ? pickupPositionBothHand : pickupPositionLeftHand;
        Transform hand = mounts != null && mounts.Length > 0 && mounts[0] != null ? mounts[0] : cam != null ? cam.transform : transform;
        obj.transform.SetPositionAndRotation(position, rotation);
        obj.transform.SetParent(hand, false);
        obj.transform.localPosition = Vector3.zero;
        obj.transform.localRotation = Quaternion.identity;
        Rigidbody rb = obj.GetComponent<Rigidbody>();
        if (rb != null) { rb.isKinematic = true; rb.velocity = Vector3.zero; }
        foreach (Collider c in obj.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        SetLayer(obj.transform, IsOwner ? GameLayers.FirstPerson : GameLayers.OtherPlayersWeapon);
        ItemBehaviour item = obj.GetComponent<ItemBehaviour>();
        if (item != null) { item.rootObject = transform.root.gameObject; item.isTaken = true; }
        Weapon weapon = obj.GetComponent<Weapon>();
        if (weapon != null)
        {
            weapon.playerController = body;
            weapon.rootObject = transform.root.gameObject;
            weapon.inLeftHand = !rightHand;
            weapon.inRightHand = rightHand;
            weapon.cam = cam != null ? cam.GetComponent<Camera>() : null;
            if (rightHand) weaponInHand = weapon;
            weapon.OnPickedUp();
        }
        NetworkObject nob = obj.GetComponent<NetworkObject>();
        if (nob != null && Owner != null && nob.IsSpawned) nob.GiveOwnership(Owner);
        if (audio != null && switchWeaponsClip != null) audio.PlayOneShot(switchWeaponsClip);
    }

    public void RightHandDrop() => DropObject(true);
    public void LeftHandDrop() => DropObject(false);

    private void DropObject(bool rightHand)
    {
        GameObject obj = rightHand ? objInHand : objInLeftHand;
        if (rightHand) { sync___set_value_objInHand(null, true); sync___set_value_hasObjectInHand(false, true); weaponInHand = null; }
        else { sync___set_value_objInLeftHand(null, true); sync___set_value_hasObjectInLeftHand(false, true); }
        if (obj != null) RpcLogic___DropObjectObserver_1528470951(obj, transform.forward * 3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___DropObjectObserver_1528470951(GameObject obj, Vector3 throwForce)
    {
        if (obj == null) return;
        obj.transform.SetParent(null, true);
        obj.transform.position = transform.position + transform.forward * 0.8f + Vector3.up;
        foreach (Collider c in obj.GetComponentsInChildren<Collider>(true)) c.enabled = true;
        SetLayer(obj.transform, GameLayers.Default);
        Rigidbody rb = obj.GetComponent<Rigidbody>();
        if (rb != null) { rb.isKinematic = false; rb.velocity = throwForce; }
        ItemBehaviour item = obj.GetComponent<ItemBehaviour>();
        if (item != null) item.rootObject = null;
        Weapon weapon = obj.GetComponent<Weapon>();
        if (weapon != null) { weapon.playerController = null; weapon.rootObject = null; weapon.cam = null; weapon.inLeftHand = weapon.inRightHand = false; }
        NetworkObject nob = obj.GetComponent<NetworkObject>();
        if (nob != null && IsServer && nob.IsSpawned) nob.RemoveOwnership();
        if (audio != null && dropClip != null) audio.PlayOneShot(dropClip);
    }

    private static void SetLayer(Transform root, int layer)
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (t.GetComponent<WeaponHandSpawner>() == null || t == root) t.gameObject.layer = layer;
    }

    public void SetRightIKTarget(Transform target) { rightIKTarget = target; RigBuilder.Build(); }
    public void SetLeftIKTarget(Transform target) { leftIKTarget = target; RigBuilder.Build(); }
}

public class HealthTween : MonoBehaviour
{
    public float health = 4f;
    [SerializeField] private TMP_Text text;
    [SerializeField] private Color firstColor = Color.green, lastColor = Color.red;

    public void SetText(TMP_Text label) => text = label;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (text == null) return;
        text.text = Mathf.CeilToInt(Mathf.Max(0f, health) * 25f).ToString();
        text.color = Color.Lerp(firstColor, lastColor, 1f - Mathf.Clamp01(health / 4f));
    }
}

public class RagdollDress : MonoBehaviour
{
    public Vector3 push;
}

public class ClientInstance : NetworkBehaviour
{
    public static ClientInstance Instance;
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public int PlayerId = -1;
    public string PlayerName = "";
    public AudioSource voiceChatSource;

    public string PlayerNameTag => "<" + PlayerId + ">";

    public static string ReplaceAllPlayerNameTags(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        foreach (KeyValuePair<int, ClientInstance> pair in playerInstances)
            if (pair.Value != null) text = text.Replace(pair.Value.PlayerNameTag, pair.Value.PlayerName);
        return text;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (IsOwner) Instance = this;
    }

    public void AddNewPlayer(int playerId, string playerName) => RpcLogic___AddNewPlayer_2166193949(playerId, playerName);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___AddNewPlayer_2166193949(int playerId, string playerName)
    {
        PlayerId = playerId;
        PlayerName = playerName;
        name = playerName;
        playerInstances[playerId] = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___UpdateNameGradientClient_3316948804(string playerName) => PlayerName = playerName;

    private void OnDestroy()
    {
        if (playerInstances.TryGetValue(PlayerId, out ClientInstance me) && me == this) playerInstances.Remove(PlayerId);
        if (Instance == this) Instance = null;
    }
}

public class PlayerManager : NetworkBehaviour
{
    public FirstPersonController player;
    public GameObject playerPrefab;
    private ClientInstance ClientScript;

    private void Awake() => ClientScript = GetComponent<ClientInstance>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnPlayer(int playerId, int teamId, Vector3 position, Quaternion rotation)
    {
        if (ClientScript == null) ClientScript = GetComponent<ClientInstance>();
        if (player != null) Destroy(player.gameObject);
        GameObject prefab = playerPrefab != null ? playerPrefab : GamePrefabs.Player;
        GameObject body = Instantiate(prefab, position, rotation);
        body.name = "Player " + playerId;
        body.SetActive(true);
        body.GetComponent<PlayerValues>().sync___set_value_playerClient(ClientScript, true);
        PlayerHealth health = body.GetComponent<PlayerHealth>();
        health.spawnGeneration = GameManager.Instance != null ? GameManager.Instance.sync___get_value_currentTakeGeneration() : 0u;
        if (FishNet.InstanceFinder.ServerManager != null) FishNet.InstanceFinder.ServerManager.Spawn(body, Owner);
        player = body.GetComponent<FirstPersonController>();
        if (ScoreManager.Instance != null) ScoreManager.Instance.SetTeam(playerId, teamId);
        if (ClientScript != null && ClientScript.IsOwner && Settings.Instance != null) Settings.Instance.localPlayer = player;
    }
}

public class SpawnPoint : MonoBehaviour
{
    public int teamId = -1;
}
