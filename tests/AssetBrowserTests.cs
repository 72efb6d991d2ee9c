/*
 * Drives the asset browser plug-in end to end. Each test gets its own temporary BepInEx root,
 * sends console output into a buffer and loads the plug-ins onto a manager object. It then feeds
 * key names, "wait" lines, empty frames and "Section.Key = value" config lines through
 * Program.Enter, and asserts on the captured "[HUD]", "[Game]" and log lines. Start and Type clear
 * the buffer first, so each assertion sees only its own call's output. Helpers read the player's
 * state: previews spawned beneath it, equipped items, and whether a cast is accepted.
 */
using System;
using System.IO;
using System.Linq;
using AssetBrowser;
using BepInEx;
using BepInEx.Configuration;
using CustomEffects;
using UnityEngine;
using Xunit;

// The stand-ins keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts a fresh game and BepInEx folder, loads the plug-ins as the start
/// does, and types lines as a player would.</summary>
public class AssetBrowserTests : IDisposable
{
    /// <summary>
    /// Collects all console output while a test runs.
    /// </summary>
    private readonly StringWriter m_console = new StringWriter();
    /// <summary>
    /// Saved before the constructor redirects the console, so Dispose can put it back.
    /// </summary>
    private readonly TextWriter m_stdout = Console.Out;
    /// <summary>
    /// A GUID in "N" format gives each test instance its own root, so config and kept files from
    /// one test never reach another.
    /// </summary>
    private readonly string m_root = Path.Combine(Path.GetTempPath(), "AssetBrowserTests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Replaced by every Start call, so the helpers always look at the latest game's player.
    /// </summary>
    private Character m_player;
    /// <summary>
    /// The config of the browser loaded last; Type passes it to Program.Enter so config lines
    /// change this instance.
    /// </summary>
    private ConfigFile m_config;

    /// <summary>
    /// The root is set before Start so the plug-in's config and kept files go under the temporary
    /// folder, and the redirect comes first so the load summary is captured.
    /// </summary>
    public AssetBrowserTests()
    {
        Paths.BepInExRootPath = m_root;
        Console.SetOut(m_console);
        Start();
    }

    public void Dispose()
    {
        Console.SetOut(m_stdout);
        // The recursive delete also removes the config folder and kept file written during the
        // test.
        if (Directory.Exists(m_root)) Directory.Delete(m_root, true);
    }

    /// <summary>A fresh game with the plug-ins loaded; returns what the load printed.</summary>
    private string Start(bool withCustomEffects = true)
    {
        // Clearing first means the returned text holds only this load's output, even on a second
        // Start within one test.
        m_console.GetStringBuilder().Clear();
        m_player = Program.NewGame();
        var host = new GameObject("BepInEx_Manager");
        // Custom Effects loads before the browser so the browser can find it at load time; passing
        // false exercises the "Item VFX: off" path.
        if (withCustomEffects) Program.Load<CustomEffectsPlugin>(host);
        m_config = Program.Load<AssetBrowserPlugin>(host).Config;
        return m_console.ToString();
    }

    /// <summary>Lines typed into the start; returns what they printed.</summary>
    private string Type(params string[] lines)
    {
        m_console.GetStringBuilder().Clear();
        // Lines run in order, so a config line takes effect for the keys after it in the same
        // call.
        foreach (string line in lines) Program.Enter(line, m_config);
        return m_console.ToString();
    }

    private T[] Under<T>()
    {
        // includeInactive is true, so previews on inactive objects are also found.
        return m_player.GetComponentsInChildren<T>(true);
    }

    private bool Casting()
    {
        // The player is taken to be casting when this Sit cast is refused.
        return !m_player.CastSpell(Character.SpellCastType.Sit, m_player.gameObject, Character.SpellCastModifier.Immobile, 0, -1f);
    }

    private Item Held(EquipmentSlot.EquipmentSlotIDs slot)
    {
        // Returns null for an empty slot, which the stop test relies on for the left hand.
        return m_player.Inventory.GetEquippedItem(slot);
    }

    [Fact]
    public void LoadLogsTheSummaryAndWhetherItemVFXIsOn()
    {
        string withCustomEffects = Start();
        foreach (string count in new[] { "SFX: 4 sounds", "ENV: 2 sounds", "UI: 2 sounds", "FT: 1 sounds", "BGM: 1 sounds",
            "LOC: 0 sounds", "CS: 1 sounds", "VFX: 4 prefabs", "Projectiles: 3 prefabs", "Blasts: 3 prefabs",
            "Item VFX: 4 sets on 15 weapons" })
        {
            // The plug-in prefix and spacing are part of the match, so a count cannot match inside
            // a longer line.
            Assert.Contains("[Message:Asset Browser]   " + count + Environment.NewLine, withCustomEffects);
        }

        // With Custom Effects absent, the reason names no found version.
        Assert.Contains("Item VFX: off - needs Custom Effects 1.4.0 or later", Start(false));

        // An older Custom Effects is named in the reason.
        Program.NewGame();
        var host = new GameObject("BepInEx_Manager");
        // Custom Effects is registered straight into the chainloader table with version 1.3.2,
        // below the 1.4.0 minimum, without going through Program.Load.
        BepInEx.Bootstrap.Chainloader.PluginInfos[CustomEffectsPlugin.GUID] = new PluginInfo
        {
            Instance = host.AddComponent<CustomEffectsPlugin>(),
            Metadata = new BepInPlugin(CustomEffectsPlugin.GUID, "Custom Effects", "1.3.2"),
        };
        m_console.GetStringBuilder().Clear();
        Program.Load<AssetBrowserPlugin>(host);
        Assert.Contains("Item VFX: off - needs Custom Effects 1.4.0 or later (found 1.3.2)", m_console.ToString());
    }

    [Fact]
    public void SoundsStepJumpReplayAndStopOnTheirOwn()
    {
        // Browsing starts at SFX entry 1, so one step gives 2 of 4; the length shown is the longer
        // of the sound's two clips.
        Assert.Contains("[HUD] [2/4] SFX_SwordSlash  (1.25s, longest of 2)", Type("DownArrow"));
        Assert.Contains("[HUD] [1/4] SFX_ArrowHit  (0.80s)", Type("UpArrow"));
        // RightControl with an arrow jumps to the last or first entry instead of stepping.
        Assert.Contains("[HUD] [4/4] SFX_DoorOpen", Type("RightControl+UpArrow"));
        Assert.Contains("[HUD] [1/4] SFX_ArrowHit", Type("RightControl+DownArrow"));
        Assert.Contains("[HUD] [1/4] SFX_ArrowHit  (0.80s)", Type("Insert"));
        // Replaying replaces the source instead of adding a second one.
        Assert.Single(Under<SplitableSoundSource>());

        // After 4.8s the source is still present; 0.3s more, 5.1s in all, and the stop is reported
        // and the source removed.
        Type("wait 4.8");
        Assert.Single(Under<SplitableSoundSource>());
        Assert.Contains("[Game] SFX_ArrowHit stops", Type("wait 0.3"));
        Assert.Empty(Under<SplitableSoundSource>());
    }

    [Fact]
    public void SoundGroupsStepAndSkipAnEmptyOne()
    {
        // RightArrow moves to the next group and prints its header and then its first entry.
        Assert.Contains("[HUD] == ENV == 2 sounds", Type("RightArrow"));
        Assert.Contains("[HUD] [1/2] ENV_Wind  (12.00s)", m_console.ToString());
        // From ENV, four steps pass UI, FT, BGM and skip LOC with 0 sounds to reach CS; LeftArrow
        // then skips LOC again back to BGM.
        Assert.Contains("[HUD] == CS == 1 sounds", Type("RightArrow", "RightArrow", "RightArrow", "RightArrow"));
        Assert.Contains("[HUD] == BGM == 1 sounds", Type("LeftArrow"));
    }

    [Fact]
    public void ModeSwitchCyclesThroughTheEnabledModes()
    {
        // Home cycles modes from SOUND; four presses visit VFX, PROJECTILE and BLAST and return to
        // SOUND, and with both options on the cycle has six modes.
        Assert.Equal(new[] { "VFX", "PROJECTILE", "BLAST", "SOUND" }, Modes(Type("Home", "Home", "Home", "Home")));
        Type("General.Enable item VFX = true", "General.Enable animations = true");
        Assert.Equal(new[] { "VFX", "ITEM VFX", "PROJECTILE", "BLAST", "ANIMATION", "SOUND" },
            Modes(Type("Home", "Home", "Home", "Home", "Home", "Home")));
    }

    private static string[] Modes(string output)
    {
        // Takes the text between "[HUD] == " (9 characters) and the next " ==", so "[HUD] == ITEM
        // VFX == 4/15" gives "ITEM VFX".
        return output.Split('\n').Where(line => line.StartsWith("[HUD] == "))
            .Select(line => line.Substring(9, line.IndexOf(" ==", 9) - 9)).ToArray();
    }

    [Fact]
    public void VFXPlaysUnderThePlayerAtTheOffsetAndReplacesTheLastOne()
    {
        // The offset is set before entering VFX mode, so the first effect already uses it.
        Type("General.VFX position = 0, 2, 1", "Home");
        VFXSystem first = Assert.Single(Under<VFXSystem>());
        Assert.Equal("FireBurst(Clone)", first.gameObject.name);
        Assert.Equal(new Vector3(0f, 2f, 1f), first.transform.localPosition);

        Assert.Contains("[HUD] [2/4] FrostMist", Type("DownArrow"));
        // A destroyed Unity object converts to false, so this shows the previous effect was
        // destroyed when the next one played.
        Assert.False(first);
        Assert.Equal("FrostMist(Clone)", Assert.Single(Under<VFXSystem>()).gameObject.name);
    }

    [Fact]
    public void ItemVFXPutsTheSetOnThePreviewWeaponAndGivesTheHandsBack()
    {
        Type("General.Enable item VFX = true", "Home");
        // The second Home reaches ITEM VFX, which puts a preview weapon in the right hand.
        Assert.Contains("[HUD] [1/4] Fire  (on Short Sword)", Type("Home"));
        Item weapon = Held(EquipmentSlot.EquipmentSlotIDs.RightHand);
        Assert.Equal("Short Sword", weapon.Name);
        Assert.Equal(new[] { ItemVFXSet.Fire }, weapon.GetComponent<ItemVFX>().VFX);

        // The next set goes on a frame after the old one is cleared.
        Type("DownArrow");
        Assert.Empty(weapon.GetComponent<ItemVFX>().VFX);
        // An empty line advances one frame with no key, after which the next set is applied.
        Type("");
        Assert.Equal(new[] { ItemVFXSet.Frost }, weapon.GetComponent<ItemVFX>().VFX);

        // When the next weapon cannot be spawned, the old preview is still destroyed and the HUD
        // reports the failure with the item number.
        Assert.Contains("[HUD] [2/4] Frost  (could not spawn item 2010000)", Type("RightArrow"));
        Assert.False(weapon);
        // Two more steps reach the fourth weapon, which is held in the left hand.
        Assert.Contains("[HUD] == Great Axe == 4/15 weapons", Type("RightArrow", "RightArrow"));
        Assert.Equal("Great Axe", Held(EquipmentSlot.EquipmentSlotIDs.LeftHand).Name);

        // Delete ends the preview and re-equips the weapon the player held before, leaving the
        // left hand empty.
        Assert.Contains("[Game] Player holds Iron Sword", Type("Delete"));
        Assert.Equal("Iron Sword", Held(EquipmentSlot.EquipmentSlotIDs.RightHand).Name);
        Assert.Null(Held(EquipmentSlot.EquipmentSlotIDs.LeftHand));
    }

    [Fact]
    public void ProjectileStillFliesAfterItsFirstFrame()
    {
        Assert.Contains("[HUD] [1/3] Arrow", Type("Home", "Home"));
        // The projectile itself is kept so it can be checked after a frame has passed.
        Projectile shot = Assert.Single(Under<ShootProjectile>()).BaseProjectile;
        Type("");
        Assert.True(shot && shot.gameObject.activeSelf);
    }

    [Fact]
    public void BlastShowsItsShape()
    {
        // Carriage returns are removed so that "\n" right after the name shows no shape suffix
        // follows it.
        Assert.Contains("[HUD] [1/3] FireBlast\n", Type("Home", "Home", "Home").Replace("\r", ""));
        Assert.Contains("[HUD] [2/3] FrostCone  (cone)", Type("DownArrow"));
        Assert.Single(Under<ShootBlast>());
    }

    [Fact]
    public void AnimationsCastWithTheirModifiersAndHideHarmfulOnes()
    {
        // Three Home presses reach BLAST, so nothing is cast yet; the fourth reaches ANIMATION and
        // casts Sit, which is refused.
        Type("General.Enable animations = true", "Home", "Home", "Home");
        Assert.False(Casting());
        Assert.Contains("[HUD] [1/13] Sit  (refused)", Type("Home"));
        // UpArrow from the first entry wraps round to entry 13.
        Assert.Contains("[HUD] [13/13] SwordAttack  (weapon attack)", Type("UpArrow"));
        Assert.True(Casting());
        Assert.Contains("[HUD] [10/13] FlyAct  (mobile)", Type("UpArrow", "UpArrow", "UpArrow"));

        // Allowing harmful animations lengthens the list, so the total becomes 19.
        Assert.Contains("/19] ", Type("General.Allow harmful animations = true", "DownArrow"));
    }

    [Fact]
    public void KeepWritesTheLineUnderOneHeaderARun()
    {
        // A sound and then SwordAttack are kept in one run; Start begins a second run, which keeps
        // a sound again.
        Type("End", "General.Enable animations = true", "Home", "Home", "Home", "Home", "UpArrow", "End");
        Start();
        Type("End");
        string[] kept = File.ReadAllLines(Path.Combine(m_root, "AssetBrowserKept.txt"));
        // Two runs give two "# " headers, at kept[0] and kept[4], with a blank line between the
        // runs.
        Assert.Equal(2, kept.Count(line => line.StartsWith("# ")));
        Assert.Equal("<Sounds>SFX_ArrowHit</Sounds>", kept[1]);
        Assert.Equal("<Animation>SwordAttack</Animation>  <Modifier>Attack</Modifier>"
            + "  (SL_PlayAnimation; on an item, CastType and <CastModifier>Attack</CastModifier>)", kept[2]);
        Assert.Equal("", kept[3]);
        Assert.Equal("<Sounds>SFX_ArrowHit</Sounds>", kept[5]);
    }

    [Fact]
    public void StopClearsEveryPreview()
    {
        // Each mode is entered and Delete pressed, checking that its own preview is gone; Insert
        // plays a sound first.
        Type("General.Enable animations = true", "Insert", "Delete");
        Assert.Empty(Under<SplitableSoundSource>());
        Type("Home", "Delete");
        Assert.Empty(Under<VFXSystem>());
        Type("Home");
        // The projectile is held before Delete so the test can check that it was destroyed, not
        // just left without its shooter.
        Projectile shot = Under<ShootProjectile>()[0].BaseProjectile;
        Type("Delete");
        Assert.False(shot);
        Assert.Empty(Under<ShootProjectile>());
        Type("Home", "Delete");
        Assert.Empty(Under<ShootBlast>());
        Type("Home", "Delete");
        Assert.False(Casting());
    }

    [Fact]
    public void FilterCountsWarnsAndIsClearedAtTheNextLoad()
    {
        // Setting the filter reports the number of matches across all lists at once.
        Assert.Contains("[HUD] Filter \"arrow\" - 3 match", Type("General.Filter = arrow"));
        Assert.Contains("[HUD] == VFX == 1 of 4 prefabs match \"arrow\"", Type("Home"));
        Assert.Contains("[Warning:Asset Browser] Filter \"zzz\" matches NOTHING.", Type("General.Filter = zzz"));

        // An emptied group is stepped off.
        Type("General.Filter = wind", "Home", "Home", "Home");
        // Only ENV_Wind matches, so the sound list shows 1 of 1 in ENV.
        Assert.Contains("[HUD] [1/1] ENV_Wind", Type("Insert"));

        // The filter is saved to config, and the next load clears it and writes the empty value to
        // the config file.
        Assert.Contains("Cleared the Filter left over from the last session (\"wind\").", Start());
        Assert.Contains("Filter = " + Environment.NewLine,
            File.ReadAllText(Path.Combine(m_root, "config", AssetBrowserPlugin.GUID + ".cfg")));
    }

    [Fact]
    public void MasterSwitchIgnoresKeysAndStopsWhatPlays()
    {
        Type("Insert");
        // Switching off stops the sound that is playing, and keys then print nothing.
        Assert.Contains("[Game] SFX_ArrowHit stops", Type("General.Master switch = false"));
        Assert.Empty(Under<SplitableSoundSource>());
        Assert.Equal("", Type("DownArrow", "Home"));
        // Switching back on resumes at the previous position, so one step goes from entry 1 to
        // entry 2.
        Assert.Contains("[HUD] [2/4] SFX_SwordSlash", Type("General.Master switch = true", "DownArrow"));
    }

    [Fact]
    public void TurningAModeOffWhileInItFallsBackToSound()
    {
        // Four Home presses reach ANIMATION; turning it off there stops the cast and falls back to
        // SOUND.
        Type("General.Enable animations = true", "Home", "Home", "Home", "Home");
        Type("General.Enable animations = false");
        Assert.False(Casting());
        Assert.Contains("[HUD] [2/4] SFX_SwordSlash", Type("DownArrow"));

        Type("General.Enable item VFX = true", "Home", "Home");
        // Leaving ITEM VFX this way also gives back the player's own weapon.
        Assert.Contains("[Game] Player holds Iron Sword", Type("General.Enable item VFX = false"));
        // The sound position is kept from earlier in the test, so DownArrow goes from entry 2 to
        // entry 3.
        Assert.Contains("[HUD] [3/4] SFX_FireballCast", Type("DownArrow"));
    }
}
