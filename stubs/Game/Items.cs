// Stand-in for the game's items, their instance data, inventory and loot, written from the plugin's calls: not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

/// <summary>
/// An item's instance data maps DataEntryKey to values made on demand by GetData, and a slot counts
/// as empty while it has no prefab. A primary use adds deltaTime over usingTimePrimary to
/// castProgress each Update and, on reaching 1, fires OnPrimaryFinishedCast, which each ItemAction
/// hooks in Awake, with OnConsumed, to run RunAction. Consume takes the consumer from its view id,
/// runs OnConsumed, empties the holder's selected slot when it holds the same data, and destroys
/// the item. ItemDatabase gives an item whose id is 0 or taken the lowest free id from 1.
/// </summary>
public enum ItemState { Ground, Held, InBackpack }
public enum DataEntryKey : byte { ItemUses, PetterItemUses, Used, Fuel, FlareActive, UseRemainingPercentage, BackpackData, InstanceData, CookedAmount, SpawnedFromBackpack, ScoutCookingBehavior, Color }
[Flags] public enum SpawnPool { None = 0 }
public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Mythic }

public abstract class DataEntryValue { }
public class IntItemData : DataEntryValue {}
public class FloatItemData : DataEntryValue { public float Value; }
public class OptionableIntItemData : DataEntryValue { public bool HasData; public int Value; }
public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots = new ItemSlot[4];
    public BackpackData() { for (byte i = 0; i < itemSlots.Length; i++) itemSlots[i] = new ItemSlot(i); }
}

public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<DataEntryKey, DataEntryValue> data = new();
    public ItemInstanceData(Guid guid) { this.guid = guid; }
    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out var v) ? v as T : null;
        return value != null;
    }
    public T RegisterNewEntry<T>(DataEntryKey key) where T : DataEntryValue, new() { var v = new T(); data[key] = v; return v; }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;
    public ItemSlot(byte slotID) { itemSlotID = slotID; }
    public bool IsEmpty() => prefab == null;
    public void SetItem(Item item, ItemInstanceData data) { prefab = item; this.data = data; }
    public void EmptyOut() { prefab = null; data = null; }
    public virtual string GetPrefabName() => prefab ? prefab.name : "";
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { Backpack, Fannypack, Grave }
    public BackpackSlot(byte slotID) : base(slotID) { }
    public override string GetPrefabName() => "Backpack";
}

public class Item : MonoBehaviourPun
{
    [Serializable] public class ItemUIData
    {
        public string itemName;
        public Texture2D icon, altIcon;
        public bool hasAltIcon, hasColorBlindIcon, hasMainInteract = true, hasSecondInteract, hasScrollingInteract, hideSecondInteract, hideFuel;
        public string mainInteractPrompt, secondaryInteractPrompt;
        public Texture2D GetIcon() => hasAltIcon && altIcon ? altIcon : icon;
        public ItemUIData Copy() => (ItemUIData)MemberwiseClone();
    }
    public static List<Item> ALL_ITEMS = new();
    public static readonly int PROPERTY_INTERACTABLE = Shader.PropertyToID("_Interactable");

    public ushort itemID;
    public ItemUIData UIData = new();
    public ItemInstanceData data;
    public ItemState itemState;
    public Character holderCharacter, trueHolderCharacter, lastThrownCharacter, consumer;
    public Rigidbody rig;
    public Collider[] colliders;
    public Renderer mainRenderer;
    public Renderer[] addtlRenderers = new Renderer[0];
    public Vector3 defaultPos;
    public int carryWeight = 1, totalUses = -1;
    public float mass = 1, usingTimePrimary = 0.5f, castProgress;
    public bool consuming, isUsingPrimary, isUsingSecondary, finishedCast, blocksSprint, canUseOnFriend, mustUseOnFriend, showUseProgress = true;
    public Optionable<bool> overrideUsability;
    public bool overrideFeedAngle;
    public Vector2 overrideFeedAngleMinMax;
    public Optionable<(byte, BackpackReference)> backpackReference;
    public Action OnPrimaryStarted, OnPrimaryFinishedCast, OnPrimaryCancelled, OnConsumed;

    public int CarryWeight => carryWeight;
    public float totalSecondaryUsingTime => usingTimePrimary;

