using System;
using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace PeakWinterEvent.Tests;

public class ItemTests
{
    int logFrom;

    // The plugin started with only the winter items on, in a run's first scene.
    Character Begin()
    {
        logFrom = ManualLogSource.Lines.Count;
        Host.Start();
        Host.Switches(WinterFeatures.CustomWinterItems);
        Host.Load("Level_0");
        return Character.localCharacter;
    }

    void Clean()
    {
        Assert.Empty(Engine.Exceptions);
        Assert.DoesNotContain(ManualLogSource.Lines.Skip(logFrom), l => l.Contains("[Error:"));
    }

    // A remote player's scout beside the local one: a copy of the local scout woken under actor 2.
    static Character Friend(Vector3 offset)
    {
        var actor = new Photon.Realtime.Player(2, "Friend");
        PhotonNetwork.CurrentRoom.AddPlayer(actor);
        var me = Character.localCharacter;
        var crate = new GameObject("crate");
        crate.SetActive(false);
        var go = Object.Instantiate(me.gameObject, crate.transform, false);
        go.name = "Friend";
        go.GetComponent<PhotonView>().OwnerActorNr = 2;
        go.transform.SetParent(null, false);
        go.transform.position = me.transform.position + offset;
        var player = new GameObject("Friend player");
        player.SetActive(false);
        player.AddComponent<PhotonView>().OwnerActorNr = 2;
        var friend = go.GetComponent<Character>();
        friend.player = player.AddComponent<Player>();
        friend.player.character = friend;
        player.SetActive(true);
        Object.Destroy(crate);
        return friend;
    }

    // Puts a new stack of the item in the scout's pockets and selects it, as picking up and equipping do.
    static Item Hold(Character c, Item prefab, ItemInstanceData data = null)
    {
        Assert.True(c.player.AddItem(prefab.itemID, data, out ItemSlot slot));
        c.refs.items.EquipSlot(Optionable<byte>.Some(slot.itemSlotID));
        Engine.Step();
        return c.data.currentItem;
    }

