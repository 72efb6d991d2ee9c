/*
 * A BepInEx plugin that lets the local player walk through the game's sound, VFX, item VFX,
 * projectile, blast and animation enums with hotkeys, preview each entry on their own character,
 * and save the entry as a ready-to-paste XML line. Awake binds the config, builds one filtered
 * list per mode from the enum values, finds the item VFX types by reflection and applies a Harmony
 * patch. Update polls the hotkeys once per frame and handles at most one action. Step, StepGroup,
 * Play and Keep all branch on m_mode. Each Play* clears its own previous preview first,
 * StopEverything clears every kind, and changing the filter rebuilds every list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace AssetBrowser
{
    /// <summary>
    /// Browse the game's loaded sounds, VFX, item VFX, projectiles, blasts and animations
    /// from the keyboard, play them on yourself, and read their exact names off the screen.
    ///
    /// A catalogue entry wants the enum name, not the asset name, so every list is built
    /// by enumerating the enum the XML element takes.
    ///
    /// The jump keys skip by the configured amount. Keep writes the current entry to a
    /// file as a line ready to paste; Stop clears a lingering asset.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.sinai.SideLoader", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(CustomEffectsGUID, "1.4.0")]
    public class AssetBrowserPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID in Awake.
        /// </summary>
        public const string GUID = "com.prirabex.assetbrowser";
        public const string NAME = "Asset Browser";
        public const string VERSION = "1.6.0";

        /// <summary>
        /// Assigned at the start of Awake, before BindConfig, which already logs through it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static AssetBrowserPlugin Instance;

        /// <summary>Radius of a previewed blast.</summary>
        private const float PreviewBlastRadius = 3f;

        /// <summary>
        /// One list per entry in Groups, keyed by that prefix. BuildSoundGroups creates every key
        /// the first time and later only clears and refills the lists, so Current and Awake can
        /// index any group without checking.
        /// </summary>
        private readonly Dictionary<string, List<GlobalAudioManager.Sounds>> m_byGroup =
            new Dictionary<string, List<GlobalAudioManager.Sounds>>();
        /// <summary>
        /// Always kept in 0..Groups.Length-1 by Wrap, because Current indexes Groups with it
        /// directly.
        /// </summary>
        private int m_groupIndex;
        /// <summary>
        /// Position inside the current group's list. It is reset whenever the group changes or the
        /// lists are rebuilt.
        /// </summary>
        private int m_soundIndex;
        /// <summary>
        /// Time.time at which the playing sound is cut. -1 means no cut is pending, which is why
        /// Update tests for a positive value.
        /// </summary>
        private float m_stopAt = -1f;
        /// <summary>
        /// Handle returned by PlaySoundAtPosition. StopCurrentSound needs it together with
        /// m_playingSound, and a null value means nothing is playing.
        /// </summary>
        private SplitableSoundSource m_playing;
        private GlobalAudioManager.Sounds m_playingSound;
        /// <summary>
        /// Set after the first Keep of this plugin instance, so the timestamp header is written
        /// once per session.
        /// </summary>
        private bool m_wroteKeeperHeader;
        private const string KeeperFileName = "AssetBrowserKept.txt";

        /// <summary>
        /// The declaration order is the order ToggleMode cycles through.
        /// </summary>
        private enum Mode { Sound, VFX, ItemVFX, Projectile, Blast, Animation }
        /// <summary>
        /// Must equal the number of Mode members. ToggleMode wraps with it, so a larger or smaller
        /// value would skip modes or produce values that are not members.
        /// </summary>
        private const int ModeCount = 6;
        private Mode m_mode = Mode.Sound;

        private readonly List<SL_PlayVFX.VFXPrefabs> m_vfxList = new List<SL_PlayVFX.VFXPrefabs>();
        private readonly List<SL_ShootBlast.BlastPrefabs> m_blastList = new List<SL_ShootBlast.BlastPrefabs>();
        private readonly List<Character.SpellCastType> m_animList = new List<Character.SpellCastType>();
        /// <summary>
        /// Unfiltered size of each sound group. CountLabel shows it as the "of N" part while a
        /// filter is active.
        /// </summary>
        private readonly Dictionary<string, int> m_groupTotals = new Dictionary<string, int>();
        private int m_vfxIndex;
        /// <summary>
        /// The one live VFX preview object, parented to the player. ClearVFX destroys it.
        /// </summary>
        private GameObject m_vfxInstance;
        private int m_blastIndex;
        private int m_animIndex;
        // Totals before the filter, for the count labels.
        private int m_vfxTotal;
        private int m_projTotal;
        private int m_blastTotal;
        private int m_animTotal;
        /// <summary>
        /// True from a PlayAnimation until the next ClearAnimation. ClearAnimation only
        /// force-cancels while it is set, so Stop and mode changes don't cancel actions the player
        /// started themselves.
        /// </summary>
        private bool m_animPlaying;
        // Casts from here on are weapon attacks and are played with the Attack modifier.
        private const int FirstAttackCast = 500;

        // -------------------- Item VFX --------------------
        private const string CustomEffectsGUID = "com.prirabex.customeffects";
        /// <summary>
        /// Compared against the metadata version of the plugin found under CustomEffectsGUID.
        /// Anything older leaves item VFX off, with the reason kept in m_itemVFXMissing.
        /// </summary>
        private static readonly Version FirstItemVFXVersion = new Version(1, 4, 0);
        // Item IDs of the weapons the item VFX are previewed on.
        private static readonly int[] PreviewWeapons =
        {
            2000010,
            2010000,
            2020010,
            2100080,
            2110030,
            2120080,
            2130110,
            2140000,
            2150050,
            2160000,
            2200000,
            5110000,
            5110030,
            5110100,
            2300000,
        };

        /// <summary>
        /// The next three fields are filled together by FindCustomEffects or all stay null.
        /// ItemVFXAvailable tests only the first of them.
        /// </summary>
        private Type m_itemVFXType;
        private Type m_itemVFXSetType;
        private FieldInfo m_itemVFXField;
        /// <summary>
        /// Why item VFX is off, shown in the Awake summary. It is null once the types are found.
        /// </summary>
        private string m_itemVFXMissing;
        /// <summary>
        /// Boxed values of the reflected set enum, because its type is only known at run time.
        /// </summary>
        private readonly List<object> m_itemVFXList = new List<object>();
        private int m_itemVFXIndex;
        private int m_itemVFXTotal;
        /// <summary>
        /// Index into PreviewWeapons (15 entries), changed only by StepWeapon through Wrap.
        /// </summary>
        private int m_weaponIndex;
        /// <summary>
        /// UIDs of the items PutAway took out of the player's hands. ClearItemVFX re-equips them
        /// and then empties the list; Contains keeps each UID in it only once.
        /// </summary>
        private readonly List<string> m_restoreUIDs = new List<string>();

        // The preview weapon and the ItemVFX component we added to it.
        private Equipment m_previewWeapon;
        /// <summary>
        /// The ItemVFX component on the current preview weapon. Null means the next ApplyItemVFX
        /// adds a fresh one.
        /// </summary>
        private Component m_previewItemVFX;
        /// <summary>
        /// A set waiting to be written on a later frame, with the frame it was queued on. Update
        /// applies it once Time.frameCount has moved past m_pendingAfterFrame.
        /// </summary>
        private object m_pendingSet;
        private int m_pendingAfterFrame;
        /// <summary>
        /// Helper objects for the blast preview, created by PlayBlast and destroyed by ClearBlast.
        /// </summary>
        private ShootBlast m_blaster;
        private GameObject m_blasterObject;
        private readonly List<SL_ShootProjectile.ProjectilePrefabs> m_projList = new List<SL_ShootProjectile.ProjectilePrefabs>();
        private int m_projIndex;
        /// <summary>
        /// The projectile fired by the last preview. It is recorded so ClearProjectile can destroy
        /// it even while it is still flying.
        /// </summary>
        private GameObject m_projInstance;
        private ShootProjectile m_shooter;
        private GameObject m_shooterObject;

        // -------------------- config --------------------

        private ConfigEntry<bool> m_enabled;
        /// <summary>
        /// Read each time a sound starts, so a change applies from the next sound.
        /// </summary>
        private ConfigEntry<float> m_autoStopSeconds;

        private ConfigEntry<KeyboardShortcut> m_keyNext;
        private ConfigEntry<KeyboardShortcut> m_keyPrev;
        private ConfigEntry<KeyboardShortcut> m_keyJumpForward;
        private ConfigEntry<KeyboardShortcut> m_keyJumpBack;
        private ConfigEntry<KeyboardShortcut> m_keyReplay;
        private ConfigEntry<KeyboardShortcut> m_keyNextGroup;
        private ConfigEntry<KeyboardShortcut> m_keyPrevGroup;
        private ConfigEntry<KeyboardShortcut> m_keyKeep;
        private ConfigEntry<KeyboardShortcut> m_keyToggleMode;
        private ConfigEntry<KeyboardShortcut> m_keyStop;

        /// <summary>
        /// Read on every jump key press. Step adds or subtracts it, and Wrap folds the result back
        /// into the list.
        /// </summary>
        private ConfigEntry<int> m_jumpSize;
        private ConfigEntry<float> m_projectileLifespan;
        private ConfigEntry<float> m_projectileForce;
        private ConfigEntry<Vector3> m_vfxPosition;
        private ConfigEntry<Vector3> m_projPosition;
        private ConfigEntry<Vector3> m_blastPosition;
        // Off by default: a preview plays on YOUR character, so one that kills you kills you.
        private ConfigEntry<bool> m_enableAnimations;
        private ConfigEntry<bool> m_allowHarmfulAnimations;
        private ConfigEntry<bool> m_enableItemVFX;
        private ConfigEntry<string> m_filter;

        /// <summary>
        /// Binds every entry and hooks the change handlers. The filter is bound and wiped before
        /// its SettingChanged handler is attached, so clearing a leftover filter here does not fire
        /// RebuildAll before any list exists.
        /// </summary>
        private void BindConfig()
        {
            m_enabled = Config.Bind("General", "Master switch", true,
                new ConfigDescription("Turn off to ignore every hotkey without uninstalling.",
                    null, new ConfigurationManagerAttributes { Order = 60 }));
            m_autoStopSeconds = Config.Bind("General", "Auto-stop seconds", 5f,
                new ConfigDescription("Cut a playing sound after this many seconds.",
                    null, new ConfigurationManagerAttributes { Order = 40 }));
            m_enableAnimations = Config.Bind("General", "Enable animations", false,
                new ConfigDescription("Include ANIMATION in the browse cycle. Off by default: animations play on your own character.",
                    null, new ConfigurationManagerAttributes { Order = 55 }));
            m_allowHarmfulAnimations = Config.Bind("General", "Allow harmful animations", false,
                new ConfigDescription("Un-hide the animations that do something real (WARNING: DeathIndirect kills you).",
                    null, new ConfigurationManagerAttributes { Order = 54 }));
            // Rebuilding at once means the harmful casts appear or vanish from the current list as
            // soon as the option is toggled.
            m_allowHarmfulAnimations.SettingChanged += delegate { BuildAnimationList(); };
            m_filter = Config.Bind("General", "Filter", "",
                new ConfigDescription("Browse only assets whose name contains this text. Case-insensitive. Cleared when the game restarts.",
                    null, new ConfigurationManagerAttributes { Order = 58 }));
            // Setting m_filter.Value here also writes the empty value back to the config entry.
            if (!string.IsNullOrEmpty(m_filter.Value))
            {
                // Deliberately never restored on load: a forgotten filter leaves the browser
                // looking empty. Note it, and start clean.
                Log.LogMessage("Cleared the Filter left over from the last session (\"" + m_filter.Value + "\").");
                m_filter.Value = "";
            }
            m_filter.SettingChanged += delegate { RebuildAll(); };
            // If the mode being shown is switched off, previews are stopped and the mode falls
            // back to Sound, because ToggleMode would never choose the disabled mode again.
            m_enableAnimations.SettingChanged += delegate
            {
                if (!m_enableAnimations.Value && m_mode == Mode.Animation)
                {
                    StopEverything();
                    m_mode = Mode.Sound;
                }
            };
            m_enableItemVFX = Config.Bind("General", "Enable item VFX", false,
                new ConfigDescription("Include ITEM VFX in the browse cycle. Off by default: it swaps the weapon in your hands.",
                    null, new ConfigurationManagerAttributes { Order = 56 }));
            m_enableItemVFX.SettingChanged += delegate
            {
                if (!m_enableItemVFX.Value && m_mode == Mode.ItemVFX)
                {
                    StopEverything();
                    m_mode = Mode.Sound;
                }
            };
            // Turning the master switch off clears every preview. Update stops reading keys but
            // still runs the auto-stop timer.
            m_enabled.SettingChanged += delegate { if (!m_enabled.Value) StopEverything(); };
            m_jumpSize = Config.Bind("General", "Jump size", 25,
                new ConfigDescription("How many entries the jump keys skip.",
                    null, new ConfigurationManagerAttributes { Order = 50 }));
            m_projectileLifespan = Config.Bind("General", "Projectile lifespan", 5f,
                new ConfigDescription("How many seconds a previewed projectile flies before it expires. Blasts share it.",
                    null, new ConfigurationManagerAttributes { Order = 30 }));
            // Values outside 1 to 60 are held to that range by the AcceptableValueRange.
            m_projectileForce = Config.Bind("General", "Projectile force", 20f,
                new ConfigDescription("Launch speed for previewed projectiles.",
                    new AcceptableValueRange<float>(1f, 60f), new ConfigurationManagerAttributes { Order = 20 }));
            m_vfxPosition = Config.Bind("General", "VFX position", Vector3.zero,
                new ConfigDescription(
                    "Offset from your character. Matches Position on an SL_EffectTransform. Some prefabs re-anchor themselves to you and ignore it.",
                    null, new ConfigurationManagerAttributes { Order = 12 }));
            m_projPosition = Config.Bind("General", "Projectile position", new Vector3(0f, 1.5f, 0f),
                new ConfigDescription(
                    "Where the projectile leaves you. Y 1.5 is chest height, so the shot clears your body. Matches LocalPositionAdd in SL_ShootProjectile.",
                    null, new ConfigurationManagerAttributes { Order = 11 }));
            m_blastPosition = Config.Bind("General", "Blast position", new Vector3(0f, 1f, 2f),
                new ConfigDescription(
                    "Where the blast is centred relative to you. Z 2 puts it in front of you rather than on top of you. Matches LocalPositionAdd in SL_ShootBlast.",
                    null, new ConfigurationManagerAttributes { Order = 10 }));

            m_keyNext = Config.Bind("Keys", "Next", new KeyboardShortcut(KeyCode.DownArrow),
                "Next entry.");
            m_keyPrev = Config.Bind("Keys", "Previous", new KeyboardShortcut(KeyCode.UpArrow),
                "Previous entry.");
            // Shares its main key with Next. Update tests the jump keys before Next and Previous
            // and returns on the first match, so a press that fits both is handled as a jump.
            m_keyJumpForward = Config.Bind("Keys", "Jump forward",
                new KeyboardShortcut(KeyCode.DownArrow, KeyCode.RightControl),
                "Skip forward by the jump size.");
            m_keyJumpBack = Config.Bind("Keys", "Jump back",
                new KeyboardShortcut(KeyCode.UpArrow, KeyCode.RightControl),
                "Skip back by the jump size.");
            m_keyReplay = Config.Bind("Keys", "Replay", new KeyboardShortcut(KeyCode.Insert),
                "Play the current entry again.");
            m_keyNextGroup = Config.Bind("Keys", "Next group", new KeyboardShortcut(KeyCode.RightArrow),
                "Next sound group, or next weapon in ITEM VFX.");
            m_keyPrevGroup = Config.Bind("Keys", "Previous group", new KeyboardShortcut(KeyCode.LeftArrow),
                "Previous sound group, or previous weapon in ITEM VFX.");
            m_keyKeep = Config.Bind("Keys", "Keep", new KeyboardShortcut(KeyCode.End),
                "Write the current entry to the log and to " + KeeperFileName + " as a line ready to paste into an XML.");
            m_keyToggleMode = Config.Bind("Keys", "Switch mode", new KeyboardShortcut(KeyCode.Home),
                "Cycle SOUND -> VFX -> ITEM VFX -> PROJECTILE -> BLAST -> ANIMATION. ITEM VFX and ANIMATION only when enabled.");
            m_keyStop = Config.Bind("Keys", "Stop", new KeyboardShortcut(KeyCode.Delete),
                "Clear any lingering asset.");
        }

        /// <summary>
        /// Sound enum names are sorted into groups by these prefixes followed by an underscore. The
        /// first matching prefix wins, a name with no matching prefix is in no group, and this
        /// order is the order StepGroup walks.
        /// </summary>
        private static readonly string[] Groups = { "SFX", "ENV", "UI", "FT", "BGM", "LOC", "CS" };

        // The casts that kill you or knock you out, hidden until "Allow harmful
        // animations" is on.
        private static readonly Character.SpellCastType[] HarmfulAnimations =
        {
            Character.SpellCastType.DeathIndirect,
            Character.SpellCastType.UnconsciousEnd,
            Character.SpellCastType.KO,
            Character.SpellCastType.HeroReleaseIndirect,
            Character.SpellCastType.HeroReleaseIndirectKO,
            Character.SpellCastType.KillEverythingAlways,
        };

        // Casts played with the Mobile modifier.
        private static readonly Character.SpellCastType[] MobileCasts =
        {
            Character.SpellCastType.JumpAct,
            Character.SpellCastType.WalkingAct,
            Character.SpellCastType.RunningAct,
            Character.SpellCastType.SprintAct,
            Character.SpellCastType.Emote2Act1,
            Character.SpellCastType.SwimAct,
            Character.SpellCastType.FlyAct,
        };

        // Casts that play nothing; left visible but marked as unused when played.
        private static readonly Character.SpellCastType[] UnusedCasts =
        {
            Character.SpellCastType.AttatchToHook,
            Character.SpellCastType.MiningEnd,
        };

        /// <summary>
        /// Order matters: the logger before BindConfig, which logs, and FindCustomEffects before
        /// BuildVFXList, whose BuildItemVFXList needs m_itemVFXSetType. BuildVFXList also builds
        /// the animation list, which reads the harmful-animations option bound just before.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindConfig();
            BuildSoundGroups();
            FindCustomEffects();

            BuildVFXList();

            // Patching is wrapped so that a failure is logged and Awake still goes on to print the
            // summary.
            try { new Harmony(GUID).CreateClassProcessor(typeof(Projectile_Shoot_KeepAlive)).Patch(); }
            catch (Exception e) { Log.LogError("Harmony patching failed - projectile previews will not fly: " + e); }

            Log.LogMessage(NAME + " " + VERSION
                + " loaded. Keys are rebindable in the config.");
            // Every group key is present in both dictionaries here, because BuildSoundGroups has
            // just created them.
            foreach (string group in Groups)
            {
                Log.LogMessage("  " + group + ": " + CountLabel(
                    m_byGroup[group].Count, m_groupTotals[group], "sounds"));
            }
            Log.LogMessage("  VFX: " + CountLabel(m_vfxList.Count, m_vfxTotal, "prefabs"));
            Log.LogMessage("  Projectiles: " + CountLabel(m_projList.Count, m_projTotal, "prefabs"));
            Log.LogMessage("  Blasts: " + CountLabel(m_blastList.Count, m_blastTotal, "prefabs"));
            Log.LogMessage("  Item VFX: " + (ItemVFXAvailable
                ? CountLabel(m_itemVFXList.Count, m_itemVFXTotal, "sets") + " on "
                    + PreviewWeapons.Length + " weapons"
                : "off - " + m_itemVFXMissing));
        }

        /// <summary>
        /// The auto-stop timer and the pending item VFX set are serviced before the master switch
        /// check, so they finish even with hotkeys off. After that, the first key found pressed is
        /// handled and the frame ends.
        /// </summary>
        private void Update()
        {
            if (m_stopAt > 0f && Time.time >= m_stopAt) StopCurrentSound();

            // Re-apply an item VFX set a frame after its list was cleared.
            if (m_pendingSet != null && Time.frameCount > m_pendingAfterFrame)
            {
                if (m_previewItemVFX) SetItemVFXList(m_pendingSet);
                m_pendingSet = null;
            }

            if (!m_enabled.Value) return;

            if (Pressed(m_keyJumpForward)) { Step(+m_jumpSize.Value); return; }
            if (Pressed(m_keyJumpBack)) { Step(-m_jumpSize.Value); return; }
            if (Pressed(m_keyNext)) { Step(+1); return; }
            if (Pressed(m_keyPrev)) { Step(-1); return; }
            if (Pressed(m_keyReplay)) { Play(); return; }
            if (Pressed(m_keyNextGroup)) { StepGroup(+1); return; }
            if (Pressed(m_keyPrevGroup)) { StepGroup(-1); return; }
            if (Pressed(m_keyKeep)) { Keep(); return; }
            if (Pressed(m_keyToggleMode)) { ToggleMode(); return; }
            if (Pressed(m_keyStop)) StopEverything();
        }

        private static bool Pressed(ConfigEntry<KeyboardShortcut> key)
        {
            // IsDown is true only on the frame the shortcut goes down, so holding a key does not
            // repeat the step.
            return key != null && key.Value.IsDown();
        }

        private List<GlobalAudioManager.Sounds> Current
        {
            // Valid only while m_groupIndex is in range, which every writer keeps through Wrap.
            get { return m_byGroup[Groups[m_groupIndex]]; }
        }

        /// <summary>
        /// C# % keeps the sign of the left operand, so the second modulo turns negative results
        /// positive. For example, index 1, delta -25 and count 10 give (-24 % 10) = -4, then (-4 +
        /// 10) % 10 = 6. Callers check that count is above zero first.
        /// </summary>
        private static int Wrap(int index, int delta, int count)
        {
            return ((index + delta) % count + count) % count;
        }

        /// <summary>
        /// Each mode moves only its own index and then previews the new entry. An empty list leaves
        /// both the index and the preview untouched. Sound is the fall-through case.
        /// </summary>
        private void Step(int delta)
        {
            if (m_mode == Mode.VFX)
            {
                if (m_vfxList.Count == 0) return;
                m_vfxIndex = Wrap(m_vfxIndex, delta, m_vfxList.Count);
                Play();
                return;
            }
            if (m_mode == Mode.ItemVFX)
            {
                if (m_itemVFXList.Count == 0) return;
                m_itemVFXIndex = Wrap(m_itemVFXIndex, delta, m_itemVFXList.Count);
                Play();
                return;
            }
            if (m_mode == Mode.Projectile)
            {
                if (m_projList.Count == 0) return;
                m_projIndex = Wrap(m_projIndex, delta, m_projList.Count);
                Play();
                return;
            }
            if (m_mode == Mode.Blast)
            {
                if (m_blastList.Count == 0) return;
                m_blastIndex = Wrap(m_blastIndex, delta, m_blastList.Count);
                Play();
                return;
            }
            if (m_mode == Mode.Animation)
            {
                if (m_animList.Count == 0) return;
                m_animIndex = Wrap(m_animIndex, delta, m_animList.Count);
                Play();
                return;
            }
            var current = Current;
            if (current.Count == 0) return;
            m_soundIndex = Wrap(m_soundIndex, delta, current.Count);
            Play();
        }

        /// <summary>
        /// In ITEM VFX the group keys switch weapons instead; in every other mode except Sound they
        /// do nothing.
        /// </summary>
        private void StepGroup(int delta)
        {
            if (m_mode == Mode.ItemVFX) { StepWeapon(delta); return; }
            if (m_mode != Mode.Sound) return;
            // Step past empty groups rather than landing on one.
            for (int i = 0; i < Groups.Length; i++)
            {
                // Runs at most Groups.Length times. If every group is empty, seven steps bring the
                // index back to where it started and Play then returns on the empty list.
                m_groupIndex = Wrap(m_groupIndex, delta, Groups.Length);
                if (Current.Count > 0) break;
            }
            m_soundIndex = 0;
            Notify("== " + Groups[m_groupIndex] + " == "
                + CountLabel(Current.Count, GroupTotal(), "sounds"));
            Play();
        }

        /// <summary>
        /// Dispatches to the preview for the current mode; what follows is the Sound preview.
        /// </summary>
        private void Play()
        {
            if (m_mode == Mode.VFX) { PlayVFX(); return; }
            if (m_mode == Mode.ItemVFX) { PlayItemVFX(); return; }
            if (m_mode == Mode.Projectile) { PlayProjectile(); return; }
            if (m_mode == Mode.Blast) { PlayBlast(); return; }
            if (m_mode == Mode.Animation) { PlayAnimation(); return; }

            var current = Current;
            if (current.Count == 0) return;

            var sound = current[m_soundIndex];
            string message = "[" + (m_soundIndex + 1) + "/" + current.Count + "] " + sound;

            // Only one sound at a time: the previous one is cut before the next starts.
            StopCurrentSound();

            var player = LocalPlayer();
            // Without a local player or audio manager, the entry is still announced but nothing
            // plays and no auto-stop is scheduled.
            if (player && Global.AudioManager != null)
            {
                // Positional, from the player, so it is heard right next to you rather
                // than under the camera.
                m_playing = Global.AudioManager.PlaySoundAtPosition(
                    sound, player.transform, 0f, 1f, 1f, 1f, 1f);
                m_playingSound = sound;
                // For example, a sound started at time 100 with the default 5 seconds is cut by
                // the first Update at or after 105.
                m_stopAt = Time.time + m_autoStopSeconds.Value;
                message += ClipLength(m_playing);
            }

            Notify(message);
            Log.LogMessage(message);
        }

        /// <summary>
        ///     The blast's kind, read off the Blast component on its prefab.
        /// </summary>
        private static string BlastShape(SL_ShootBlast.BlastPrefabs prefabEnum)
        {
            // GetComponent<Blast> also finds subclasses, so the runtime type name tells which kind
            // of blast the prefab carries. A plain Blast, a missing prefab or component, and any
            // exception all give an empty label, so a label lookup never stops Play or Keep.
            try
            {
                var prefab = SL_ShootBlast.GetBlastPrefab(prefabEnum);
                if (!prefab) return "";
                var blast = prefab.GetComponent<Blast>();
                if (blast == null) return "";
                switch (blast.GetType().Name)
                {
                    case "Blast":                      return "";
                    case "ConeBlast":                  return "  (cone)";
                    case "LanternConeBlast":           return "  (cone, lantern)";
                    case "BlastGround":                return "  (ground)";
                    case "LingeringBlast":             return "  (lingering)";
                    case "CircularBlast":              return "  (circular)";
                    case "BlastTurret":                return "  (turret)";
                    case "BlastDelayedHits":           return "  (delayed hits)";
                    case "ActivationBlast":            return "  (activation)";
                    case "BlastNoPhysics":             return "  (no physics)";
                    case "BlastNoPhysicsMaxTarget":    return "  (no physics, max target)";
                    default:                           return "  (" + blast.GetType().Name + ")";
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        ///     The length of the longest clip among every AudioSource in the sound.
        /// </summary>
        private static string ClipLength(SplitableSoundSource source)
        {
            // Counts clips on every AudioSource under the sound, inactive ones included. Sources
            // without a clip are skipped, and if none has a clip there is no label.
            if (source == null) return "";
            AudioSource[] sources = source.GetComponentsInChildren<AudioSource>(true);
            if (sources == null || sources.Length == 0) return "";

            float longest = 0f, shortest = float.MaxValue;
            int heard = 0;
            foreach (AudioSource src in sources)
            {
                if (!src || !src.clip) continue;
                heard++;
                if (src.clip.length > longest) longest = src.clip.length;
                if (src.clip.length < shortest) shortest = src.clip.length;
            }
            if (heard == 0) return "";

            // For example, clips of 1.2 and 3.456 seconds give "  (3.46s, longest of 2)". Clips of
            // 2.0 and 2.005 seconds differ by less than 0.01, so they give only "  (2.00s)".
            string length = "  (" + longest.ToString("0.00") + "s";
            // Only when the sources differ in length, say which one was taken.
            if (heard > 1 && longest - shortest > 0.01f) length += ", longest of " + heard;
            return length + ")";
        }

        /// <summary>
        /// Does nothing when no sound is tracked. It always clears the handle and the timer, so
        /// Update does not try to stop the same sound again.
        /// </summary>
        private void StopCurrentSound()
        {
            if (m_playing == null) return;
            if (Global.AudioManager != null)
            {
                Global.AudioManager.StopSound(m_playingSound, m_playing, 0.15f, false);
            }
            m_playing = null;
            m_stopAt = -1f;
        }

        /// <summary>
        ///     Write the current entry to the log and to KeeperFileName, as the exact
        ///     element it is filed under.
        /// </summary>
        private void Keep()
        {
            // Each mode writes the XML element its entry is used in, plus a short hint. The bare
            // enum name goes to the HUD.
            if (m_mode == Mode.VFX)
            {
                if (m_vfxList.Count == 0) return;
                Kept("<VFXPrefab>" + m_vfxList[m_vfxIndex] + "</VFXPrefab>"
                    + "  (or <StartVFX>" + m_vfxList[m_vfxIndex] + "</StartVFX>)",
                    m_vfxList[m_vfxIndex].ToString());
                return;
            }
            if (m_mode == Mode.ItemVFX)
            {
                if (m_itemVFXList.Count == 0) return;
                var vfx = m_itemVFXList[m_itemVFXIndex];
                // The boxed value's ToString gives the enum member name.
                Kept("<VFX>" + vfx + "</VFX>  (SL_ItemVFX, inside <VFX>)", vfx.ToString());
                return;
            }
            if (m_mode == Mode.Projectile)
            {
                if (m_projList.Count == 0) return;
                Kept("<BaseProjectile>" + m_projList[m_projIndex] + "</BaseProjectile>",
                    m_projList[m_projIndex].ToString());
                return;
            }
            if (m_mode == Mode.Blast)
            {
                if (m_blastList.Count == 0) return;
                // The blast kind label is written after the closing tag, so it stays outside the
                // pasted element.
                Kept("<BaseBlast>" + m_blastList[m_blastIndex] + "</BaseBlast>"
                        + BlastShape(m_blastList[m_blastIndex]),
                    m_blastList[m_blastIndex].ToString());
                return;
            }
            if (m_mode == Mode.Animation)
            {
                if (m_animList.Count == 0) return;
                var cast = m_animList[m_animIndex];
                string modifier = null;
                // Uses the same tests as PlayAnimation: value 500 or above is Attack, otherwise a
                // cast in MobileCasts is Mobile. Any other cast gets no modifier in the line,
                // although the preview plays it as Immobile.
                if ((int)cast >= FirstAttackCast) modifier = "Attack";
                else if (IsMobileCast(cast)) modifier = "Mobile";
                string line = "<Animation>" + cast + "</Animation>";
                if (modifier == null) line += "  (SL_PlayAnimation, or CastType on an item)";
                else line += "  <Modifier>" + modifier + "</Modifier>"
                    + "  (SL_PlayAnimation; on an item, CastType and <CastModifier>" + modifier + "</CastModifier>)";
                Kept(line, cast.ToString());
                return;
            }
            var current = Current;
            if (current.Count == 0) return;
            Kept("<Sounds>" + current[m_soundIndex] + "</Sounds>", current[m_soundIndex].ToString());
        }

        /// <summary>
        /// Every kept entry goes to three places: the log, the keeper file and the HUD.
        /// </summary>
        private void Kept(string line, string name)
        {
            Log.LogMessage("KEEP  " + line);
            AppendKeeper(line);
            Notify("Kept: " + name);
        }

        private static string KeeperPath
        {
            // The keeper file sits in the BepInEx root folder.
            get { return Path.Combine(Paths.BepInExRootPath, KeeperFileName); }
        }

        /// <summary>
        /// A write failure is logged as a warning and swallowed, so Kept still shows its
        /// notification. The header is a timestamp line; it gets a blank line in front only when
        /// the file already has content.
        /// </summary>
        private void AppendKeeper(string line)
        {
            try
            {
                if (!m_wroteKeeperHeader)
                {
                    m_wroteKeeperHeader = true;
                    string header = "# " + DateTime.Now.ToString("dd-MM-yy HH:mm") + Environment.NewLine;
                    // Separate this session from the previous one with a blank line.
                    if (File.Exists(KeeperPath) && new FileInfo(KeeperPath).Length > 0)
                        header = Environment.NewLine + header;
                    File.AppendAllText(KeeperPath, header);
                }
                File.AppendAllText(KeeperPath, line + Environment.NewLine);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not write the keeper to " + KeeperPath + " - " + e.Message);
            }
        }

        /// <summary>
        /// Linear scans are enough for these short fixed arrays.
        /// </summary>
        private static bool IsHarmful(Character.SpellCastType type)
        {
            for (int i = 0; i < HarmfulAnimations.Length; i++) if (HarmfulAnimations[i] == type) return true;
            return false;
        }

        private static bool IsMobileCast(Character.SpellCastType type)
        {
            for (int i = 0; i < MobileCasts.Length; i++) if (MobileCasts[i] == type) return true;
            return false;
        }

        private static bool IsUnusedCast(Character.SpellCastType type)
        {
            for (int i = 0; i < UnusedCasts.Length; i++) if (UnusedCasts[i] == type) return true;
            return false;
        }

        // -------------------- VFX --------------------

        private void BuildVFXList()
        {
            // Rebuilds the VFX, projectile and blast lists and their unfiltered totals. The
            // none/None members are skipped and not counted in the totals. Indices are reset only
            // when they fall outside a shorter list. The item VFX and animation lists are rebuilt
            // at the end, so one call refreshes five modes.
            m_vfxList.Clear();
            m_projList.Clear();
            m_blastList.Clear();
            m_vfxTotal = 0;
            m_projTotal = 0;
            m_blastTotal = 0;
            foreach (SL_PlayVFX.VFXPrefabs prefab in Enum.GetValues(typeof(SL_PlayVFX.VFXPrefabs)))
            {
                if (prefab == SL_PlayVFX.VFXPrefabs.none) continue;
                m_vfxTotal++;
                if (Matches(prefab.ToString())) m_vfxList.Add(prefab);
            }
            foreach (SL_ShootProjectile.ProjectilePrefabs prefab
                in Enum.GetValues(typeof(SL_ShootProjectile.ProjectilePrefabs)))
            {
                if (prefab == SL_ShootProjectile.ProjectilePrefabs.None) continue;
                m_projTotal++;
                if (Matches(prefab.ToString())) m_projList.Add(prefab);
            }
            foreach (SL_ShootBlast.BlastPrefabs prefab
                in Enum.GetValues(typeof(SL_ShootBlast.BlastPrefabs)))
            {
                if (prefab == SL_ShootBlast.BlastPrefabs.None) continue;
                m_blastTotal++;
                if (Matches(prefab.ToString())) m_blastList.Add(prefab);
            }
            if (m_vfxIndex >= m_vfxList.Count) m_vfxIndex = 0;
            if (m_projIndex >= m_projList.Count) m_projIndex = 0;
            if (m_blastIndex >= m_blastList.Count) m_blastIndex = 0;
            BuildItemVFXList();
            BuildAnimationList();
        }

        /// <summary>
        /// Reuses the existing lists so references to them stay valid. The comparison is ordinal
        /// and needs the underscore, so a prefix must match exactly, letter case included, and be
        /// followed by "_".
        /// </summary>
        private void BuildSoundGroups()
        {
            foreach (string group in Groups)
            {
                if (m_byGroup.ContainsKey(group)) m_byGroup[group].Clear();
                else m_byGroup[group] = new List<GlobalAudioManager.Sounds>();
                m_groupTotals[group] = 0;
            }
            foreach (GlobalAudioManager.Sounds sound
                in Enum.GetValues(typeof(GlobalAudioManager.Sounds)))
            {
                string name = sound.ToString();
                foreach (string group in Groups)
                {
                    if (!name.StartsWith(group + "_", StringComparison.Ordinal)) continue;
                    m_groupTotals[group]++;
                    if (Matches(name)) m_byGroup[group].Add(sound);
                    break;
                }
            }
            // Only the current group's index is checked here, since m_soundIndex always refers to
            // that group.
            if (m_soundIndex >= Current.Count) m_soundIndex = 0;
        }

        /// <summary>Case-insensitive substring match on the enum name.</summary>
        private bool Matches(string name)
        {
            // With no filter every name matches. Otherwise, for example, a filter of "fire"
            // matches any name containing "Fire", "FIRE" or "fire".
            if (!FilterActive) return true;
            return name.IndexOf(m_filter.Value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool FilterActive
        {
            // Also false before the filter entry is bound.
            get { return m_filter != null && !string.IsNullOrEmpty(m_filter.Value); }
        }

        private int GroupTotal()
        {
            int total;
            // Gives 0 for a group with no recorded total.
            return m_groupTotals.TryGetValue(Groups[m_groupIndex], out total) ? total : 0;
        }

        /// <summary>"3 of 891 sounds match", or just the count with no filter - every log
        /// line and banner, for every mode.</summary>
        private string CountLabel(int shown, int total, string noun)
        {
            // For example, shown 0, total 12, noun "casts" and filter "jump" give: 0 of 12 casts
            // match "jump".
            if (!FilterActive) return shown + " " + noun;
            return shown + " of " + total + " " + noun + " match \"" + m_filter.Value + "\"";
        }

        /// <summary>
        ///     Re-filter every mode and report how much matches, warning when nothing does.
        /// </summary>
        private void RebuildAll()
        {
            // Previews are cleared first, because the rebuilt lists and the reset indices would no
            // longer point at what is playing. After the rebuild every index goes back to 0, and
            // the Sound mode moves to the first non-empty group if there is one.
            StopEverything();

            BuildSoundGroups();
            BuildVFXList();
            m_vfxIndex = 0;
            m_projIndex = 0;
            m_blastIndex = 0;
            m_animIndex = 0;
            m_itemVFXIndex = 0;
            m_soundIndex = 0;
            // Step off an emptied group onto one that has something in it.
            for (int i = 0; i < Groups.Length && Current.Count == 0; i++)
                m_groupIndex = Wrap(m_groupIndex, +1, Groups.Length);

            // The sum covers only the filtered lists of all six modes, including modes that are
            // switched off.
            int total = m_vfxList.Count + m_itemVFXList.Count + m_projList.Count
                + m_blastList.Count + m_animList.Count;
            foreach (string group in Groups) total += m_byGroup[group].Count;

            if (!FilterActive)
            {
                Log.LogMessage("Filter cleared - browsing everything again.");
                Notify("Filter cleared");
                return;
            }
            if (total == 0)
            {
                Log.LogWarning("Filter \"" + m_filter.Value + "\" matches NOTHING. Every mode is empty and the"
                    + " browse keys will do nothing until you clear it.");
                Notify("Filter \"" + m_filter.Value + "\" matches nothing");
                return;
            }
            Log.LogMessage("Filter \"" + m_filter.Value + "\": " + total + " assets match.");
            Notify("Filter \"" + m_filter.Value + "\" - " + total + " match");
        }

        /// <summary>
        /// Harmful casts that are hidden are left out of the total as well, so "of N" counts only
        /// the casts that can be browsed. NONE is never listed.
        /// </summary>
        private void BuildAnimationList()
        {
            bool allowHarmful = m_allowHarmfulAnimations != null && m_allowHarmfulAnimations.Value;
            m_animList.Clear();
            m_animTotal = 0;
            foreach (Character.SpellCastType cast in Enum.GetValues(typeof(Character.SpellCastType)))
            {
                if (cast == Character.SpellCastType.NONE)
                    continue; // no cast
                if (!allowHarmful && IsHarmful(cast)) continue;
                m_animTotal++;
                if (Matches(cast.ToString())) m_animList.Add(cast);
            }
            if (m_animIndex >= m_animList.Count) m_animIndex = 0;
        }

        /// <summary>
        /// Moves to the next available mode, wrapping round. Sound, VFX, Projectile and Blast are
        /// always available, so the loop stops within a few steps; for example, from Blast with
        /// animations off it passes Animation and lands on Sound. All previews are cleared, the
        /// mode is announced and its current entry is played at once.
        /// </summary>
        private void ToggleMode()
        {
            for (int i = 0; i < ModeCount; i++)
            {
                m_mode = (Mode)(((int)m_mode + 1) % ModeCount);
                if (ModeAvailable(m_mode)) break;
            }
            StopEverything();
            switch (m_mode)
            {
                case Mode.VFX:
                    Notify("== VFX == " + CountLabel(m_vfxList.Count, m_vfxTotal, "prefabs"));
                    break;
                case Mode.ItemVFX:
                    Notify("== ITEM VFX == " + CountLabel(m_itemVFXList.Count, m_itemVFXTotal, "sets"));
                    break;
                case Mode.Projectile:
                    Notify("== PROJECTILE == " + CountLabel(m_projList.Count, m_projTotal, "prefabs"));
                    break;
                case Mode.Blast:
                    Notify("== BLAST == " + CountLabel(m_blastList.Count, m_blastTotal, "prefabs"));
                    break;
                case Mode.Animation:
                    Notify("== ANIMATION == " + CountLabel(m_animList.Count, m_animTotal, "casts")
                        + (m_allowHarmfulAnimations.Value ? ", harmful included" : ""));
                    break;
                default:
                    Notify("== SOUND == " + Groups[m_groupIndex] + ", "
                        + CountLabel(Current.Count, GroupTotal(), "sounds"));
                    break;
            }
            Play();
        }

        // -------------------- animations --------------------

        private void PlayAnimation()
        {
            // With no local player nothing happens and the previous preview stays.
            if (m_animList.Count == 0) return;
            var player = LocalPlayer();
            if (!player) return;

            var cast = m_animList[m_animIndex];
            string message = "[" + (m_animIndex + 1) + "/" + m_animList.Count + "] " + cast;

            // One at a time: cancel the previous preview first.
            ClearAnimation();

            // Casts from FirstAttackCast up are forced rather than requested.
            if ((int)cast >= FirstAttackCast)
            {
                // Weapon attacks are forced with the Attack modifier.
                player.ForceCastSpell(cast, player.gameObject,
                    Character.SpellCastModifier.Attack, 0, -1f);
                message += "  (weapon attack)";
            }
            else
            {
                bool mobile = IsMobileCast(cast);
                // CastSpell reports whether the character accepted the cast. A refusal is only
                // noted in the message.
                bool fired = player.CastSpell(cast, player.gameObject,
                    mobile ? Character.SpellCastModifier.Mobile : Character.SpellCastModifier.Immobile, 0, -1f);
                if (mobile) message += "  (mobile)";
                if (IsUnusedCast(cast)) message += "  (unused)";
                if (!fired) message += "  (refused)";
            }
            // Set even when the cast was refused, so the next ClearAnimation still issues a
            // cancel.
            m_animPlaying = true;

            Notify(message);
            Log.LogMessage(message);
        }

        /// <summary>
        /// The flag is dropped before cancelling, so the cancel is sent at most once per preview.
        /// </summary>
        private void ClearAnimation()
        {
            if (!m_animPlaying) return;
            m_animPlaying = false;
            var player = LocalPlayer();
            if (player) player.ForceCancel(true, true);
        }

        /// <summary>
        /// Each Clear* does nothing when its kind of preview is absent, so this can be called at
        /// any time, including with no player.
        /// </summary>
        private void StopEverything()
        {
            StopCurrentSound();
            ClearVFX();
            ClearItemVFX();
            ClearProjectile();
            ClearBlast();
            ClearAnimation();
        }

        /// <summary>A mode that has to be switched on in the config only appears in the
        /// cycle once it is.</summary>
        private bool ModeAvailable(Mode mode)
        {
            // ITEM VFX needs both the config switch and the reflected types; ANIMATION needs only
            // its switch.
            if (mode == Mode.Animation) return m_enableAnimations.Value;
            if (mode == Mode.ItemVFX) return m_enableItemVFX.Value && ItemVFXAvailable;
            return true;
        }

        // -------------------- ITEM VFX --------------------

        private bool ItemVFXAvailable
        {
            // Non-null only when FindCustomEffects found every reflected member it needs.
            get { return m_itemVFXType != null; }
        }

        /// <summary>
        ///     Find Custom Effects' ItemVFX types by reflection, if a recent enough
        ///     version is loaded; otherwise note why item VFX is off.
        /// </summary>
        private void FindCustomEffects()
        {
            // The reason text starts as the version requirement and is made more specific at each
            // failed check. It is cleared only when everything is found. For example, a loaded
            // plugin at 1.3.9 compares below 1.4.0 and gives "needs Custom Effects 1.4.0 or later
            // (found 1.3.9)".
            m_itemVFXMissing = "needs Custom Effects " + FirstItemVFXVersion + " or later";
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(CustomEffectsGUID, out info)
                || info == null || info.Instance == null) return;
            if (info.Metadata.Version < FirstItemVFXVersion)
            {
                m_itemVFXMissing += " (found " + info.Metadata.Version + ")";
                return;
            }

            // Types are looked up by full name in the assembly of the running plugin instance, and
            // the field by name with GetField, which finds public fields only.
            Assembly assembly = info.Instance.GetType().Assembly;
            Type vfx = assembly.GetType("CustomEffects.ItemVFX");
            Type set = assembly.GetType("CustomEffects.ItemVFXSet");
            FieldInfo field = vfx != null ? vfx.GetField("VFX") : null;
            if (vfx == null || set == null || field == null)
            {
                m_itemVFXMissing = "Custom Effects " + info.Metadata.Version + " has no ItemVFX";
                return;
            }
            m_itemVFXType = vfx;
            m_itemVFXSetType = set;
            m_itemVFXField = field;
            m_itemVFXMissing = null;
        }

        /// <summary>
        /// Without the reflected set type, the list stays empty and the total stays 0.
        /// </summary>
        private void BuildItemVFXList()
        {
            m_itemVFXList.Clear();
            m_itemVFXTotal = 0;
            if (m_itemVFXSetType != null)
            {
                foreach (object set in Enum.GetValues(m_itemVFXSetType))
                {
                    m_itemVFXTotal++;
                    if (Matches(set.ToString())) m_itemVFXList.Add(set);
                }
            }
            if (m_itemVFXIndex >= m_itemVFXList.Count) m_itemVFXIndex = 0;
        }

        /// <summary>
        ///     Equip the preview weapon and put the current set on its ItemVFX.
        /// </summary>
        private void PlayItemVFX()
        {
            // The preview weapon is spawned once and reused for every following set. A new one is
            // only made after StepWeapon or a Stop has destroyed it.
            if (m_itemVFXList.Count == 0) return;
            var player = LocalPlayer();
            if (!player) return;

            var set = m_itemVFXList[m_itemVFXIndex];
            string message = "[" + (m_itemVFXIndex + 1) + "/" + m_itemVFXList.Count + "] " + set;

            if (!m_previewWeapon && !SpawnPreviewWeapon(player))
            {
                message += "  (could not spawn item " + PreviewWeapons[m_weaponIndex] + ")";
            }
            else
            {
                ApplyItemVFX(set);
                message += "  (on " + m_previewWeapon.Name + ")";
            }

            Notify(message);
            Log.LogMessage(message);
        }

        /// <summary>
        /// Destroys the current preview weapon so the following Play spawns the newly chosen one.
        /// The hands cleared for it are not refilled until ClearItemVFX runs. The banner uses the
        /// prefab's name when it can be found and the item ID otherwise.
        /// </summary>
        private void StepWeapon(int delta)
        {
            m_weaponIndex = Wrap(m_weaponIndex, delta, PreviewWeapons.Length);
            DestroyPreviewWeapon();
            var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(PreviewWeapons[m_weaponIndex]);
            Notify("== " + (prefab ? prefab.Name : PreviewWeapons[m_weaponIndex].ToString())
                + " == " + (m_weaponIndex + 1) + "/" + PreviewWeapons.Length + " weapons");
            Play();
        }

        /// <summary>
        ///     Generate the preview weapon and put it in the player's equipment slot.
        /// </summary>
        private bool SpawnPreviewWeapon(Character player)
        {
            // A generated item that is not Equipment is destroyed again and the spawn counts as
            // failed.
            Item item = ItemManager.Instance.GenerateItemNetwork(PreviewWeapons[m_weaponIndex]);
            Equipment weapon = item as Equipment;
            if (!weapon)
            {
                if (item) ItemManager.Instance.DestroyItem(item.UID);
                return false;
            }

            // The weapon is marked as not savable and kept alive. ClientGenerated is true on a
            // non-master client in a room.
            weapon.ForceNonSavable = true;
            weapon.ClientGenerated = PhotonNetwork.isNonMasterClientInRoom;
            weapon.SetKeepAlive();

            // The hands are cleared before the weapon is parented under the slot that matches its
            // EquipSlot, and only then initialised.
            ClearHandsFor(player, weapon);
            weapon.transform.SetParent(player.Inventory.GetMatchingEquipmentSlot(weapon.EquipSlot).transform);
            weapon.ForceStartInit();
            m_previewWeapon = weapon;
            // A new weapon carries no component yet, so the next ApplyItemVFX adds one.
            m_previewItemVFX = null;
            return true;
        }

        /// <summary>
        ///     Put away whatever is in the hands the preview weapon needs, remembering
        ///     it so it can be equipped again afterwards.
        /// </summary>
        private void ClearHandsFor(Character player, Equipment weapon)
        {
            // Only the hands the new weapon uses are cleared. A two-hander clears both. A
            // right-hand weapon clears the right hand only. A left-hand weapon clears the left
            // hand, and the right hand too when it holds a two-hander.
            Equipment right = player.Inventory.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.RightHand) as Equipment;
            Equipment left = player.Inventory.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.LeftHand) as Equipment;
            // A two-hander reads back as holding both hands.
            if (left == right) left = null;

            bool fillsLeft = weapon.TwoHanded || weapon.EquipSlot == EquipmentSlot.EquipmentSlotIDs.LeftHand;
            if (weapon.TwoHanded || weapon.EquipSlot == EquipmentSlot.EquipmentSlotIDs.RightHand ||
                (fillsLeft && right && right.TwoHanded))
            {
                PutAway(player, right);
            }
            if (fillsLeft) PutAway(player, left);
        }

        /// <summary>
        /// Missing items and items already being destroyed are skipped. Unequipped items are
        /// remembered by UID so ClearItemVFX can look them up again.
        /// </summary>
        private void PutAway(Character player, Equipment item)
        {
            if (!item || item.IsPendingDestroy) return;
            if (!m_restoreUIDs.Contains(item.UID)) m_restoreUIDs.Add(item.UID);
            player.Inventory.UnequipItem(item);
            item.ForceUpdateParentChange();
        }

        // Add our ItemVFX the first time; after that clear its list and set the new one
        // on the next frame.
        private void ApplyItemVFX(object set)
        {
            // The first set is written as soon as the component is added. For later sets the field
            // is first set to an empty array, and the new set is stored with the current frame so
            // Update writes it no earlier than the next frame.
            if (!m_previewItemVFX)
            {
                m_previewItemVFX = m_previewWeapon.gameObject.AddComponent(m_itemVFXType);
                SetItemVFXList(set);
                m_pendingSet = null;
            }
            else
            {
                SetItemVFXList(null);
                m_pendingSet = set;
                m_pendingAfterFrame = Time.frameCount;
            }
        }

        /// <summary>
        /// Builds an array of the reflected set type, holding the one set or empty for null, and
        /// assigns it to the component's VFX field through reflection.
        /// </summary>
        private void SetItemVFXList(object set)
        {
            Array array = Array.CreateInstance(m_itemVFXSetType, set != null ? 1 : 0);
            if (set != null) array.SetValue(set, 0);
            m_itemVFXField.SetValue(m_previewItemVFX, array);
        }

        /// <summary>
        /// The pending set and the component reference are dropped first, so Update cannot write to
        /// the destroyed weapon. The UID is read before the field is nulled. Non-master clients
        /// also send the destroy.
        /// </summary>
        private void DestroyPreviewWeapon()
        {
            m_pendingSet = null;
            m_previewItemVFX = null;
            if (!m_previewWeapon) { m_previewWeapon = null; return; }
            string uid = m_previewWeapon.UID;
            m_previewWeapon = null;
            ItemManager.Instance.DestroyItem(uid);
            if (!PhotonNetwork.isMasterClient) ItemManager.Instance.SendDestroyItem(uid);
        }

        /// <summary>
        /// Weapons taken from the hands are re-equipped only if they still exist and still belong
        /// to the local player. Their UIDs are forgotten either way, and also when there is no
        /// player.
        /// </summary>
        private void ClearItemVFX()
        {
            DestroyPreviewWeapon();
            if (m_restoreUIDs.Count == 0) return;
            var player = LocalPlayer();
            if (player)
            {
                foreach (string uid in m_restoreUIDs)
                {
                    var item = ItemManager.Instance.GetItem(uid) as Equipment;
                    // Back in your own hand, not in the bag the slot was cleared into.
                    if (item && item.OwnerCharacter == player) player.Inventory.EquipItem(item, false);
                }
            }
            m_restoreUIDs.Clear();
        }

        // -------------------- VFX --------------------

        /// <summary>
        ///     Stop and destroy the previewed VFX.
        /// </summary>
        private void ClearVFX()
        {
            // The VFX system is stopped before its object is destroyed.
            if (!m_vfxInstance) return;
            var running = m_vfxInstance.GetComponent<VFXSystem>();
            if (running) running.Stop();
            UnityEngine.Object.Destroy(m_vfxInstance);
            m_vfxInstance = null;
        }

        /// <summary>
        ///     Instantiate the VFX system on the player at the configured offset and play it.
        /// </summary>
        private void PlayVFX()
        {
            // The instance is parented to the player, its local transform is reset and the
            // configured offset is applied. A prefab without a VFXSystem is left spawned and only
            // logged. A missing prefab is logged and ends the call. With no player and a found
            // prefab, nothing spawns but the entry is still announced.
            if (m_vfxList.Count == 0) return;
            ClearVFX();

            var prefab = m_vfxList[m_vfxIndex];
            string message = "[" + (m_vfxIndex + 1) + "/" + m_vfxList.Count + "] " + prefab;

            var player = LocalPlayer();
            var vfxPrefab = SL_PlayVFX.GetVfxSystem(prefab);
            if (player && vfxPrefab != null)
            {
                m_vfxInstance = UnityEngine.Object.Instantiate(vfxPrefab);
                m_vfxInstance.transform.SetParent(player.transform);
                m_vfxInstance.transform.ResetLocal(true);
                m_vfxInstance.transform.localPosition = m_vfxPosition.Value;
                m_vfxInstance.SetActive(true);

                var vfxSystem = m_vfxInstance.GetComponent<VFXSystem>();
                if (!vfxSystem)
                {
                    Log.LogMessage(message + "  (no VFXSystem component)");
                    return;
                }
                vfxSystem.Play(player, null);
            }
            else if (vfxPrefab == null)
            {
                Log.LogMessage(message + "  (prefab not found)");
                return;
            }

            Notify(message);
            Log.LogMessage(message);
        }

        /// <summary>Show a message on the local player's HUD.</summary>
        private void Notify(string message)
        {
            // Shows nothing when there is no local player or it has no CharacterUI.
            var player = LocalPlayer();
            if (player && player.CharacterUI)
            {
                player.CharacterUI.ShowInfoNotification(message);
            }
        }

        // -------------------- shared --------------------

        private static Character LocalPlayer()
        {
            // Returns the first live character flagged IsLocalPlayer in the manager's dictionary,
            // or null when there is none or the manager does not exist.
            if (!CharacterManager.Instance) return null;
            foreach (Character character in CharacterManager.Instance.Characters.Values)
            {
                if (character && character.IsLocalPlayer) return character;
            }
            return null;
        }

        // -------------------- blasts --------------------

        /// <summary>
        ///     Destroy our blaster object.
        /// </summary>
        private void ClearBlast()
        {
            // Destroying the helper object also removes the ShootBlast on it.
            if (!m_blasterObject) return;
            UnityEngine.Object.Destroy(m_blasterObject);
            m_blasterObject = null;
            m_blaster = null;
        }

        /// <summary>
        ///     Put a ShootBlast on you and affect it.
        /// </summary>
        private void PlayBlast()
        {
            // Builds a helper GameObject on the player, fills a ShootBlast through an
            // SL_ShootBlast whose values come from the constants and the config, and makes it
            // affect the player. With no local player it returns after clearing and creates
            // nothing.
            if (m_blastList.Count == 0) return;
            ClearBlast();

            var prefab = m_blastList[m_blastIndex];
            string message = "[" + (m_blastIndex + 1) + "/" + m_blastList.Count + "] " + prefab + BlastShape(prefab);

            var player = LocalPlayer();
            if (!player) return;

            m_blasterObject = new GameObject("AssetBrowserBlaster");
            m_blasterObject.transform.SetParent(player.transform, false);
            m_blasterObject.transform.localPosition = Vector3.zero;
            m_blaster = m_blasterObject.AddComponent<ShootBlast>();

            var settings = new SL_ShootBlast
            {
                SyncType = Effect.SyncTypes.NoSync,
                BaseBlast = prefab,
                CastPosition = Shooter.CastPositionType.Default,
                LocalPositionAdd = m_blastPosition.Value,
                NoAim = true,
                TargetType = Shooter.TargetTypes.LocalSelf,
                Radius = PreviewBlastRadius,
                RefreshTime = 0f,
                BlastLifespan = m_projectileLifespan.Value,
                InstantiatedAmount = 1,
                Interruptible = false,
                MaxHitTargetCount = 1,
                AffectHitTargetCenter = false,
                HitOnShoot = false,
                IgnoreShooter = true,
                IgnoreStop = false,
                NoTargetForwardMultiplier = 1f,
                ParentToShootTransform = false,
                UseTargetCharacterPositionType = false,
                TransformName = "BlasterTransform",
                DontPlayHitSound = false,
                FXIsWorld = false,
                PlaySounOnRefresh = false,
                DelayFirstShoot = 0f,
                PlayFXOnRefresh = false,
                EffectBehaviour = EditBehaviours.Destroy,
                BlastEffects = new SL_EffectTransform[0],
            };
            settings.ApplyToComponent(m_blaster);

            try
            {
                // Setup gets a one-element faction array holding that enum's default value.
                // Exceptions from Setup or Affect are caught and turned into a note in the
                // message, so the entry is still announced and logged.
                m_blaster.Setup(new Character.Factions[1], m_blasterObject.transform);
                m_blaster.Affect(player);
            }
            catch (Exception e)
            {
                message += e is NullReferenceException
                    ? "  (cannot preview: needs an owning character)"
                    : "  (cannot preview: " + e.GetType().Name + ")";
            }

            Notify(message);
            Log.LogMessage(message);
        }

        /// <summary>
        ///     Destroy the flying projectile and the shooter object. Done on a new
        ///     entry and on Stop.
        /// </summary>
        private void ClearProjectile()
        {
            // Each object is destroyed only if it still exists, and its fields are nulled so a
            // second call does nothing.
            if (m_projInstance) { UnityEngine.Object.Destroy(m_projInstance); m_projInstance = null; }
            if (m_shooterObject) { UnityEngine.Object.Destroy(m_shooterObject); m_shooterObject = null; m_shooter = null; }
        }

        /// <summary>
        ///     Put a ShootProjectile component on you and affect it through the game's
        ///     own Effect.Affect.
        /// </summary>
        private void PlayProjectile()
        {
            // Same pattern as PlayBlast, but with a ShootProjectile. With no local player it
            // returns without a message.
            if (m_projList.Count == 0) return;
            ClearProjectile();

            var prefab = m_projList[m_projIndex];
            string message = "[" + (m_projIndex + 1) + "/" + m_projList.Count + "] " + prefab;

            var player = LocalPlayer();
            if (!player) return;

            m_shooterObject = new GameObject("AssetBrowserShooter");
            m_shooterObject.transform.SetParent(player.transform, false);
            m_shooter = m_shooterObject.AddComponent<ShootProjectile>();
            m_shooterObject.transform.localPosition = Vector3.zero;

            var settings = new SL_ShootProjectile
            {
                SyncType = Effect.SyncTypes.NoSync,
                BaseProjectile = prefab,
                CastPosition = Shooter.CastPositionType.Default,
                LocalPositionAdd = m_projPosition.Value,
                NoAim = false,
                TargetType = Shooter.TargetTypes.LocalSelf,
                TransformName = "ShooterTransform",
                InstantiatedAmount = 1,
                Lifespan = m_projectileLifespan.Value,
                LateShootTime = 0.1f,
                Unblockable = false,
                EffectsOnlyIfHitCharacter = false,
                EndMode = Projectile.EndLifeMode.DisableOnly,
                DisableOnHit = true,
                IgnoreShooterCollision = true,
                TargetingMode = ShootProjectile.TargetMode.LocalSelf,
                TargetCountPerProjectile = 1,
                TargetRange = 0f,
                AutoTarget = false,
                AutoTargetMaxAngle = 360f,
                AutoTargetRange = 5f,
                ProjectileForce = m_projectileForce.Value,
                DefenseLength = 3f,
                DefenseRange = 3f,
                TrailEnabled = false,
                TrailTime = 0.075f,
                LightIntensityFade = new Vector2(10f, 2f),
                PointOffset = Vector3.zero,
                AddDirection = Vector3.zero,
                AddRotationForce = Vector3.zero,
                YMagnitudeAffect = 0f,
                YMagnitudeForce = 0f,
                CameraAddYDirection = 0f,
                EffectBehaviour = EditBehaviours.Destroy,
                ProjectileEffects = new SL_EffectTransform[0],
            };
            settings.ApplyToComponent(m_shooter);

            m_shooter.Setup(new Character.Factions[1], m_shooterObject.transform);
            // The patch flag is raised only around the Affect call. The finally lowers it even if
            // Affect throws, so later shots from other sources are not seen as previews.
            Projectile_Shoot_KeepAlive.PreviewShotPending = true;
            try
            {
                m_shooter.Affect(player);
            }
            finally
            {
                Projectile_Shoot_KeepAlive.PreviewShotPending = false;
            }

            // The fired projectile is recorded so the next clear can destroy it.
            if (m_shooter.BaseProjectile) m_projInstance = m_shooter.BaseProjectile.gameObject;

            Notify(message);
            Log.LogMessage(message);
        }
    }
}