    // A copy gets its own UI data and, once awake, its own instance data.
    internal override void OnCloned() { base.OnCloned(); UIData = UIData?.Copy(); data = null; OnPrimaryStarted = OnPrimaryFinishedCast = OnPrimaryCancelled = OnConsumed = null; }
    void Awake()
    {
        rig = GetComponent<Rigidbody>();
        colliders = GetComponentsInChildren<Collider>(true);
        if (!mainRenderer) mainRenderer = GetComponentInChildren<Renderer>(true);
        data ??= new ItemInstanceData(Guid.NewGuid());
    }
    void Start() => SetItemInstanceData(data);
    void Update()
    {
        if (isUsingPrimary) ContinueUsePrimary();
        if (isUsingSecondary) ContinueUseSecondary();
    }
    void OnEnable() { if (!ALL_ITEMS.Contains(this)) ALL_ITEMS.Add(this); }
    void OnDisable() => ALL_ITEMS.Remove(this);

    public void SetItemInstanceData(ItemInstanceData instanceData)
    {
        data = instanceData ?? new ItemInstanceData(Guid.NewGuid());
        foreach (var c in GetComponents<ItemComponent>()) c.OnInstanceDataSet();
    }
    [PunRPC] public void SetItemInstanceDataRPC(ItemInstanceData instanceData) => SetItemInstanceData(instanceData);
    public bool HasData(DataEntryKey key) => data != null && data.data.ContainsKey(key);
    public T GetData<T>(DataEntryKey key) where T : DataEntryValue, new()
    {
        data ??= new ItemInstanceData(Guid.NewGuid());
        return data.TryGetDataEntry(key, out T v) ? v : data.RegisterNewEntry<T>(key);
    }
    public void SetUseRemainingPercentage(float percentage) => GetData<FloatItemData>(DataEntryKey.UseRemainingPercentage).Value = percentage;
    public string GetName() { string key = "NAME_" + UIData.itemName, text = LocalizedText.GetText(key); return text == key ? UIData.itemName : text; }
    public string GetInteractionText() => LocalizedText.GetText("PICKUP");

    public bool CanUsePrimary() => overrideUsability.IsSome ? overrideUsability.Value : !consuming && itemState == ItemState.Held;
    public bool CanUseSecondary() => !consuming && itemState == ItemState.Held && holderCharacter;
    public void StartUsePrimary() { if (!CanUsePrimary()) return; isUsingPrimary = true; castProgress = 0; finishedCast = false; OnPrimaryStarted?.Invoke(); }
    public void ContinueUsePrimary()
    {
        if (!isUsingPrimary || finishedCast) return;
        castProgress += Time.deltaTime / Mathf.Max(usingTimePrimary, 1e-4f);
        if (castProgress >= 1) { finishedCast = true; OnPrimaryFinishedCast?.Invoke(); }
    }
    public void CancelUsePrimary() { if (!isUsingPrimary) return; isUsingPrimary = false; castProgress = 0; OnPrimaryCancelled?.Invoke(); }
    public void StartUseSecondary() { if (!CanUseSecondary()) return; isUsingSecondary = true; castProgress = 0; finishedCast = false; }
    public void ContinueUseSecondary()
    {
        if (!isUsingSecondary || finishedCast) return;
        castProgress += Time.deltaTime / Mathf.Max(usingTimePrimary, 1e-4f);
        if (castProgress < 1) return;
        finishedCast = true;
        Character friend = holderCharacter ? holderCharacter.refs.interactible.hoveredCharacter : null;
        if (friend) friend.FeedItem(this);
    }
    public void CancelUseSecondary() { isUsingSecondary = false; castProgress = 0; }

    [PunRPC] public void Consume(int consumerViewID)
    {
        if (consuming) return;
        var view = PhotonView.Find(consumerViewID);
        consumer = view ? view.GetComponent<Character>() : holderCharacter;
        var e = ConsumeDelayed(false);
        if (e.MoveNext()) StartCoroutine(e);
    }
    public IEnumerator ConsumeDelayed(bool ignoreActions = false)
    {
        consuming = true;
        if (!ignoreActions) OnConsumed?.Invoke();
        Character holder = holderCharacter;
        if (holder && holder.player)
        {
            var sel = holder.refs.items.currentSelectedSlot;
            if (sel.IsSome && holder.player.GetItemSlot(sel.Value)?.data == data) holder.player.EmptySlot(sel, false);
            if (holder.data.currentItem == this) holder.data.currentItem = null;
        }
        Destroy(gameObject);
        yield break;
    }
    public void ClearDataFromBackpack()
    {
        if (!backpackReference.IsSome) return;
        var (slot, pack) = backpackReference.Value;
        ItemInstanceData container = pack.GetData();
        if (container != null && container.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bd) && slot < bd.itemSlots.Length)
            bd.itemSlots[slot].EmptyOut();
        backpackReference = default;
    }
    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rig) rig.isKinematic = value;
    }
}

