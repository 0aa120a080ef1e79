/*
 * Builds the wagon's map table piece and keeps it usable even when its preferred model is missing.
 * Build scales a table mesh to a fitted box: the Hildir camp table when HildirTable finds one,
 * otherwise the native cartography table. It adds a MapTable whose name, write effects and switch
 * hover settings are copied from the native table, with read and write Switch hotspots placed by
 * TableTop and FindInk. When built from the fallback mesh, Start polls TryHildir every three
 * seconds, for up to ten failed attempts, to swap in the Hildir mesh and move the hotspots. A
 * Harmony patch makes MapTable.Start use the parent's ZNetView for these tables.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod {
    /// <summary>Native Vegvisir Hildir table API with one permanent write table for the wagon Realm.</summary>
    public sealed class NomadCartography : MonoBehaviour {
        /// <summary>
        /// Holds the zone location whose prefab asset HildirTable loaded, so ReleaseAssets can
        /// release that load later.
        /// </summary>
        private static ZoneSystem.ZoneLocation retainedCamp;
        /// <summary>
        /// Set by Build only when the fallback mesh was used; Start reads it to decide whether to
        /// poll for the Hildir model.
        /// </summary>
        [SerializeField] private bool awaitingHildir;
        /// <summary>
        /// The box size the first mesh was scaled to, kept so a later Hildir mesh is fitted to
        /// exactly the same footprint and height.
        /// </summary>
        [SerializeField] private Vector3 fittedSize;
        /// <summary>
        /// Counts failed TryHildir runs; at 10 the polling is cancelled.
        /// </summary>
        private int attempts;
        /// <summary>
        /// Clearing the field after release makes repeated calls do nothing.
        /// </summary>
        internal static void ReleaseAssets() { if (retainedCamp != null) { retainedCamp.m_prefab.Release(); retainedCamp = null; } }

        /// <summary>
        /// Finds the Hildir camp, loading its location prefab if no instance is found. It then
        /// takes the Vegvisir whose name contains "maptable" and walks up its parents, returning
        /// the first ancestor with 1 to 12 renderers and table-like bounds. The fallback is any
        /// child whose name, with underscores and spaces removed, contains "hildirmaptable".
        /// Returns null if nothing matches.
        /// </summary>
        private static GameObject HildirTable() {
            GameObject camp = ExpeditionGeometry.Find("Hildir_camp");
            if (camp == null && ZoneSystem.instance != null) {
                ZoneSystem.ZoneLocation donorLocation = ZoneSystem.instance.m_locations.FirstOrDefault(l => l.m_prefabName == "Hildir_camp" || l.m_name == "Hildir_camp");
                // The prefab must be loaded before its Asset can be read; the location is retained
                // so the load can be released.
                if (donorLocation != null) { donorLocation.m_prefab.Load(); retainedCamp = donorLocation; camp = donorLocation.m_prefab.Asset; }
            }
            if (camp == null) return null;
            Vegvisir vegvisir = camp.GetComponentsInChildren<Vegvisir>(true)
                .FirstOrDefault(v => v.m_name != null && v.m_name.IndexOf("maptable", StringComparison.OrdinalIgnoreCase) >= 0);
            if (vegvisir != null) {
                Transform at = vegvisir.transform;
                // The walk stops before the camp root, so the whole camp is never returned as the
                // table.
                while (at != null && at != camp.transform) {
                    Renderer[] renderers = ExpeditionDonors.SelectRenderers(at.gameObject, false, false);
                    if (renderers.Length > 0 && renderers.Length <= 12) {
                        Bounds bounds = NomadNativeMesh.Bounds(NomadNativeMesh.Read(at.gameObject, false));
                        // Size window in model units: height 0.3 to 2.5, width and depth 0.3 to 3,
                        // so a lone leg or a whole tent group is rejected.
                        if (bounds.size.y > 0.3f && bounds.size.y < 2.5f && bounds.size.x > 0.3f && bounds.size.x < 3f && bounds.size.z > 0.3f && bounds.size.z < 3f) return at.gameObject;
                    }
                    at = at.parent;
                }
            }
            return camp.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name.Replace("_", "").Replace(" ", "").IndexOf("hildirmaptable", StringComparison.OrdinalIgnoreCase) >= 0)?.gameObject;
        }

        /// <summary>
        /// Returns the finished piece, or null with a reason; any exception destroys the half-built
        /// piece.
        /// </summary>
        internal static GameObject Build(Transform parent, NomadDonor data, out string reason) {
            GameObject piece = null;
            reason = null;
            try {
                GameObject nativeTable = ExpeditionGeometry.Find("piece_cartographytable");
                MapTable nativeMap = nativeTable != null ? nativeTable.GetComponent<MapTable>() : null;
                // Required because the new MapTable copies its name, write effects and switch
                // settings from the native one.
                if (nativeMap == null) throw new InvalidOperationException("native MapTable is unavailable");
                GameObject donor = HildirTable();
                bool readyAtConstruction = donor != null;
                if (!readyAtConstruction) {
                    donor = nativeTable;
                    HaldorWagonPlugin.Log.LogWarning("Nomad Hildir table model unavailable; fitted native cartography table retained.");
                }
                List<NomadTriangle> triangles = NomadNativeMesh.Read(donor, false);
                Bounds bounds = NomadNativeMesh.Bounds(triangles);
                // Rejects empty or nearly flat meshes, which would also make the per-axis scale
                // below divide by a near-zero size.
                if (triangles.Count == 0 || bounds.size.y < 0.1f || bounds.size.x < 0.1f || bounds.size.z < 0.1f)
                    throw new InvalidOperationException("empty map table model");
                Vector3 target = ExpeditionStructure.V(data.size);
                // Non-uniform scale per axis: bounds 1.5×1.0×1.0 and target 1.2×0.9×0.8 give scale
                // 0.8, 0.9, 0.8.
                Vector3 scale = new Vector3(target.x / bounds.size.x, target.y / bounds.size.y, target.z / bounds.size.z);
                // Maps donor-space points into piece space with the model's bounds center at the
                // piece origin.
                Func<Vector3, Vector3> local = v => Vector3.Scale(v - bounds.center, scale);
                piece = ExpeditionGeometry.New(parent, data.id);
                piece.transform.localPosition = ExpeditionStructure.V(data.center);
                piece.transform.localRotation = Quaternion.Euler(ExpeditionStructure.V(data.angles));
                NomadMaterials.RigidProp(NomadNativeMesh.Render(piece.transform, "HildirMapTableNative", triangles, local));

                NomadCartography controller = piece.AddComponent<NomadCartography>();
                controller.awaitingHildir = !readyAtConstruction;
                controller.fittedSize = target;
                MapTable map = piece.AddComponent<MapTable>();
                map.m_name = nativeMap.m_name;
                map.m_writeEffects = nativeMap.m_writeEffects;
                float top = TableTop(triangles, bounds);
                Vector3 write;
                // With the fallback mesh, the write spot comes from the native write switch's
                // position in the native table's space. Otherwise it comes from FindInk, and
                // failing that from a fixed point near one corner 0.035 above the top.
                if (!readyAtConstruction && nativeMap.m_writeSwitch != null) write = donor.transform.InverseTransformPoint(nativeMap.m_writeSwitch.transform.position);
                else if (!FindInk(triangles, top, out write)) { write = new Vector3(bounds.center.x - bounds.size.x * 0.28f, top + 0.035f, bounds.center.z + bounds.size.z * 0.29f); HaldorWagonPlugin.Log.LogWarning("Nomad Hildir ink bowl could not be sampled; rear bowl interaction position retained."); }
                // Only y matters here; it converts the donor-space top height into the piece's
                // scaled space.
                float localTop = local(new Vector3(0, top, 0)).y;
                // The read hotspot covers the whole table top as a thin slab just above the
                // surface.
                Switch read = Hotspot(piece.transform, "ReadSharedMap", new Vector3(0, localTop + 0.015f, 0), new Vector3(target.x, 0.065f, target.z), nativeMap.m_readSwitch);
                Switch recordHotspot = Hotspot(piece.transform, "RecordDiscoveries", local(write) + Vector3.up * 0.015f, new Vector3(0.15f, 0.13f, 0.15f), nativeMap.m_writeSwitch);
                map.m_readSwitch = read;
                map.m_writeSwitch = recordHotspot;
                // A solid collider just under the top: center localTop−0.04 and height 0.07 put
                // its upper face 0.005 below the surface.
                BoxCollider topContact = ExpeditionGeometry.New(piece.transform, "TableTopContact").AddComponent<BoxCollider>();
                topContact.center = new Vector3(0, localTop - 0.04f, 0); topContact.size = new Vector3(target.x, 0.07f, target.z);
                HaldorWagonPlugin.Log.LogDebug("Nomad cartography: " + donor.name + ", native switches, bowl=" + local(write) + ", permanent wagon save data.");
                return piece;
            } catch (Exception e) { if (piece != null) UnityEngine.Object.DestroyImmediate(piece); reason = e.GetType().Name + ": " + e.Message; return null; }
        }

        /// <summary>
        /// The first try runs 0.5 s after Start, then every 3 s.
        /// </summary>
        private void Start() { if (awaitingHildir) InvokeRepeating(nameof(TryHildir), 0.5f, 3f); }
        private void OnDestroy() { CancelInvoke(); }

        /// <summary>
        /// Retries the Hildir model for a fallback table, reusing the fitted size. It finds the
        /// hotspots through the MapTable switch fields set in Build, and the contact collider and
        /// old mesh by the child names Build gave them, so those names must stay in step.
        /// </summary>
        private void TryHildir() {
            GameObject replacement = null;
            try {
                GameObject donor = HildirTable();
                // A still-missing model counts as a failed attempt but is not logged.
                if (donor == null) { if (++attempts >= 10) CancelInvoke(); return; }
                List<NomadTriangle> triangles = NomadNativeMesh.Read(donor, false);
                Bounds bounds = NomadNativeMesh.Bounds(triangles);
                if (triangles.Count == 0 || bounds.size.x < 0.1f || bounds.size.y < 0.1f || bounds.size.z < 0.1f) throw new InvalidOperationException("empty Hildir table model");
                Vector3 scale = new Vector3(fittedSize.x / bounds.size.x, fittedSize.y / bounds.size.y, fittedSize.z / bounds.size.z);
                Func<Vector3, Vector3> local = v => Vector3.Scale(v - bounds.center, scale);
                float top = TableTop(triangles, bounds);
                Vector3 write;
                // Unlike Build there is no fixed fallback spot, so a missing bowl throws and
                // counts as a failed attempt.
                if (!FindInk(triangles, top, out write)) throw new InvalidOperationException("Hildir ink bowl was not located");
                float localTop = local(new Vector3(0, top, 0)).y;
                // The new mesh is rendered before the old one is destroyed, so a failure leaves
                // the current table intact.
                replacement = NomadNativeMesh.Render(transform, "HildirMapTableReady", triangles, local);
                NomadMaterials.RigidProp(replacement);
                MapTable map = GetComponent<MapTable>();
                map.m_readSwitch.transform.localPosition = new Vector3(0, localTop + 0.015f, 0);
                map.m_writeSwitch.transform.localPosition = local(write) + Vector3.up * 0.015f;
                transform.Find("TableTopContact").GetComponent<BoxCollider>().center = new Vector3(0, localTop - 0.04f, 0);
                UnityEngine.Object.DestroyImmediate(transform.Find("HildirMapTableNative").gameObject);
                // Takes the old name so later lookups by "HildirMapTableNative" find the new mesh.
                replacement.name = "HildirMapTableNative";
                // Cleared so the catch block cannot destroy the mesh once it is installed.
                replacement = null;
                awaitingHildir = false;
                CancelInvoke();
                NomadWeather weather = GetComponentInParent<NomadWeather>();
                // Lets a NomadWeather above this piece refresh after the model swap.
                if (weather != null) weather.Refresh();
                HaldorWagonPlugin.Log.LogDebug("Nomad Hildir table native model ready after location load.");
            } catch (Exception e) {
                if (replacement != null) UnityEngine.Object.DestroyImmediate(replacement);
                // Only the first and tenth failures are logged.
                if (++attempts == 1 || attempts == 10) HaldorWagonPlugin.Log.LogWarning("Nomad Hildir table retry: " + e.Message);
                if (attempts >= 10) CancelInvoke();
            }
        }

        /// <summary>
        /// Makes a trigger box with a Switch, copying name and hover settings from the native
        /// switch; with no native switch the name is "$piece_maptable".
        /// </summary>
        private static Switch Hotspot(Transform parent, string name, Vector3 point, Vector3 size, Switch donor) {
            GameObject go = ExpeditionGeometry.New(parent, name);
            go.transform.localPosition = point;
            BoxCollider trigger = go.AddComponent<BoxCollider>();
            trigger.isTrigger = true; trigger.size = size;
            Switch copy = go.AddComponent<Switch>();
            copy.m_name = donor != null ? donor.m_name : "$piece_maptable";
            if (donor != null) { copy.m_hoverOffset = donor.m_hoverOffset; copy.m_hoverText = donor.m_hoverText; copy.m_holdRepeatInterval = donor.m_holdRepeatInterval; }
            return copy;
        }
        /// <summary>
        /// Finds the table surface height. Upward-facing triangles (normal y ≥ 0.85) centered in
        /// the top 40% of the bounds go into 64 height buckets, weighted by area. The answer is the
        /// weighted mean height of the bucket with the largest area; with bounds min 0 and height
        /// 1, a center at y 0.8 lands in bucket 50.
        /// </summary>
        internal static float TableTop(List<NomadTriangle> triangles, Bounds bounds) {
            float[] area = new float[64], height = new float[64];
            foreach (NomadTriangle triangle in triangles) {
                Vector3 cross = Vector3.Cross(triangle.B.Position - triangle.A.Position, triangle.C.Position - triangle.A.Position);
                Vector3 center = (triangle.A.Position + triangle.B.Position + triangle.C.Position) / 3f;
                if (cross.normalized.y < 0.85f || center.y < bounds.min.y + bounds.size.y * 0.6f) continue;
                int bucket = Mathf.Clamp(Mathf.FloorToInt((center.y - bounds.min.y) / bounds.size.y * 63f), 0, 63);
                float a = cross.magnitude; area[bucket] += a; height[bucket] += center.y * a;
            }
            // IndexOf returns the lowest bucket with the maximum area; if every bucket is empty,
            // bucket 0 has no area and the 92%-height fallback is used.
            int best = System.Array.IndexOf(area, area.Max());
            return area[best] > 0 ? height[best] / area[best] : bounds.max.y - bounds.size.y * 0.08f;
        }
        /// <summary>
        /// Collects triangles at or above top−0.025 that face at least partly up, tints _Color by
        /// the texture sample at their mean UV, and keeps the reddish ones. It then returns the
        /// bounds center of the connected island with the largest total area, or false with
        /// Vector3.zero.
        /// </summary>
        internal static bool FindInk(List<NomadTriangle> triangles, float top, out Vector3 point) {
            // Caches the pixels of each texture so it is read only once per call.
            Dictionary<Texture, NomadTexturePixels> pixels = new Dictionary<Texture, NomadTexturePixels>();
            List<NomadTriangle> ink = new List<NomadTriangle>();
            foreach (NomadTriangle triangle in triangles) {
                Vector3 center = (triangle.A.Position + triangle.B.Position + triangle.C.Position) / 3f;
                Vector3 cross = Vector3.Cross(triangle.B.Position - triangle.A.Position, triangle.C.Position - triangle.A.Position);
                if (center.y < top - 0.025f || cross.normalized.y < 0.3f) continue;
                Material m = triangle.Material;
                Color color = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                Texture texture = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                if (texture != null) {
                    NomadTexturePixels cache;
                    if (!pixels.TryGetValue(texture, out cache)) { cache = new NomadTexturePixels(texture); pixels.Add(texture, cache); }
                    Vector2 uv = Vector2.Scale((triangle.A.UV + triangle.B.UV + triangle.C.UV) / 3f, m.mainTextureScale) + m.mainTextureOffset;
                    color *= cache.At(uv);
                }
                // For example, color (0.5, 0.2, 0.2) passes: 0.5 > 0.12, 0.5 > 0.4 and 0.5 > 0.34.
                if (color.r > 0.12f && color.r > color.g * 2f && color.r > color.b * 1.7f) ink.Add(triangle);
            }
            NomadMeshIsland island = NomadNativeMesh.Islands(ink).OrderByDescending(g => g.Triangles.Sum(t => Vector3.Cross(t.B.Position - t.A.Position, t.C.Position - t.A.Position).magnitude)).FirstOrDefault();
            point = island != null ? island.Bounds.center : Vector3.zero;
            return island != null;
        }

        /// <summary>
        /// True only for a Switch game object that sits under a wagon map table.
        /// </summary>
        internal static bool IsSwitch(GameObject go) { return go != null && go.GetComponent<Switch>() != null && go.GetComponentInParent<NomadCartography>() != null; }
        /// <summary>
        /// For wagon tables this returns the nearest ZNetView on the table or above it; other
        /// tables get their own view as before.
        /// </summary>
        internal static ZNetView NetworkView(Component table) { return table.GetComponent<NomadCartography>() != null ? table.GetComponentInParent<ZNetView>() : table.GetComponent<ZNetView>(); }

        /// <summary>MapTable's read/write RPCs use its exact parent view, not its own child marker.</summary>
        [HarmonyPatch(typeof(MapTable), "Start")]
        private static class UseWagonSave {
            /// <summary>
            /// Ordinary tables run Start unchanged; wagon tables skip it while no valid network
            /// view is found.
            /// </summary>
            private static bool Prefix(MapTable __instance) {
                if (__instance.GetComponent<NomadCartography>() == null) return true;
                ZNetView net = NomadCartography.NetworkView(__instance);
                return net != null && net.IsValid();
            }
            /// <summary>
            /// Replaces the generic GetComponent&lt;ZNetView&gt; call in MapTable.Start with
            /// NetworkView, which takes the same component argument already on the stack. Exactly
            /// one match is required, otherwise patching fails loudly instead of binding the wrong
            /// view.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                int changed = 0;
                List<CodeInstruction> code = instructions.ToList();
                foreach (CodeInstruction instruction in code) {
                    System.Reflection.MethodInfo method = instruction.operand as System.Reflection.MethodInfo;
                    if (method != null && method.Name == "GetComponent" && method.IsGenericMethod && method.GetGenericArguments().SequenceEqual(new[] { typeof(ZNetView) })) {
                        // Call is required because the new target is a static method.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = typeof(NomadCartography).GetMethod("NetworkView", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                        ++changed;
                    }
                }
                if (changed != 1) throw new InvalidOperationException("MapTable.Start network binding changed: " + changed + " matches");
                return code;
            }
        }
    }
}
