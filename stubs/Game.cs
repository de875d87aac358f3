// Stand-in for the game's own code (Lethal Company's Assembly-CSharp): the player controller, the
// round and network managers, the HUD, the terminal, items, hazards and the enemy classes the
// plug-in names. It keeps plain game behaviour where the plug-in relies on it (damage lowers
// health and kills at 0, enemies take hits and die, spawns and despawns keep the tables) and is
// otherwise a plain host that lets the plug-in's code run. Methods the plug-in patches are real,
// never inlined, with the parameter names the patches take.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Suffocation, Mauling, Gunshots, Drowning, Abandoned, Electrocution }

public enum ScreenShakeType { Small, Big, Long, VeryStrong }

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled;
        public CauseOfDeath causeOfDeath;
        public Camera gameplayCamera;
        public Transform playerGlobalHead, localItemHolder, serverItemHolder;
        public bool isInsideFactory, isInElevator, isInHangarShipRoom;
        public bool isTypingChat, inTerminalMenu, isClimbingLadder, activatingItem;
        public QuickMenuManager quickMenuManager;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public GrabbableObject ItemOnlySlot, currentlyHeldObject, currentlyHeldObjectServer;
        public int currentItemSlot;
        public bool isHoldingObject, twoHanded, twoHandedAnimation;
        public float carryWeight = 1f;
        public Light helmetLight;
        public float fallValue, fallValueUncapped;
        public bool takingFallDamage;
        public int isMovementHindered, sourcesCausingSinking;
        public float hinderedMultiplier = 1f, sinkingValue;
        public bool isSinking, isUnderwater;
        public Collider underwaterCollider;
        public CharacterController thisController;
        public AudioSource currentVoiceChatAudioSource, movementAudio, statusEffectAudio;
        public List<GameObject> playerBloodPooledObjects = new List<GameObject>();
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelArms, thisPlayerModelLOD1, thisPlayerModelLOD2;
        public PlayerControllerB spectatedPlayerScript;
        private bool wasUnderwaterLastFrame;

        bool IHittable.Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit, bool playHitSFX, int hitID)
        {
            DamagePlayerFromOtherClientClientRpc(force * 10, hitDirection, playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1, health - force * 10);
            return true;
        }

        /// <summary>Lowers health on the player's own client and kills at 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // The hasDamageSFX, callRPC, fallDamage and force arguments are ignored, so no sound
            // plays and nothing reaches other clients, whereas the game syncs the new health
            // through an RPC when callRPC is set.
            if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            // Only the death flags change: bodyVelocity, spawnBody and positionOffset are ignored,
            // so no body spawns and held items stay put, whereas the game spawns a body and drops
            // the player's inventory.
            if (!IsOwner || isPlayerDead || !isPlayerControlled) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
        }

        /// <summary>Another player's hit, received on this player's client.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientClientRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit, int newHealthAmount)
        {
            DamagePlayer(damageAmount, true, false, CauseOfDeath.Bludgeoning);
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.rotation = Quaternion.Euler(0f, rot, 0f);
        }

        private void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            currentItemSlot = slot;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            currentlyHeldObjectServer = ItemSlots[slot];
            if (IsOwner) currentlyHeldObject = currentlyHeldObjectServer;
            isHoldingObject = currentlyHeldObjectServer != null;
        }

        private void SetSpecialGrabAnimationBool(bool setTrue, GrabbableObject currentItem = null)
        {
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("GrabValidated", setTrue);
        }

        /// <summary>Lets go of an item where the player stands.</summary>
        private void DropHeldItem(GrabbableObject itemToDrop, bool itemsFall = true, bool disconnecting = false,
            Vector3 targetFloorPosition = default, Vector3 dropPosition = default, Vector3 hitPoint = default,
            Vector3 hitNormal = default, Vector3 throwVector = default, bool isInShip = false, bool droppedInElevator = false)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == itemToDrop) ItemSlots[i] = null;
            if (currentlyHeldObjectServer == itemToDrop) currentlyHeldObjectServer = null;
            if (currentlyHeldObject == itemToDrop) currentlyHeldObject = null;
            itemToDrop.parentObject = null;
            itemToDrop.playerHeldBy = null;
            itemToDrop.isHeld = false;
            itemToDrop.isPocketed = false;
            itemToDrop.transform.SetParent(StartOfRound.Instance != null ? StartOfRound.Instance.propsContainer : null, true);
            itemToDrop.transform.position = transform.position;
            if (itemsFall) itemToDrop.FallToGround();
        }

        private void PlayerHitGroundEffects()
        {
            if (playerBodyAnimator != null) playerBodyAnimator.SetTrigger("ShortFallLanding");
            // A hard landing hurts, more the faster the fall.
            if (takingFallDamage)
                DamagePlayer(fallValueUncapped < -48.5f ? 100 : fallValueUncapped < -45f ? 80 : fallValueUncapped < -40f ? 50 : 30,
                    true, true, CauseOfDeath.Gravity, 0, true);
        }
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    /// <summary>Client id to player slot.</summary>
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public bool inShipPhase = true;
    public bool isChallengeFile;
    public Collider shipBounds, shipInnerRoomBounds;
    public Transform elevatorTransform, propsContainer, middleOfShipNode, outsideDoorPosition;
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
    public float drowningTimer = 1f;

    private void Awake() { Instance = this; }

    /// <summary>
    /// This is empty in the stub, whereas the game's StartOfRound.Start sets up the round and its
    /// players.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>The crew was fired; the game resets the ship's progress here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetShip() { }

    public void SendChangedWeightEvent() { }
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "";
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> DaytimeEnemies = new List<SpawnableEnemyWithRarity>();
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public SelectableLevel currentLevel;
    /// <summary>Where enemies come out: vents inside, AI nodes outside.</summary>
    public List<Transform> insideSpawnPoints = new List<Transform>(), outsideSpawnPoints = new List<Transform>();

    private void Awake() { Instance = this; }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Creates the enemy on the server and spawns its network object.</summary>
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null) enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var no = go.GetComponentInChildren<NetworkObject>();
        no.Spawn(true);
        var ai = go.GetComponentInChildren<EnemyAI>();
        if (ai != null && !SpawnedEnemies.Contains(ai)) SpawnedEnemies.Add(ai);
        return no;
    }

    public void DespawnEnemyOnServer(NetworkObjectReference enemyNetworkObject)
    {
        if (!enemyNetworkObject.TryGet(out NetworkObject no)) return;
        var ai = no.GetComponentInChildren<EnemyAI>();
        if (ai != null) SpawnedEnemies.Remove(ai);
        no.Despawn(true);
    }

    /// <summary>
    /// Each call spawns one enemy at once, picked by rarity alone, whereas the game's spawn methods
    /// also weigh power caps, spawn timers and the time of day.
    /// </summary>
    void SpawnOne(List<SpawnableEnemyWithRarity> from, List<Transform> at)
    {
        var pool = from?.Where(s => s.enemyType != null && s.rarity > 0).ToList();
        if (pool == null || pool.Count == 0 || at.Count == 0) return;
        int roll = UnityEngine.Random.Range(0, pool.Sum(s => s.rarity));
        var pick = pool.First(s => (roll -= s.rarity) < 0);
        var p = at[UnityEngine.Random.Range(0, at.Count)];
        SpawnEnemyGameObject(p.position, p.eulerAngles.y, -1, pick.enemyType);
    }

    /// <summary>One inside enemy out of a vent, picked by rarity.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnInsideEnemiesFromVentsIfReady() => SpawnOne(currentLevel?.Enemies, insideSpawnPoints);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEnemiesOutside() => SpawnOne(currentLevel?.OutsideEnemies, outsideSpawnPoints);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDaytimeEnemiesOutside() => SpawnOne(currentLevel?.DaytimeEnemies, outsideSpawnPoints);
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "LCSaveFile1";
    public bool isHostingGame;

    private void Awake() { Instance = this; }

    /// <summary>The host writes the crew's credits into the save file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        if (!isHostingGame) return;
        var term = FindObjectOfType<Terminal>();
        // Only the credits are saved, whereas the game's SaveGameValues writes much more of the
        // run, such as the quota and ship state.
        if (term != null) ES3.Save("GroupCredits", term.groupCredits, currentSaveFileName);
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public TextMeshProUGUI chatText;
    public AudioSource UIAudio;
    public bool setUnderwaterFilter;
    public UnityEngine.UI.Image holdingTwoHandedItem, itemOnlySlotIcon;
    public UnityEngine.UI.Image[] itemSlotIcons = new UnityEngine.UI.Image[4];
    public ScreenShakeType? lastShake;

    private void Awake() { Instance = this; }

    /// <summary>
    /// The shake is only recorded here, whereas the game plays a camera shake.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) { lastShake = shakeType; }

    public void ClearControlTips() { }
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits = 60;
    public int numberOfItemsInDropship;
    public TMP_InputField screenText;
    /// <summary>Characters the player typed after the screen's text.</summary>
    public int textAdded;
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>
    /// This is a plain method in the stub and updates only this instance, whereas a ClientRpc sent
    /// by the game's server runs on every client.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }

    /// <summary>The node of the first keyword the typed words start with, or null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - Mathf.Clamp(textAdded, 0, screenText.text.Length));
        string word = typed.Trim().Split(' ')[0].ToLowerInvariant();
        if (word.Length == 0 || terminalNodes == null) return null;
        // Only the first typed word is read, and it matches any keyword that starts with it,
        // whereas the game parses verb and noun pairs and object names and shows its own reply for
        // words it does not know.
        return terminalNodes.allKeywords.FirstOrDefault(k => k.word.StartsWith(word))?.specialKeywordResult;
    }

    /// <summary>Enter pressed: the sentence is parsed and its node shown.</summary>
    public void OnSubmit()
    {
        var node = ParsePlayerSentence();
        if (node != null) LoadNewNode(node);
        textAdded = 0;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + "\n" + node.displayText;
    }
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public Sprite itemIcon;
    public float weight = 1f;
    public bool twoHanded;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, isHeld, isHeldByEnemy, isPocketed, heldByPlayerOnServer;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool isInElevator, isInShipRoom, isInFactory;
    public float fallTime = 1f;
    public bool hasHitGround = true, reachedFloorTarget = true;
    public Vector3 startFallingPosition, targetFloorPosition;

    /// <summary>Held items follow their holder; a falling item drops to its floor target over a second.</summary>
    public virtual void Update()
    {
        if (parentObject != null) { transform.position = parentObject.position; return; }
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Clamp01(fallTime + Time.deltaTime);
        var parent = transform.parent;
        Vector3 from = parent != null ? parent.TransformPoint(startFallingPosition) : startFallingPosition;
        Vector3 to = parent != null ? parent.TransformPoint(targetFloorPosition) : targetFloorPosition;
        transform.position = Vector3.Lerp(from, to, fallTime * fallTime);
        if (fallTime >= 1f) { hasHitGround = true; reachedFloorTarget = true; }
    }

    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        return Physics.Raycast(startPosition, Vector3.down, out var hit, 80f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * 0.1f : startPosition;
    }

    public void FallToGround(bool randomizePosition = false, bool laserPointer = false, Vector3 customFallPosition = default)
    {
        fallTime = 0f;
        hasHitGround = false;
        reachedFloorTarget = false;
        var parent = transform.parent;
        var floor = customFallPosition != Vector3.zero ? customFallPosition : GetItemFloorPosition();
        startFallingPosition = parent != null ? parent.InverseTransformPoint(transform.position) : transform.position;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = enable;
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var c in GetComponentsInChildren<Collider>(true)) c.enabled = enable;
    }

    public virtual void DiscardItem()
    {
        if (playerHeldBy != null) playerHeldBy.isHoldingObject = false;
        playerHeldBy = null;
        isHeld = false;
    }
}