public class Backpack : Item
{
    public int slotCount = 4;
    public BackpackSlot.BackpackType backpackType;
    public GameObject heldMesh, groundMesh;
    public void Stash(Character interactor, byte backpackSlotID)
    {
        Item held = interactor ? interactor.data.currentItem : null;
        if (!held || held == this) return;
        var bd = GetData<BackpackData>(DataEntryKey.BackpackData);
        if (backpackSlotID >= bd.itemSlots.Length || !bd.itemSlots[backpackSlotID].IsEmpty()) return;
        RPCAddItemToBackpack(held.itemID, backpackSlotID, held.data);
        LetGo(interactor, held);
    }
    internal static void LetGo(Character interactor, Item held)
    {
        var sel = interactor.refs.items.currentSelectedSlot;
        if (sel.IsSome && interactor.player) interactor.player.EmptySlot(sel, false);
        interactor.data.currentItem = null;
        Destroy(held.gameObject);
    }
    // The stashed stack keeps its instance data.
    [PunRPC] public void RPCAddItemToBackpack(ushort itemID, byte backpackSlotID, ItemInstanceData instanceData)
    {
        var bd = GetData<BackpackData>(DataEntryKey.BackpackData);
        if (backpackSlotID < bd.itemSlots.Length && ItemDatabase.TryGetItem(itemID, out Item prefab))
            bd.itemSlots[backpackSlotID].SetItem(prefab, instanceData ?? new ItemInstanceData(Guid.NewGuid()));
    }
}

public class BackpackReference
{
    public enum BackpackType { Backpack, Character, Grave }
    public BackpackType type;
    public PhotonView view;
    public ItemInstanceData GetData() => type == BackpackType.Character
        ? view.GetComponent<Character>()?.player?.backpackSlot?.data : view.GetComponent<Item>()?.data;
    public bool TryGetBackpackItem(out Backpack backpack)
    {
        backpack = type == BackpackType.Backpack && view ? view.GetComponent<Backpack>() : null;
        return backpack;
    }
    public BackpackVisuals GetVisuals() => view ? view.GetComponentInChildren<BackpackVisuals>(true) : null;
}

// Shows what is stashed in its pack as items lying in it: InBackpack, with their slot and pack.
public class BackpackVisuals : MonoBehaviour
{
    protected virtual BackpackReference Pack() => GetComponentInParent<Backpack>() is Backpack b
        ? new BackpackReference { type = BackpackReference.BackpackType.Backpack, view = b.photonView } : null;
    void LateUpdate()
    {
        BackpackReference pack = Pack();
        BackpackData bd = null;
        pack?.GetData()?.TryGetDataEntry(DataEntryKey.BackpackData, out bd);
        var shown = new Item[bd?.itemSlots.Length ?? 0];
        foreach (Item i in GetComponentsInChildren<Item>(true))
        {
            byte s = i.backpackReference.Value.Item1;
            if (i.backpackReference.IsSome && s < shown.Length && !shown[s] && bd.itemSlots[s].data == i.data) shown[s] = i;
            else Destroy(i.gameObject);
        }
        for (byte s = 0; s < shown.Length; s++)
        {
            ItemSlot slot = bd.itemSlots[s];
            if (shown[s] || slot.IsEmpty()) continue;
            Item item = Instantiate(slot.prefab.gameObject, transform, false).GetComponent<Item>();
            item.itemState = ItemState.InBackpack;
            item.data = slot.data;
            item.backpackReference = Optionable<(byte, BackpackReference)>.Some((s, pack));
        }
    }
}
public class BackpackOnBackVisuals : BackpackVisuals
{
    public Character character;
    protected override BackpackReference Pack() => character && character.player
        ? new BackpackReference { type = BackpackReference.BackpackType.Character, view = character.photonView } : null;
    public string GetName() => LocalizedText.GetText("SOMEONESPACK").Replace("@", "Backpack").Replace("#", character ? character.characterName : "");
}

public class InventoryItemUI : MonoBehaviour
{
    public UnityEngine.UI.RawImage icon;
    public bool isBackpack;
    public void SetItem(ItemSlot slot)
    {
        bool has = slot != null && !slot.IsEmpty();
        if (icon) { icon.texture = has ? slot.prefab.UIData.GetIcon() : null; icon.enabled = has; }
    }
}

