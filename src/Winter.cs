/*
 * Runs a winter-themed plugin that polls the current room and scene four times a second. From them
 * it works out a set of feature flags and drives a fixed list of feature classes through Apply,
 * per-frame Tick and Reset calls. Offline, the flags come from the local settings. Online, they
 * come from an int room property the host writes, and RoomFeatures waits a short grace period
 * before falling back to every feature. WinterSettings binds one bool config entry per feature and
 * packs them into that flag value. Players publish their plugin version so the airport can show a
 * mismatch notice, while the airport helpers build snowfall particles and swap baked lighting
 * globals per camera.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using PEAKLib.Core;
using Photon.Pun;
using Photon.Realtime;
using Peak.Network;
using UnityEngine;
using UnityEngine.Rendering;
using ExitGames.Client.Photon;
using UnityEngine.SceneManagement;

namespace PeakWinterEvent
{
    /// <summary>
    /// Holds all plugin state: the Harmony instance, the tracked room, the resolved flags and the
    /// scene and flags pair last rendered. The static instance field is how the Harmony patch
    /// classes reach this state.
    /// </summary>
    [BepInPlugin(Id, "PEAK Winter Event", Version)]
    [BepInDependency("com.github.PEAKModding.PEAKLib.Core", "1.7.2")]
    [BepInDependency("com.github.PEAKModding.PEAKLib.Items", "1.6.2")]
    [BepInDependency("com.github.PEAKModding.PEAKLib.UI", "1.7.2")]
    [BepInDependency("com.github.PEAKModding.PEAKLib.ModConfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(VacationPlannerCompat.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(FinalAscentCompat.PluginId, BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class WinterPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin id and the Harmony id, so UnpatchSelf in OnDestroy removes
        /// exactly the patches applied under it.
        /// </summary>
        internal const string Id = "glacierdev.peak.winterevent";
        /// <summary>
        /// Published as a player property and compared as a plain string, so any difference from
        /// another player triggers the notice, whether that version is older or newer.
        /// </summary>
        internal const string Version = "1.0.1";
        internal static ManualLogSource Log;
        internal static ModDefinition ContentOwner { get; private set; }
        /// <summary>
        /// True only while the plugin is alive and the mod config attachment returned an object;
        /// Awake uses it to choose which settings location to log.
        /// </summary>
        internal static bool UsingModConfig { get { return instance && instance.modConfig != null; } }
        /// <summary>
        /// After the game builds host room options, this stamps the host's current preferences into
        /// the custom room properties as an int. Joining clients then resolve the same flags from
        /// that int. The table is created first because indexing a null table would throw.
        /// </summary>
        [HarmonyPatch(typeof(NetworkingUtilities), "HostRoomOptions")]
        static class HostPatch { static void Postfix(RoomOptions __result)
        {
            if (__result.CustomRoomProperties == null) __result.CustomRoomProperties = new Hashtable();
            __result.CustomRoomProperties[WinterSettings.RoomKey] = (int)WinterSettings.Preferences();
        } }
        /// <summary>
        /// Runs before the game's leave-room handler, so visuals and session state are dropped as
        /// soon as the room is left. The null-conditional call does nothing once the plugin has
        /// been destroyed.
        /// </summary>
        [HarmonyPatch(typeof(NetworkConnector), "OnLeftRoom")]
        static class LeftPatch { static void Prefix() { instance?.ClearSession(); } }
        /// <summary>
        /// Per-frame callbacks, called in this order only while visuals are applied. Each index
        /// here matches an index in retryAt, so a tick that throws is paused without stopping the
        /// others.
        /// </summary>
        static readonly Action[] ticks = { WinterBiomes.Tick, WinterDecor.Tick, CampfireLights.Tick, WinterPiles.Tick, WinterSnowmen.Tick, CapybaraSprings.Tick, WrappedScouts.Tick, MistletoeItem.Tick, SnowGlobe.Tick, ExpandedAlpineWind.Tick, SnowTracks.Tick, HolidayVoid.Tick, WinterTreeOffering.Tick };
        static WinterPlugin instance;
        WinterModConfig modConfig;
        Harmony harmony;
        Room room;
        /// <summary>
        /// Null means no host-flag resolution is in progress. It is created when a room is entered
        /// and dropped by ClearSession or on a menu scene with no room.
        /// </summary>
        RoomFeatures session;
        WinterFeatures offlineFlags;
        /// <summary>
        /// Offline flags are read once per offline run, so changing settings mid-run does not alter
        /// the live run. The snapshot is reset on a menu scene with no room or by ClearSession.
        /// </summary>
        bool offlineSnapshot;
        /// <summary>
        /// -1 means nothing is rendered. Together with renderedFlags and applied, it lets Poll skip
        /// reapplying while the scene handle and the flags are unchanged.
        /// </summary>
        int renderedScene = -1;
        WinterFeatures renderedFlags;
        bool loggedFallback;
        float nextPoll;
        /// <summary>
        /// Time before which each tick is skipped after it has thrown. Zero means the tick runs
        /// now, and ClearVisuals zeroes all entries.
        /// </summary>
        readonly float[] retryAt=new float[ticks.Length];
        bool applied;
        WinterVersionNotice versionNotice;
        float nextVersionCheck;

        void Awake()
        {
            // The static instance, log and content owner are set first so the later steps and the
            // patch classes can reach them. Settings are bound before the mod config attaches, so
            // the entries already exist in the shared ConfigFile when it does.
            instance=this; Log=Logger; ContentOwner=ModDefinition.GetOrCreate(Info);
            WinterAssets.LoadBundles(this);
            WinterSettings.Bind(Config);
            modConfig=WinterModConfig.TryAttach(Config, Logger);
            harmony=new Harmony(Id);
            harmony.PatchAll(typeof(WinterPlugin).Assembly);
            VacationPlannerCompat.Apply(harmony);
            FinalAscentCompat.Attach();
            Logger.LogInfo(UsingModConfig ? "Winter event enabled. Host preferences are in Settings > Mod Settings." : "Winter event enabled. Host preferences are in Winter Event Settings on the title screen.");
        }

        void Update()
        {
            // Real time is used, so polling and retry delays keep counting even when the game's
            // time scale is changed.
            float now=Time.realtimeSinceStartup;
            if(now>=nextPoll)
            {
                nextPoll=now+.25f;
                // A failing poll is logged and pushed back five seconds instead of a quarter
                // second. The ticks below still run during that wait.
                try{Poll(now);}catch(Exception ex){nextPoll=now+5f;Logger.LogError(ex);}
            }
            if(!applied) return;
            for(int i=0;i<ticks.Length;i++)
                if(now>=retryAt[i])
                {
                    // A tick that throws at now=100 is skipped until 105 and then tried again,
                    // while the other ticks carry on.
                    try{ticks[i]();}
                    catch(Exception ex){retryAt[i]=now+5f;Logger.LogError(ex);}
                }
        }

        void Poll(float now)
        {
            // Item registration runs on every poll once assets are usable, not only on the first.
            if(WinterAssets.CanApply)
            {
                WrappingPaperItem.Register();
                WinterLuggageItems.Register();
            }
            Room next=PhotonNetwork.CurrentRoom;
            // Reference comparison catches every change: entering a room, leaving one, or
            // switching to another. The previous session is cleared first so its visuals and flags
            // never carry into the new room. ClearSession nulls room, and it is reassigned right
            // after.
            if(next!=room)
            {
                if(room!=null) ClearSession();
                room=next;
                if(room!=null)
                {
                    // The session is stamped with the join time so the host-settings grace period
                    // counts from entering the room.
                    if(session==null) session=new RoomFeatures(now);
                    // Publishing the version is what lets other players' CheckVersions compare
                    // against this client.
                    PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable{[WinterSettings.PlayerVersionKey]=Version});
                }
            }
            Scene scene=SceneManager.GetActiveScene();
            if(!scene.IsValid() || !scene.isLoaded) return;
            // On menu scenes, visuals and the notice are torn down. Offline and session state is
            // reset only when no room is joined, so a lobby's resolved flags survive a visit to a
            // menu.
            if(scene.name=="Title" || scene.name=="MainMenu" || scene.name=="Pretitle")
            {
                if(applied)
                    ClearVisuals();
                if(room==null)
                {
                    offlineSnapshot=false;
                    session=null;
                    loggedFallback=false;
                }
                ClearVersionNotice();
                return;
            }
            WinterFeatures flags;
            if(PhotonNetwork.OfflineMode)
            {
                if(!offlineSnapshot) { offlineFlags=WinterSettings.Preferences(); offlineSnapshot=true; }
                flags=offlineFlags;
            }
            else
            {
                if(session==null) session=new RoomFeatures(now);
                // During the grace period Resolve returns false, so nothing is applied and the
                // next poll tries again. With no room, the properties are null, so only the grace
                // timer decides.
                if(!session.Resolve(room?.CustomProperties,now,out bool fallback)) return;
                flags=session.Active;
                // The fallback warning is logged once per session; ClearSession and leaving to a
                // menu with no room re-arm it.
                if(fallback && !loggedFallback) { Log.LogWarning("Host winter settings unavailable. Using the All preset until settings arrive."); loggedFallback=true; }
            }
            // Versions are checked only in the Airport while online in a room, at most every two
            // seconds. In every other case the notice is removed.
            if(scene.name=="Airport" && room!=null && !PhotonNetwork.OfflineMode)
            {
                if(now>=nextVersionCheck) { nextVersionCheck=now+2f; CheckVersions(); }
            }
            else ClearVersionNotice();
            // Applying is skipped when assets are not ready, or when the scene handle, the flags
            // and the applied state all match the last render. A newly loaded scene has a new
            // handle, and a host property change alters the flags, so either one triggers a full
            // reapply.
            if(!WinterAssets.CanApply || renderedScene==scene.handle && applied && renderedFlags==flags) return;
            // A partial apply is torn down before rethrowing. Applied is then false, so Update
            // logs the error and waits five seconds, and the next poll redoes the whole apply.
            try { ApplyVisuals(scene,flags); }
            catch { ClearVisuals(); throw; }
        }

        void ApplyVisuals(Scene scene,WinterFeatures flags)
        {
            // Every feature is called whether its flag is on or off, so a disabled feature can
            // undo itself when flags change mid-scene. WinterDecor is reset before WinterBiomes
            // and SnowTracks and applied after them, and this order should be kept when editing.
            bool winterItems=(flags & WinterFeatures.CustomWinterItems)!=0;
            WrappingPaperItem.Apply(winterItems);
            WrappedScouts.Apply(winterItems);
            WinterLuggageItems.Apply(winterItems);
            SnowGlobe.Apply(winterItems);
            ExpandedAlpineWind.Apply(scene,(flags & WinterFeatures.AlpineWind)!=0);
            bool reskins=(flags & WinterFeatures.WinterReskins)!=0;
            HolidayChainLauncher.Apply(reskins);
            SantaScoutmaster.Apply(scene,reskins);
            WinterExtraction.Apply(scene,reskins);
            WinterDecor.Reset();
            WinterBiomes.Apply(scene,flags);
            SnowTracks.Apply(scene,(flags & WinterFeatures.ScoutTracks)!=0);
            WinterDecor.Apply(scene,flags);
            CampfireLights.Apply(scene,(flags & WinterFeatures.CampfireLights)!=0);
            WinterPiles.Apply(scene,flags);
            WinterSnowmen.Apply(scene,flags);
            CapybaraSprings.Apply(scene,(flags & WinterFeatures.CapybaraSprings)!=0);
            bool holidayVoid=(flags & WinterFeatures.ChristmasVoid)!=0;
            // The ornaments and the summit tree go on before HolidayVoid.Apply. When the void is
            // off, both are reset, tree first.
            if(holidayVoid)
            {
                WinterOrnaments.Apply(true);
                WinterSummitTree.Apply(scene,true);
            }
            else
            {
                WinterSummitTree.Reset();
                WinterOrnaments.Reset();
            }
            HolidayVoid.Apply(scene,holidayVoid);
            // The rendered state is recorded only after every call has succeeded, so a throw
            // earlier leaves applied false.
            renderedScene=(int)scene.handle;
            renderedFlags=flags;
            applied=true;
        }

        void ClearVisuals()
        {
            // Applied is cleared first so Update stops ticking. Zeroing retryAt lets every tick
            // run at once on the next apply. Every feature is reset, whatever the flags were.
            applied=false;
            renderedScene=-1;
            Array.Clear(retryAt,0,retryAt.Length);
            WrappedScouts.Reset();
            MistletoeItem.ClearScene();
            WrappingPaperItem.Apply(false);
            WinterLuggageItems.Apply(false);
            SnowGlobe.Apply(false);
            ExpandedAlpineWind.Reset();
            HolidayChainLauncher.Apply(false);
            WinterExtraction.Reset();
            SantaScoutmaster.Reset();
            WinterBiomes.Reset();
            SnowTracks.Reset();
            WinterDecor.Reset();
            CampfireLights.Reset();
            WinterPiles.Reset();
            WinterSnowmen.Reset();
            CapybaraSprings.Reset();
            WinterSummitTree.Reset();
            WinterOrnaments.Reset();
            HolidayVoid.Reset();
        }

        void ClearSession()
        {
            // Full teardown of a room session. The next check time is zeroed so the version check
            // runs straight away in the next airport room.
            FinalAscentCompat.Clear();
            if(applied) ClearVisuals();
            GingerbreadScout.ClearSession();
            offlineSnapshot=false;
            loggedFallback=false;
            room=null;
            session=null;
            ClearVersionNotice();
            nextVersionCheck=0;
        }

        /// <summary>
        /// Runs after every Update of the frame, so pulses queued during the frame are flushed
        /// together.
        /// </summary>
        void LateUpdate() { MistletoeItem.FlushPulses(); }

        void CheckVersions()
        {
            // All players are scanned, the local one included. The first player with a published
            // version different from ours sets the notice and ends the scan. Players with no
            // version property fail the string pattern and are ignored. If no player differs, the
            // notice is removed.
            foreach(Photon.Realtime.Player player in room.Players.Values)
                if(player.CustomProperties[WinterSettings.PlayerVersionKey] is string version && version!=Version)
                {
                    // The notice component is created only when needed and reused across checks.
                    if(!versionNotice) versionNotice=gameObject.AddComponent<WinterVersionNotice>();
                    versionNotice.Text="Winter Event: "+player.NickName+" has v"+version+". Your version is "+Version+".";
                    return;
                }
            ClearVersionNotice();
        }

        void ClearVersionNotice()
        {
            if(!versionNotice) return;
            // Disabling before Destroy stops OnGUI at once, because Unity defers Destroy to the
            // end of the frame.
            versionNotice.enabled=false;
            Destroy(versionNotice);
            versionNotice=null;
        }

        void OnDestroy()
        {
            // Teardown order: mod config, then the title backdrop, then the session and its
            // visuals, then asset unloads with WinterAssets last. Unpatching comes next, and
            // instance is nulled so the patches become no-ops.
            modConfig?.Dispose();
            // Inactive objects are included, so a disabled backdrop is still found and destroyed.
            WinterTitleBackdrop titleBackdrop=FindFirstObjectByType<WinterTitleBackdrop>(FindObjectsInactive.Include);
            if(titleBackdrop) { titleBackdrop.enabled=false; Destroy(titleBackdrop); }
            ClearSession();
            WinterLuggageItems.Unload();
            WrappingPaperItem.Unload();
            WrappingPaperAppearance.Reset();
            SleighArt.Unload();
            ScoutmasterOutfit.Unload();
            CapybaraSpringArt.Clear();
            ExpandedAlpineWind.Unload();
            UglyChristmasSweater.Reset();
            SnowGlobe.Unload();
            HolidayItemSkins.Unload();
            HolidayItemIcons.Unload();
            CampfireLights.Unload();
            WinterAssets.Unload();
            harmony?.UnpatchSelf();
            instance=null;
        }
    }

    sealed class WinterVersionNotice : MonoBehaviour
    {
        internal string Text;
        /// <summary>
        /// Draws the text at the top-left, 12 pixels in, with the width capped at 460. On a
        /// 400-pixel-wide screen the box is 376 pixels wide.
        /// </summary>
        void OnGUI() { GUI.Box(new Rect(12,12,Mathf.Min(460,Screen.width-24),36),Text); }
    }
    internal static class WinterSettings
    {
        /// <summary>
        /// Room property holding the host's flags as an int; HostPatch writes it and RoomFeatures
        /// reads it.
        /// </summary>
        internal const string RoomKey = "glacierdev.winter.settings";
        internal const string AlpineWindLabel = "Alpine wind in other biomes";
        internal const string AlpineWindWarning = "WARNING: This is VERY hard, and may even be impossible to win.";
        internal const string PlayerVersionKey = "glacierdev.winter.version";
        /// <summary>
        /// The order of this table sets the order of the config entries, and each index matches
        /// Entries. Each label is the config key under "Hosting", so renaming a label creates a new
        /// entry and the old saved value is no longer read.
        /// </summary>
        internal static readonly (WinterFeatures flag,string label)[] Choices = {(WinterFeatures.ChristmasAirport,"Christmas Airport"),
            (WinterFeatures.SnowTerrain,"Snow-covered biomes"),(WinterFeatures.FallingSnow,"Falling snow"),
            (WinterFeatures.ExpandedBiomes,"Winter in additional biomes"),(WinterFeatures.HolidayPiles,"Holiday snow piles"),
            (WinterFeatures.GiftLuggage,"Gift-wrapped luggage"),
            (WinterFeatures.BingBongHat,"Santa hat on Bing Bong"),(WinterFeatures.IdolHat,"Santa hat on Ancient Idol"),
            (WinterFeatures.WinterReskins,"Winter Reskins"),
            (WinterFeatures.CampfireLights,"Campfire string lights"),
            (WinterFeatures.Snowmen,"Rare snowmen"),(WinterFeatures.CustomWinterItems,"Custom Winter Items"),
            (WinterFeatures.ChristmasVoid,"Christmas Void"),(WinterFeatures.CapybaraSprings,"Capybara hot springs"),
            (WinterFeatures.AlpineWind,AlpineWindLabel),
            (WinterFeatures.ScoutTracks,"Scout tracks in snow")};
        /// <summary>
        /// Filled by Bind; ApplyPreset, Toggle, Enabled and Preferences all assume Bind has already
        /// run.
        /// </summary>
        static readonly ConfigEntry<bool>[] Entries = new ConfigEntry<bool>[Choices.Length];

        internal static void Bind(ConfigFile config)
        {
            // Autosave is switched off while binding so the file is written once. It is restored
            // in finally even if binding throws, and then a single save runs if autosave was on.
            bool save=config.SaveOnConfigSet;
            config.SaveOnConfigSet=false;
            try
            {
                for(int i=0;i<Choices.Length;i++)
                {
                    // A feature defaults to on when its flag shares any bit with this fixed mask.
                    bool defaultOn=(49151 & (int)Choices[i].flag)!=0;
                    // Only four features get their own description; every other entry shares the
                    // generic text.
                    string description=Choices[i].flag==WinterFeatures.ChristmasAirport
                        ? "Decorate the Airport when you host. This also selects the winter background on your own main menu."
                        : Choices[i].flag==WinterFeatures.WinterReskins
                        ? "Use holiday looks for gear, the Scoutmaster and the rescue sleigh. On the winter main menu, the Santa Scoutmaster visits the capybara pool."
                        : Choices[i].flag==WinterFeatures.FallingSnow
                        ? "Add outdoor flurries and a light haze over the distant mountain."
                        : Choices[i].flag==WinterFeatures.AlpineWind
                        ? "WARNING: This is VERY hard, and may even be impossible to win. Add shared Alpine gusts on eligible climbs. Scouts have 30 seconds of shelter after spawning and can take shelter at campfires."
                        : "Enable this feature when starting a new lobby or solo run.";
                    Entries[i]=config.Bind("Hosting",Choices[i].label,defaultOn,description);
                }
            }
            finally { config.SaveOnConfigSet=save; }
            if(save) config.Save();
        }

        internal static void ApplyPreset(WinterFeatures preset)
        {
            // The ConfigFile is taken from the first entry, which is why Bind must have run. Each
            // entry is set to whether the preset contains its flag, and the file is saved once at
            // the end.
            ConfigFile config=Entries[0].ConfigFile;
            bool save=config.SaveOnConfigSet;
            config.SaveOnConfigSet=false;
            try
            {
                for(int i=0;i<Choices.Length;i++)
                    Entries[i].Value=(preset & Choices[i].flag)!=0;
            }
            finally { config.SaveOnConfigSet=save; }
            if(save) config.Save();
        }

        internal static bool Toggle(int index)
        {
            // Returns the new value. Whether it is saved now depends on the ConfigFile's autosave
            // setting.
            return Entries[index].Value=!Entries[index].Value;
        }

        internal static bool Enabled(int index) { return Entries[index].Value; }

        internal static WinterFeatures Preferences()
        {
            // ORs together the flags of all enabled entries; with every entry off the result is
            // None.
            WinterFeatures flags=WinterFeatures.None;
            for(int i=0;i<Entries.Length;i++)
                if(Enabled(i)) flags|=Choices[i].flag;
            return flags;
        }
    }

    internal sealed class RoomFeatures
    {
        /// <summary>
        /// Grace period in seconds, measured on the same real-time clock that Poll passes as now.
        /// </summary>
        internal const float SyncGrace=3;
        readonly float started;
        bool haveHostSettings;
        internal RoomFeatures(float started) { this.started=started; }
        internal WinterFeatures Active { get; private set; }

        internal bool Resolve(Hashtable properties,float now,out bool fallback)
        {
            fallback=false;
            // Accepts only an int with no bits outside All; any other value is ignored. The
            // property is read on every call, so a host change is picked up. A later missing or
            // invalid value keeps the last valid Active.
            if(properties?[WinterSettings.RoomKey] is int value && (value & ~(int)WinterFeatures.All)==0)
            {
                Active=(WinterFeatures)value;
                haveHostSettings=true;
            }
            if(haveHostSettings) return true;
            // With started=10, a call at now=12 returns false. A call at now=13.5 sets fallback,
            // makes every feature active and returns true, and a valid host value arriving later
            // replaces it.
            if(now-started<SyncGrace) return false;
            fallback=true;
            Active=WinterFeatures.All;
            return true;
        }
    }

    internal static class AirportSnow
    {
        /// <summary>
        /// Builds three snow banks under one "Exterior snowfall" child. All positions are local to
        /// the given transform because SetParent keeps local values.
        /// </summary>
        internal static void AddTo(Transform holiday)
        {
            Material material=WinterAssets.Load<Material>("snow.flake-material");
            Transform root=new GameObject("Exterior snowfall").transform;
            root.SetParent(holiday,false);
            // The arguments are the bank centre, box depth, box length, emission per second and
            // particle cap.
            AddBank(root,material,"Gate windows",new Vector3(22,21,62),8,44,9,108);
            AddBank(root,material,"Check-in windows",new Vector3(13.1f,21,87),8,15.4f,6,72);
            AddBank(root,material,"North windows",new Vector3(13.1f,21,116.3f),8,11.6f,5,60);
        }

        /// <summary>
        /// Spawns flakes with zero start speed in a box of depth by 4 by length, so the
        /// velocity-over-lifetime module alone moves them. Falling at 1.95 to 2.35 units a second
        /// for 10 to 11.5 seconds, a flake drops about 19.5 to 27 units. Each cap covers rate times
        /// the longest lifetime: 9 times 11.5 is about 104 against 108, 6 gives 69 against 72, and
        /// 5 gives 58 against 60.
        /// </summary>
        static void AddBank(Transform parent,Material material,string name,Vector3 center,float depth,float length,float rate,int limit)
        {
            GameObject go=new GameObject(name);
            go.transform.SetParent(parent,false);
            go.transform.localPosition=center;
            ParticleSystem system=go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main=system.main;
            main.loop=true;
            main.duration=12;
            // Prewarm starts the bank already filled, so snow does not visibly begin falling when
            // the scene loads.
            main.prewarm=true;
            main.playOnAwake=true;
            main.simulationSpace=ParticleSystemSimulationSpace.Local;
            // Pause culling stops simulating a bank while it is off screen.
            main.cullingMode=ParticleSystemCullingMode.Pause;
            main.startLifetime=new ParticleSystem.MinMaxCurve(10,11.5f);
            main.startSpeed=0;
            main.startSize=new ParticleSystem.MinMaxCurve(.17f,.34f);
            main.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2);
            main.startColor=new ParticleSystem.MinMaxGradient(new Color(.83f,.91f,.96f,.81f),Color.white);
            main.maxParticles=limit;
            ParticleSystem.EmissionModule emission=system.emission;
            emission.rateOverTime=rate;
            ParticleSystem.ShapeModule shape=system.shape;
            shape.shapeType=ParticleSystemShapeType.Box;
            shape.scale=new Vector3(depth,4,length);
            ParticleSystem.VelocityOverLifetimeModule velocity=system.velocityOverLifetime;
            velocity.enabled=true;
            velocity.space=ParticleSystemSimulationSpace.Local;
            velocity.x=new ParticleSystem.MinMaxCurve(.035f,.13f);
            velocity.y=new ParticleSystem.MinMaxCurve(-2.35f,-1.95f);
            velocity.z=new ParticleSystem.MinMaxCurve(-.075f,.075f);
            ParticleSystem.ColorOverLifetimeModule colour=system.colorOverLifetime;
            colour.enabled=true;
            Gradient gradient=new Gradient();
            // Alpha fades in over the first 12 percent of each flake's life and out over the last
            // 13 percent, so flakes neither pop in nor vanish abruptly.
            gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(0,0),new GradientAlphaKey(1,.12f),new GradientAlphaKey(1,.87f),new GradientAlphaKey(0,1)});
            colour.color=gradient;
            ParticleSystemRenderer renderer=go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial=material;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows=false;
            // Sets exactly which per-vertex data the particles send to the material's shader,
            // including a stable per-particle random value.
            renderer.SetActiveVertexStreams(new List<ParticleSystemVertexStream>{ParticleSystemVertexStream.Position,ParticleSystemVertexStream.Normal,ParticleSystemVertexStream.Color,ParticleSystemVertexStream.UV,ParticleSystemVertexStream.StableRandomX});
        }
    }

    internal sealed class AirportVolume : MonoBehaviour
    {
        /// <summary>
        /// Caches the property ids of six shader globals. Two instances cover the two naming
        /// schemes, and both are swapped together.
        /// </summary>
        sealed class Globals
        {
            readonly int brightness, ambience, minimum, spacing, grid, offset;
            public Globals(string brightness,string ambience,string minimum,string spacing,string grid,string offset)
            {
                this.brightness=Shader.PropertyToID(brightness);
                this.ambience=Shader.PropertyToID(ambience);
                this.minimum=Shader.PropertyToID(minimum);
                this.spacing=Shader.PropertyToID(spacing);
                this.grid=Shader.PropertyToID(grid);
                this.offset=Shader.PropertyToID(offset);
            }
            public Values Read() { return new Values{brightness=Shader.GetGlobalFloat(brightness),ambience=Shader.GetGlobalFloat(ambience),minimum=Shader.GetGlobalFloat(minimum),spacing=Shader.GetGlobalFloat(spacing),grid=Shader.GetGlobalVector(grid),offset=Shader.GetGlobalVector(offset)}; }
            public void Set(Values values)
            {
                Shader.SetGlobalFloat(brightness,values.brightness);
                Shader.SetGlobalFloat(ambience,values.ambience);
                Shader.SetGlobalFloat(minimum,values.minimum);
                Shader.SetGlobalFloat(spacing,values.spacing);
                Shader.SetGlobalVector(grid,values.grid);
                Shader.SetGlobalVector(offset,values.offset);
            }
        }
        /// <summary>
        /// A struct, so each saved or configured set is an independent copy.
        /// </summary>
        struct Values { public float brightness,ambience,minimum,spacing; public Vector4 grid,offset; }
        static readonly int mapId=Shader.PropertyToID("_LightMap");
        static readonly Globals december=new Globals("brightness","ambienceStrength","ambienceMin","raySpacing","gridRes","gridOffset");
        static readonly Globals current=new Globals("_Brightness","_AmbienceStrength","_AmbienceMin","_RaySpacing","_GridRes","_GridOffset");
        Texture3D bake;
        Values decemberValues,currentValues,previousDecember,previousCurrent;
        Texture previousMap;
        Camera renderCamera;

        /// <summary>
        /// Both sets get the same values except the offset. The first set keeps the centre, while
        /// the second is shifted by half the grid extent. For grid (9,5,9), spacing 2 and centre
        /// (0,10,0), that offset is (-8,6,-8).
        /// </summary>
        internal void Configure(AirportVolumeData data,Texture3D texture)
        {
            bake=texture;
            decemberValues=new Values{brightness=data.brightness,ambience=data.ambience,minimum=data.minimum,spacing=data.spacing,grid=data.grid,offset=data.center};
            currentValues=decemberValues;
            currentValues.offset=data.center-(data.grid-Vector3.one)*(.5f*data.spacing);
        }

        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering+=BeginCamera;
            RenderPipelineManager.endCameraRendering+=EndCamera;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering-=BeginCamera;
            RenderPipelineManager.endCameraRendering-=EndCamera;
            // If disabled between the begin and end of a camera render, the saved globals are put
            // back right away.
            if(renderCamera) Restore();
        }

        void BeginCamera(ScriptableRenderContext context,Camera camera)
        {
            // Only the first camera to render while this component's scene is active claims the
            // swap. Until that camera ends, any other camera sees the swapped globals but does not
            // save them again.
            if(renderCamera || SceneManager.GetActiveScene()!=gameObject.scene) return;
            renderCamera=camera;
            // The previous texture and both value sets are saved before overwriting, so Restore
            // can return the globals exactly as other renderers had them.
            previousMap=Shader.GetGlobalTexture(mapId);
            previousDecember=december.Read();
            previousCurrent=current.Read();
            Shader.SetGlobalTexture(mapId,bake);
            december.Set(decemberValues);
            current.Set(currentValues);
        }

        void EndCamera(ScriptableRenderContext context,Camera camera)
        {
            // Only the camera that claimed the swap restores the globals.
            if(renderCamera==camera) Restore();
        }

        void Restore()
        {
            // Clearing the claim lets the next camera render swap the values again.
            renderCamera=null;
            Shader.SetGlobalTexture(mapId,previousMap);
            december.Set(previousDecember);
            current.Set(previousCurrent);
        }
    }

    [DataContract] sealed class AirportVolumeData
    {
        /// <summary>
        /// Loaded with DataContract serialization; centre becomes the volume's offset in Configure.
        /// </summary>
        [DataMember] public string key;
        [DataMember] public float brightness,ambience,minimum,spacing;
        [DataMember] public Vector3 grid,center;
    }

    [DataContract] sealed class AirportPointLight
    {
        [DataMember] public string name;
        [DataMember] public int mode;
        [DataMember] public Vector3 position,scale;
        [DataMember] public Quaternion rotation;
        [DataMember] public Color color;
        [DataMember] public float intensity,radius,falloff,coneFalloff,coneSize;
        /// <summary>
        /// Creates a child object at the stored local pose and adds a baked volume light. The int
        /// mode is cast straight to the light's mode enum.
        /// </summary>
        internal void AddTo(Transform parent)
        {
            GameObject go=new GameObject(name);
            go.transform.SetParent(parent,false);
            go.transform.SetLocalPositionAndRotation(position,rotation);
            go.transform.localScale=scale;
            BakedVolumeLight light=go.AddComponent<BakedVolumeLight>();
            light.mode=(BakedVolumeLight.LightModes)mode;
            light.color=color;
            light.intensity=intensity;
            light.radius=radius;
            light.falloff=falloff;
            light.coneFalloff=coneFalloff;
            light.coneSize=coneSize;
        }
    }
}
