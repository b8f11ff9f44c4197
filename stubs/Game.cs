// Stand-in for the host game's own classes (global namespace and GameNetcodeStuff) plus StandInGame, the session starter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped }
public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public bool isScrap;
    public int creditsWorth;
    public int minValue, maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool saveItemVariable;
    public bool syncGrabFunction;
    public bool itemSpawnsOnGround = true;
    public string[] toolTips;
    public float verticalOffset;
    public Vector3 positionOffset;
    public AudioClip grabSFX, dropSFX, pocketSFX;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool canDie = true;
    public bool destroyOnDeath = true;
    public bool isOutsideEnemy;
    public int MaxCount = 1;
    public AudioClip hitBodySFX;
    public AudioClip[] audioClips = new AudioClip[0];
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class IntWithRarity
{
    public int id;
    public int rarity;
    public AnimationCurve overrideLevelRarityCurve;
    public IntWithRarity() { }
    public IntWithRarity(int id, int rarity, AnimationCurve curve = null)
    {
        this.id = id;
        this.rarity = rarity;
        overrideLevelRarityCurve = curve;
    }
}

public class IndoorMapType
{
    public DunGen.Graph.DungeonFlow dungeonFlow;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public IntWithRarity[] dungeonFlowTypes = new IntWithRarity[0];
}

public class TerminalNode : ScriptableObject { }

public class TerminalKeyword : ScriptableObject { }

public class EnemyBehaviourState
{
    public string name;
    public string parameterString;
}

public class EnemyAICollisionDetect : MonoBehaviour, IHittable
{
    public EnemyAI mainScript;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (mainScript != null) mainScript.HitEnemyOnLocalClient(force, hitDirection, playerWhoHit, playHitSFX, hitID);
        return true;
    }

    private void OnTriggerStay(Collider other)
    {
        if (mainScript == null) return;
        if (other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
    }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public NavMeshAgent agent;
    public int agentMask = -1;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public GameObject[] allAINodes = new GameObject[0];
    public bool isOutside;
    public bool isInsidePlayerShip;
    public NetworkObject thisNetworkObject;
    public Vector3 serverPosition;
    public Transform eye;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public int currentBehaviourStateIndex;
    public EnemyBehaviourState currentBehaviourState;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public float AIIntervalTime = 0.2f;
    public float updateDestinationInterval;
    public bool isClientCalculatingAI;
    public AISearchRoutine currentSearch = new AISearchRoutine();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        thisNetworkObject = NetworkObject;
        serverPosition = transform.position;
        if (enemyType != null) isOutside = enemyType.isOutsideEnemy;
        allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
        if (enemyBehaviourStates.Length > 0) currentBehaviourState = enemyBehaviourStates[0];
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this)) RoundManager.Instance.SpawnedEnemies.Add(this);
        SetClientCalculatingAI(IsOwner);
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (!IsOwner)
        {
            transform.position = serverPosition;
            return;
        }
        serverPosition = transform.position;
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (updateDestinationInterval >= 0f)
        {
            updateDestinationInterval -= Time.deltaTime;
            return;
        }
        DoAIInterval();
        updateDestinationInterval = AIIntervalTime;
    }

    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null && agent.enabled) agent.SetDestination(destination);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetClientCalculatingAI(bool enable)
    {
        isClientCalculatingAI = enable;
        if (agent != null) agent.enabled = enable;
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
    }

    public void SyncPositionToClients() => serverPosition = transform.position;

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        if (NetworkObject != null) NetworkObject.ChangeOwnership(newOwnerClientId);
        SetClientCalculatingAI(IsOwner);
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null) return;
        search.inProgress = false;
        if (clear) search.unsearchedNodes.Clear();
    }

    public void SwitchToBehaviourState(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
        if (stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length) currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        if (playerScript == null || playerScript.isPlayerDead || !playerScript.isPlayerControlled) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation) return null;
        var p = other.GetComponent<PlayerControllerB>();
        if (p == null || p != GameNetworkManager.Instance.localPlayerController) return null;
        return PlayerIsTargetable(p, false, overrideIsInsideFactoryCheck) ? p : null;
    }

    public virtual void OnCollideWithPlayer(Collider other) { }

    // Lowers enemyHP by the force and kills the enemy when it reaches 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        if (playHitSFX && creatureSFX != null && enemyType != null && enemyType.hitBodySFX != null) creatureSFX.PlayOneShot(enemyType.hitBodySFX);
        enemyHP -= force;
        if (enemyHP <= 0 && (enemyType == null || enemyType.canDie)) KillEnemyOnOwnerClient();
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public void KillEnemyOnOwnerClient(bool overrideDestroy = false)
    {
        if (isEnemyDead) return;
        bool destroy = overrideDestroy || (enemyType != null && enemyType.destroyOnDeath);
        KillEnemy(destroy);
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy)
        {
            if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
            if (NetworkObject != null && NetworkObject.IsSpawned) NetworkObject.Despawn(true);
            else Destroy(gameObject);
        }
    }

    public override void OnDestroy()
    {
        if (RoundManager.Instance != null) RoundManager.Instance.SpawnedEnemies.Remove(this);
    }
}

public class AISearchRoutine
{
    public bool inProgress;
    public List<GameObject> unsearchedNodes = new List<GameObject>();
}