public class BackpackWheelSlice : MonoBehaviour
{
    public struct SliceData { public bool isBackpackWear; public BackpackReference backpackReference; }
    public UnityEngine.UI.RawImage image;
    public void InitPickupBackpack(BackpackReference backpack)
    {
        if (image && backpack.TryGetBackpackItem(out Backpack item)) image.texture = item.UIData.GetIcon();
    }
    public void SetItemIcon(Item iconHolder, ItemInstanceData itemInstanceData)
    {
        if (image) image.texture = iconHolder ? iconHolder.UIData.GetIcon() : null;
    }
}

public class BackpackWheel : MonoBehaviour
{
    public TMPro.TextMeshProUGUI chosenItemText;
    public BackpackWheelSlice[] slices = new BackpackWheelSlice[0];
    public int visibleSlots;
    // The pack's slots on the first slices, each with its stack's icon; the last slice picks the pack up.
    public void InitWheel(BackpackReference bp, int slotCount)
    {
        visibleSlots = slotCount;
        BackpackData bd = null;
        bp.GetData()?.TryGetDataEntry(DataEntryKey.BackpackData, out bd);
        for (int i = 0; i < slices.Length - 1; i++)
        {
            slices[i].gameObject.SetActive(i < slotCount);
            ItemSlot slot = bd != null && i < slotCount ? bd.itemSlots[i] : null;
            slices[i].SetItemIcon(slot?.prefab, slot?.data);
        }
        if (slices.Length > 0) slices[^1].InitPickupBackpack(bp);
    }
    public void Hover(BackpackWheelSlice.SliceData sliceData)
    {
        if (!chosenItemText) return;
        chosenItemText.text = sliceData.isBackpackWear ? LocalizedText.GetText("WEAR").Replace("#", "Backpack") : "";
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new();
    public static void Add(Item item)
    {
        var lookup = Instance.itemLookup;
        if (item.itemID == 0 || (lookup.TryGetValue(item.itemID, out var other) && other != item))
        {
            ushort id = 1;
            while (lookup.ContainsKey(id)) id++;
            item.itemID = id;
        }
        lookup[item.itemID] = item;
    }
    public static bool TryGetItem(ushort itemID, out Item item) => Instance.itemLookup.TryGetValue(itemID, out item) && item;
    public static bool TryGetItem(string prefabName, out Item item)
    {
        foreach (var i in Instance.itemLookup.Values)
            if (i && i.name == prefabName) { item = i; return true; }
        item = null;
        return false;
    }
}

public class LootData : MonoBehaviour
{
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData = new();
    public static Dictionary<Rarity, int> RarityWeights = new()
        { [Rarity.Common] = 100, [Rarity.Uncommon] = 50, [Rarity.Rare] = 20, [Rarity.Epic] = 10, [Rarity.Legendary] = 5, [Rarity.Mythic] = 1 };
    public Rarity Rarity;
    public SpawnPool spawnLocations;
    public bool banInSolo, excludeFromCustomRunSelection, excludeBasedOnCustomRunSetting;
    public GameObject useOtherItemForSpawningValidity;
    public List<Rarity> rarityOverrides = new();

    public static List<GameObject> GetRandomItems(SpawnPool pool, int count, bool canRepeat = false, GameObject fallback = null)
    {
        var result = new List<GameObject>();
        var weights = new Dictionary<ushort, int>();
        foreach (var (p, table) in AllSpawnWeightData)
            if ((p & pool) != 0) foreach (var (id, w) in table) weights[id] = Mathf.Max(w, weights.GetValueOrDefault(id));
        for (int n = 0; n < count; n++)
        {
            int total = 0;
            foreach (var w in weights.Values) total += w;
            GameObject pick = fallback;
            if (total > 0)
            {
                int roll = HelperFunctions.Rng.Next(total);
                foreach (var (id, w) in weights)
                    if ((roll -= w) < 0) { if (ItemDatabase.TryGetItem(id, out var it)) pick = it.gameObject; if (!canRepeat) weights.Remove(id); break; }
            }
            if (pick) result.Add(pick);
        }
        return result;
    }
}

public class Spawner : MonoBehaviourPun
{
    public enum SpawnMode { SingleSpawnPool, HeightBased }
    [Serializable] public class HeightBasedSpawnPool { public float minimumZ; public SpawnPool spawnPool; public bool hasBiomeRequirement; public Biome.BiomeType biomeRequirement; }
    public SpawnMode spawnMode;
    public SpawnPool spawnPool;
    public List<HeightBasedSpawnPool> heightBasedSpawnPools = new();
    public bool canRepeatSpawns;
    public GameObject fallbackSpawn;
    public Transform[] spawnSpots = new Transform[0];

