// Stand-in for the game's characters, players and their parts, written from the plugin's calls: not the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

/// <summary>
/// Awake builds a character from its CharacterData, added if missing, and refs found on its object
/// and children, links each helper's public character field back by reflection, and registers it in
/// AllCharacters, and as localCharacter when its view is mine and it is no bot. Afflictions keep
/// one value per status clamped to 0..1; a sum of 1 or more marks the character passed out, and a
/// dead character, or a locked one without ignoreLock, takes none. EquipSlot destroys the held
/// item, then spawns the slot's prefab at Center, through Photon when in a room, and marks it held.
/// </summary>
public enum BodypartType { Hip, Mid, Torso, Head, Arm_L, Arm_R, Hand_L, Hand_R, Leg_L, Leg_R, Foot_L, Foot_R }

public class Bodypart : MonoBehaviour
{
    public BodypartType partType;
}

public class CharacterData : MonoBehaviour
{
    public Item currentItem;
    public bool isCarried, isJumping;
    public bool isClimbingAnything => isClimbing || isRopeClimbing || isVineClimbing;
    public MonoBehaviour carrierCondor;
    public Vector3 groundPos, lookDirection_Flat = Vector3.forward;
    public bool dead, passedOut, fullyPassedOut, fullyConscious = true, isSkeleton, isGrounded = true, isClimbing, isRopeClimbing, isVineClimbing, isInWater, isSprinting;
    public Character carrier;
    public Vector3 climbPos, climbNormal;
    public MonoBehaviour currentClimbHandle;
    public float sinceGrounded, currentStamina = 1, extraStamina, fallSeconds;
}

public class CharacterRagdoll : MonoBehaviour
{
    public Dictionary<BodypartType, Bodypart> partDict = new();
    void Awake() { foreach (var p in GetComponentsInChildren<Bodypart>(true)) partDict[p.partType] = p; }
}

public class CharacterAnimations : MonoBehaviour { public StormAudio stormAudio; }
public class CharacterRopeHandling : MonoBehaviour { public Character character; public void Stop() { if (character) character.data.isRopeClimbing = false; } }
public class CharacterVineClimbing : MonoBehaviour { public Character character; public void Stop() { if (character) character.data.isVineClimbing = false; } }

public class CharacterItems : MonoBehaviour
{
    public Character character;
    public Optionable<byte> currentSelectedSlot;
    public void EquipSlot(Optionable<byte> slot)
    {
        currentSelectedSlot = slot;
        if (character.data.currentItem) DestroyHeldItemRpc();
        ItemSlot s = slot.IsSome && character.player ? character.player.GetItemSlot(slot.Value) : null;
        if (s == null || s.IsEmpty()) return;
        GameObject go = PhotonNetwork.InRoom ? PhotonNetwork.Instantiate("0_Items/" + s.prefab.name, character.Center, Quaternion.identity) : null;
        if (!go) go = Instantiate(s.prefab.gameObject, character.Center, Quaternion.identity);
        Item item = go.GetComponent<Item>();
        item.data = s.data;
        item.itemState = ItemState.Held;
        item.holderCharacter = item.trueHolderCharacter = character;
        character.data.currentItem = item;
    }
    // The master granted a pickup into this slot: the scout takes it in hand.
    [PunRPC] public void OnPickupAccepted(byte slotID) => EquipSlot(Optionable<byte>.Some(slotID));
    [PunRPC] public void DestroyHeldItemRpc()
    {
        Item held = character.data.currentItem;
        character.data.currentItem = null;
        if (held) Destroy(held.gameObject);
    }
}

public class Character : MonoBehaviourPun
{
    [Serializable] public class CharacterRefs
    {
        public CharacterAfflictions afflictions;
        public CharacterItems items;
        public CharacterMovement movement;
        public CharacterClimbing climbing;
        public CharacterRopeHandling ropeHandling;
        public CharacterVineClimbing vineClimbing;
        public CharacterAnimations animations;
        public CharacterInteractible interactible;
        public CharacterBackpackHandler backpackHandler;
        public CharacterRagdoll ragdoll;
        public PhotonView view;
        public Animator animator;
        public SkinnedMeshRenderer mainRenderer;
        public Bodypart hip, head;
    }
    public static List<Character> AllCharacters = new();
    public static Character localCharacter, observedCharacter;