public class ForestGiantAI : EnemyAI { }
public class MaskedPlayerEnemy : EnemyAI { }
public class SandSpiderAI : EnemyAI { }

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool heldByPlayerOnServer;
    public bool isInFactory = true;
    public bool isInShipRoom;
    public bool isInElevator;
    public bool hasHitGround;
    public bool isBeingUsed;
    public int scrapValue;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;
    public float fallTime = 1f;
    public bool reachedFloorTarget;
    public Renderer mainObjectRenderer;

    public virtual void Start()
    {
        if (itemProperties != null && itemProperties.itemSpawnsOnGround)
        {
            startFallingPosition = transform.position;
            if (transform.parent != null) startFallingPosition = transform.parent.InverseTransformPoint(startFallingPosition);
            FallToGround(true, true);
        }
        else
        {
            fallTime = 1f;
            reachedFloorTarget = true;
            targetFloorPosition = transform.localPosition;
        }
    }

    public virtual void Update()
    {
        if (parentObject != null)
        {
            transform.position = parentObject.position;
            transform.rotation = parentObject.rotation;
        }
        else if (!isHeld && !reachedFloorTarget)
        {
            // A plain fall: the item lands on its target in one second.
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            if (fallTime >= 1f) { reachedFloorTarget = true; hasHitGround = true; }
        }
    }

    // The landing spot: the first collider straight below, else the point itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FallToGround(bool randomizePosition = false, bool justSpawned = false)
    {
        fallTime = 0f;
        reachedFloorTarget = false;
        Vector3 at = transform.position;
        Vector3 land = Physics.Raycast(at, Vector3.down, out RaycastHit hit, 80f, 268437761, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f)
            : at;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(land) : land;
        startFallingPosition = transform.parent != null ? transform.parent.InverseTransformPoint(at) : at;
    }

    public virtual void EquipItem() { EnableItemMeshes(true); isPocketed = false; }
    public virtual void PocketItem() { isPocketed = true; EnableItemMeshes(false); }
    public virtual void DiscardItem()
    {
        isHeld = false;
        isPocketed = false;
        heldByPlayerOnServer = false;
        playerHeldBy = null;
        parentObject = null;
        EnableItemMeshes(true);
    }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void ItemInteractLeftRight(bool right) { }
    public virtual void SetControlTipsForItem()
    {
        if (itemProperties != null && HUDManager.Instance != null) HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    public void UseItemOnClient(bool buttonDown = true) => ItemActivate(true, buttonDown);

    public void EnablePhysics(bool enable)
    {
        foreach (var c in GetComponentsInChildren<Collider>())
            c.enabled = enable;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<MeshRenderer>())
            r.enabled = enable;
    }

    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
}

public class PhysicsProp : GrabbableObject { }

public class AudioReverbPreset : MonoBehaviour { }

public class FlashlightItem : GrabbableObject { }

public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
}

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();

    public void PutObjectInBagLocalClient(GrabbableObject gObject)
    {
        if (!objectsInBag.Contains(gObject)) objectsInBag.Add(gObject);
        gObject.parentObject = transform;
        gObject.isHeld = true;
        gObject.isPocketed = true;
        gObject.EnableItemMeshes(false);
        gObject.EnablePhysics(false);
    }

    public void TryAddObjectToBagClientRpc(NetworkObjectReference netObjectRef, int playerWhoAdded)
    {
        // Here this is a plain method that runs only on this machine. In the game it is a
        // ClientRpc that the server sends to every client.
        if (netObjectRef.TryGet(out NetworkObject obj) && obj.GetComponent<GrabbableObject>() is GrabbableObject g)
            PutObjectInBagLocalClient(g);
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public CauseOfDeath causeOfDeath;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "";
    public string subText = "";
    public int nodeType;
    public int scrapValue;
    public int maxRange = 7;
}

public class RandomScrapSpawn : MonoBehaviour { }

public class EntranceTeleport : NetworkBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public EntranceTeleport exitScript;
}

public class OutOfBoundsTrigger : MonoBehaviour
{
    // A player falling out of the world is put back at the ship.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        var p = other.GetComponent<PlayerControllerB>();
        if (p == null || p != GameNetworkManager.Instance.localPlayerController || StartOfRound.Instance == null) return;
        p.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position);
    }
}

public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater;
}