    public SpawnPool GetSpawnPool()
    {
        if (spawnMode == SpawnMode.HeightBased)
            for (int i = heightBasedSpawnPools.Count - 1; i >= 0; i--)
            {
                var t = heightBasedSpawnPools[i];
                if (i == 0 || (transform.position.z > t.minimumZ && (!t.hasBiomeRequirement || (MapHandler.Instance && MapHandler.Instance.BiomeIsPresent(t.biomeRequirement))))) return t.spawnPool;
            }
        return spawnPool;
    }
    public virtual List<PhotonView> SpawnItems(List<Transform> spots)
    {
        var views = new List<PhotonView>();
        var prefabs = LootData.GetRandomItems(GetSpawnPool(), spots.Count, canRepeatSpawns, fallbackSpawn);
        for (int i = 0; i < prefabs.Count; i++)
        {
            var go = PhotonNetwork.InstantiateRoomObject("0_Items/" + prefabs[i].name, spots[i].position, spots[i].rotation, 0, null);
            if (go) views.Add(go.GetComponent<PhotonView>());
        }
        return views;
    }
}

public class Luggage : Spawner, IInteractible
{
    public static List<Luggage> ALL_LUGGAGE = new();
    public enum LuggageState { Closed, Opening, Open }
    public LuggageState state;
    void Awake() { if (!ALL_LUGGAGE.Contains(this)) ALL_LUGGAGE.Add(this); }
    void OnDestroy() => ALL_LUGGAGE.Remove(this);

    public bool IsInteractible(Character interactor) => state == LuggageState.Closed;
    public void Interact(Character interactor) { }
    public void Interact_CastFinished(Character interactor) { if (state == LuggageState.Closed) photonView.RPC("OpenLuggageRPC", RpcTarget.All, true); }
    public Vector3 Center() => transform.position;