    public CharacterData data;
    public CharacterRefs refs = new();
    public Player player;
    public string characterName = "Scout";
    public bool isBot, warping, statusesLocked;
    public bool IsGhost => data && data.dead && ghost;
    public GameObject ghost;
    public Vector3 spawnPoint;

    public bool IsLocal => photonView && photonView.IsMine && !isBot;
    public bool IsPlayerControlled => !isBot;
    public Vector3 Center => refs.hip ? refs.hip.transform.position : transform.position + Vector3.up;

    void Awake()
    {
        data = GetComponent<CharacterData>() ?? gameObject.AddComponent<CharacterData>();
        refs = new CharacterRefs
        {
            view = photonView,
            afflictions = GetComponent<CharacterAfflictions>(),
            items = GetComponent<CharacterItems>(),
            movement = GetComponent<CharacterMovement>(),
            climbing = GetComponent<CharacterClimbing>(),
            ropeHandling = GetComponent<CharacterRopeHandling>(),
            vineClimbing = GetComponent<CharacterVineClimbing>(),
            animations = GetComponentInChildren<CharacterAnimations>(true),
            interactible = GetComponent<CharacterInteractible>(),
            backpackHandler = GetComponent<CharacterBackpackHandler>(),
            ragdoll = GetComponentInChildren<CharacterRagdoll>(true),
            animator = GetComponentInChildren<Animator>(true),
            mainRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true),
        };
        foreach (var p in GetComponentsInChildren<Bodypart>(true))
        {
            if (p.partType == BodypartType.Hip) refs.hip = p;
            if (p.partType == BodypartType.Head) refs.head = p;
        }
        foreach (var c in new MonoBehaviour[] { refs.afflictions, refs.items, refs.movement, refs.climbing, refs.ropeHandling, refs.vineClimbing, refs.interactible, refs.backpackHandler })
            if (c) c.GetType().GetField("character")?.SetValue(c, this);
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = observedCharacter = this;
    }
    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
        if (observedCharacter == this) observedCharacter = localCharacter;
    }

    public void FeedItem(Item item)
    {
        if (!item) return;
        item.photonView.RPC("Consume", RpcTarget.All, photonView.ViewID);
    }
    [PunRPC] public void RPCA_Revive(Vector3 position)
    {
        data.dead = data.passedOut = data.fullyPassedOut = false;
        data.fullyConscious = true;
        refs.afflictions.ClearAllStatus();
        transform.position = position;
    }
    public void ReviveCharacter() => RPCA_Revive(spawnPoint);
    public bool TryCheckpoint()
    {
        if (!data.dead) return false;
        Campfire fire = null;
        foreach (var c in Campfire.ALL_CAMPFIRES) if (c && c.state == Campfire.FireState.Lit && (!fire || c.transform.position.z > fire.transform.position.z)) fire = c;
        if (!fire) return false;
        RPCA_Revive(fire.transform.position + Vector3.up);
        return true;
    }
    public void Fall(float seconds) { data.fallSeconds = Mathf.Max(data.fallSeconds, seconds); data.isGrounded = false; }
    public void AddForce(Vector3 force)
    {
        foreach (var rb in GetComponentsInChildren<Rigidbody>()) rb.linearVelocity += force * Time.deltaTime;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot, Thorns, Spores, Web }
    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public bool isStruggling;
    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];
    public float statusSum { get { float s = 0; foreach (var v in currentStatuses) s += v; return s; } }
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool notify = true, bool ignoreLock = false, bool fromLocal = false)
    {
        if (character && (character.data && character.data.dead || character.statusesLocked && !ignoreLock)) return false;
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Clamp(currentStatuses[i] + amount, 0f, 1f);
        if (character && character.data && statusSum >= 1f) { character.data.passedOut = character.data.fullyPassedOut = true; character.data.fullyConscious = false; }
        return true;
    }
    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false)
    {
        int i = (int)statusType;
        currentStatuses[i] = Mathf.Clamp(currentStatuses[i] - amount, 0f, 1f);
    }
    public void ClearAllStatus() => Array.Clear(currentStatuses, 0, currentStatuses.Length);
}

