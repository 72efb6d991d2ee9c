// Stand-in for the Custom Effects plug-in, which the plug-in finds by reflection: the plug-in
// itself, its ItemVFX component and the item VFX sets.
using BepInEx;
using UnityEngine;

namespace CustomEffects
{
    [BepInPlugin(GUID, "Custom Effects", "1.4.0")]
    public class CustomEffectsPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.prirabex.customeffects";
    }

    /// <summary>Shows the sets in VFX on the item it sits on.</summary>
    public class ItemVFX : MonoBehaviour
    {
        public ItemVFXSet[] VFX;
    }

    public enum ItemVFXSet { Fire, Frost, Ethereal, Shadow }
}