public class StormyWeather : MonoBehaviour
{
    // The strike itself: players near the point are hurt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LightningStrike(Vector3 strikePosition, bool useTargetedObject)
    {
        var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (p != null && !p.isPlayerDead && Vector3.Distance(p.transform.position, strikePosition) < 5f)
            p.KillPlayer(Vector3.up * 5f, true, CauseOfDeath.Blast);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";

    private void Awake() { Instance = this; }
    private void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        // In this stub only the ship's items are saved. The game's SaveGame also stores values
        // such as the credits and the quota.
        if (StartOfRound.Instance != null) StartOfRound.Instance.SaveShipGrabbableItems(currentSaveFileName);
    }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<PlayerInput>();
    }
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    public GameObject menuContainer;
    public GameObject mainButtonsPanel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu()
    {
        isMenuOpen = true;
        if (menuContainer != null) menuContainer.SetActive(true);
    }
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; }
    public bool InBuildMode;

    private void Awake() { Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }
    public void CancelBuildMode(bool cancelBeforePlacement = true) { InBuildMode = false; }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }
    public float[] playerVoicePitchTargets = new float[4] { 1f, 1f, 1f, 1f };

    private void Awake() { Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }
    public void SetPlayerPitch(float pitch, int playerObjNum)
    {
        playerVoicePitchTargets[playerObjNum] = pitch;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public float normalizedTimeOfDay;
    public float currentDayTime;
    public float totalTime = 900f;
    public int numberOfHours = 18;
    public bool currentDayTimeStarted;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    public SelectableLevel currentLevel;
    public int profitQuota = 130;
    public int quotaFulfilled;

    private void Awake() { Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }

    private void Update()
    {
        if (!currentDayTimeStarted) return;
        currentDayTime = Mathf.Clamp(currentDayTime + Time.deltaTime, 0f, totalTime);
        normalizedTimeOfDay = currentDayTime / totalTime;
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public TextMeshProUGUI chatText;
    public TMP_InputField chatTextField;
    public Image[] itemSlotIcons = new Image[4];
    public Image holdingTwoHandedItem;
    public List<string> ChatMessageHistory = new List<string>();
    public readonly List<string> Tips = new List<string>();
    public string[] ControlTips = new string[0];
    public Animator gasHelmetAnimator;
    public TextMeshProUGUI spectatingPlayerText;
    public TextMeshProUGUI holdButtonToEndGameEarlyText;
    public TextMeshProUGUI holdButtonToEndGameEarlyVotesText;
    public Image holdButtonToEndGameEarlyMeter;
    public AudioLowPassFilter audioListenerLowPass;
    public float cadaverFilter;

    private void Awake() { Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (chatText != null) chatText.text = string.Join("\n", ChatMessageHistory);
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        // This stub ignores isWarning, useSave and prefsKey, so every call is recorded. In the
        // game, a tip shown with useSave appears only once per prefsKey.
        Tips.Add(headerText + ": " + bodyText);
        Debug.Log("[tip] " + headerText + ": " + bodyText);
    }

    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ControlTips = allLines ?? new string[0];
    }

    // Nothing is drawn in the stand-in.
    public void HideHUD(bool hide) { }
    public void RemoveSpectateUI() { }
    public void SetCracksOnVisor(float playerHealth) { }
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    public void ClearControlTips() => ControlTips = new string[0];

    public void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        if (dontRepeat && ChatMessageHistory.Count > 0 && ChatMessageHistory[ChatMessageHistory.Count - 1].EndsWith(chatMessage)) return;
        ChatMessageHistory.Add(string.IsNullOrEmpty(nameOfUserWhoTyped) ? chatMessage : nameOfUserWhoTyped + ": " + chatMessage);
        if (ChatMessageHistory.Count > 4) ChatMessageHistory.RemoveAt(0);
        Debug.Log("[chat] " + ChatMessageHistory[ChatMessageHistory.Count - 1]);
    }

    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) => AddTextToChatServerRpc(chatMessage, playerId);

    // Every client shows the message with the sender's name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTextToChatServerRpc(string chatMessage, int playerId = -1)
    {
        // Here this is a plain method, so the message is added only on this machine. In the game
        // this ServerRpc runs on the host, which then passes the message on to the clients.
        string who = playerId >= 0 && StartOfRound.Instance != null && playerId < StartOfRound.Instance.allPlayerScripts.Length
            ? StartOfRound.Instance.allPlayerScripts[playerId].playerUsername : "";
        AddChatMessage(chatMessage, who, playerId);
    }
}

public class Terminal : NetworkBehaviour
{
    public Item[] buyableItemsList = new Item[0];

    private void Awake()
    {
        buyableItemsList = LethalLib.Modules.Items.ShopItems();
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public SelectableLevel currentLevel;
    public int currentDungeonType = -1;
    public IndoorMapType[] dungeonFlowTypes = new IndoorMapType[0];
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public int totalScrapValueInLevel;
    public System.Random LevelRandom = new System.Random();

    private void Awake() { Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }

    // Instantiates the type's prefab at the position and spawns its network object.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null && currentLevel != null && enemyNumber >= 0 && enemyNumber < currentLevel.Enemies.Count)
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        go.SetActive(true);
        var no = go.GetComponentInChildren<NetworkObject>();
        no.Spawn(true);
        var ai = go.GetComponent<EnemyAI>();
        if (ai != null && !SpawnedEnemies.Contains(ai)) SpawnedEnemies.Add(ai);
        return new NetworkObjectReference(no);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        currentLevel = newLevel;
        LevelRandom = new System.Random(randomSeed);
        GenerateNewFloor();
        FinishGeneratingNewLevelClientRpc();
    }

