// Stand-in for SideLoader, the game's content loader: the prefab enums the plug-in browses,
// placeholder prefabs made once for each name, and the effect templates it applies.
using System.Collections.Generic;
using UnityEngine;

namespace SideLoader
{
    public enum EditBehaviours { Override, Destroy }

    public class SL_EffectTransform
    {
    }

    public class SL_PlayVFX
    {
        public enum VFXPrefabs { none, FireBurst, FrostMist, LightningArc, ArrowTrail }

        private static readonly Dictionary<VFXPrefabs, GameObject> s_prefabs = new Dictionary<VFXPrefabs, GameObject>();

        /// <summary>The prefab carrying the VFX system for this name.</summary>
        public static GameObject GetVfxSystem(VFXPrefabs prefab)
        {
            GameObject vfx;
            if (!s_prefabs.TryGetValue(prefab, out vfx))
            {
                // Here each name gets a new empty object with a bare VFXSystem; SideLoader gives
                // the game's own prefab for that name.
                s_prefabs[prefab] = vfx = Prefab(prefab.ToString());
                vfx.AddComponent<VFXSystem>();
            }
            return vfx;
        }

        // Prefabs stay inactive; the game shows only the copies it makes of them.
        internal static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            return prefab;
        }
    }

    /// <summary>The settings every shooter template shares.</summary>
    public abstract class SL_Shooter
    {
        public Effect.SyncTypes SyncType;
        public Shooter.CastPositionType CastPosition;
        public Vector3 LocalPositionAdd;
        public bool NoAim;
        public Shooter.TargetTypes TargetType;
        public string TransformName;
        public EditBehaviours EffectBehaviour;

        /// <summary>
        /// Only LocalPositionAdd is copied; SideLoader also applies the other shared settings, such
        /// as cast position, target type and sync type.
        /// </summary>
        public virtual void ApplyToComponent(Component component)
        {
            ((Shooter)component).LocalPositionAdd = LocalPositionAdd;
        }
    }

    public class SL_ShootBlast : SL_Shooter
    {
        public enum BlastPrefabs { None, FireBlast, FrostCone, Shockwave }

        private static readonly Dictionary<BlastPrefabs, GameObject> s_prefabs = new Dictionary<BlastPrefabs, GameObject>();

        public BlastPrefabs BaseBlast;
        public float Radius;
        public float RefreshTime;
        public float BlastLifespan;
        public int InstantiatedAmount;
        public bool Interruptible;
        public int MaxHitTargetCount;
        public bool AffectHitTargetCenter;
        public bool HitOnShoot;
        public bool IgnoreShooter;
        public bool IgnoreStop;
        public float NoTargetForwardMultiplier;
        public bool ParentToShootTransform;
        public bool UseTargetCharacterPositionType;
        public bool DontPlayHitSound;
        public bool FXIsWorld;
        public bool PlaySounOnRefresh;
        public float DelayFirstShoot;
        public bool PlayFXOnRefresh;
        public SL_EffectTransform[] BlastEffects;

        /// <summary>The prefab carrying the blast for this name; FrostCone's is a cone.</summary>
        public static GameObject GetBlastPrefab(BlastPrefabs prefab)
        {
            GameObject blast;
            if (!s_prefabs.TryGetValue(prefab, out blast))
            {
                s_prefabs[prefab] = blast = SL_PlayVFX.Prefab(prefab.ToString());
                if (prefab == BlastPrefabs.FrostCone) blast.AddComponent<ConeBlast>();
                else blast.AddComponent<Blast>();
            }
            return blast;
        }

        /// <summary>
        /// Only the prefab and the lifespan reach the component here; SideLoader also applies the
        /// other blast settings, such as radius.
        /// </summary>
        public override void ApplyToComponent(Component component)
        {
            base.ApplyToComponent(component);
            var shootBlast = (ShootBlast)component;
            shootBlast.BaseBlast = GetBlastPrefab(BaseBlast).GetComponent<Blast>();
            shootBlast.BlastLifespan = BlastLifespan;
        }
    }

    public class SL_ShootProjectile : SL_Shooter
    {
        public enum ProjectilePrefabs { None, Arrow, Fireball, IceShard }

        private static readonly Dictionary<ProjectilePrefabs, GameObject> s_prefabs = new Dictionary<ProjectilePrefabs, GameObject>();

        public ProjectilePrefabs BaseProjectile;
        public int InstantiatedAmount;
        public float Lifespan;
        public float LateShootTime;
        public bool Unblockable;
        public bool EffectsOnlyIfHitCharacter;
        public Projectile.EndLifeMode EndMode;
        public bool DisableOnHit;
        public bool IgnoreShooterCollision;
        public ShootProjectile.TargetMode TargetingMode;
        public int TargetCountPerProjectile;
        public float TargetRange;
        public bool AutoTarget;
        public float AutoTargetMaxAngle;
        public float AutoTargetRange;
        public float ProjectileForce;
        public float DefenseLength;
        public float DefenseRange;
        public bool TrailEnabled;
        public float TrailTime;
        public Vector2 LightIntensityFade;
        public Vector3 PointOffset;
        public Vector3 AddDirection;
        public Vector3 AddRotationForce;
        public float YMagnitudeAffect;
        public float YMagnitudeForce;
        public float CameraAddYDirection;
        public SL_EffectTransform[] ProjectileEffects;

        /// <summary>
        /// Only the prefab, lifespan and end mode are applied; this stub ignores the other
        /// projectile settings, though SideLoader applies them.
        /// </summary>
        public override void ApplyToComponent(Component component)
        {
            base.ApplyToComponent(component);
            var shooter = (ShootProjectile)component;
            GameObject prefab;
            if (!s_prefabs.TryGetValue(BaseProjectile, out prefab))
            {
                s_prefabs[BaseProjectile] = prefab = SL_PlayVFX.Prefab(BaseProjectile.ToString());
                prefab.AddComponent<Projectile>();
            }
            shooter.BaseProjectile = prefab.GetComponent<Projectile>();
            shooter.Lifespan = Lifespan;
            shooter.EndMode = EndMode;
        }
    }
}
