// Stand-in for the Lethal Company game types the Headlamp plugin uses: items, batteries, players and the round; no game runs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool requiresBattery;
    public float batteryUsage;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new();
}

public class Battery(bool isEmpty, float newCharge)
{
    public bool empty = isEmpty;
    public float charge = newCharge;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public Battery insertedBattery;
    public bool isBeingUsed, isInElevator;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public MeshRenderer mainObjectRenderer;

    public virtual void Start() { }

    // In use, a full charge lasts itemProperties.batteryUsage seconds.
    public virtual void Update()
    {
        if (!isBeingUsed || !itemProperties.requiresBattery || insertedBattery == null || insertedBattery.empty) return;
        insertedBattery.charge = Mathf.Clamp01(insertedBattery.charge - Time.deltaTime / itemProperties.batteryUsage);
        if (insertedBattery.charge <= 0f) UseUpBatteries();
    }

    // The item follows what holds it.
    public virtual void LateUpdate()
    {
        // The game's version also adds the item's position and rotation offsets; this stub does
        // not.
        if (parentObject != null) transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
    }

    public virtual void OnDestroy() { }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void UseUpBatteries()
    {
        isBeingUsed = false;
        insertedBattery.empty = true;
    }

    // A use flips the use state; an item whose battery is empty does nothing.
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return;
        isBeingUsed = !isBeingUsed;
        ItemActivate(isBeingUsed, buttonDown);
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (MeshRenderer r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = enable;
    }
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb, flashlightBulbGlow;
    public AudioClip[] flashlightClips;
    public AudioClip outOfBatteriesClip;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; }
    public bool InBuildMode;
    private void Awake() => Instance = this;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    // What was made audible, so a host can show it.
    public List<(Vector3 position, float range, float loudness, bool insideClosedShip)> Noises { get; } = new();

    private void Awake() => Instance = this;

    /// <summary>
    /// Only records the noise, unlike the game's version, which also alerts enemies in range.
    /// </summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) =>
        Noises.Add((noisePosition, noiseRange, noiseLoudness, noiseIsInsideClosedShip));
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public bool hangarDoorsClosed = true;
    public int collidersAndRoomMaskAndDefault = 1;
    public AllItemsList allItemsList;

    // The message methods below are patch targets.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => Instance = this;

    /// <summary>
    /// Empty here, as are OnEnable, OnDisable and OnDestroy, unlike the game's StartOfRound, whose
    /// Start sets up the round.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, isPlayerDead, isTypingChat, inTerminalMenu, isGrabbingObjectAnimation;
        public QuickMenuManager quickMenuManager;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public Camera gameplayCamera;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Transform localItemHolder, serverItemHolder;
    }
}
