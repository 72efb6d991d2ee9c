// Stand-in for the game's own types, in the global namespace as the game has them: audio,
// characters and their inventory, items, effects, projectiles, blasts and VFX. Nothing is drawn
// or heard, and there is no network: the game runs offline, as master.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Global
{
    public static GlobalAudioManager AudioManager;
}

public class GlobalAudioManager
{
    public enum Sounds
    {
        SFX_ArrowHit, SFX_SwordSlash, SFX_FireballCast, SFX_DoorOpen,
        ENV_Wind, ENV_Rain,
        UI_Click, UI_MenuOpen,
        FT_StepGrass,
        BGM_Town,
        CS_Intro,
        NoGroupSound,
    }

    /// <summary>The clips the game has loaded, by sound.</summary>
    public readonly Dictionary<Sounds, AudioClip[]> LoadedClips = new Dictionary<Sounds, AudioClip[]>();

    public SplitableSoundSource PlaySoundAtPosition(Sounds sound, Transform position, float delay,
        float volume, float pitch, float minPitch, float maxPitch)
    {
        var holder = new GameObject("Sound " + sound);
        holder.transform.SetParent(position, false);
        AudioClip[] clips;
        if (LoadedClips.TryGetValue(sound, out clips))
        {
            foreach (AudioClip clip in clips) holder.AddComponent<AudioSource>().clip = clip;
        }
        return holder.AddComponent<SplitableSoundSource>();
    }

    public void StopSound(Sounds sound, SplitableSoundSource source, float fadeTime, bool immediate)
    {
        if (!source) return;
        UnityEngine.Object.Destroy(source.gameObject);
        Console.WriteLine("[Game] " + sound + " stops");
    }
}

public class SplitableSoundSource : MonoBehaviour
{
}

public class CharacterManager : UnityEngine.Object
{
    public static CharacterManager Instance;

    /// <summary>Every character in the scene, by UID.</summary>
    public readonly Dictionary<string, Character> Characters = new Dictionary<string, Character>();
}

public class CharacterUI : MonoBehaviour
{
    public void ShowInfoNotification(string message)
    {
        Console.WriteLine("[HUD] " + message);
    }
}

public class Character : MonoBehaviour
{
    public enum SpellCastType
    {
        NONE = -1,
        Sit, Eat, Drink,
        DeathIndirect, UnconsciousEnd, KO, HeroReleaseIndirect, HeroReleaseIndirectKO, KillEverythingAlways,
        JumpAct, WalkingAct, RunningAct, SprintAct, Emote2Act1, SwimAct, FlyAct,
        AttatchToHook, MiningEnd,
        SwordAttack = 500,
    }

    public enum SpellCastModifier { Immobile, Mobile, Attack }

    public enum Factions { NONE, Player }

    public bool IsLocalPlayer;
    public CharacterUI CharacterUI;
    public CharacterInventory Inventory;
    private SpellCastType m_casting = SpellCastType.NONE;

    private void Awake()
    {
        Inventory = new CharacterInventory(this);
    }

    /// <summary>Start a cast; refused while another one runs.</summary>
    public bool CastSpell(SpellCastType type, GameObject source, SpellCastModifier modifier, int sheatheRequired, float mobileCastMoveMult)
    {
        if (m_casting != SpellCastType.NONE) return false;
        m_casting = type;
        return true;
    }

    /// <summary>Start a cast whatever runs.</summary>
    public void ForceCastSpell(SpellCastType type, GameObject source, SpellCastModifier modifier, int sheatheRequired, float mobileCastMoveMult)
    {
        m_casting = type;
    }

    public void ForceCancel(bool canceledFromAnimator, bool resetAnimation)
    {
        m_casting = SpellCastType.NONE;
    }
}

public class EquipmentSlot : MonoBehaviour
{
    public enum EquipmentSlotIDs { RightHand, LeftHand }
}