public class CharacterMovement : MonoBehaviour
{
    public Character character;
    public float movementForce = 10, sprintMultiplier = 2, jumpImpulse = 800;
    public Vector2 input;
    public bool jumpPressed, jetpackHeld;
    public float GetMovementForce() => movementForce * (character && character.data.isSprinting ? sprintMultiplier : 1f);
    void FixedUpdate()
    {
        if (!character || character.data.dead) return;
        var data = character.data;
        bool grounded = Physics.Raycast(character.Center, Vector3.down, out RaycastHit hit, 2f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore);
        if (grounded) { data.groundPos = hit.point; data.sinceGrounded = 0; data.isJumping = false; }
        else data.sinceGrounded += Time.deltaTime;
        data.isGrounded = grounded;
        if (jumpPressed) { jumpPressed = false; TryToJump(); }
        if (jetpackHeld) TryJetpack();
        if (input != Vector2.zero) character.AddForce(new Vector3(input.x, 0, input.y) * GetMovementForce());
    }
    public void TryToJump()
    {
        if (!character.data.isGrounded) return;
        character.data.isGrounded = false;
        character.data.isJumping = true;
        character.AddForce(Vector3.up * jumpImpulse);
    }
    public void TryJetpack() => character.AddForce(Vector3.up * movementForce);
}

public class CharacterClimbing : MonoBehaviour
{
    public Character character;
    public float climbingStamMinimumMultiplier = 1;
    public bool CanClimb() => character && !character.data.dead && !character.data.fullyPassedOut && character.data.currentStamina > 0;
    public void CheckFallDamage(RaycastHit hit)
    {
        if (character.data.sinceGrounded > 1.5f) character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, (character.data.sinceGrounded - 1.5f) * 0.1f);
        character.data.sinceGrounded = 0;
    }
    [PunRPC] public void StopClimbingRpc(float setFall)
    {
        character.data.isClimbing = false;
        if (setFall > 0) character.Fall(setFall);
    }
    public void StopClimbing() => StopClimbingRpc(0f);
    public void CancelHandle(bool setFall) { character.data.currentClimbHandle = null; if (setFall) character.Fall(0.5f); }
}

public class CharacterBackpackHandler : MonoBehaviour
{
    public Character character;
    public BackpackOnBackVisuals fannypackVisuals;
    public void StashInBackpack(Character interactor, byte backpackSlotID)
    {
        Item held = interactor ? interactor.data.currentItem : null;
        if (!held) return;
        RPCAddItemToCharacterBackpack(held.itemID, backpackSlotID, held.data);
        Backpack.LetGo(interactor, held);
    }
    [PunRPC] public void RPCAddItemToCharacterBackpack(ushort itemID, byte backpackSlotID, ItemInstanceData instanceData)
    {
        BackpackSlot slot = character.player ? character.player.backpackSlot : null;
        if (slot == null || slot.IsEmpty() || !ItemDatabase.TryGetItem(itemID, out Item prefab)) return;
        slot.data ??= new ItemInstanceData(Guid.NewGuid());
        if (!slot.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bd)) bd = slot.data.RegisterNewEntry<BackpackData>(DataEntryKey.BackpackData);
        if (backpackSlotID < bd.itemSlots.Length) bd.itemSlots[backpackSlotID].SetItem(prefab, instanceData ?? new ItemInstanceData(Guid.NewGuid()));
    }
    public void LateUpdate()
    {
        if (!character || !character.player) return;
        var visuals = GetComponentInChildren<BackpackOnBackVisuals>(true);
        if (visuals) visuals.gameObject.SetActive(!character.player.backpackSlot.IsEmpty());
    }
}

public class CharacterVoiceHandler : MonoBehaviour
{
    public Character m_character;
    public bool IsMuffled => m_character && (m_character.data.passedOut || m_character.data.dead);
    void Awake() => m_character = GetComponentInParent<Character>();
}

public class CharacterInteractible : MonoBehaviour, IInteractible
{
    public Character character;
    public Character hoveredCharacter;
    public bool HasItemCanUseOnFriend(Item currentItem) => currentItem && currentItem.canUseOnFriend;
    public bool IsInteractible(Character interactor) => interactor != character && HasItemCanUseOnFriend(interactor.data.currentItem);
    public void Interact(Character interactor) { }
    public Vector3 Center() => character ? character.Center : transform.position;
}

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter() {}
    void HoverExit() {}
    Vector3 Center();
}

