// Stand-in for the Beasts of Burden mod (BeastsOfBurden.dll): lets tamed creatures pull carts through
// four Vagon patches, the ones LoxWagon's PatchBeasts steps around for its own wagons.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BeastsOfBurden
{
    [BepInPlugin("beastsofburden", "Beasts of Burden", "1.0.0")]
    public class BeastsOfBurden : BaseUnityPlugin
    {
        /// <summary>How often each patch ran, by patch and cart prefab name ("Vagon_Update_Patch:Cart").</summary>
        public static readonly Dictionary<string, int> Runs = new Dictionary<string, int>();

        void Awake() => new Harmony("beastsofburden").PatchAll(typeof(BeastsOfBurden).Assembly);

        // On unload (game exit) the runs are logged, one "patch:cart=n" each.
        void OnDestroy() => Logger.LogInfo("Patch runs: " + string.Join(", ", Runs.OrderBy(r => r.Key, System.StringComparer.Ordinal).Select(r => r.Key + "=" + r.Value)));

        static void Count(string patch, Vagon cart)
        {
            string key = patch + ":" + Utils.GetPrefabName(cart.gameObject);
            Runs.TryGetValue(key, out int n);
            Runs[key] = n + 1;
        }

        static bool PulledByBeast(GameObject go) => go != null && go.GetComponent<Player>() == null && go.GetComponent<Character>() is Character c && c.IsTamed();

        [HarmonyPatch(typeof(Vagon), "Update")]
        public static class Vagon_Update_Patch
        {
            public static void Prefix(Vagon __instance) => Count(nameof(Vagon_Update_Patch), __instance);
        }

        [HarmonyPatch(typeof(Vagon), "CanAttach")]
        public static class Vagon_CanAttach_Patch
        {
            // A tamed beast may always take the cart.
            public static bool Prefix(Vagon __instance, GameObject go, ref bool __result)
            {
                Count(nameof(Vagon_CanAttach_Patch), __instance);
                if (!PulledByBeast(go)) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Vagon), "LateUpdate")]
        public static class LateUpdate_Vagon_Patch
        {
            public static bool Prefix(Vagon __instance)
            {
                Count(nameof(LateUpdate_Vagon_Patch), __instance);
                return true;
            }
        }

        [HarmonyPatch(typeof(Vagon), "InUse")]
        public static class InUse_Vagon_Patch
        {
            // A cart hitched to a beast is in use.
            public static bool Prefix(ref bool __result, Vagon __instance)
            {
                Count(nameof(InUse_Vagon_Patch), __instance);
                GameObject puller = Traverse.Create(__instance).Field("m_attachedObject").GetValue<GameObject>();
                if (!PulledByBeast(puller)) return true;
                __result = true;
                return false;
            }
        }
    }
}