public class ShotgunItem : GrabbableObject
{
    /// <summary>Players in a narrow cone up to 15 m take the shot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward)
    {
        if (StartOfRound.Instance == null) return;
        // Only players are hit here, whereas the game's ShootGun also hits enemies in front of the
        // barrel.
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || p == playerHeldBy || !p.IsOwner) continue;
            var to = p.transform.position + Vector3.up - shotgunPosition;
            if (to.magnitude < 15f && Vector3.Angle(shotgunForward, to) < 30f)
                p.DamagePlayer(to.magnitude < 5f ? 100 : 40, true, true, CauseOfDeath.Gunshots);
        }
    }
}

public class Landmine : NetworkBehaviour
{
    /// <summary>Kills the local player inside killRange and hurts it inside damageRange; hits enemies in range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnExplosion(Vector3 explosionPosition, bool spawnExplosionEffect = false, float killRange = 1f,
        float damageRange = 1f, int nonLethalDamage = 50, float physicsForce = 0f, GameObject overridePrefab = null, bool goThroughCar = false)
    {
        // No explosion effect spawns and physicsForce pushes nothing here, whereas the game does
        // both when asked.
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null && !me.isPlayerDead)
        {
            float d = Vector3.Distance(me.transform.position + Vector3.up, explosionPosition);
            if (d < killRange) me.KillPlayer((me.transform.position - explosionPosition).normalized * 20f, true, CauseOfDeath.Blast);
            else if (d < damageRange) me.DamagePlayer(nonLethalDamage, true, true, CauseOfDeath.Blast);
        }
        if (RoundManager.Instance == null) return;
        foreach (var e in RoundManager.Instance.SpawnedEnemies.ToList())
            if (e != null && !e.isEnemyDead && Vector3.Distance(e.transform.position, explosionPosition) < damageRange)
                e.HitEnemyOnLocalClient(6, e.transform.position - explosionPosition);
    }
}