    static void Remote(byte code, params object[] content) =>
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, Sender = 2, CustomData = content });

    static object[] Sent(byte code, int stage) =>
        PhotonNetwork.Raised.Where(e => e.Code == code).Select(e => e.Content as object[]).Last(c => c != null && c.Length > 1 && Equals(c[1], stage));

    static Item Prefab(string name) { Assert.True(ItemDatabase.TryGetItem(name, out Item item), name); return item; }

    static Item Use(Item item, float seconds)
    {
        item.StartUsePrimary();
        Engine.Step((int)(seconds * 60) + 2);
        return item;
    }

    static float Status(Character c, CharacterAfflictions.STATUSTYPE type) => c.refs.afflictions.GetCurrentStatus(type);

    [Fact]
    public void WinterItemsRegisterAndSpawnInLuggage()
    {
        Begin();
        string[] names = { "HiccupWinterWrappingPaper", "HiccupWinterGingerbreadScout", "HiccupWinterMistletoe",
            "HiccupWinterEternalFruitcake", "HiccupWinterUglySweater", "HiccupWinterSnowGlobe" };
        var ids = names.Select(n => { Assert.True(ItemDatabase.TryGetItem(n, out Item i), n); return i.itemID; }).ToArray();
        Assert.All(ids, id => Assert.Contains(id, LootData.AllSpawnWeightData[(SpawnPool)1024].Keys));
        foreach (var bag in Luggage.ALL_LUGGAGE.ToArray()) bag.Interact_CastFinished(Character.localCharacter);
        Engine.Step();
        Assert.Contains(Object.FindObjectsByType<Item>(FindObjectsSortMode.None), i => ids.Contains(i.itemID));
        Clean();
        Host.Load("Title");
        Assert.All(LootData.AllSpawnWeightData.Values, t => Assert.Empty(t.Keys.Intersect(ids)));
    }

    [Fact]
    public void WrappingPaperWrapsAFriendAndSpendsTheRoll()
    {
        var me = Begin();
        var friend = Friend(Vector3.right * 1.5f);
        var roll = Hold(me, WrappingPaperItem.Roll);
        Assert.Same(friend.refs.interactible, Interaction.instance.currentHovered);
        roll.StartUseSecondary();
        Engine.Step(80);
        var request = Sent(180, 0);
        string token = (string)request[2];
        Remote(180, WrappedScouts.Property, 5, token, request[3], request[4], request[5]);
        Assert.Equal(token, Sent(180, 3)[2]);
        // The friend's client claims the receipt and shows its scout wrapped.
        var room = PhotonNetwork.CurrentRoom;
        string receipt = WrappingPaperItem.ReceiptKey(roll.data.guid);
        Assert.True(room.SetCustomProperties(new Hashtable { [receipt] = token }, new Hashtable { [receipt] = "" }));
        friend.photonView.Owner.SetCustomProperties(new Hashtable { [WrappedScouts.Property] =
            "Level_0/" + RunManager.Instance.RunId.ToString("N") + "/" + friend.photonView.ViewID });
        Engine.Step(30);
        Assert.True(WrappedScouts.IsWrapped(friend));
        Assert.True(friend.GetComponent<WrappingPaperOutfit>());
        Assert.False(roll);
        Assert.Equal("!" + token, room.CustomProperties[receipt]);
        Clean();
    }

    [Fact]
    public void GingerbreadScoutTakesThePlayersLookWithAnIconPerStack()
    {
        var me = Begin();
        var wardrobe = Customization.Instance;
        var hat = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        hat.SetPixels32(Enumerable.Range(0, 32 * 32).Select(i => i % 32 is > 8 and < 24 && i / 32 is > 4 and < 20 ? new Color32(200, 40, 40, 255) : default).ToArray());
        hat.Apply();
        wardrobe.skins = new[] { new CustomizationOption { name = "Red", color = new Color(1, 0, 0) }, new CustomizationOption { name = "Blue", color = new Color(0, 0, 1) } };
        wardrobe.hats = new[] { new CustomizationOption { name = "Hat_2_Fedora", texture = hat } };
        var looks = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData;
        var cookie = Prefab("HiccupWinterGingerbreadScout");
        var red = Hold(me, cookie);
        Assert.True(red.GetComponent<GingerbreadScout>().TryGetRawModItemData(out byte[] raw));
        Assert.True(GingerbreadLook.Unpack(raw, out var look));
        Assert.Equal(0xFF0000, look.ColorRgb);
        Assert.Equal("Hat_2_Fedora", look.Hat);
        Assert.True(red.GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount > GingerbreadStamp.Shape.vertexCount);
        looks.currentSkin = 1;
        var blue = Hold(me, cookie);
        Texture Icon(int slot)
        {
            var ui = new GameObject("Slot", typeof(UnityEngine.UI.RawImage)).AddComponent<InventoryItemUI>();
            ui.icon = ui.GetComponent<UnityEngine.UI.RawImage>();
            ui.SetItem(me.player.itemSlots[slot]);
            return ui.icon.texture;
        }
        Assert.Same(blue.UIData.icon, Icon(1));
        Assert.NotSame(Icon(0), Icon(1));
        Assert.NotSame(cookie.UIData.icon, Icon(0));
        Clean();
    }

    [Fact]
    public void MistletoeHangsOnAWallAndEasesTheScoutBelow()
    {
        var me = Begin();
        var head = me.refs.head.transform.position;
        var wall = new GameObject("Wall", typeof(BoxCollider)) { layer = HelperFunctions.MapLayer };
        wall.transform.position = head + Vector3.right * 1.3f;
        wall.GetComponent<BoxCollider>().size = new Vector3(0.2f, 6, 6);
        MainCamera.instance.transform.SetPositionAndRotation(head, Quaternion.LookRotation(new Vector3(1, 0.6f, 0)));
        var sprig = Hold(me, Prefab("HiccupWinterMistletoe"));
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.5f);
        Use(sprig, 0.6f);
        Assert.False(sprig);
        var mount = Object.FindFirstObjectByType<MistletoeSprig>();
        Assert.True(mount);
        Engine.Step(120);
        Assert.InRange(Status(me, CharacterAfflictions.STATUSTYPE.Cold), 0.4f, 0.49f);
        Clean();
    }

    [Fact]
    public void EternalFruitcakeGivesABiteBonksAndShatters()
    {
        var me = Begin();
        var friend = Friend(Vector3.right * 3);
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.5f);
        var cake = Use(Hold(me, Prefab("HiccupWinterEternalFruitcake")), 1.3f);
        Assert.True(cake);
        Assert.Equal(99, cake.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
        Assert.Equal(0.475f, Status(me, CharacterAfflictions.STATUSTYPE.Hunger), 4);
        var thrown = PhotonNetwork.Instantiate("0_Items/HiccupWinterEternalFruitcake", me.Center + Vector3.up, Quaternion.identity).GetComponent<Item>();
        Engine.Step();
        // The scout's hip is what the cake strikes.
        me.refs.hip.gameObject.AddComponent<CapsuleCollider>();
        void Hit(Component target, float speed) => thrown.gameObject.SendMessage("OnCollisionEnter",
            new Collision { collider = target.GetComponentInChildren<Collider>(), relativeVelocity = Vector3.down * speed });
        thrown.lastThrownCharacter = me;
        Hit(me, 20);
        Assert.Equal(0, Status(me, CharacterAfflictions.STATUSTYPE.Injury));
        thrown.lastThrownCharacter = friend;
        Hit(me, 20);
        Assert.True(me.data.fallSeconds > 0);
        Assert.Equal(0.05f, Status(me, CharacterAfflictions.STATUSTYPE.Injury), 4);
        var ground = Host.Find("Terrain").GetComponent<MeshCollider>();
        Hit(ground, 40);
        Engine.Step();
        Assert.True(thrown);
        Hit(ground, 46);
        Engine.Step();
        Assert.False(thrown);
        Clean();
    }

    [Fact]
    public void UglySweaterIsWornWithTwoPocketsAndKeepsOutCold()
    {
        var me = Begin();
        var friend = Friend(Vector3.right * 1.5f);
        Assert.True(friend.player.AddItem(Prefab("HiccupWinterUglySweater").itemID, null, out ItemSlot worn));
        Assert.Same(friend.player.backpackSlot, worn);
        Engine.Step(2);
        Assert.Contains(friend.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.name == "Ugly Christmas Sweater" && r.enabled);
        friend.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.4f);
        Assert.Equal(0.1f, Status(friend, CharacterAfflictions.STATUSTYPE.Cold), 4);
        // The local scout stashes into the friend's pockets: two take items, a third is refused.
        var mix = Prefab("TrailMix");
        Hold(me, mix);
        friend.refs.backpackHandler.StashInBackpack(me, 1);
        var held = Hold(me, mix);
        friend.refs.backpackHandler.StashInBackpack(me, 2);
        Assert.True(worn.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bag));
        Assert.False(bag.itemSlots[1].IsEmpty());
        Assert.True(bag.itemSlots[2].IsEmpty());
        Assert.True(held);
        Clean();
    }

    [Fact]
    public void SnowGlobeShelterHoldsOffWindChillForTwoCharges()
    {
        var me = Begin();
        var storm = new GameObject("Storm", typeof(PhotonView)).AddComponent<WindChillZone>();
        storm.windZoneBounds = new Bounds(me.Center, Vector3.one * 40);
        storm.windActive = true;
        storm.untilSwitch = 1000;
        var globe = Hold(me, Prefab("HiccupWinterSnowGlobe"));
        Engine.Step(120);
        float cold = Status(me, CharacterAfflictions.STATUSTYPE.Cold);
        Assert.True(cold > 0);
        Use(globe, 0.8f);
        Engine.Step(15);
        Assert.True(Host.Find("Snow globe shelter"));
        Assert.Equal(1, globe.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
        Engine.Step(120);
        Assert.True(Status(me, CharacterAfflictions.STATUSTYPE.Cold) < cold);
        Engine.Step(60);
        Use(globe, 0.8f);
        Engine.Step(15);
        Assert.False(globe);
        Assert.Equal(2, Host.Count("Snow globe shelter"));
        Clean();
    }
}