/// <summary>The hands are slot objects under the character; an item is held while it sits
/// under one, and a bag object holds what is put away.</summary>
public class CharacterInventory
{
    private readonly Character m_owner;
    private readonly Dictionary<EquipmentSlot.EquipmentSlotIDs, EquipmentSlot> m_slots =
        new Dictionary<EquipmentSlot.EquipmentSlotIDs, EquipmentSlot>();
    private readonly Transform m_bag;

    public CharacterInventory(Character owner)
    {
        m_owner = owner;
        foreach (EquipmentSlot.EquipmentSlotIDs id in Enum.GetValues(typeof(EquipmentSlot.EquipmentSlotIDs)))
        {
            var slot = new GameObject(id.ToString());
            slot.transform.SetParent(owner.transform);
            m_slots[id] = slot.AddComponent<EquipmentSlot>();
        }
        m_bag = new GameObject("Bag").transform;
        m_bag.SetParent(owner.transform);
    }

    public EquipmentSlot GetMatchingEquipmentSlot(EquipmentSlot.EquipmentSlotIDs id)
    {
        return m_slots[id];
    }

    /// <summary>What the slot holds; a two-hander in the right hand holds the left too.</summary>
    public Item GetEquippedItem(EquipmentSlot.EquipmentSlotIDs id)
    {
        Equipment held = m_slots[id].GetComponentsInChildren<Equipment>(true).FirstOrDefault();
        if (held || id != EquipmentSlot.EquipmentSlotIDs.LeftHand) return held;
        Equipment right = m_slots[EquipmentSlot.EquipmentSlotIDs.RightHand].GetComponentsInChildren<Equipment>(true).FirstOrDefault();
        return right && right.TwoHanded ? right : null;
    }

    public void EquipItem(Equipment item, bool playAnimation)
    {
        item.OwnerCharacter = m_owner;
        item.transform.SetParent(m_slots[item.EquipSlot].transform);
        Console.WriteLine("[Game] " + m_owner.gameObject.name + " holds " + item.Name);
    }

    public void UnequipItem(Equipment item)
    {
        item.transform.SetParent(m_bag);
        Console.WriteLine("[Game] " + m_owner.gameObject.name + " puts " + item.Name + " in the bag");
    }
}

public class Item : MonoBehaviour
{
    public string UID;
    public string Name;
    public Character OwnerCharacter;
    public bool IsPendingDestroy;
    public bool ForceNonSavable;
    public bool ClientGenerated;

    // The game's bookkeeping for saves, parents and start-up; nothing to keep here.
    public void SetKeepAlive() { }
    public void ForceUpdateParentChange() { }
    public void ForceStartInit() { }
}

public class Equipment : Item
{
    public bool TwoHanded;
    public EquipmentSlot.EquipmentSlotIDs EquipSlot;
}

public class ResourcesPrefabManager
{
    public static ResourcesPrefabManager Instance;

    /// <summary>The item prefabs the game has loaded, by item ID.</summary>
    public readonly Dictionary<int, Item> ItemPrefabs = new Dictionary<int, Item>();

    public Item GetItemPrefab(int itemID)
    {
        Item prefab;
        return ItemPrefabs.TryGetValue(itemID, out prefab) ? prefab : null;
    }
}

public class ItemManager
{
    public static ItemManager Instance;
    private readonly Dictionary<string, Item> m_items = new Dictionary<string, Item>();
    private int m_lastUID;

    /// <summary>A live copy of the item's prefab under a new UID, or null with no prefab.</summary>
    public Item GenerateItemNetwork(int itemID)
    {
        Item prefab = ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
        if (!prefab) return null;
        GameObject copy = UnityEngine.Object.Instantiate(prefab.gameObject);
        copy.SetActive(true);
        Item item = copy.GetComponent<Item>();
        item.UID = "item" + ++m_lastUID;
        m_items[item.UID] = item;
        return item;
    }

