// The start: does the mod loader's and the game's part, so the plug-in can be tried here. It sets
// up the game, loads the plug-ins as the loader does, then turns each typed line into frames.
using System;
using AssetBrowser;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CustomEffects;
using UnityEngine;

public static class Program
{
    public const float FrameSeconds = 1f / 30f;

    public static void Main()
    {
        NewGame();
        var host = new GameObject("BepInEx_Manager");
        Load<CustomEffectsPlugin>(host);
        ConfigFile config = Load<AssetBrowserPlugin>(host).Config;
        string line;
        while ((line = Console.ReadLine()) != null) Enter(line.Trim(), config);
    }

    /// <summary>A fresh game as a player has it: a local character holding a one-handed sword,
    /// some sounds with clips loaded, and the item prefabs of a few preview weapons.</summary>
    public static Character NewGame()
    {
        Engine.Reset();
        Chainloader.PluginInfos.Clear();
        Global.AudioManager = new GlobalAudioManager();
        Global.AudioManager.LoadedClips[GlobalAudioManager.Sounds.SFX_ArrowHit] = new[] { Clip(0.8f) };
        Global.AudioManager.LoadedClips[GlobalAudioManager.Sounds.SFX_SwordSlash] = new[] { Clip(0.5f), Clip(1.25f) };
        Global.AudioManager.LoadedClips[GlobalAudioManager.Sounds.ENV_Wind] = new[] { Clip(12f) };

        ResourcesPrefabManager.Instance = new ResourcesPrefabManager();
        ItemPrefab(2000020, "Iron Sword", false, EquipmentSlot.EquipmentSlotIDs.RightHand);
        ItemPrefab(2000010, "Short Sword", false, EquipmentSlot.EquipmentSlotIDs.RightHand);
        ItemPrefab(2100080, "Great Axe", true, EquipmentSlot.EquipmentSlotIDs.RightHand);
        ItemPrefab(5110000, "Lantern", false, EquipmentSlot.EquipmentSlotIDs.LeftHand);
        ItemManager.Instance = new ItemManager();

        CharacterManager.Instance = new CharacterManager();
        var player = new GameObject("Player").AddComponent<Character>();
        player.IsLocalPlayer = true;
        player.CharacterUI = player.gameObject.AddComponent<CharacterUI>();
        player.Inventory.EquipItem((Equipment)ItemManager.Instance.GenerateItemNetwork(2000020), false);
        CharacterManager.Instance.Characters["player"] = player;
        return player;
    }

    /// <summary>Load a plug-in as the loader does: its entry in PluginInfos, then the component,
    /// whose Awake runs.</summary>
    public static T Load<T>(GameObject host) where T : BaseUnityPlugin
    {
        var info = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(typeof(T), typeof(BepInPlugin)) };
        Chainloader.PluginInfos[info.Metadata.GUID] = info;
        T plugin = host.AddComponent<T>();
        info.Instance = plugin;
        return plugin;
    }

    /// <summary>One typed line: keys joined by '+' (the last goes down, the others are held),
    /// nothing for an empty frame, "wait N" for N seconds of frames, or "Section.Key = value".</summary>
    public static void Enter(string line, ConfigFile config)
    {
        try
        {
            int equals = line.IndexOf('='), dot = line.IndexOf('.');
            if (line.StartsWith("wait "))
            {
                for (float waited = 0f; waited < float.Parse(line.Substring(5)); waited += FrameSeconds) Engine.Frame(FrameSeconds);
            }
            else if (equals > dot && dot > 0)
            {
                ConfigEntryBase entry = config[line.Substring(0, dot).Trim(), line.Substring(dot + 1, equals - dot - 1).Trim()];
                if (entry == null) Console.WriteLine("No such config entry: " + line.Substring(0, equals).Trim());
                else entry.SetSerializedValue(line.Substring(equals + 1).Trim());
            }
            else if (line.Length == 0) Engine.Frame(FrameSeconds);
            else Engine.Frame(FrameSeconds, Array.ConvertAll(line.Split('+'), key => Enum.Parse<KeyCode>(key.Trim())));
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException)
        {
            Console.WriteLine("Not understood: " + line + " (" + e.Message + ")");
        }
    }

    private static AudioClip Clip(float length)
    {
        return new AudioClip { length = length };
    }

    private static void ItemPrefab(int itemID, string name, bool twoHanded, EquipmentSlot.EquipmentSlotIDs slot)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        var equipment = prefab.AddComponent<Equipment>();
        equipment.Name = name;
        equipment.TwoHanded = twoHanded;
        equipment.EquipSlot = slot;
        ResourcesPrefabManager.Instance.ItemPrefabs[itemID] = equipment;
    }
}
