/*
 * Exercises the six winter items end to end inside a hosted game session: each test boots the
 * plugin with only the winter items enabled, loads a level, puts items in a scout's hands and
 * steps the engine frame by frame before checking game state. Networked behaviour is driven both
 * ways, by reading the events this client raised and by injecting events as if another actor had
 * sent them. Room and player custom properties act as the shared state the items use across
 * clients. Every test ends with Host.Clean so that the next one starts from an empty scene.
 */
using System;
using System.Linq;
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
    // The plugin started with only the winter items on, in a run's first scene.
    // Online, a room is hosted with the game's room options, as for playing with friends.
    Character Begin(bool online = false, string level = "Level_0")
    {
        // Offline mode is the default so that tests which never touch networking need no room;
        // passing online switches to a real room so that raised events and custom properties can
        // be observed.
        Host.Start(WinterFeatures.CustomWinterItems, offline: !online);
        if (online) PhotonNetwork.CreateRoom("Friends", NetworkingUtilities.HostRoomOptions());
        Host.Load(level);
        return Character.localCharacter;
    }

    /// <summary>
    /// Goes through the item ID, so a stack built from custom instance data (see the fruitcake and
    /// snow globe tests) can be placed in hand with that data.
    /// </summary>
    static Item Hold(Character c, Item prefab, ItemInstanceData data = null) => Host.Hold(c, prefab.itemID, data);

    /// <summary>
    /// Injects an event as if actor 2 had raised it; the tests give that actor the friend's role,
    /// as the owner of the friend's roll and the later master client.
    /// </summary>
    static void Remote(byte code, params object[] content) =>
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = code, Sender = 2, CustomData = content });

    /// <summary>
    /// Picks the most recent raised event with this code whose payload carries the wanted stage at
    /// index 1; it throws if none matches, which fails the test.
    /// </summary>
    static object[] Sent(byte code, int stage) =>
        PhotonNetwork.Raised.Where(e => e.Code == code).Select(e => e.Content as object[]).Last(c => c != null && c.Length > 1 && Equals(c[1], stage));

    /// <summary>
    /// The item name is passed as the assertion message, so a missing registration names the item.
    /// </summary>
    static Item Prefab(string name) { Assert.True(ItemDatabase.TryGetItem(name, out Item item), name); return item; }

    static Item Use(Item item, float seconds)
    {
        item.StartUsePrimary();
        // The engine steps 60 times per simulated second, and two extra steps let the finished use
        // be processed; for example 0.8 s gives (int)(0.8 * 60) + 2 = 50 steps.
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
        var ids = names.Select(n => Prefab(n).itemID).ToArray();
        // Every winter item must have a weight in spawn pool 1024 before any luggage is opened.
        Assert.All(ids, id => Assert.Contains(id, LootData.AllSpawnWeightData[(SpawnPool)1024].Keys));
        // Opening every case of the run (18) all but surely spawns one of them (weights 180 of 310).
        foreach (var bag in Luggage.ALL_LUGGAGE.ToArray()) bag.Interact_CastFinished(Character.localCharacter);
        Engine.Step();
        // Only the items' presence in the scene is checked, not which case dropped them.
        Assert.Contains(Object.FindObjectsByType<Item>(FindObjectsSortMode.None), i => ids.Contains(i.itemID));
        Host.Clean();
        Host.Load("Title");
        // Going back to the title must take the winter items out of every spawn table, so no later
        // run can roll them.
        Assert.All(LootData.AllSpawnWeightData.Values, t => Assert.Empty(t.Keys.Intersect(ids)));
    }

    [Fact]
    public void WrappingPaperWrapsAFriendAndSpendsTheRoll()
    {
        var me = Begin(true);
        var friend = Host.Friend(Vector3.right * 1.5f);
        var roll = Hold(me, WrappingPaperItem.Roll);
        // The friend, 1.5 to the right, must be the current interaction target, or the secondary
        // use would wrap no one.
        Assert.Same(friend.refs.interactible, Interaction.instance.currentHovered);
        roll.StartUseSecondary();
        // Wrapping takes as long as feeding trail mix (1.2 s), not the spool's own use time.
        Engine.Step(60);
        // After 60 steps (1 s) the wrap is not yet finished, so no event with code 180 may have
        // been raised yet.
        Assert.DoesNotContain(PhotonNetwork.Raised, e => e.Code == 180);
        Engine.Step(20);
        // By step 80 (about 1.33 s) the local client has raised its stage 0 request; index 2 holds
        // the token, and indices 3 to 5 hold the view IDs that the reply must echo.
        var request = Sent(180, 0);
        string token = (string)request[2];
        // The friend answers with stage 5, echoing the token and the three view IDs.
        Remote(180, WrappedScouts.Property, 5, token, request[3], request[4], request[5]);
        // The local client must follow the reply with a stage 3 event that carries the same token.
        Assert.Equal(token, Sent(180, 3)[2]);
        // The friend's client claims the receipt and shows its scout wrapped.
        var room = PhotonNetwork.CurrentRoom;
        string receipt = WrappingPaperItem.ReceiptKey(roll.data.guid);
        // The second table is Photon's expected-value check, so the write only succeeds while the
        // receipt is still empty.
        Assert.True(room.SetCustomProperties(new Hashtable { [receipt] = token }, new Hashtable { [receipt] = "" }));
        // The wrapped marker on the friend's player reads level name, run ID without dashes, and
        // the scout's view ID, separated by slashes.
        friend.photonView.Owner.SetCustomProperties(new Hashtable { [WrappedScouts.Property] =
            "Level_0/" + RunManager.Instance.RunId.ToString("N") + "/" + friend.photonView.ViewID });
        Engine.Step(30);
        Assert.True(WrappedScouts.IsWrapped(friend));
        Assert.True(friend.GetComponent<WrappingPaperOutfit>());
        // Once the friend has claimed the receipt, the roll is destroyed, so the Unity object
        // compares as false.
        Assert.False(roll);
        // The giver marks the receipt as spent by putting "!" in front of the token.
        Assert.Equal("!" + token, room.CustomProperties[receipt]);
        // The beach cliff's handhold refuses the wrapped friend; an unwrapped scout takes it.
        var hold = Host.Find("Map").GetComponentInChildren<ClimbHandle>();
        Assert.False(hold.IsInteractible(friend));
        hold.Interact(friend);
        Assert.True(hold.IsInteractible(me));
        hold.Interact(me);
        // Interacting with the refused handle must leave the friend holding nothing, while the
        // local scout grabs it.
        Assert.Equal((null, hold), (friend.data.currentClimbHandle, me.data.currentClimbHandle));
        Host.Clean();
    }

    [Fact]
    public void GingerbreadScoutTakesThePlayersLookWithAnIconPerStack()
    {
        var me = Begin();
        // A fresh default customization, so the look starts from the wardrobe's first entries.
        var looks = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData = new();
        var cookie = Prefab("HiccupWinterGingerbreadScout");
        var red = Hold(me, cookie);
        // The look travels with the stack as raw mod item data, which is unpacked to read it back.
        Assert.True(red.GetComponent<GingerbreadScout>().TryGetRawModItemData(out byte[] raw));
        Assert.True(GingerbreadLook.Unpack(raw, out var look));
        // The wardrobe's first skin (red) and first hat.
        Assert.Equal(0xFF0000, look.ColorRgb);
        Assert.Equal("Hat_0_Cap", look.Hat);
        // The held cookie's mesh has more vertices than the bare stamp shape, so the player's look
        // is built on top of the stamp.
        Assert.True(red.GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount > GingerbreadStamp.Shape.vertexCount);
        looks.currentSkin = 1;
        var blue = Hold(me, cookie);
        // The HUD's slots, and the backpack wheel once the stack is stashed, show each stack's own icon.
        var slots = GUIManager.instance.GetComponentsInChildren<InventoryItemUI>();
        Texture Icon(int slot) => slots[slot].icon.texture;
        // Slot 1 holds the second stack, taken after the skin changed, and must show that stack's
        // own icon.
        Assert.Same(blue.UIData.icon, Icon(1));
        // The two stacks were taken with different skins, so their icons must be different
        // textures.
        Assert.NotSame(Icon(0), Icon(1));
        // Even the first stack does not fall back to the prefab's shared icon.
        Assert.NotSame(cookie.UIData.icon, Icon(0));
        var icon = Icon(1);
        Assert.True(me.player.AddItem(Prefab("Backpack").itemID, null, out _));
        me.refs.backpackHandler.StashInBackpack(me, 0);
        var wheel = Host.Find("BackpackWheel").GetComponent<BackpackWheel>();
        // The wheel is opened on the scout's own worn backpack; slice 0 is the slot the stack was
        // stashed into.
        wheel.InitWheel(new BackpackReference { type = BackpackReference.BackpackType.Character, view = me.photonView }, 4);
        Assert.Same(icon, wheel.slices[0].image.texture);
        Host.Clean();
    }

    [Fact]
    public void MistletoeHangsOnACliffAndEasesTheScoutBelow()
    {
        var me = AtCliff(Begin());
        // 0.5 cold gives the sprig room to ease while keeping the value clear of the 0.4 floor of
        // the range checked below.
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.5f);
        Assert.True(Hang(me));
        Engine.Step(120);
        // Two seconds under the sprig must ease some cold, but only a little: the result has to
        // land between 0.4 and 0.49.
        Assert.InRange(Status(me, CharacterAfflictions.STATUSTYPE.Cold), 0.4f, 0.49f);
        Host.Clean();
    }

    // Walks the scout to the foot of the beach cliff, its face 1.3 ahead (+x) of the scout's head.
    static Character AtCliff(Character me)
    {
        // Only the x extent is used: the scout is moved along x until the cliff's near face is 1.3
        // past the head.
        float face = Host.Find("Cliff").GetComponent<Collider>().bounds.min.x;
        me.transform.position += Vector3.right * (face - 1.3f - me.refs.head.transform.position.x);
        return me;
    }

    // Hangs a held sprig on the cliff face ahead of and above the scout, the camera aimed at it.
    static MistletoeSprig Hang(Character me)
    {
        // The camera sits at the scout's head and points forward and upward, so the aim lands on
        // the cliff face above the scout.
        MainCamera.instance.transform.SetPositionAndRotation(me.refs.head.transform.position, Quaternion.LookRotation(new Vector3(1, 0.6f, 0)));
        var sprig = Use(Hold(me, Prefab("HiccupWinterMistletoe")), 0.6f);
        // Hanging uses up the held sprig; the sprig on the cliff is a separate scene object, which
        // is returned.
        Assert.False(sprig);
        return Object.FindFirstObjectByType<MistletoeSprig>();
    }

    [Fact]
    public void EternalFruitcakeGivesABiteBonksAndShatters()
    {
        var me = Begin(true);
        var friend = Host.Friend(Vector3.right * 3);
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.5f);
        // A 1.3 s use is long enough to finish one bite.
        var cake = Use(Hold(me, Prefab("HiccupWinterEternalFruitcake")), 1.3f);
        Assert.True(cake);
        // The cake survives the bite with 99 uses left.
        Assert.Equal(99, cake.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
        // One bite lowers hunger from 0.5 to 0.475, a change of 0.025.
        Assert.Equal(0.475f, Status(me, CharacterAfflictions.STATUSTYPE.Hunger), 4);
        var thrown = PhotonNetwork.Instantiate("0_Items/HiccupWinterEternalFruitcake", me.Center + Vector3.up, Quaternion.identity).GetComponent<Item>();
        Engine.Step();
        // The scout's hip is what the cake strikes.
        void Hit(Component target, float speed) => thrown.gameObject.SendMessage("OnCollisionEnter",
            new Collision { collider = target.GetComponentInChildren<Collider>(), relativeVelocity = Vector3.down * speed });
        // A cake that hits the scout who threw it does no harm.
        thrown.lastThrownCharacter = me;
        Hit(me.refs.hip, 20);
        Assert.Equal(0, Status(me, CharacterAfflictions.STATUSTYPE.Injury));
        thrown.lastThrownCharacter = friend;
        // Thrown by someone else, the same 20-speed hit knocks the scout down (fallSeconds above
        // zero) and adds 0.05 injury.
        Hit(me.refs.hip, 20);
        Assert.True(me.data.fallSeconds > 0);
        Assert.Equal(0.05f, Status(me, CharacterAfflictions.STATUSTYPE.Injury), 4);
        var ground = Host.Find("Terrain").GetComponent<MeshCollider>();
        // A 40-speed hit on the terrain leaves the cake whole, while a 46-speed hit below shatters
        // it, so the break point lies between those speeds.
        Hit(ground, 40);
        Engine.Step();
        Assert.True(thrown);
        Hit(ground, 46);
        Engine.Step();
        Assert.False(thrown);
        Host.Clean();
    }

    [Fact]
    public void UglySweaterIsWornWithTwoPocketsAndKeepsOutCold()
    {
        var me = Begin(true);
        var friend = Host.Friend(Vector3.right * 1.5f);
        // Taking the sweater fills the backpack slot, so it is worn like a backpack.
        Assert.True(friend.player.AddItem(Prefab("HiccupWinterUglySweater").itemID, null, out ItemSlot worn));
        Assert.Same(friend.player.backpackSlot, worn);
        Engine.Step(2);
        // Two steps let the knit mesh turn on for the wearer.
        Assert.Contains(friend.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.name == "Ugly Christmas Sweater" && r.enabled);
        friend.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.4f);
        // Of the 0.4 cold added while the sweater is worn, only 0.1 lands.
        Assert.Equal(0.1f, Status(friend, CharacterAfflictions.STATUSTYPE.Cold), 4);
        // The local scout stashes into the friend's pockets: two take items, a third is refused.
        var mix = Prefab("TrailMix");
        Hold(me, mix);
        friend.refs.backpackHandler.StashInBackpack(me, 1);
        var held = Hold(me, mix);
        friend.refs.backpackHandler.StashInBackpack(me, 2);
        Assert.True(worn.data.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData bag));
        // Pocket 1 took the first trail mix and pocket 2 stayed empty, so the sweater has exactly
        // two pockets, 0 and 1.
        Assert.False(bag.itemSlots[1].IsEmpty());
        Assert.True(bag.itemSlots[2].IsEmpty());
        // The refused trail mix stays in the local scout's hand rather than being lost.
        Assert.True(held);
        Host.Clean();
    }

    [Fact]
    public void SnowGlobeShelterHoldsOffWindChillForTwoCharges()
    {
        var me = Begin(level: "Level_1");
        // The odd levels' third segment is the Alpine, where the game's storm blows; a long gust begins.
        MapHandler.JumpToSegment(Segment.Desert);
        // A 1000-long gust blowing along +x, toggled on directly, so that cold builds while the
        // globe is tested.
        Host.Find("Snow Storm").GetComponent<WindChillZone>().RPCA_ToggleWind(true, Vector3.right, 1000);
        var globe = Hold(me, Prefab("HiccupWinterSnowGlobe"));
        Engine.Step(120);
        float cold = Status(me, CharacterAfflictions.STATUSTYPE.Cold);
        Assert.True(cold > 0);
        // The 0.8 s shake finishes the use, and 15 more steps give the shelter time to appear.
        Use(globe, 0.8f);
        Engine.Step(15);
        Assert.True(Host.Find("Snow globe shelter"));
        // The first shake spends one of the globe's two charges.
        Assert.Equal(1, globe.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
        Engine.Step(120);
        Assert.True(Status(me, CharacterAfflictions.STATUSTYPE.Cold) < cold);
        Engine.Step(60);
        Use(globe, 0.8f);
        Engine.Step(15);
        // The second shake spends the last charge and the globe is gone, leaving both shelters in
        // the scene.
        Assert.False(globe);
        Assert.Equal(2, Host.Count("Snow globe shelter"));
        Host.Clean();
    }

    [Fact]
    public void GingerbreadCutterEarsCoverTheOutlineOnce()
    {
        // The cutter's outline is a closed polygon of 92 corners in the unit square; Edge is
        // positive inside it and negative outside.
        var outline = GingerbreadCutter.Outline;
        Assert.Equal(92, outline.Length);
        Assert.True(GingerbreadCutter.Edge(new Vector2(.5f, .5f)) > 0);
        Assert.True(GingerbreadCutter.Edge(new Vector2(.5f, .1f)) < 0); // between the legs
        float Cross(Vector3 a, Vector3 b, Vector3 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
        var mesh = GingerbreadCutter.Bake();
        var v = mesh.vertices;
        var t = mesh.triangles;
        Assert.Equal(4 * 92, v.Length);
        // 90 cap triangles (92 - 2) on each face, plus 3 bands of 92 quads of two triangles each
        // for the sides, times three indices per triangle.
        Assert.Equal((90 * 2 + 3 * 92 * 2) * 3, t.Length);
        float ears = 0, shoelace = 0;
        // The first 270 indices are the 90 ear triangles of the front cap, and they may only use
        // the first 92 vertices, the outline itself.
        for (int i = 0; i < 270; i += 3)
        {
            Assert.All(new[] { t[i], t[i + 1], t[i + 2] }, k => Assert.InRange(k, 0, 91));
            float area = Cross(v[t[i]], v[t[i + 1]], v[t[i + 2]]);
            // Cross is twice a triangle's signed area, so every ear must have the same clockwise
            // winding.
            Assert.True(area < 0);
            // No other corner of the outline lies inside an ear.
            for (int k = 0; k < 92; k++)
                Assert.False(k != t[i] && k != t[i + 1] && k != t[i + 2] && Cross(v[t[i]], v[t[i + 1]], v[k]) < 0 && Cross(v[t[i + 1]], v[t[i + 2]], v[k]) < 0 && Cross(v[t[i + 2]], v[t[i]], v[k]) < 0);
            ears += area;
        }
        // The shoelace sum over the outline is also twice the signed area, so it must equal the
        // summed ears when the ears tile the outline exactly once.
        for (int i = 0; i < 92; i++) shoelace += Cross(Vector3.zero, v[i], v[(i + 1) % 92]);
        Assert.Equal(shoelace, ears, 5);
        // The hat atlas maps the centre of the cutter (0.5, 0.5) to (0.5, 80/180).
        Assert.Equal(new Vector2(.5f, 80 / 180f), GingerbreadHat.AtlasUV(new Vector2(.5f, .5f)));
    }

    [Fact]
    public void GingerbreadLookPacksIntoTheStackAndComesBackWithIt()
    {
        var me = Begin();
        var wardrobe = Customization.Instance;
        CustomizationOption Named(string name) => new() { name = name };
        wardrobe.skins = new[] { new CustomizationOption { name = "Skin", color = new Color(0, 1, 0) } };
        wardrobe.hats = new[] { Named("Hat_1_Beret"), Named("Hat_44_Starboy") };
        wardrobe.fits = new[] { Named("Fit_Turtle_Skirt"), new CustomizationOption { name = "Fit_Knight", overrideHat = true, overrideHatIndex = 1 } };
        wardrobe.sashes = new[] { Named("Sash_9") };
        wardrobe.medals = new[] { Named("Medal_Ascendant") };
        var data = GameHandler.GetService<PersistentPlayerDataService>().GetPlayerData(PhotonNetwork.LocalPlayer).customizationData = new();
        var look = GingerbreadLook.From(data, wardrobe);
        Assert.True(look.Medal);
        Assert.Equal(("Hat_1_Beret", "Fit_Turtle_Skirt", "Sash_9"), (look.Hat, look.Outfit, look.Sash));
        byte[] packed = look.Pack();
        // Overwriting byte 3 of the packed look still unpacks to an equal look.
        packed[3] = 0xFF;
        Assert.True(GingerbreadLook.Unpack(packed, out var back));
        Assert.Equal(look, back);
        // Nine zero bytes are rejected, and the output falls back to the default look rather than
        // to a partly read one.
        Assert.False(GingerbreadLook.Unpack(new byte[9], out back));
        Assert.Equal(GingerbreadLook.Default, back);
        data.currentOutfit = 1;
        // The second fit overrides the hat with index 1, so the hat becomes the second entry even
        // though the chosen hat index is unchanged.
        Assert.Equal("Hat_44_Starboy", GingerbreadLook.From(data, wardrobe).Hat);
        // A stack keeps its look when it is taken out again after the player changed theirs.
        var cookie = Prefab("HiccupWinterGingerbreadScout");
        Hold(me, cookie);
        // Switching to skin 5 after the first stack was taken must not change that stack's stored
        // look.
        data.currentSkin = 5;
        Hold(me, cookie);
        me.refs.items.EquipSlot(Optionable<byte>.Some(0));
        Engine.Step();
        Assert.True(me.data.currentItem.GetComponent<GingerbreadScout>().TryGetRawModItemData(out byte[] raw));
        Assert.True(GingerbreadLook.Unpack(raw, out back));
        // The wardrobe has a single green skin, so the first stack kept 0x00FF00 and the Starboy
        // hat from the knight fit.
        Assert.Equal(0x00FF00, back.ColorRgb);
        Assert.Equal("Hat_44_Starboy", back.Hat);
        Host.Clean();
    }

    [Fact]
    public void WrappedScoutIsSlowedMutedAndStrugglesFree()
    {
        var me = Begin(true);
        var friend = Host.Friend(Vector3.right * 1.5f);
        var roll = Hold(friend, WrappingPaperItem.Roll);
        // The roll is handed to actor 2, so only events sent by actor 2 count as coming from the
        // giver.
        roll.photonView.OwnerActorNr = 2;
        string token = Guid.NewGuid().ToString("N"), receipt = WrappingPaperItem.ReceiptKey(roll.data.guid);
        object[] Stage(int stage) => new object[] { WrappedScouts.Property, stage, token, friend.photonView.ViewID, me.photonView.ViewID, roll.photonView.ViewID };
        // An offer from an actor that does not own the giver gets no answer.
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 180, Sender = 3, CustomData = Stage(0) });
        Assert.DoesNotContain(PhotonNetwork.Raised, e => e.Code == 180);
        // The receipt starts empty, which lets the stage 3 event below write its token there.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [receipt] = "" });
        Remote(180, Stage(0));
        // Answering an offer from the roll's owner, the local client replies with stage 5 and the
        // same token.
        Assert.Equal(token, Sent(180, 5)[2]);
        Remote(180, Stage(3));
        // Stage 3 stores the token in the receipt, marking this wrap as claimed.
        Assert.Equal(token, PhotonNetwork.CurrentRoom.CustomProperties[receipt]);
        Engine.Step(10);
        Assert.True(WrappedScouts.IsWrapped(me));
        Assert.True(GUIManager.instance.strugglePrompt.gameObject.activeSelf);
        // Wrapped, the movement force is 2.5; once freed, it goes back to 10.
        Assert.Equal(2.5f, me.refs.movement.GetMovementForce());
        Assert.False(me.refs.climbing.CanClimb());
        Assert.True(me.GetComponentInChildren<CharacterVoiceHandler>().IsMuffled);
        Assert.NotEqual("", PhotonNetwork.LocalPlayer.CustomProperties[WrappedScouts.Property]);
        // Five presses at least 0.3 s apart break free; one inside the cooldown does not count.
        for (int i = 0; i < 5; i++)
        {
            Assert.True(WrappedScouts.IsWrapped(me));
            me.refs.movement.TryToJump();
            // This second press falls inside the 0.3 s cooldown and must be ignored, so five
            // counted presses still need all five loop passes.
            if (i == 2) me.refs.movement.TryToJump();
            Engine.Step(20);
        }
        Assert.False(WrappedScouts.IsWrapped(me));
        Assert.False(GUIManager.instance.strugglePrompt.gameObject.activeSelf);
        Assert.Equal("", PhotonNetwork.LocalPlayer.CustomProperties[WrappedScouts.Property]);
        // Freeing clears the player's wrapped marker to an empty string and gives back full
        // movement.
        Assert.Equal(10f, me.refs.movement.GetMovementForce());
        Host.Clean();
    }

    [Fact]
    public void FruitcakeKeepsItsBitesAndGoesWithTheLast()
    {
        var me = Begin();
        var data = new ItemInstanceData(Guid.NewGuid());
        var left = data.RegisterNewEntry<OptionableIntItemData>(DataEntryKey.ItemUses);
        (left.HasData, left.Value) = (true, 2);
        var cake = Hold(me, Prefab("HiccupWinterEternalFruitcake"), data);
        Assert.Equal(2, cake.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
        Use(cake, 1.3f);
        Assert.True(cake);
        // After the first bite the cake stays in hand with its remaining-use percentage down to
        // 0.01.
        Assert.Equal(0.01f, cake.GetData<FloatItemData>(DataEntryKey.UseRemainingPercentage).Value, 5);
        // Cancelling resets the ongoing use so that the next 1.3 s use starts a new bite.
        cake.CancelUsePrimary();
        Use(cake, 1.3f);
        // The bite that spends the last use destroys the cake and empties the hand slot.
        Assert.False(cake);
        Assert.True(me.player.itemSlots[0].IsEmpty());
        Host.Clean();
    }

    [Fact]
    public void SnowGlobeReceiptsOfTheRunLimitGlobesInPockets()
    {
        var me = Begin();
        var prefab = Prefab("HiccupWinterSnowGlobe");
        var held = Hold(me, prefab);
        ItemInstanceData Full()
        {
            var data = new ItemInstanceData(Guid.NewGuid());
            var uses = data.RegisterNewEntry<OptionableIntItemData>(DataEntryKey.ItemUses);
            (uses.HasData, uses.Value) = (true, 2);
            return data;
        }
        ItemInstanceData spent = Full(), half = Full(), packed = Full();
        // Two extra globes go into pockets, each carrying its own GUID so that room receipts can
        // be matched to it.
        me.player.AddItem(prefab.itemID, spent, out ItemSlot a);
        me.player.AddItem(prefab.itemID, half, out ItemSlot b);
        // A spent globe stashed in a backpack on the ground goes from the pack.
        var bag = PhotonNetwork.Instantiate("0_Items/Backpack", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Backpack>();
        bag.RPCAddItemToBackpack(prefab.itemID, 0, packed);
        // Receipts stored in an earlier scene of this run, and two the globe must ignore.
        string run = "frostkit.winter.snowglobe/" + RunManager.Instance.RunId.ToString("N") + "/Level_9/";
        var shake = new object[] { Vector3.zero, PhotonNetwork.ServerTimestamp };
        // Receipt keys are prefix, run ID, scene, globe GUID and a suffix; the "/-" and "/00" keys
        // on the held globe must be ignored.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
        {
            [run + spent.guid.ToString("N") + "/0"] = shake, [run + half.guid.ToString("N") + "/1"] = shake, [run + packed.guid.ToString("N") + "/0"] = shake,
            [run + held.data.guid.ToString("N") + "/-"] = shake, [run + held.data.guid.ToString("N") + "/00"] = shake,
        });
        Engine.Step(30);
        // A globe with a "/0" receipt is removed from its pocket, and the same happens in the
        // ground backpack.
        Assert.True(a.IsEmpty());
        Assert.True(bag.GetData<BackpackData>(DataEntryKey.BackpackData).itemSlots[0].IsEmpty());
        Assert.True(b.data.TryGetDataEntry(DataEntryKey.ItemUses, out OptionableIntItemData uses));
        // The globe with a "/1" receipt keeps one use.
        Assert.Equal(1, uses.Value);
        // The malformed receipts leave the held globe with both charges.
        Assert.Equal(2, SnowGlobe.Remaining(held.data.guid));
        Assert.Equal(2, held.GetData<OptionableIntItemData>(DataEntryKey.ItemUses).Value);
        // Receipts read back from an earlier scene change charges only; they never create
        // shelters.
        Assert.Equal(0, Host.Count("Snow globe shelter"));
        Host.Clean();
    }

    [Fact]
    public void MistletoePulsesNameTwoScoutsAndClientsEaseOnlyTheirOwn()
    {
        var me = AtCliff(Begin(true));
        var friend = Host.Friend(Vector3.right * 0.8f);
        friend.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Poison, 0.3f);
        me.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.3f);
        var mount = Hang(me);
        Engine.Step(40);
        // Pulses use event code 181; index 3 lists the scouts that a pulse eases, by view ID.
        var pulse = (object[])PhotonNetwork.Raised.Last(e => e.Code == 181).Content;
        // Each scout is measured from its own torso: the friend, nearer below the sprig, comes first.
        Assert.Equal(new[] { friend.photonView.ViewID, me.photonView.ViewID }, (int[])pulse[3]);
        // This client is the master while the pulse names the friend first, yet the friend's
        // poison is left as it was here.
        Assert.Equal(0.3f, Status(friend, CharacterAfflictions.STATUSTYPE.Poison));
        // Once the friend hosts, only its pulses count here, and only for the scout they name.
        PhotonNetwork.SetMasterClient(PhotonNetwork.CurrentRoom.GetPlayer(2));
        Engine.Step(40);
        float hurt = Status(me, CharacterAfflictions.STATUSTYPE.Injury);
        // Rebuilds a pulse for the hung sprig with a chosen tick and first-named scout; the second
        // named slot is 0.
        object[] Pulse(int tick, int first) => new object[] { tick, pulse[1], mount.Id.ToByteArray(), new[] { first, 0 } };
        // Sent by actor 3, who is not the master, this pulse must be ignored.
        PhotonNetwork.NetworkingClient.OnEvent(new EventData { Code = 181, Sender = 3, CustomData = Pulse(MistletoeSprig.CurrentTick, me.photonView.ViewID) });
        Remote(181, Pulse(MistletoeSprig.CurrentTick, friend.photonView.ViewID));
        // The master's pulse names only the friend, so the local scout's injury does not change.
        Assert.Equal(hurt, Status(me, CharacterAfflictions.STATUSTYPE.Injury));
        Remote(181, Pulse(MistletoeSprig.CurrentTick + 1, me.photonView.ViewID));
        Remote(181, Pulse(MistletoeSprig.CurrentTick + 1, me.photonView.ViewID));
        // The same tick arriving twice counts once: a single 0.0125 drop in injury.
        Assert.Equal(hurt - 0.0125f, Status(me, CharacterAfflictions.STATUSTYPE.Injury), 5);
        Host.Clean();
    }

    [Fact]
    public void UglySweaterShowsTwoPocketsAndItsNameAndComesOffInHand()
    {
        var me = Begin(true);
        var friend = Host.Friend(Vector3.right * 1.5f);
        friend.characterName = "Friend";
        var loose = PhotonNetwork.Instantiate("0_Items/HiccupWinterUglySweater", me.Center + Vector3.forward, Quaternion.identity).GetComponent<Backpack>();
        var held = Hold(me, Prefab("TrailMix"));
        // Slot 2 of a loose sweater is refused and the trail mix stays in hand, while slot 0 takes
        // it.
        loose.Stash(me, 2);
        Assert.True(held);
        loose.Stash(me, 0);
        Assert.False(held);
        var wheel = Host.Find("BackpackWheel").GetComponent<BackpackWheel>();
        var pack = new BackpackReference { type = BackpackReference.BackpackType.Backpack, view = loose.photonView };
        wheel.InitWheel(pack, 3);
        // The wheel shows only the sweater's two pockets, both for a loose sweater and, below, for
        // a worn one.
        Assert.Equal(2, wheel.visibleSlots);
        wheel.Hover(new BackpackWheelSlice.SliceData { isBackpackWear = true, backpackReference = pack });
        Assert.Equal("wear Ugly Christmas Sweater", wheel.chosenItemText.text);
        friend.player.AddItem(loose.itemID, null, out _);
        Engine.Step(2);
        Assert.Contains(friend.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.name == "Ugly Christmas Sweater");
        wheel.InitWheel(new BackpackReference { type = BackpackReference.BackpackType.Character, view = friend.photonView }, 3);
        Assert.Equal(2, wheel.visibleSlots);
        // The worn sweater's name starts with the wearer's character name.
        Assert.Equal("Friend's Ugly Christmas Sweater", friend.refs.backpackHandler.fannypackVisuals.GetName());
        // Held in hand (slot 3 selected), the sweater is not worn: no knit and no shelter from cold.
        friend.refs.items.currentSelectedSlot = Optionable<byte>.Some(3);
        Engine.Step(2);
        Assert.DoesNotContain(friend.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.name == "Ugly Christmas Sweater");
        friend.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.4f);
        // In hand the sweater gives no shelter: all 0.4 of the cold lands, where a worn one lets
        // only 0.1 through.
        Assert.Equal(0.4f, Status(friend, CharacterAfflictions.STATUSTYPE.Cold), 4);
        Host.Clean();
    }
}
