/*
 * Ties the wagon's own Container to chest visuals and blocks direct use of any container under an
 * ExpeditionCamp. Open and Hover set a thread-static permitted container for the length of one
 * call and restore the previous value afterwards, so nested calls stay correct; the Harmony
 * prefixes on Container.Interact and GetHoverText let through only that container. Connect copies
 * effects from the native wood chest, binds open and closed visuals by child name, and adds a
 * storage hotspot.
 */
#nullable disable
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod {
    /// <summary>Independent wagon chest lifecycle, shared by new, upgrade, restore, and mounting use.</summary>
    internal static class NomadChest {
        /// <summary>
        /// Per thread, so a permit set during one call cannot leak to other threads.
        /// </summary>
        [ThreadStatic] private static Container permitted;
        internal static bool Open(Container container, Humanoid user, bool alt) {
            Container old = permitted; permitted = container;
            // The finally block restores the previous permit even if Interact throws.
            try { return container.Interact(user, false, alt); } finally { permitted = old; }
        }
        internal static string Hover(Container container) {
            Container old = permitted; permitted = container;
            try { return container.GetHoverText(); } finally { permitted = old; }
        }

        internal static void Connect(GameObject wagon, Container container, GameObject visual, NomadChestData data) {
            // The completed wagon itself is the original chest. These hotspots only borrow its capacity and state.
            if (container == null) throw new InvalidOperationException("Nomad chest has no wagon inventory");
            GameObject nativeChest = ExpeditionGeometry.Find("piece_chest_wood");
            Container nativeContainer = nativeChest != null ? nativeChest.GetComponent<Container>() : null;
            // Effects are copied only when the native chest is found; otherwise the container
            // keeps its own.
            if (nativeContainer != null) {
                container.m_openEffects = nativeContainer.m_openEffects;
                container.m_closeEffects = nativeContainer.m_closeEffects;
            }
            if (visual != null) {
                Transform[] visualParts = visual.GetComponentsInChildren<Transform>(true);
                Transform open = visualParts.FirstOrDefault(x => x.name == "NomadChestOpen");
                Transform closed = visualParts.FirstOrDefault(x => x.name == "NomadChestClosed");
                container.m_open = open != null ? open.gameObject : null;
                container.m_closed = closed != null ? closed.gameObject : null;
            }
            // Adding 0.06 on every axis widens the hotspot by 0.03 on each side of the chest box.
            GameObject strongbox = ExpeditionUse.Make(wagon, "RearChestInventory", ExpeditionStructure.V(data.center),
                ExpeditionStructure.V(data.size) + Vector3.one * 0.06f, ExpeditionUse.Action.Storage).gameObject;
            strongbox.transform.localRotation = Quaternion.Euler(ExpeditionStructure.V(data.angles));
            HaldorWagonPlugin.Log.LogDebug("Nomad chest connected to original Cart inventory: " + container.name);
        }

        private static bool IsNomad(Container container) { return container != null && container.GetComponentInParent<ExpeditionCamp>() != null; }
        /// <summary>
        /// Containers outside a camp are always permitted.
        /// </summary>
        internal static bool Permitted(Container container) { return !IsNomad(container) || permitted == container; }

        [HarmonyPatch(typeof(Container), "Interact")]
        private static class ChestOnlyOpen {
            /// <summary>
            /// A blocked container reports false and skips the original Interact.
            /// </summary>
            private static bool Prefix(Container __instance, ref bool __result) { if (!IsNomad(__instance) || permitted == __instance) return true; __result = false; return false; }
        }
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class NoBodyOpenPrompt {
            /// <summary>
            /// A blocked container shows "Nomad Wagon" instead of the chest prompt.
            /// </summary>
            private static bool Prefix(Container __instance, ref string __result) { if (!IsNomad(__instance) || permitted == __instance) return true; __result = "Nomad Wagon"; return false; }
        }
    }
}
