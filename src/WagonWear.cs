/*
 * Keeps the game's WearNTear pieces on a wagon rendering correctly. A prefix on UpdateBiome, for
 * pieces with a LoxWagonController, rebuilds the private renderer list when it is missing or holds
 * destroyed renderers, then clears the cached biome and heightmap. A prefix on UpdateSnowVisual
 * hides the three snow objects of pieces with NomadWeather and skips the original method. Refresh
 * collects renderers and re-registers the object with MaterialMan.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class WagonWear
    {
        private static readonly FieldInfo Renderers = AccessTools.Field(typeof(WearNTear), "m_renderers");
        private static readonly FieldInfo Biome = AccessTools.Field(typeof(WearNTear), "m_biome");
        private static readonly MethodInfo Register = AccessTools.Method(typeof(MaterialMan), "RegisterRenderers");

        [HarmonyPatch(typeof(WearNTear), "UpdateBiome")]
        private static class MovingWagonBiome
        {
            private static void Prefix(WearNTear __instance)
            {
                if (!__instance.GetComponent<LoxWagonController>()) return;
                // RemoveAll both drops destroyed renderers and counts them, so any nonzero count
                // triggers a full rebuild.
                if (Renderers.GetValue(__instance) is not List<Renderer> renderers || renderers.RemoveAll(r => !r) > 0)
                    Refresh(__instance);
                // Biome and heightmap are reset each time this prefix runs, so no value stays
                // cached.
                Biome.SetValue(__instance, Heightmap.Biome.None);
                Map.SetValue(__instance, null);
            }
        }

        private static readonly FieldInfo Map = AccessTools.Field(typeof(WearNTear), "m_heightmap");

        [HarmonyPatch(typeof(WearNTear), "UpdateSnowVisual")]
        private static class CabinWeatherOwnsSnow
        {
            private static bool Prefix(WearNTear __instance)
            {
                if (!__instance.GetComponent<NomadWeather>()) return true;
                foreach (var m in new[] { __instance.m_snow, __instance.m_snowWorn, __instance.m_snowBroken })
                    if (m) m.gameObject.SetActive(false);
                // Returning false skips the original UpdateSnowVisual.
                return false;
            }
        }

        internal static void Refresh(WearNTear wear)
        {
            if (!wear) return;
            var renderers = new List<Renderer>();
            // Passing true includes inactive children; only mesh and skinned mesh renderers are
            // kept.
            foreach (var r in wear.GetComponentsInChildren<Renderer>(true))
                if (r != null && (r is MeshRenderer || r is SkinnedMeshRenderer)) renderers.Add(r);
            Renderers.SetValue(wear, renderers);
            wear.m_nonSolidRenderers?.RemoveAll(r => r == null);
            if (MaterialMan.instance) Register.Invoke(MaterialMan.instance, new object[] { wear.gameObject, true });
        }
    }
}