    [PunRPC] public void OpenLuggageRPC(bool spawnItems)
    {
        if (state != LuggageState.Closed) return;
        state = LuggageState.Open;
        if (spawnItems && PhotonNetwork.IsMasterClient)
        {
            var spots = new List<Transform>(spawnSpots.Length > 0 ? spawnSpots : new[] { transform });
            SpawnItems(spots);
        }
    }
}

public class RespawnChest : Luggage { }

public class Bonkable : MonoBehaviour
{
    public Item item;
    public float minBonkVelocity = 10, minBonkVelocityThrown = 5, bonkForce = 300, bonkRange = 1, ragdollTime = 1;
    public bool decreaseMinVelocityIfRecentlyThrown = true;
    public AudioClip[] bonk = new AudioClip[0];
    public float lastBonkedTime = -10;
    void Awake() => item = GetComponent<Item>();
    void OnCollisionEnter(Collision coll)
    {
        float min = decreaseMinVelocityIfRecentlyThrown && item && item.lastThrownCharacter ? minBonkVelocityThrown : minBonkVelocity;
        if (coll.relativeVelocity.magnitude >= min) Bonk(coll);
    }
    public void Bonk(Collision coll)
    {
        Character c = coll.gameObject.GetComponentInParent<Character>();
        if (!c || Time.time < lastBonkedTime + 0.5f) return;
        lastBonkedTime = Time.time;
        c.Fall(ragdollTime);
        c.AddForce(-coll.relativeVelocity.normalized * bonkForce);
    }
}

public class Snowball : MonoBehaviour
{
    public enum ContactType { AIR, GROUND_AS_SNOW, ROCK, SNOW, CHARACTER }
    public Collision _unprocessedContact;
    public ContactType lastContact;
    public int hits;
    void OnCollisionEnter(Collision collision) { _unprocessedContact = collision; ProcessLastCollision(); }
    public ContactType ClassifyCurrentContact()
    {
        Collision c = _unprocessedContact;
        if (c == null || c.contactCount == 0) return ContactType.AIR;
        if (c.gameObject.GetComponentInParent<Character>()) return ContactType.CHARACTER;
        string n = c.collider.GetComponent<Renderer>() is Renderer r && r.sharedMaterial ? r.sharedMaterial.name : c.gameObject.name;
        // Only the game's own snow surfaces (M_snow...) count as snow.
        return n.StartsWith("M_snow", StringComparison.OrdinalIgnoreCase) ? ContactType.SNOW : ContactType.ROCK;
    }
    public void ProcessLastCollision()
    {
        ContactType type = ClassifyCurrentContact();
        lastContact = type;
        if (type == ContactType.SNOW || type == ContactType.GROUND_AS_SNOW) hits = 0;
        else if (type != ContactType.AIR) hits++;
        _unprocessedContact = null;
    }
}

public class ItemComponent : MonoBehaviourPun
{
    public Item item;
    public Character holderCharacter => item ? item.holderCharacter : null;
    public virtual void Awake() => item = GetComponent<Item>();
    public virtual void OnEnable() { }
    public virtual void OnDisable() { }
    public virtual void OnInstanceDataSet() { }
    public void ForceSync() { if (item && item.photonView) item.photonView.RPC("SetItemInstanceDataRPC", RpcTarget.Others, item.data); }
}

public class FakeItem : MonoBehaviour { public string itemName; void Awake() { } }
public class AmuletBase : MonoBehaviour { public int amuletIndex; void Start() { } }
public class Parasol : ItemComponent { public bool isOpen; void FixedUpdate() { if (isOpen && item.holderCharacter && item.holderCharacter.refs.movement) item.holderCharacter.data.sinceGrounded = 0; } }
public class Glider : ItemComponent
{
    public bool _gliding;
    public float totalGlideDistance;
    public Vector3 previousPosition;
    public GameObject sfxLoop;
    void FixedUpdate()
    {
        _gliding = item.holderCharacter && !item.holderCharacter.data.isGrounded;
        if (_gliding) totalGlideDistance += Vector3.Distance(previousPosition, transform.position);
        previousPosition = transform.position;
        item.blocksSprint = _gliding;
        if (sfxLoop) sfxLoop.SetActive(_gliding);
    }
}
public class RescueHook : ItemComponent { public bool isPulling; public Character targetPlayer; [PunRPC] public void RPCA_LetGo() { isPulling = false; targetPlayer = null; } }
public class RopeSpool : ItemComponent
{
    public GameObject ropePrefab;
    public Transform ropeSpoolTf;
    public float ropeFuel = 60;
    public bool IsOutOfRope => ropeFuel <= 0;
    public void ClearRope() => ropeFuel = 0;
}
public class ItemPhysicsSyncer : MonoBehaviour { public void ForceSyncForFrames(int frames) {} }
public class ItemImpactSFX : MonoBehaviour { public AudioClip[] impact = new AudioClip[0]; public float velMult = 1; }
// An item's effect, run when its use is cast or when the item is consumed, on whoever consumes it.
public class ItemAction : MonoBehaviour
{
    public bool OnCastFinished, OnConsumed;
    public Item item;
    protected Character Target => item.consumer ? item.consumer : item.holderCharacter;
    void Awake()
    {
        item = GetComponent<Item>();
        if (!item) return;
        item.OnPrimaryFinishedCast += () => { if (this && OnCastFinished) RunAction(); };
        item.OnConsumed += () => { if (this && OnConsumed) RunAction(); };
    }
    public virtual void RunAction() { }
}
public class Action_RestoreHunger : ItemAction
{
    public float restorationAmount;
    public override void RunAction() { if (Target) Target.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, restorationAmount); }
}
public class Action_Consume : ItemAction
{
    public override void RunAction() => item.photonView.RPC("Consume", RpcTarget.All, Target ? Target.photonView.ViewID : -1);
}
public class Action_ReduceUses : ItemAction
{
    public bool consumeOnFullyUsed;
    public override void RunAction()
    {
        var uses = item.GetData<OptionableIntItemData>(DataEntryKey.ItemUses);
        if (!uses.HasData) { uses.HasData = true; uses.Value = item.totalUses; }
        uses.Value--;
        item.SetUseRemainingPercentage(item.totalUses > 0 ? uses.Value / (float)item.totalUses : 0);
        if (uses.Value <= 0 && consumeOnFullyUsed) item.photonView.RPC("Consume", RpcTarget.All, Target ? Target.photonView.ViewID : -1);
    }
}
public class Action_GiveExtraStamina : ItemAction
{
    public float amount;
    public override void RunAction() { if (Target) Target.data.extraStamina += amount; }
}
public class Action_WarpToBiome : ItemAction
{
    public Segment segmentToWarpTo;
    public override void RunAction() { if (MapHandler.Instance) MapHandler.JumpToSegment(segmentToWarpTo); }
}