    // The interior is picked by its rarity; nothing is built.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewFloor()
    {
        currentDungeonType = -1;
        if (currentLevel == null || currentLevel.dungeonFlowTypes.Length == 0) return;
        int total = 0;
        foreach (var f in currentLevel.dungeonFlowTypes) total += f.rarity;
        int roll = LevelRandom.Next(Math.Max(total, 1));
        foreach (var f in currentLevel.dungeonFlowTypes)
        {
            currentDungeonType = f.id;
            roll -= f.rarity;
            if (roll < 0) break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingNewLevelClientRpc()
    {
        // Here LoadNewLevel calls this directly, on this machine only. In the game it is a
        // ClientRpc that the server sends to every client.
        insideAINodes = GameObject.FindGameObjectsWithTag("AINode");
        outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
        if (StartOfRound.Instance != null) StartOfRound.Instance.OnShipLandedMiscEvents();
    }

    // Enemies of the round are removed before the ship leaves the moon: the active ones the scene holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnloadSceneObjectsEarly()
    {
        foreach (var e in FindObjectsOfType<EnemyAI>())
            if (e.NetworkObject != null && e.NetworkObject.IsSpawned) e.NetworkObject.Despawn(true);
        SpawnedEnemies.Clear();
    }

    // No enemy of the stand-in listens for noises.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTreeAtPosition(Vector3 pos, float range = 5f)
    {
        foreach (var c in Physics.OverlapSphere(pos, range))
            if (c.CompareTag("Wood")) Destroy(c.gameObject);
    }

    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (despawnAllItems || (!g.isHeld && !g.isInShipRoom))
                if (g.NetworkObject != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn(true);
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public GameObject[] allPlayerObjects = new GameObject[0];
    public PlayerControllerB localPlayerController;
    public bool shipHasLanded;
    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public bool allPlayersDead;
    public int livingPlayers = 1;
    public int connectedPlayersAmount;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public AllItemsList allItemsList;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public Transform outsideShipSpawnPosition;
    public Transform[] playerSpawnPositions = new Transform[0];
    public int randomMapSeed;
    public int collidersAndRoomMaskAndDefault = 2305;
    public int allPlayersCollideWithMask = -1;
    public AudioReverbPreset shipReverb;
    public Camera activeCamera;
    public bool overrideSpectateCamera;
    public float drowningTimer = 1f;

    private void Awake() { Instance = this; }
    public override void OnDestroy() { if (Instance == this) Instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (allItemsList == null) allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        LethalLib.Modules.Items.AddTo(allItemsList.itemsList);
        if (IsServer) LoadShipGrabbableItems();
    }

    // The items saved on the ship come back where they were left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadShipGrabbableItems()
    {
        string file = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        if (file == null || !ES3.KeyExists("shipGrabbableItemIDs", file)) return;
        int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", file);
        float[] pos = ES3.Load<float[]>("shipGrabbableItemPos", file, new float[0]);
        int[] values = ES3.Load<int[]>("shipScrapValues", file, new int[0]);
        int[] datas = ES3.Load<int[]>("shipItemSaveData", file, new int[0]);
        int scrap = 0, data = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            if (ids[i] < 0 || ids[i] >= allItemsList.itemsList.Count) continue;
            var item = allItemsList.itemsList[ids[i]];
            if (item == null || item.spawnPrefab == null) continue;
            Vector3 at = pos.Length >= 3 * i + 3 ? new Vector3(pos[3 * i], pos[3 * i + 1], pos[3 * i + 2]) : elevatorTransform.position;
            var go = Instantiate(item.spawnPrefab, at, Quaternion.identity, elevatorTransform);
            go.SetActive(true);
            var g = go.GetComponent<GrabbableObject>();
            g.itemProperties = item;
            g.isInShipRoom = true;
            g.isInElevator = true;
            g.isInFactory = false;
            if (item.isScrap && scrap < values.Length) g.SetScrapValue(values[scrap++]);
            if (item.saveItemVariable && data < datas.Length) g.LoadItemSaveData(datas[data++]);
            go.GetComponent<NetworkObject>().Spawn();
        }
    }

    public void SaveShipGrabbableItems(string file)
    {
        var ids = new List<int>();
        var pos = new List<float>();
        var values = new List<int>();
        var datas = new List<int>();
        foreach (var g in FindObjectsOfType<GrabbableObject>())
        {
            if (!g.isInShipRoom || g.itemProperties == null) continue;
            int id = allItemsList.itemsList.IndexOf(g.itemProperties);
            if (id < 0) continue;
            ids.Add(id);
            pos.Add(g.transform.position.x); pos.Add(g.transform.position.y); pos.Add(g.transform.position.z);
            if (g.itemProperties.isScrap) values.Add(g.scrapValue);
            if (g.itemProperties.saveItemVariable) datas.Add(g.GetItemDataToSave());
        }
        ES3.Save("shipGrabbableItemIDs", ids.ToArray(), file);
        ES3.Save("shipGrabbableItemPos", pos.ToArray(), file);
        ES3.Save("shipScrapValues", values.ToArray(), file);
        ES3.Save("shipItemSaveData", datas.ToArray(), file);
    }

    // Lands on the level: generates it and opens the round.
    public void StartGame()
    {
        if (currentLevel == null && levels.Length > 0) currentLevel = levels[0];
        inShipPhase = false;
        shipIsLeaving = false;
        randomMapSeed = UnityEngine.Random.Range(1, 100000000);
        if (TimeOfDay.Instance != null)
        {
            TimeOfDay.Instance.currentLevel = currentLevel;
            TimeOfDay.Instance.currentLevelWeather = currentLevel.currentWeather;
            TimeOfDay.Instance.currentDayTime = 0f;
            TimeOfDay.Instance.currentDayTimeStarted = true;
        }
        RoundManager.Instance.LoadNewLevel(randomMapSeed, currentLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShipLandedMiscEvents()
    {
        shipHasLanded = true;
    }

    // The crew is fired: the ship starts over without what it held.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip()
    {
        // In this stub only the items are removed. The game's ResetShip also resets the quota, the
        // credits and the furniture bought for the ship.
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            if (g.isInShipRoom && !g.isHeld) UnityEngine.Object.Destroy(g.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShipLeave()
    {
        shipIsLeaving = true;
        shipHasLanded = false;
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.currentDayTimeStarted = false;
        RoundManager.Instance.UnloadSceneObjectsEarly();
        RoundManager.Instance.DespawnPropsAtEndOfRound();
        inShipPhase = true;
        shipIsLeaving = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClientDisconnect(ulong clientId)
    {
        connectedPlayersAmount = Math.Max(0, connectedPlayersAmount - 1);
    }

    public Vector3 GetPlayerSpawnPosition(int playerNum, bool simpleTeleport = false) =>
        playerSpawnPositions[Mathf.Clamp(playerNum, 0, playerSpawnPositions.Length - 1)].position;

    public void SwitchCamera(Camera newCamera)
    {
        activeCamera = newCamera;
    }

    public void SetSpectateCameraToGameOverMode(bool enableGameOver, PlayerControllerB localPlayer = null)
    {
        overrideSpectateCamera = enableGameOver;
    }

    public void UpdatePlayerAliveCount()
    {
        int n = 0;
        foreach (var p in allPlayerScripts) if (p.isPlayerControlled && !p.isPlayerDead) n++;
        livingPlayers = n;
        allPlayersDead = n == 0;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public string playerUsername = "Player";
        public ulong playerClientId;
        public ulong actualClientId;
        public int health = 100;
        public bool isPlayerDead;
        public bool isPlayerControlled;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot;
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject currentlyGrabbingObject;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public bool activatingItem;
        public bool throwingObject;
        public bool isGrabbingObjectAnimation;
        public bool inSpecialInteractAnimation;
        public bool inSpecialMenu;
        public bool inTerminalMenu;
        public bool isTypingChat;
        public bool isCrouching;
        public bool isSprinting;
        public bool isExhausted;
        public bool isFallingFromJump;
        public bool isFallingNoJump;
        public bool takingFallDamage;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isInsideFactory;
        public bool isClimbingLadder;
        public bool isUnderwater;
        public bool disableMoveInput;
        public bool disableLookInput;
        public bool criticallyInjured;
        public float fallValue;
        public float fallValueUncapped;
        public float jumpForce = 13f;
        public float movementSpeed = 4.6f;
        public float sprintMultiplier = 1f;
        public float sprintMeter = 1f;
        public float carryWeight = 1f;
        public float targetFOV = 66f;
        public float timeSinceSwitchingSlots;
        public Vector3 walkForce;
        public Vector3 externalForces;
        public Vector2 moveInputVector;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelLOD1;
        public SkinnedMeshRenderer thisPlayerModelLOD2;
        public Animator playerBodyAnimator;
        public AudioSource itemAudio;
        public AudioSource currentVoiceChatAudioSource;
        public Light nightVision;
        public QuickMenuManager quickMenuManager;
        public Transform serverItemHolder;
        public Canvas usernameCanvas;
        public TextMeshProUGUI cursorTip;
        public DeadBodyInfo deadBody;
        public CauseOfDeath causeOfDeath;
        public PlayerControllerB spectatedPlayerScript;
        public ulong playerSteamId;
        public bool equippedUsableItemQE;
        public bool inShockingMinigame;
        public bool freeRotationInInteractAnimation;
        public bool disableSyncInAnimation;
        public EnemyAI inAnimationWithEnemy;
        public EnemyAI enemyWaitingForBodyRagdoll;
        public bool holdingWalkieTalkie;
        public bool speakingToWalkieTalkie;
        public bool isSinking;
        public float sinkingValue;
        public int sourcesCausingSinking;
        public int isMovementHindered;
        public float hinderedMultiplier = 1f;
        public AudioSource statusEffectAudio;
        public Animator mapRadarDotAnimator;
        public Vector3 externalForceAutoFade;
        public bool voiceMuffledByEnemy;
        public bool clampLooking;
        public bool inVehicleAnimation;
        public bool overridePoisonValue;
        public bool hasBeenCriticallyInjured;
        public bool bleedingHeavily;
        public bool disableInteract;
        public Light nightVisionRadar;
        public Light helmetLight;
        public bool parentedToElevatorLastFrame;
        public Transform overrideGameOverSpectatePivot;
        public bool setPositionOfDeadPlayer;
        public bool hasBegunSpectating;
        public AudioReverbPreset reverbPreset;

        private readonly List<(InputAction action, Action<InputAction.CallbackContext> handler)> bound = new List<(InputAction, Action<InputAction.CallbackContext>)>();
        private InputAction moveAction, sprintAction, lookAction;

        private void Awake()
        {
            thisController = GetComponent<CharacterController>();
        }

        // The local player's key handlers hang on the game's input actions.
        private void Start()
        {
            var settings = IngamePlayerSettings.Instance;
            if (settings == null || !IsOwner || GameNetworkManager.Instance == null || GameNetworkManager.Instance.localPlayerController != this) return;
            var actions = settings.playerInput.actions;
            moveAction = actions.FindAction("Move");
            sprintAction = actions.FindAction("Sprint");
            lookAction = actions.FindAction("Look");
            Bind(actions, "Interact", Interact_performed);
            Bind(actions, "Jump", Jump_performed);
            Bind(actions, "Crouch", Crouch_performed);
            Bind(actions, "ActivateItem", ActivateItem_performed);
            Bind(actions, "ItemSecondaryUse", ItemSecondaryUse_performed);
            Bind(actions, "ItemTertiaryUse", ItemTertiaryUse_performed);
            Bind(actions, "ItemInteract", QEItemInteract_performed);
            Bind(actions, "Discard", Discard_performed);
            Bind(actions, "UseUtilitySlot", UseUtilitySlot_performed);
            Bind(actions, "SwitchItem", ScrollMouse_performed);
        }

        private void Bind(InputActionAsset actions, string name, Action<InputAction.CallbackContext> handler)
        {
            var a = actions.FindAction(name);
            if (a == null) return;
            a.performed += handler;
            bound.Add((a, handler));
        }

        public override void OnDestroy()
        {
            foreach (var (a, h) in bound) a.performed -= h;
            bound.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            timeSinceSwitchingSlots += Time.deltaTime;
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            if (moveAction != null) moveInputVector = moveAction.ReadValue<Vector2>();
            isSprinting = sprintAction != null && sprintAction.IsPressed();
            // Looking: the look input turns the body and tilts the camera.
            if (lookAction != null && lookAction.ReadValue<Vector2>() is var look && look != Vector2.zero) CalculateNormalLookingInput(look);
            // Walking: the input direction, scaled by the speed, plus any external push, through the character controller.
            walkForce = disableMoveInput ? Vector3.zero : transform.right * moveInputVector.x + transform.forward * moveInputVector.y;
            Vector3 step = (walkForce * (movementSpeed / carryWeight) * sprintMultiplier + externalForces) * Time.deltaTime;
            if (thisController != null && thisController.enabled) thisController.Move(step);
            else transform.position += step;
            externalForces = Vector3.zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LateUpdate()
        {
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer.parentObject == null && serverItemHolder != null)
                currentlyHeldObjectServer.parentObject = serverItemHolder;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead) return;
            // Here lethal damage always kills. In the game, a hit under 50 that would kill a
            // player who is not yet critically injured leaves that player at 5 health instead.
            if (health - damageNumber <= 0)
            {
                health = 0;
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            health -= damageNumber;
            criticallyInjured = health < 10;
        }

        // A hit from another player hurts by its force.
        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            DamagePlayer(force, playHitSFX, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead) return;
            // In this stub bodyVelocity, spawnBody, deathAnimation and positionOffset are ignored.
            // With spawnBody true, the game's KillPlayer spawns a ragdoll body.
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            DropAllHeldItems();
            if (StartOfRound.Instance != null) StartOfRound.Instance.UpdatePlayerAliveCount();
        }

        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool dropOnlyHeld = false, bool placeObject = false,
            Vector3 dropAt = default, Vector3 dropAt2 = default, Vector3 dropAt3 = default, Vector3 dropAt4 = default, Vector3 dropAt5 = default)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                var g = ItemSlots[i];
                if (g == null) continue;
                if (itemsFall) { g.parentObject = null; g.FallToGround(); }
                g.DiscardItem();
                g.EnablePhysics(true);
                g.isInShipRoom = isInHangarShipRoom;
                ItemSlots[i] = null;
            }
            isHoldingObject = false;
            twoHanded = false;
            currentlyHeldObjectServer = null;
            currentlyHeldObject = null;
            carryWeight = 1f;
        }

        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            var g = currentlyHeldObjectServer;
            if (g == null) return;
            ItemSlots[currentItemSlot] = null;
            carryWeight = Mathf.Max(1f, carryWeight - (g.itemProperties != null ? g.itemProperties.weight - 1f : 0f));
            g.parentObject = null;
            if (placeObject) g.transform.position = placePosition;
            g.DiscardItem();
            g.EnablePhysics(true);
            if (!placeObject) g.FallToGround();
            g.isInShipRoom = isInHangarShipRoom;
            currentlyHeldObjectServer = currentlyHeldObject = null;
            isHoldingObject = false;
            twoHanded = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int FirstEmptyItemSlot()
        {
            if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == null) return i;
            return -1;
        }

        // Puts the object into the first free slot and into the hand.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            // Here this is a plain method that runs only on this machine. In the game it is a
            // ClientRpc that the server sends after checking the grab, with grabValidated as its
            // verdict.
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject no)) return;
            var g = no.GetComponent<GrabbableObject>();
            int slot = FirstEmptyItemSlot();
            if (g == null || slot < 0) return;
            SwitchToItemSlot(slot, g);
            g.playerHeldBy = this;
            g.isHeld = true;
            g.hasHitGround = false;
            g.isInFactory = isInsideFactory;
            g.parentObject = serverItemHolder;
            g.EnablePhysics(false);
            g.EquipItem();
            carryWeight += g.itemProperties != null ? Mathf.Max(0f, g.itemProperties.weight - 1f) : 0f;
            twoHanded = g.itemProperties != null && g.itemProperties.twoHanded;
            currentlyGrabbingObject = null;
            isGrabbingObjectAnimation = false;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != fillSlotWithItem) currentlyHeldObjectServer.PocketItem();
            currentItemSlot = slot;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            var g = ItemSlots[slot];
            currentlyHeldObjectServer = currentlyHeldObject = g;
            isHoldingObject = g != null;
            twoHanded = g != null && g.itemProperties != null && g.itemProperties.twoHanded;
            if (g != null)
            {
                g.playerHeldBy = this;
                g.EquipItem();
                g.SetControlTipsForItem();
            }
            else if (HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
            timeSinceSwitchingSlots = 0f;
        }

