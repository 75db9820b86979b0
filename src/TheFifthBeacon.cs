/*
 * Keeps a per-world, per-character list of navigation markers, saves the private ones to disk and
 * shares the public ones with other clients running the same mod over routed RPCs. Update calls
 * Tick every frame. Tick detects when a session starts or ends from the game singletons, calls
 * Enter or Leave, handles shortcuts, and on its own timers expires records, prunes remote data,
 * resyncs visuals and broadcasts. Every local change goes through Changed, which bumps the
 * revision, saves, broadcasts and resyncs visuals. Incoming RPCs must pass a per-sender rate limit
 * before they act, and any exception in Tick or Enter ends the session and removes the Harmony
 * patches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TheFifthBeacon
{
    [BepInPlugin(Plugin.Id, "The Fifth Beacon", Plugin.Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The Id also serves as the Harmony id and as the prefix of every RPC name below.
        /// </summary>
        public const string Id = "au.quarazo.thefifthbeacon";
        public const string Version = "0.1.6";
        /// <summary>
        /// RPC names are built from the Id plus a suffix, so only clients registering exactly these
        /// strings exchange messages.
        /// </summary>
        const string SnapshotRpc = Id + ".snapshot.v1";
        const string HelloRpc = Id + ".hello.v1";
        const string RemoveRpc = Id + ".remove.v1";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance.
        /// </summary>
        internal static Plugin Instance;
        internal ConfigEntry<bool> BuildPlacement, MapPlacement, AimPlacement, ReceivePublic, AllowPeerRemoval, Destroyable, ShowGuide;
        internal ConfigEntry<int> Maximum, VisualLimit;
        internal ConfigEntry<float> SignalHeight, SignalRange, LighthouseHeight, LighthouseRange, AmbientVolume;
        internal ConfigEntry<bool> ShowBonfireBase;
        internal ConfigEntry<Visibility> DefaultVisibility;
        internal ConfigEntry<LimitBehaviour> AtLimit;
        internal ConfigEntry<KeyboardShortcut> MenuKey, MapKey, ColourKey, AimKey;
        internal ConfigEntry<LifetimeClock> DefaultClock;
        internal ConfigEntry<double> DefaultLifetime;
        internal ConfigEntry<bool> LighthousePermanent;
        /// <summary>
        /// Holds this character's own records, both private and public. SaveLocal writes only the
        /// private ones and Broadcast sends only the public ones, so public records are not
        /// reloaded by LoadLocal.
        /// </summary>
        internal readonly List<BeaconRecord> Local = new List<BeaconRecord>();
        internal readonly RemoteRegistry Remote = new RemoteRegistry();
        internal readonly HashSet<string> Hidden = new HashSet<string>();
        /// <summary>
        /// Keyed by sender id concatenated with the operation name, holding the last accepted time.
        /// Capped at 256 keys and emptied only by Leave.
        /// </summary>
        readonly Dictionary<string, float> incomingTimes = new Dictionary<string, float>();
        internal BeaconKind Kind;
        internal Visibility Visibility;
        /// <summary>
        /// Index into BeaconVisuals.Colours; the colour shortcut advances it modulo the array
        /// length.
        /// </summary>
        internal int Colour = 4;
        internal LifetimeClock Clock;
        internal double Lifetime;
        /// <summary>
        /// Selected has the form owner/id, and Place uses owner 0 for this client's own records.
        /// </summary>
        internal string Selected, Label = "";
        internal BeaconWindow Window;
        internal bool Active;
        /// <summary>
        /// Identify the current session; if either changes while active, Tick calls Leave and then
        /// Enter.
        /// </summary>
        internal long World, CharacterId;
        internal static double GameTime => ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0;
        internal BeaconVisuals Visuals;
        Harmony harmony;
        ZNetScene scene;
        ZRoutedRpc registered;
        string savePath, ownerName;
        /// <summary>
        /// Sent with every snapshot. Enter seeds it from UTC ticks and each change adds one, so a
        /// new session normally starts far above the previous session's count.
        /// </summary>
        long revision;
        /// <summary>
        /// Starts at -10 so the first placement is never caught by the 0.5 second debounce in
        /// Place.
        /// </summary>
        float lastPlace = -10;
        /// <summary>
        /// All three timers use unscaled time, so pausing or time scaling does not delay ticks,
        /// broadcasts or hellos.
        /// </summary>
        float nextTick, nextSend, nextHello;

        void Awake()
        {
            Instance = this;
            BuildPlacement = Config.Bind("Placement", "AllowBuildMenu", true, "Add two free visual-marker pieces to the hammer. Restart after editing this setting.");
            MapPlacement = Config.Bind("Placement", "AllowMapPlacement", true, "Allow map placement with MapShortcut; existing markers remain removable.");
            AimPlacement = Config.Bind("Placement", "AllowAimPlacement", true, "Allow AimShortcut to place at the surface under the crosshair within 100 metres. Also works in no-map worlds.");
            // The upper bound comes from BeaconRules.MaxRecords, so the config cannot ask for more
            // slots than the rules allow.
            Maximum = Config.Bind("Placement", "MaximumBeacons", 5, new ConfigDescription("Combined personal/private and public markers owned by this character. Lighthouse markers count too.", new AcceptableValueRange<int>(1, BeaconRules.MaxRecords)));
            AtLimit = Config.Bind("Placement", "AtLimit", LimitBehaviour.ReplaceOldest, "ReplaceOldest moves your oldest slot to the new location; Reject preserves all existing markers.");
            DefaultVisibility = Config.Bind("Sharing", "DefaultVisibility", Visibility.Private, "Private stays on your computer. Public is shared with clients using this mod, without requiring a server plugin.");
            ReceivePublic = Config.Bind("Sharing", "ReceivePublicBeacons", true, "Display other mod users' public beacons. No terrain exploration is shared.");
            AllowPeerRemoval = Config.Bind("Sharing", "AllowOthersToRemoveNewBeacons", false, "Copied into new public beacons. Other clients can request removal while you are online. Existing records keep their permission.");
            Destroyable = Config.Bind("Sharing", "AllowWeaponDestruction", false, "When true, weapon hits may remove your own beacon, or another owner's beacon if that owner allowed removal. Purely visual markers do not drop materials.");
            DefaultClock = Config.Bind("Lifetime", "DefaultClock", LifetimeClock.RealTime, "RealTime uses seconds including offline time; GameTime uses in-game days and advances when sleeping; Permanent has no expiry.");
            // Range tops out at 30 days expressed in seconds, 2,592,000.
            DefaultLifetime = Config.Bind("Lifetime", "DefaultValue", 300.0, new ConfigDescription("Seconds for RealTime, days for GameTime. Ignored for Permanent. Chosen lifetime is stored on placement.", new AcceptableValueRange<double>(0.01, 30 * 24 * 60 * 60)));
            LighthousePermanent = Config.Bind("Lifetime", "LighthouseDefaultsToPermanent", true, "Selecting lighthouse mode starts with a permanent lifetime. You can choose a timed preset in the window.");
            AmbientVolume = Float("Audio", "AmbientVolume", 0.12f, 0f, 1f, "Native positional ambience volume: magical loop for signals, fire for lighthouses. Zero disables it; fades out within 25 metres.");
            ShowBonfireBase = Config.Bind("Visuals", "ShowBonfireBase", true, "Show the lighthouse bonfire base. False leaves lighthouse light only, for placement on your own fire. Signals always use the native idol. Visual only: no fuel, heat or fire damage.");
            SignalHeight = Float("Visuals", "SignalHeight", 2500f, 10f, 10000f, "Signal column height in metres. Tall sky marker for cross-map navigation.");
            SignalRange = Float("Visuals", "SignalRange", 12000f, 50f, 22000f, "Maximum horizontal distance for signal beams. Default 12 km supports navigation across roughly half the map. Distant light is a navigation overlay; distant terrain occlusion is approximate.");
            // Runs once per config file. Only values exactly equal to 500 and 3000 are raised to
            // 2500 and 12000, so a height of 510 stays 510. The flag then stops the step from
            // running again.
            var migrated = Config.Bind("Migration", "CrossMapDefaultsApplied", false, "Internal: upgrades unchanged 0.1.0/0.1.1 signal defaults once; custom values are preserved.");
            if (!migrated.Value)
            {
                if(SignalHeight.Value == 500) SignalHeight.Value = 2500;
                if(SignalRange.Value == 3000) SignalRange.Value = 12000;
                migrated.Value = true;
            }
            LighthouseHeight = Float("Visuals", "LighthouseHeight", 60f, 5f, 300f, "Shorter harbour guide column in metres, with a gentle pulse.");
            LighthouseRange = Float("Visuals", "LighthouseRange", 800f, 25f, 3000f, "Harbour guide beam/guide range in metres. Map pins remain outside this range.");
            VisualLimit = Config.Bind("Visuals", "MaximumRenderedBeacons", 24, new ConfigDescription("Nearest beams rendered at once, including your own. Does not limit map pins.", new AcceptableValueRange<int>(1, 64)));
            ShowGuide = Config.Bind("Visuals", "ShowSelectedGuide", true, "Show direction/distance for the selected beacon while within its configured range.");
            MenuKey = Config.Bind("Controls", "WindowShortcut", new KeyboardShortcut(KeyCode.F8), "Open/close the beacon manager. All shortcuts can be remapped; disabled while typing.");
            MapKey = Config.Bind("Controls", "MapShortcut", new KeyboardShortcut(KeyCode.Mouse2, KeyCode.LeftAlt), "Place at map cursor. Default Alt + middle mouse. Plain middle mouse keeps the game's ping.");
            AimKey = Config.Bind("Controls", "AimShortcut", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftAlt), "Optional alternative: place where the camera aims, within 100 metres. Helps no-map worlds.");
            ColourKey = Config.Bind("Controls", "CycleColourShortcut", new KeyboardShortcut(KeyCode.F8, KeyCode.LeftShift), "Cycle the colour for the next placement.");
            // Session choices are copied from config once here. SelectKind later resets Clock and
            // Lifetime, but not Visibility.
            Visibility = DefaultVisibility.Value;
            Clock = DefaultClock.Value;
            Lifetime = DefaultLifetime.Value;
            Visuals = new BeaconVisuals(this);
            Window = new BeaconWindow(this);
            harmony = new Harmony(Id);
            // Patches every Harmony class in this assembly. They are unpatched when Tick or Enter
            // fails, or when the plugin is destroyed.
            harmony.PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("The Fifth Beacon " + Version + " test build: client-only private/public navigation markers. No custom network prefabs.");
        }

        ConfigEntry<float> Float(string section, string key, float value, float min, float max, string text)
        {
            return Config.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));
        }

        internal void Message(string text)
        {
            // Does nothing when there is no local player, for example while messages arrive
            // between sessions.
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Fifth Beacon: " + text);
        }

        internal void LogError(string operation, Exception ex)
        {
            Logger.LogError(operation + ": " + ex);
        }

        void Update()
        {
            // Any exception escaping Tick turns the whole runtime off for the rest of the game
            // run, after a best-effort Leave.
            try { Tick(); }
            catch(Exception ex)
            {
                Logger.LogError("Beacon runtime disabled after an error: " + ex);
                try { Leave(); } catch(Exception cleanup) { Logger.LogError("Beacon cleanup: " + cleanup); }
                enabled = false;
                if(harmony != null) harmony.UnpatchSelf();
                Message("Disabled after an error; see BepInEx log.");
            }
        }

        void Tick()
        {
            // A session is live only when the player, network, scene and world generator all exist
            // and the player has a non-zero id.
            bool live = Player.m_localPlayer && ZNet.instance && ZNetScene.instance && WorldGenerator.instance != null && Player.m_localPlayer.GetPlayerID() != 0;
            if(!live)
            {
                // When not live, the session ends only if the network or scene object is gone or
                // replaced. Otherwise it is kept, with the window closed, and public records are
                // still broadcast every 10 seconds.
                if(Active && ((!ZNet.instance || !ZNetScene.instance) || (!ReferenceEquals(scene, ZNetScene.instance)))) { Leave(); return; }
                if(Active)
                {
                    Window.Open = false;
                    if(Time.unscaledTime >= nextSend) { nextSend = Time.unscaledTime + 10; Broadcast(); }
                }
                return;
            }
            long uid = ZNet.instance.GetWorldUID();
            long playerId = Player.m_localPlayer.GetPlayerID();
            // A different world uid, character or scene instance forces a full Leave then Enter,
            // so records never carry across sessions.
            if(Active && (World != uid || CharacterId != playerId || !ReferenceEquals(scene, ZNetScene.instance))) Leave();
            if(!Active) Enter(uid, playerId);
            // Enter can fail and leave Active false, in which case nothing else runs this frame.
            if(!Active) return;
            // Shortcuts are ignored while input is blocked. The else-if chain means that on one
            // frame the window shortcut wins over colour, and colour wins over aim placement.
            if(!BeaconInput.Blocked())
            {
                // Example: with eight colours, index 7 wraps back to 0.
                if(BeaconInput.Down(MenuKey.Value)) Window.Open = !Window.Open;
                else if(BeaconInput.Down(ColourKey.Value)) { Colour = (Colour + 1) % BeaconVisuals.Colours.Length; Message("Next colour: " + BeaconVisuals.ColourNames[Colour]); }
                else if(AimPlacement.Value && !Window.Open && BeaconInput.Down(AimKey.Value) && !InventoryGui.IsVisible() && !Minimap.IsOpen()) PlaceAimed();
                if(BeaconInput.OverMap() && MapPlacement.Value && BeaconInput.Down(MapKey.Value) && !Window.UnderPointer())
                {
                    Minimap map = Minimap.instance;
                    // Converts the pointer's screen position to a world point by reflection. Place
                    // then drops it onto the surface because map is true.
                    Vector3 point = (Vector3)AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint").Invoke(map, new object[] { BeaconInput.Pointer });
                    Place(point, true, 0);
                }
            }
            if(Time.unscaledTime >= nextTick)
            {
                // Housekeeping runs at most four times a second rather than every frame.
                nextTick = Time.unscaledTime + 0.25f;
                // Changed runs only when at least one record actually expired, so quiet ticks do
                // not save or broadcast.
                if(Local.RemoveAll(r => BeaconRules.Expired(r, BeaconRules.NowUtc, GameTime)) > 0) Changed();
                Remote.Prune(Time.unscaledTime);
                Visuals.Sync();
            }
            // The hello carries the world uid as text, and peers in the same world answer with
            // their own broadcast.
            if(Time.unscaledTime >= nextHello) { nextHello = Time.unscaledTime + 30; Send(0, HelloRpc, World.ToString()); }
            if(Time.unscaledTime >= nextSend) { nextSend = Time.unscaledTime + 10; Broadcast(); }
            Visuals.Animate();
            Window.Tick();
        }

        void Enter(long world, long character)
        {
            World = world;
            CharacterId = character;
            scene = ZNetScene.instance;
            ownerName = Player.m_localPlayer.GetPlayerName();
            try
            {
                // Handlers are registered once per ZRoutedRpc instance, so re-entering on the same
                // network object does not register them twice.
                if(!ReferenceEquals(registered, ZRoutedRpc.instance))
                {
                    registered = ZRoutedRpc.instance;
                    registered.Register<string>(SnapshotRpc, OnSnapshot);
                    registered.Register<string>(HelloRpc, OnHello);
                    registered.Register<string>(RemoveRpc, OnRemove);
                }
                // For example, world 123 and character 456 give TheFifthBeacon/123_456.dat under
                // the BepInEx config folder.
                savePath = Path.Combine(Path.Combine(Paths.ConfigPath, "TheFifthBeacon"), world + "_" + character + ".dat");
                LoadLocal();
                revision = DateTime.UtcNow.Ticks;
                Active = true;
                // The first broadcast and hello wait one second after the session starts.
                nextSend = nextHello = Time.unscaledTime + 1;
                BeaconBuild.Ensure(this);
                Logger.LogInfo("Beacon session ready; world=" + World + ", saved private markers=" + Local.Count);
            }
            catch(Exception ex)
            {
                // A failed start disables the component and removes patches for the rest of the
                // run instead of retrying every frame.
                Logger.LogError("Could not start beacon session: " + ex);
                try { Leave(); } catch(Exception cleanup) { Logger.LogError("Session cleanup: " + cleanup); }
                Active = false;
                enabled = false;
                if(harmony != null) harmony.UnpatchSelf();
                Message("Could not start; see BepInEx log.");
            }
        }

        void Leave()
        {
            try
            {
                // The final snapshot has a bumped revision and no owner name, and it is sent
                // before the private records are saved.
                if(Active)
                {
                    revision += 1;
                    Send(0, SnapshotRpc, BeaconCodec.Encode(new Snapshot { World = World, Revision = revision, Owner = "" }));
                    SaveLocal();
                }
            }
            catch(Exception ex){ Logger.LogWarning("Session cleanup: " + ex.Message); }
            // All state is cleared even if the send or save above threw, so a later Enter always
            // starts empty.
            Active = false;
            Local.Clear(); Remote.Clear(); incomingTimes.Clear(); Hidden.Clear(); Selected = null;
            BeaconBuild.Dispose(); Visuals.Dispose(); Window.Dispose(); scene = null; savePath = null;
        }

        void OnDestroy()
        {
            Leave();
            if(harmony != null) harmony.UnpatchSelf();
            if(ReferenceEquals(Instance, this)) Instance = null;
        }

        /// <summary>
        /// Example: choosing Lighthouse with LighthousePermanent on gives a Permanent clock; any
        /// other kind falls back to the default clock. In both cases the lifetime resets to the
        /// default.
        /// </summary>
        internal void SelectKind(BeaconKind kind)
        {
            Kind = kind;
            Clock = kind == BeaconKind.Lighthouse && LighthousePermanent.Value ? LifetimeClock.Permanent : DefaultClock.Value;
            Lifetime = DefaultLifetime.Value;
        }

        /// <summary>
        /// Returns false without a message for an inactive session, disabled map placement or a
        /// repeat within 0.5 seconds. Out-of-world and too-high points report a message.
        /// </summary>
        internal bool Place(Vector3 position, bool map, float yaw)
        {
            if(!Active || (map && !MapPlacement.Value)) return false;
            if(Time.unscaledTime - lastPlace < 0.5f) return false;
            // Only horizontal distance counts. For example, x = 8000 and z = 8000 gives about
            // 11314, which is over 10500 and is rejected.
            if(new Vector2(position.x, position.z).magnitude > 10500) { Message("Choose a point inside the world."); return false; }
            // Map points are projected onto the surface before the height check, so that check
            // sees the real ground height.
            if(map) position = BeaconVisuals.Surface(position);
            if(position.y > 4000) { Message("Outdoor beacons cannot be placed in dungeon interiors."); return false; }
            // The deadline uses EnvMan's day length when present and 1800 seconds otherwise. The
            // peer-removal permission is copied from config at this moment, so later config edits
            // do not change this record.
            var record = new BeaconRecord
            {
                Id = Guid.NewGuid().ToString("N"), Label = BeaconRules.CleanLabel(Label), Kind = Kind,
                Visibility = Visibility, Colour = Colour, Clock = Clock,
                Expires = BeaconRules.Deadline(Clock, Lifetime, BeaconRules.NowUtc, GameTime, EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 1800L),
                Created = BeaconRules.NowUtc, X = position.x, Y = position.y, Z = position.z, Yaw = yaw,
                AllowRemoval = AllowPeerRemoval.Value, MapPlaced = map
            };
            // BeaconRules.Add applies the limit. Depending on AtLimit, it either replaces the
            // oldest slot or refuses the new record.
            if(!BeaconRules.Add(Local, record, Maximum.Value, AtLimit.Value))
            {
                Message("Beacon limit reached (" + Maximum.Value + "). Remove a marker first."); return false;
            }
            // The debounce time is set only after a successful add. The new record becomes the
            // selection under owner 0.
            lastPlace = Time.unscaledTime; Selected = "0/" + record.Id; Changed();
            Message((record.Visibility == Visibility.Public ? "Public " : "Private ") + (record.Kind == BeaconKind.Lighthouse ? "harbour beacon" : "beacon") + " placed.");
            return true;
        }

        void PlaceAimed()
        {
            Camera camera = Camera.main;
            // Casts at most 100 metres against BeaconVisuals.SurfaceMask, ignoring trigger
            // colliders, with yaw always 0.
            if(camera && Physics.Raycast(camera.transform.position, camera.transform.forward, out var hit, 100, BeaconVisuals.SurfaceMask, QueryTriggerInteraction.Ignore))
                Place(hit.point, false, 0);
            else Message("Aim at a surface within 100 metres.");
        }

        internal void Changed()
        {
            // The revision is bumped before saving and broadcasting, so the outgoing snapshot
            // already carries the new number.
            revision += 1; SaveLocal(); Broadcast(); Visuals.Sync();
        }

        internal void Remove(long owner, string id)
        {
            // Owner 0 means this client's own list. It is removed directly, and Changed runs only
            // if something was removed.
            if(owner == 0)
            {
                if(Local.RemoveAll(r => r.Id == id) > 0) { Changed(); Message("Beacon removed."); }
                return;
            }
            RemoteOwner source;
            if(!Remote.Peers.TryGetValue(owner, out source)) return;
            var record = source.Snapshot.Records.FirstOrDefault(r => r.Id == id);
            // A remote record can be targeted only if the peer's last snapshot holds it with
            // AllowRemoval set; otherwise the user is told to hide it instead.
            if(record == null || !record.AllowRemoval) { Message("Only its owner can remove this beacon. You can hide it locally."); return; }
            // The request goes only to the owning peer, as text of the form world|id. That peer
            // checks both parts again in OnRemove.
            Send(owner, RemoveRpc, World + "|" + id);
            Message("Removal requested from the owner.");
        }

        internal void Broadcast()
        {
            if(!Active) return;
            // Only public records are sent. The owner name falls back to the one cached in Enter
            // when the player object is missing.
            Send(0, SnapshotRpc, BeaconCodec.Encode(new Snapshot
            {
                World = World, Revision = revision,
                Owner = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : ownerName,
                Records = Local.Where(r => r.Visibility == Visibility.Public).ToList()
            }));
        }

        void Send(long target, string rpc, string text)
        {
            // Target 0 addresses every peer through ZRoutedRpc. Nothing is sent when the network
            // objects are gone.
            if(ZRoutedRpc.instance != null && ZNet.instance) ZRoutedRpc.instance.InvokeRoutedRPC(target, rpc, text);
        }

        bool Incoming(long sender, string operation, float gap)
        {
            // Rejects anything while inactive, and any message with sender 0 or from this client's
            // own uid.
            if(!Active || sender == 0 || sender == ZNet.GetUID()) return false;
            string key = sender + operation;
            // Example: with a 0.1 second gap, snapshots from one sender at 5.00 and 5.05 seconds
            // keep only the first; a third at 5.12 is accepted.
            if(incomingTimes.TryGetValue(key, out var previous) && Time.unscaledTime - previous < gap) return false;
            // Once 256 sender and operation pairs are tracked, a new pair is refused while known
            // pairs keep working.
            if(!incomingTimes.ContainsKey(key) && incomingTimes.Count >= 256) return false;
            incomingTimes[key] = Time.unscaledTime;
            return true;
        }

        void OnHello(long sender, string text)
        {
            // Answers only hellos whose text equals this session's world uid, so peers in other
            // worlds are not sent a snapshot.
            if(Incoming(sender, "hello", 2f) && text == World.ToString()) Broadcast();
        }

        void OnSnapshot(long sender, string text)
        {
            if(!ReceivePublic.Value || !Incoming(sender, "snapshot", 0.1f)) return;
            // Decode or Accept failures are logged at debug level and dropped, leaving the
            // sender's previous data in place.
            try{ Remote.Accept(sender, BeaconCodec.Decode(text), World, Time.unscaledTime); }
            catch(Exception ex){ Logger.LogDebug("Ignored invalid beacon snapshot: " + ex.Message); }
        }

        void OnRemove(long sender, string text)
        {
            // Text over 80 characters is dropped before any parsing.
            if(!Incoming(sender, "remove", 0.5f) || text == null || text.Length > 80) return;
            string prefix = World + "|";
            if(!text.StartsWith(prefix, StringComparison.Ordinal)) return;
            string id = text.Substring(prefix.Length);
            // Only public records that allow removal can be removed by a peer. Anything else is
            // ignored without a reply.
            var local = Local.FirstOrDefault(r => r.Id == id && r.Visibility == Visibility.Public && r.AllowRemoval);
            if(local != null) Remove(0, local.Id);
        }

        /// <summary>
        /// Reloads only private records that have not expired. A world mismatch is treated the same
        /// as corrupt data.
        /// </summary>
        void LoadLocal()
        {
            Local.Clear();
            if(!File.Exists(savePath)) return;
            try
            {
                Snapshot saved = BeaconCodec.Decode(File.ReadAllText(savePath));
                if(saved.World != World) throw new InvalidDataException("World mismatch");
                Local.AddRange(saved.Records.Where(r => r.Visibility == Visibility.Private && !BeaconRules.Expired(r, BeaconRules.NowUtc, GameTime)));
            }
            catch(Exception ex)
            {
                // On failure, a copy of the file is kept with a tick-stamped suffix. The original
                // file stays in place and Local stays empty.
                File.Copy(savePath, savePath + ".unreadable-" + DateTime.UtcNow.Ticks, false);
                Logger.LogWarning("Unreadable marker data preserved for diagnosis: " + ex.Message);
            }
        }

        void SaveLocal()
        {
            // Does nothing before Enter has set a path, or after Leave has cleared it.
            if(string.IsNullOrEmpty(savePath)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                // The saved snapshot uses revision 0 and no owner, and holds private records only.
                string text = BeaconCodec.Encode(new Snapshot { World = World, Revision = 0, Owner = "", Records = Local.Where(r => r.Visibility == Visibility.Private).ToList() });
                string temp = savePath + ".tmp";
                // Writes to a temporary file first, then swaps it in with File.Replace, which
                // keeps the previous file as .bak, or moves it in when no save exists yet.
                File.WriteAllText(temp, text);
                if(File.Exists(savePath)) File.Replace(temp, savePath, savePath + ".bak");
                else File.Move(temp, savePath);
            }
            catch(Exception ex){ Logger.LogError("Could not save private beacons: " + ex.Message); Message("Could not save markers; see BepInEx log."); }
        }
    }

    /// <summary>
    /// One marker: position, yaw, appearance, lifetime and sharing permissions. Copy is a
    /// MemberwiseClone; every field is a value type or a string, so the copy is independent of the
    /// original.
    /// </summary>
    internal sealed class BeaconRecord
    {
        public string Id, Label;
        public float X, Y, Z, Yaw;
        public BeaconKind Kind;
        public Visibility Visibility;
        public LifetimeClock Clock;
        public double Expires, Created;
        public int Colour;
        public bool AllowRemoval, MapPlaced;
        public BeaconRecord Copy(){ return (BeaconRecord)MemberwiseClone(); }
    }
}