public class OutOfBoundsTrigger : MonoBehaviour
{
    /// <summary>A player falling off the map dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerEnter(Collider other)
    {
        var p = other.GetComponent<PlayerControllerB>();
        if (p != null && p.IsOwner) p.KillPlayer(Vector3.zero, false, CauseOfDeath.Gravity);
    }
}

public class KillLocalPlayer : MonoBehaviour
{
    public CauseOfDeath causeOfDeath = CauseOfDeath.Unknown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayer(PlayerControllerB playerWhoTriggered)
    {
        playerWhoTriggered.KillPlayer(Vector3.zero, true, causeOfDeath);
    }
}

public class ElevatorAnimationEvents : MonoBehaviour
{
    /// <summary>The ship's engines are fully running as it lifts off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ElevatorFullyRunning() { }
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
    public int audioReverbPreset = -1;
}

public class AudioReverbTrigger : MonoBehaviour
{
    public void ChangeAudioReverbForPlayer(PlayerControllerB pScript) { }
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = new AudioReverbTrigger[0];
}

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public bool canDie = true, canBeStunned = true, isOutsideEnemy, isDaytimeEnemy;
    public float PowerLevel = 1f;
}

/// <summary>The trigger on an enemy's body: passes contact on to the enemy.</summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (mainScript == null) return;
        if (other.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
        else if (other.GetComponentInParent<EnemyAICollisionDetect>() is EnemyAICollisionDetect d && d.mainScript != mainScript)
            mainScript.OnCollideWithEnemy(other, d.mainScript);
    }
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead, isOutside;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public Transform eye;
    public Vector3 destination, serverPosition;
    public bool moveTowardsDestination, movingTowardsTargetPlayer;
    public PlayerControllerB targetPlayer, inSpecialAnimationWithPlayer, stunnedByPlayer;
    public float stunNormalizedTimer;
    public float AIIntervalTime = 0.2f, detectRange = 25f;
    /// <summary>Damage a touch deals, and how often.</summary>
    public int contactDamage = 20;
    public float contactCooldown = 1f;
    float nextAI, nextContact;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponentInChildren<NavMeshAgent>();
        serverPosition = transform.position;
        isOutside = transform.position.y > -80f;
        if (RoundManager.Instance != null && !RoundManager.Instance.SpawnedEnemies.Contains(this))
            RoundManager.Instance.SpawnedEnemies.Add(this);
    }

    /// <summary>Runs the AI on the owner every AIIntervalTime; the stun counts down.</summary>
    public virtual void Update()
    {
        if (isEnemyDead) return;
        if (stunNormalizedTimer > 0f) stunNormalizedTimer -= Time.deltaTime;
        if (!IsOwner || Time.time < nextAI) return;
        nextAI = Time.time + AIIntervalTime;
        DoAIInterval();
    }

    /// <summary>
    /// Hunts the nearest living player it can see within detectRange, else keeps to its
    /// destination; stands still while stunned.
    /// </summary>
    public virtual void DoAIInterval()
    {
        // The game's base DoAIInterval only steers the agent toward its destination and leaves the
        // choice of target to each enemy class, whereas here every enemy hunts the nearest player
        // it can see.
        if (agent == null || !agent.enabled) return;
        if (stunNormalizedTimer > 0f) { agent.isStopped = true; return; }
        agent.isStopped = false;
        if (targetPlayer == null || targetPlayer.isPlayerDead || !targetPlayer.isPlayerControlled)
        {
            targetPlayer = StartOfRound.Instance == null ? null : StartOfRound.Instance.allPlayerScripts
                .Where(p => p != null && p.isPlayerControlled && !p.isPlayerDead
                    && CheckLineOfSightForPosition(p.transform.position + Vector3.up, 360f, (int)detectRange))
                .OrderBy(p => Vector3.Distance(p.transform.position, transform.position)).FirstOrDefault();
            movingTowardsTargetPlayer = targetPlayer != null;
        }
        if (movingTowardsTargetPlayer && targetPlayer != null) destination = targetPlayer.transform.position;
        if (moveTowardsDestination || movingTowardsTargetPlayer) agent.SetDestination(destination);
    }

    /// <summary>A touch hurts the player on its own client.</summary>
    public virtual void OnCollideWithPlayer(Collider other)
    {
        // Here every enemy deals contact damage, whereas in the game the base method deals none
        // and each enemy class decides what a touch does.
        var p = other.GetComponent<PlayerControllerB>();
        if (isEnemyDead || stunNormalizedTimer > 0f || p == null || !p.IsOwner || p.isPlayerDead || Time.time < nextContact) return;
        nextContact = Time.time + contactCooldown;
        p.DamagePlayer(contactDamage, true, true, CauseOfDeath.Mauling);
    }

    public virtual void OnCollideWithEnemy(Collider other, EnemyAI collidedEnemy = null) { }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        // The hit runs on this client only and hitDirection is ignored, whereas the game sends the
        // hit through a server RPC so every client applies it.
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    /// <summary>Lowers enemyHP; a killable enemy dies at 0.</summary>
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && enemyType != null && enemyType.canDie) KillEnemy();
    }

    public void KillEnemyClientRpc(bool destroy) => KillEnemy(destroy);

    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead) return;
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
        if (creatureAnimator != null) creatureAnimator.SetBool("Stunned", false);
        if (destroy && IsServer && RoundManager.Instance != null) RoundManager.Instance.DespawnEnemyOnServer(NetworkObject);
    }

    public void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead || enemyType == null || !enemyType.canBeStunned) return;
        stunNormalizedTimer = setToStunned ? setToStunTime : 0f;
        stunnedByPlayer = setStunnedByPlayer;
    }

    /// <summary>In range, within the view angle of the eye and with nothing solid in between.</summary>
    public bool CheckLineOfSightForPosition(Vector3 objectPosition, float width = 45f, int range = 60, float proximityAwareness = -1f, Transform overrideEye = null)
    {
        var from = overrideEye != null ? overrideEye : eye != null ? eye : transform;
        var to = objectPosition - from.position;
        if (to.magnitude >= range) return false;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        if (Physics.Linecast(from.position, objectPosition, mask, QueryTriggerInteraction.Ignore)) return false;
        return Vector3.Angle(from.forward, to) < width || to.magnitude < proximityAwareness;
    }

    /// <summary>
    /// The stub only records the position, whereas the game sends it on to the clients.
    /// </summary>
    public void SyncPositionToClients() { serverPosition = transform.position; }
}