        public int NextItemSlot(bool forward)
        {
            int n = ItemSlots.Length;
            return forward ? (currentItemSlot + 1) % n : (currentItemSlot - 1 + n) % n;
        }

        /// <summary>
        /// This is empty in the stub, so no other client learns of the slot switch. In the game
        /// this ServerRpc passes the switch on to the server.
        /// </summary>
        public void SwitchItemSlotsServerRpc(bool forward) { }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            var g = ItemSlots[itemSlot];
            if (g == null) return;
            if (g.itemProperties != null) carryWeight = Mathf.Max(1f, carryWeight - (g.itemProperties.weight - 1f));
            ItemSlots[itemSlot] = null;
            if (currentItemSlot == itemSlot)
            {
                currentlyHeldObjectServer = currentlyHeldObject = null;
                isHoldingObject = false;
                twoHanded = false;
            }
            if (g.NetworkObject != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn(true);
            else Destroy(g.gameObject);
        }

        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("crouching", crouch);
        }

        public void ResetZAndXRotation()
        {
            Vector3 e = transform.localEulerAngles;
            transform.localEulerAngles = new Vector3(0f, e.y, 0f);
        }

        public void ResetPlayerBloodObjects(bool resetBodyBlood = true) { bleedingHeavily = false; }
        public void DisableJetpackControlsLocally() { }
        public void ChangeAudioListenerToObject(GameObject addToObject) { }

        public void DisablePlayerModel(GameObject playerObject, bool enable = false, bool disableLocalArms = false)
        {
            foreach (var r in playerObject.GetComponentsInChildren<SkinnedMeshRenderer>())
                r.enabled = enable;
        }

        public void ResetFallGravity()
        {
            takingFallDamage = false;
            fallValue = 0f;
            fallValueUncapped = 0f;
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            bool was = thisController != null && thisController.enabled;
            if (thisController != null) thisController.enabled = false;
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
            if (thisController != null) thisController.enabled = enableController || was;
            ResetFallGravity();
        }

        // Input handlers: what each key does in the plainest form.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead) return;
            BeginGrabObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginGrabObject()
        {
            if (gameplayCamera == null || FirstEmptyItemSlot() < 0) return;
            var ray = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            if (!Physics.Raycast(ray, out RaycastHit hit, 3f, 832)) return;
            var g = hit.collider.GetComponentInParent<GrabbableObject>();
            if (g == null || !g.grabbable || g.isHeld || g.NetworkObject == null || !g.NetworkObject.IsSpawned) return;
            currentlyGrabbingObject = g;
            isGrabbingObjectAnimation = true;
            GrabObjectClientRpc(true, g.NetworkObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead || inSpecialInteractAnimation) return;
            if (thisController != null && thisController.isGrounded)
            {
                // Nothing in this stub's Update reads fallValue, so a jump does not lift the
                // player. The game's movement applies fallValue as vertical speed each frame.
                fallValue = jumpForce;
                fallValueUncapped = jumpForce;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Crouch_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || !isPlayerControlled || isPlayerDead) return;
            isCrouching = !isCrouching;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || currentlyHeldObjectServer == null || isPlayerDead) return;
            currentlyHeldObjectServer.UseItemOnClient(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ItemSecondaryUse_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || currentlyHeldObjectServer == null || isPlayerDead) return;
            currentlyHeldObjectServer.ItemInteractLeftRight(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ItemTertiaryUse_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || currentlyHeldObjectServer == null || isPlayerDead) return;
            currentlyHeldObjectServer.ItemInteractLeftRight(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void QEItemInteract_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || currentlyHeldObjectServer == null || isPlayerDead) return;
            currentlyHeldObjectServer.ItemInteractLeftRight(context.ReadValue<float>() > 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Discard_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || isPlayerDead || currentlyHeldObjectServer == null) return;
            DiscardHeldObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UseUtilitySlot_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || ItemOnlySlot == null || isPlayerDead) return;
            ItemOnlySlot.UseItemOnClient(true);
        }

        // The wheel is read twice: once to see it moved, once for the direction.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || !IsOwner || isPlayerDead || inTerminalMenu || context.ReadValue<float>() == 0f) return;
            bool forward = context.ReadValue<float>() > 0f;
            SwitchToItemSlot(NextItemSlot(forward));
            SwitchItemSlotsServerRpc(forward);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CalculateNormalLookingInput(Vector2 inputVector)
        {
            transform.Rotate(0f, inputVector.x, 0f);
            if (gameplayCamera != null) gameplayCamera.transform.Rotate(-inputVector.y, 0f, 0f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CalculateSmoothLookingInput(Vector2 inputVector)
        {
            CalculateNormalLookingInput(inputVector * 0.5f);
        }
    }
}

