/*
 * Harmony postfix on Projectile.Shoot that, while PreviewShotPending is set, clears the private
 * m_firstUpdate field and reactivates an inactive projectile.
 */
using HarmonyLib;

namespace AssetBrowser
{
    [HarmonyPatch(typeof(Projectile), "Shoot")]
    public class Projectile_Shoot_KeepAlive
    {
        internal static bool PreviewShotPending;

        private static readonly AccessTools.FieldRef<Projectile, bool> FirstUpdate = AccessTools.FieldRefAccess<Projectile, bool>("m_firstUpdate");

        [HarmonyPostfix]
        public static void Postfix(Projectile __instance)
        {
            // Unity's boolean check on the instance also skips destroyed projectiles, not only
            // null ones.
            if (!PreviewShotPending || !__instance) return;
            FirstUpdate(__instance) = false;
            if (!__instance.gameObject.activeSelf) __instance.gameObject.SetActive(true);
        }
    }
}