public class Player : MonoBehaviourPun
{
    public static Player localPlayer;
    public Character character;
    public ItemSlot[] itemSlots = { new(0), new(1), new(2) };
    public BackpackSlot backpackSlot = new(3);
    public ItemSlot tempFullSlot = new(250);
    void Awake()
    {
        if (photonView.IsMine) localPlayer = this;
        PlayerHandler.Register(this);
    }
    void OnDestroy() { if (localPlayer == this) localPlayer = null; PlayerHandler.Unregister(this); }

    public ItemSlot GetItemSlot(byte slotID) => slotID < itemSlots.Length ? itemSlots[slotID] : slotID == 3 ? backpackSlot : null;
    public bool HasEmptySlot(ushort itemID)
    {
        foreach (var s in itemSlots) if (s.IsEmpty()) return true;
        return ItemDatabase.TryGetItem(itemID, out Item i) && i is Backpack && backpackSlot.IsEmpty();
    }
    public bool AddItem(ushort itemID, ItemInstanceData instanceData, out ItemSlot slot)
    {
        slot = null;
        if (!ItemDatabase.TryGetItem(itemID, out Item prefab)) return false;
        if (prefab is Backpack) slot = backpackSlot.IsEmpty() ? backpackSlot : null;
        else foreach (var s in itemSlots) if (s.IsEmpty()) { slot = s; break; }
        if (slot == null) return false;
        slot.SetItem(prefab, instanceData ?? new ItemInstanceData(Guid.NewGuid()));
        return true;
    }
    public void EmptySlot(Optionable<byte> slot, bool destroyHeld = false)
    {
        if (!slot.IsSome) return;
        GetItemSlot(slot.Value)?.EmptyOut();
        if (destroyHeld && character && character.refs.items && character.refs.items.currentSelectedSlot.IsSome && character.refs.items.currentSelectedSlot.Value == slot.Value)
            character.refs.items.DestroyHeldItemRpc();
    }
}

public static class PlayerHandler
{
    static readonly List<Player> players = new();
    public static void Register(Player p) { if (!players.Contains(p)) players.Add(p); }
    public static void Unregister(Player p) => players.Remove(p);
    public static bool TryGetPlayer(int actorNumber, out Player player) => player = players.Find(p => p && p.photonView.OwnerActorNr == actorNumber);
}

public class CharacterCustomizationData
{
    public int currentSkin, currentAccessory, currentEyes, currentMouth, currentOutfit, currentHat, currentSash, currentMedal;
}

public class CustomizationOption : ScriptableObject
{
    public Color color;
    public Texture2D texture;
    public bool overrideHat;
    public Material fitHatMaterial, fitMaterialShoes;
    public int overrideHatIndex;
}

public class Customization : Singleton<Customization>
{
    public CustomizationOption[] skins = new CustomizationOption[0], accessories = new CustomizationOption[0], eyes = new CustomizationOption[0],
        mouths = new CustomizationOption[0], fits = new CustomizationOption[0], hats = new CustomizationOption[0], sashes = new CustomizationOption[0], medals = new CustomizationOption[0];
}

public class FootStepPlayer : MonoBehaviour
{
    public Character character;
    public string lastSurface;
    void Awake() => character = GetComponentInParent<Character>();
    public void PlayStep()
    {
        if (!character || !Physics.Raycast(character.Center, Vector3.down, out RaycastHit hit, 3f, HelperFunctions.terrainMapMask, QueryTriggerInteraction.Ignore)) return;
        Renderer renderer = hit.collider.GetComponent<Renderer>();
        if (renderer) lastSurface = renderer.material.name;
    }
}

public class Scoutmaster : MonoBehaviourPun
{
    public static Scoutmaster[] AllScoutmasters = new Scoutmaster[0];
    void OnEnable() { if (Array.IndexOf(AllScoutmasters, this) < 0) AllScoutmasters = [.. AllScoutmasters, this]; }
    void OnDisable() => AllScoutmasters = Array.FindAll(AllScoutmasters, s => s != this);
}