    public Item GetItem(string uid)
    {
        Item item;
        return m_items.TryGetValue(uid, out item) ? item : null;
    }

    public void DestroyItem(string uid)
    {
        Item item = GetItem(uid);
        if (!item) return;
        item.IsPendingDestroy = true;
        m_items.Remove(uid);
        UnityEngine.Object.Destroy(item.gameObject);
    }

    // Offline there are no other peers to tell.
    public void SendDestroyItem(string uid) { }
}

public static class PhotonNetwork
{
    public static bool isMasterClient
    {
        get { return true; }
    }

    public static bool isNonMasterClientInRoom
    {
        get { return false; }
    }
}

public abstract class Effect : MonoBehaviour
{
    public enum SyncTypes { NoSync }

    protected Transform m_parentTransform;

    public void Setup(Character.Factions[] targetFactions, Transform parentTransform)
    {
        m_parentTransform = parentTransform;
    }

    public abstract void Affect(Character target);
}

public abstract class Shooter : Effect
{
    public enum CastPositionType { Default }
    public enum TargetTypes { LocalSelf }

    public Vector3 LocalPositionAdd;

    /// <summary>A copy of the prefab where a shot starts: the shooter's transform plus LocalPositionAdd.</summary>
    protected GameObject ShootCopy(GameObject prefab)
    {
        GameObject copy = UnityEngine.Object.Instantiate(prefab);
        copy.transform.localPosition = m_parentTransform.position + LocalPositionAdd;
        return copy;
    }
}

public class ShootBlast : Shooter
{
    public Blast BaseBlast;
    public float BlastLifespan;

    public override void Affect(Character target)
    {
        ShootCopy(BaseBlast.gameObject).GetComponent<Blast>().Explode(BlastLifespan);
    }
}

public class ShootProjectile : Shooter
{
    public enum TargetMode { LocalSelf }

    /// <summary>The prefab until Affect, then the copy it shot.</summary>
    public Projectile BaseProjectile;
    public float Lifespan;
    public Projectile.EndLifeMode EndMode;

    public override void Affect(Character target)
    {
        BaseProjectile = ShootCopy(BaseProjectile.gameObject).GetComponent<Projectile>();
        BaseProjectile.EndMode = EndMode;
        BaseProjectile.Shoot(Lifespan);
    }
}

public class Projectile : MonoBehaviour
{
    public enum EndLifeMode { Normal, DisableOnly }

    public EndLifeMode EndMode;
    private bool m_firstUpdate;
    private float m_endTime;

    // Kept out of line so that a patch on it always runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot(float lifespan)
    {
        m_firstUpdate = true;
        m_endTime = Time.time + lifespan;
        gameObject.SetActive(true);
    }

    private void Update()
    {
        // A shot still marked as new on its first update is discarded.
        if (m_firstUpdate)
        {
            Destroy(gameObject);
            Console.WriteLine("[Game] " + gameObject.name + " is discarded on its first update");
            return;
        }
        if (Time.time < m_endTime) return;
        Console.WriteLine("[Game] " + gameObject.name + " ends its flight");
        if (EndMode == EndLifeMode.DisableOnly) gameObject.SetActive(false);
        else Destroy(gameObject);
    }
}

public class Blast : MonoBehaviour
{
    private float m_endTime;

    public void Explode(float lifespan)
    {
        m_endTime = Time.time + lifespan;
        gameObject.SetActive(true);
    }

    private void Update()
    {
        if (Time.time >= m_endTime) Destroy(gameObject);
    }
}

public class ConeBlast : Blast
{
}

public class VFXSystem : MonoBehaviour
{
    // The particles are the renderer's; nothing is drawn here.
    public void Play(Character character, Transform parent) { }
    public void Stop() { }
}

public static class TransformExtensions
{
    public static void ResetLocal(this Transform transform, bool resetScale)
    {
        transform.localPosition = Vector3.zero;
    }
}