// Stand-in only: starts and ends one game session as host with one local player.
public static class StandInGame
{
    private static readonly List<GameObject> made = new List<GameObject>();

    private static T Make<T>(string name, bool networked = true) where T : Component
    {
        var go = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(go);
        if (networked) go.AddComponent<NetworkObject>();
        made.Add(go);
        return go.AddComponent<T>();
    }

    private static SelectableLevel Level(int id, string name, string planet)
    {
        var l = ScriptableObject.CreateInstance<SelectableLevel>();
        l.name = name;
        l.PlanetName = planet;
        l.levelID = id;
        l.dungeonFlowTypes = new[] { new IntWithRarity(0, 300), new IntWithRarity(1, 100) };
        return l;
    }

    public static PlayerControllerB StartHost(string name = "Host")
    {
        var nm = Make<NetworkManager>("NetworkManager", false);
        foreach (var prefab in LethalLib.Modules.NetworkPrefabs.Registered) nm.AddNetworkPrefab(prefab);
        nm.StartHost();
        var gnm = Make<GameNetworkManager>("GameNetworkManager", false);
        // The player's settings (and their input actions) outlast a session, as the game's do.
        if (IngamePlayerSettings.Instance == null)
        {
            var settings = new GameObject("IngamePlayerSettings");
            UnityEngine.Object.DontDestroyOnLoad(settings);
            settings.AddComponent<IngamePlayerSettings>();
        }

        var sor = Make<StartOfRound>("StartOfRound");
        sor.levels = new[]
        {
            Level(0, "ExperimentationLevel", "41 Experimentation"), Level(1, "AssuranceLevel", "220 Assurance"),
            Level(2, "VowLevel", "56 Vow"), Level(3, "CompanyBuildingLevel", "71 Gordion"),
            Level(4, "MarchLevel", "61 March"), Level(5, "RendLevel", "85 Rend"), Level(6, "DineLevel", "7 Dine"),
            Level(7, "OffenseLevel", "21 Offense"), Level(8, "TitanLevel", "8 Titan")
        };
        LethalLib.Modules.Enemies.AddTo(sor.levels);
        sor.currentLevel = sor.levels[0];
        sor.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        // The game's own belt bag, kept under a hidden holder as a prefab.
        var vanilla = new GameObject("VanillaItems");
        vanilla.SetActive(false);
        made.Add(vanilla);
        var bagGo = new GameObject("BeltBag");
        bagGo.transform.SetParent(vanilla.transform, false);
        bagGo.AddComponent<NetworkObject>();
        var bag = ScriptableObject.CreateInstance<Item>();
        bag.itemName = "Belt bag";
        bag.spawnPrefab = bagGo;
        bagGo.AddComponent<BeltBagItem>().itemProperties = bag;
        sor.allItemsList.itemsList.Add(bag);
        var ship = new GameObject("HangarShip");
        ship.transform.SetParent(sor.transform, false);
        sor.elevatorTransform = ship.transform;
        var room = new GameObject("ShipInnerRoomBounds");
        room.transform.SetParent(ship.transform, false);
        var box = room.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(12f, 6f, 8f);
        box.center = new Vector3(1.4f, 2.3f, -6.7f);
        sor.shipInnerRoomBounds = box;
        // The ship's floor, under the room, its top at the ship's y = 0.
        var floor = new GameObject("ShipFloor") { layer = 8 };
        floor.transform.SetParent(ship.transform, false);
        floor.AddComponent<BoxCollider>().size = new Vector3(12f, 0.5f, 8f);
        floor.transform.localPosition = new Vector3(1.4f, -0.25f, -6.7f);
        var spawn = new GameObject("PlayerSpawn");
        spawn.transform.SetParent(ship.transform, false);
        spawn.transform.localPosition = new Vector3(0f, 0.5f, -6f);
        sor.playerSpawnPositions = new[] { spawn.transform };
        var outside = new GameObject("OutsideShipSpawn");
        outside.transform.SetParent(ship.transform, false);
        outside.transform.localPosition = new Vector3(0f, 0f, 8f);
        sor.outsideShipSpawnPosition = outside.transform;

        var rm = Make<RoundManager>("RoundManager");
        rm.currentLevel = sor.currentLevel;
        rm.dungeonFlowTypes = new IndoorMapType[2];
        for (int i = 0; i < 2; i++)
        {
            var flow = ScriptableObject.CreateInstance<DunGen.Graph.DungeonFlow>();
            flow.name = i == 0 ? "Level1Flow" : "Level2Flow";
            rm.dungeonFlowTypes[i] = new IndoorMapType { dungeonFlow = flow };
        }
        Make<TimeOfDay>("TimeOfDay");
        Make<SoundManager>("SoundManager");
        Make<ShipBuildModeManager>("ShipBuildModeManager");
        Make<StormyWeather>("StormyWeather", false);
        var hud = Make<HUDManager>("HUDManager");
        hud.chatText = new GameObject("ChatText").AddComponent<TextMeshProUGUI>();
        hud.chatText.transform.SetParent(hud.transform, false);
        hud.chatTextField = new GameObject("ChatTextField", typeof(RectTransform)).AddComponent<TMP_InputField>();
        hud.chatTextField.transform.SetParent(hud.transform, false);
        for (int i = 0; i < 4; i++)
        {
            hud.itemSlotIcons[i] = new GameObject("Slot" + i).AddComponent<Image>();
            hud.itemSlotIcons[i].transform.SetParent(hud.transform, false);
        }
        hud.holdingTwoHandedItem = new GameObject("TwoHanded").AddComponent<Image>();
        hud.gasHelmetAnimator = hud.gameObject.AddComponent<Animator>();
        hud.audioListenerLowPass = hud.gameObject.AddComponent<AudioLowPassFilter>();
        hud.spectatingPlayerText = new GameObject("SpectatingText").AddComponent<TextMeshProUGUI>();
        hud.holdButtonToEndGameEarlyText = new GameObject("EndEarlyText").AddComponent<TextMeshProUGUI>();
        hud.holdButtonToEndGameEarlyVotesText = new GameObject("EndEarlyVotes").AddComponent<TextMeshProUGUI>();
        hud.holdButtonToEndGameEarlyMeter = new GameObject("EndEarlyMeter").AddComponent<Image>();
        foreach (var c in new Component[] { hud.spectatingPlayerText, hud.holdButtonToEndGameEarlyText, hud.holdButtonToEndGameEarlyVotesText, hud.holdButtonToEndGameEarlyMeter })
            c.transform.SetParent(hud.transform, false);
        Make<Terminal>("Terminal");
        var qm = Make<QuickMenuManager>("QuickMenuManager", false);
        qm.menuContainer = new GameObject("QuickMenu");
        qm.menuContainer.transform.SetParent(qm.transform, false);
        qm.mainButtonsPanel = new GameObject("MainButtons");
        qm.mainButtonsPanel.transform.SetParent(qm.menuContainer.transform, false);
        // The pause menu's own buttons, top to bottom.
        string[] labels = { "Resume", "Settings", "Quit" };
        for (int i = 0; i < labels.Length; i++)
        {
            var b = new GameObject(labels[i], typeof(RectTransform));
            b.transform.SetParent(qm.mainButtonsPanel.transform, false);
            ((RectTransform)b.transform).anchoredPosition = new Vector2(0f, -40f * i);
            b.AddComponent<Image>();
            b.AddComponent<Button>();
            var t = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            t.transform.SetParent(b.transform, false);
            t.text = "> " + labels[i];
        }
        qm.menuContainer.SetActive(false);

        var player = Make<PlayerControllerB>("Player");
        var pgo = player.gameObject;
        pgo.tag = "Player";
        // The game keeps players on their own layer (3), outside the level masks.
        pgo.layer = 3;
        player.thisController = pgo.AddComponent<CharacterController>();
        var cam = new GameObject("GameplayCamera");
        cam.transform.SetParent(pgo.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        player.gameplayCamera = cam.AddComponent<Camera>();
        var holder = new GameObject("ServerItemHolder");
        holder.transform.SetParent(cam.transform, false);
        holder.transform.localPosition = new Vector3(0.3f, -0.3f, 0.5f);
        player.serverItemHolder = holder.transform;
        player.itemAudio = pgo.AddComponent<AudioSource>();
        player.statusEffectAudio = pgo.AddComponent<AudioSource>();
        player.mapRadarDotAnimator = new GameObject("MapDot").AddComponent<Animator>();
        player.nightVisionRadar = new GameObject("NightVision").AddComponent<Light>();
        player.helmetLight = new GameObject("HelmetLight").AddComponent<Light>();
        foreach (var c in new Component[] { player.mapRadarDotAnimator, player.nightVisionRadar, player.helmetLight })
            c.transform.SetParent(c is Light ? cam.transform : pgo.transform, false);
        player.playerBodyAnimator = pgo.AddComponent<Animator>();
        player.quickMenuManager = qm;
        player.cursorTip = new GameObject("CursorTip").AddComponent<TextMeshProUGUI>();
        player.cursorTip.transform.SetParent(hud.transform, false);
        player.playerUsername = name;
        player.isPlayerControlled = true;
        player.isInHangarShipRoom = true;
        player.isInElevator = true;
        pgo.transform.position = spawn.transform.position;

        sor.allPlayerScripts = new[] { player };
        sor.allPlayerObjects = new[] { pgo };
        sor.localPlayerController = player;
        sor.connectedPlayersAmount = 0;
        gnm.localPlayerController = player;
        sor.activeCamera = player.gameplayCamera;

        foreach (var go in made)
        {
            var no = go.GetComponent<NetworkObject>();
            if (no != null && !no.IsSpawned) no.Spawn();
        }
        player.NetworkObject.ChangeOwnership(nm.LocalClientId);
        return player;
    }

    public static void StopHost()
    {
        var nm = NetworkManager.Singleton;
        if (nm != null) nm.Shutdown();
        foreach (var go in made)
            if (go != null) UnityEngine.Object.Destroy(go);
        made.Clear();
        // Leaving the game unloads its scene.
        StandIn.UnloadScene();
    }
}