public class SpringManAI : EnemyAI
{
    public Collider mainCollider;
    private bool stoppingMovement, hasStopped;
    private float currentAnimSpeed = 1f;

    /// <summary>Moves only while no player looks at it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        if (isEnemyDead) return;
        bool seen = StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts.Any(p =>
            p != null && p.isPlayerControlled && !p.isPlayerDead && p.gameplayCamera != null
            && Vector3.Angle(p.gameplayCamera.transform.forward, transform.position + Vector3.up - p.gameplayCamera.transform.position) < 45f);
        if (seen != stoppingMovement)
        {
            stoppingMovement = seen;
            if (seen) { hasStopped = true; DoSpringAnimation(false); }
            else hasStopped = false;
        }
        if (agent != null) agent.speed = stoppingMovement ? 0f : 14.5f;
        currentAnimSpeed = stoppingMovement ? 0f : 1f;
        base.Update();
    }

    /// <summary>Goes after the closest player it sees, chosen afresh every interval.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval() { targetPlayer = null; base.DoAIInterval(); }

    private void DoSpringAnimation(bool springPopUp)
    {
        if (creatureAnimator != null) creatureAnimator.SetFloat("walkSpeed", 0f);
    }
}

public class RedLocustBees : EnemyAI
{
    /// <summary>The swarm stings; a player low on health is killed outright.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        var p = other.GetComponent<PlayerControllerB>();
        if (p == null || !p.IsOwner || p.isPlayerDead) return;
        if (p.health <= 10) BeeKillPlayerOnLocalClient((int)p.playerClientId);
        else base.OnCollideWithPlayer(other);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeeKillPlayerOnLocalClient(int playerId)
    {
        StartOfRound.Instance.allPlayerScripts[playerId].KillPlayer(Vector3.zero, true, CauseOfDeath.Electrocution);
    }
}

public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;

    /// <summary>Drops onto the player's head and clings there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        var p = other.GetComponent<PlayerControllerB>();
        if (p == null || p.isPlayerDead || clingingToPlayer != null || isEnemyDead) return;
        clingingToPlayer = p;
        base.OnCollideWithPlayer(other);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (clingingToPlayer == null) return;
        if (clingingToPlayer.isPlayerDead || isEnemyDead) { StopClingingServerRpc(clingingToPlayer.isPlayerDead); return; }
        transform.position = clingingToPlayer.transform.position + Vector3.up * 2f;
    }

    public void StopClingingServerRpc(bool playerDead)
    {
        clingingToPlayer = null;
    }
}

public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;
}

/// <summary>
/// These enemies have only the base behaviour here, whereas in the game each has its own AI.
/// </summary>
public class MouthDogAI : EnemyAI { }
public class MaskedPlayerEnemy : EnemyAI { }
public class BlobAI : EnemyAI { }
public class DocileLocustBeesAI : EnemyAI { }
public class SandWormAI : EnemyAI { }
public class DoublewingAI : EnemyAI { }
public class GiantKiwiAI : EnemyAI { }
public class BaboonBirdAI : EnemyAI { }
public class ButlerBeesEnemyAI : EnemyAI { }
