using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    /// <summary>
    /// Copies the visible meshes of game prefabs into static objects fitted into a given box.
    /// </summary>
    internal static class ExpeditionDonors
    {
        internal static bool IsSurface(Material material)
        {
            // Rejects a material when its name or its shader's name contains "snow".
            return material != null && material.shader != null && material.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) < 0 && material.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static bool Under(Transform child, GameObject parent)
        {
            // A transform counts as under itself.
            return parent != null && (child == parent.transform || child.IsChildOf(parent.transform));
        }

        /// <summary>
        /// Keeps mesh and skinned renderers that have a surface material. It drops WearNTear snow
        /// renderers, and drops worn, broken or wet state parts unless they are under m_new; the
        /// snow test comes first. Open-container parts go unless includeOpen is set or they are
        /// also under m_closed, and bannerOnly keeps only banner or cloth surfaces.
        /// </summary>
        internal static Renderer[] SelectRenderers(GameObject source, bool includeOpen = false, bool bannerOnly = false)
        {
            if (source == null) { return new Renderer[0]; }
            WearNTear[] wear = source.GetComponentsInChildren<WearNTear>(true);
            Container[] containers = source.GetComponentsInChildren<Container>(true);
            Renderer[] surface = source.GetComponentsInChildren<Renderer>(true).Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && r.sharedMaterials.Any(IsSurface) && !wear.Any(n =>
            {
                if (r == n.m_snow || r == n.m_snowWorn || r == n.m_snowBroken) { return true; }
                if (Under(r.transform, n.m_new)) { return false; }
                return Under(r.transform, n.m_worn) || Under(r.transform, n.m_broken) || Under(r.transform, n.m_wet);
            }) && !containers.Any(n => !includeOpen && Under(r.transform, n.m_open) && !Under(r.transform, n.m_closed)) && (!bannerOnly || r.sharedMaterials.Any(m => IsSurface(m) && (m.name.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0 || m.shader.name.IndexOf("cloth", StringComparison.OrdinalIgnoreCase) >= 0)))).ToArray();
            HashSet<Renderer> eligible = new HashSet<Renderer>(surface);
            HashSet<Renderer> rejectedLods = new HashSet<Renderer>();
            foreach (LODGroup lodGroup in source.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = lodGroup.GetLODs();
                // Takes the first LOD level with an eligible renderer. With none, the whole group
                // is rejected. Renderers outside any LOD group are kept.
                Renderer[] highest = lods.Select(l => l.renderers.Where(r => r != null && eligible.Contains(r)).ToArray()).FirstOrDefault(l => l.Length != 0) ?? new Renderer[0];
                foreach (Renderer renderer in lods.SelectMany(l => l.renderers))
                {
                    // A renderer listed in both the chosen level and another one is still kept.
                    if (renderer != null && !highest.Contains(renderer)) { rejectedLods.Add(renderer); }
                }
            }
            return surface.Where(r => !rejectedLods.Contains(r)).Distinct().ToArray();
        }

        /// <summary>
        /// Matrix maps the part's mesh space into the donor root's space.
        /// </summary>
        private sealed class Part { internal Renderer Renderer; internal Mesh Mesh; internal Matrix4x4 Matrix; }
        private static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }

        /// <summary>
        /// Returns the fitted copy, or null with a reason; exceptions are caught. longAxis and
        /// thinAxis take an axis index 0–2, and longAxis wins if both are set. nativeScale
        /// overrides both the per-axis fit and uniform.
        /// </summary>
        internal static GameObject TryCopy(Transform parent, string name, GameObject source, Vector3 center, Vector3 size, Vector3 angles, bool solid, out string reason, bool uniform = false, int longAxis = -1, int thinAxis = -1, bool chest = false, bool bannerOnly = false, Quaternion? orientation = null, bool nativeScale = false)
        {
            reason = null;
            if (source == null) { reason = "donor not found"; return null; }
            List<Mesh> bakedMeshes = new List<Mesh>();
            GameObject fitted = null;
            bool complete = false;
            try
            {
                // Use exactly the final, non-snow surfaces for this one usage.
                Renderer[] renderers = SelectRenderers(source, chest, bannerOnly);
                Container container = chest ? source.GetComponent<Container>() : null;
                List<Part> parts = new List<Part>();
                Bounds bounds = default(Bounds);
                bool first = true;
                foreach (Renderer renderer in renderers)
                {
                    Mesh sourceMesh;
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        if (skinned.sharedMesh == null) { continue; }
                        // Bake the exact current skeleton/blend pose once.
                        sourceMesh = new Mesh { name = name + "_StaticPose" };
                        bakedMeshes.Add(sourceMesh);
                        // Bakes without scale, since the renderer's scale reaches the part through
                        // matrix below.
                        skinned.BakeMesh(sourceMesh, false);
                        sourceMesh.RecalculateBounds();
                    }
                    else if (renderer.GetComponent<MeshFilter>() is MeshFilter filter && filter.sharedMesh != null)
                    {
                        sourceMesh = filter.sharedMesh;
                    }
                    else { continue; }
                    // Skips empty meshes and meshes with NaN or infinite bounds.
                    if (sourceMesh.vertexCount == 0 || !Finite(sourceMesh.bounds.center) || !Finite(sourceMesh.bounds.size)) { continue; }
                    Matrix4x4 matrix = source.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    if (orientation.HasValue) { matrix = Matrix4x4.Rotate(orientation.Value) * matrix; }
                    List<Vector3> corners = new List<Vector3>();
                    Bounds local = sourceMesh.bounds;
                    for (int xi = -1; xi <= 1; xi += 2)
                    {
                        for (int yi = -1; yi <= 1; yi += 2)
                        {
                            for (int zi = -1; zi <= 1; zi += 2)
                            {
                                // Takes the transformed corners of the mesh's local bounds, so
                                // rotated parts give a bound that may be larger than the mesh.
                                corners.Add(matrix.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(xi, yi, zi))));
                            }
                        }
                    }
                    if (!corners.All(Finite)) { continue; }
                    foreach (Vector3 corner in corners)
                    {
                        // Open-lid parts add nothing to the bounds but are still kept as parts.
                        // The fit follows the closed chest.
                        if (container != null && Under(renderer.transform, container.m_open) && !Under(renderer.transform, container.m_closed)) { continue; }
                        if (first) { bounds = new Bounds(corner, Vector3.zero); first = false; }
                        else { bounds.Encapsulate(corner); }
                    }
                    parts.Add(new Part { Renderer = renderer, Mesh = sourceMesh, Matrix = matrix });
                }
                // Fails if no corner was counted, or if any size is under 1 mm. Banners are exempt
                // here and get padded below.
                if (first || (!bannerOnly && (bounds.size.x < 0.001f || bounds.size.y < 0.001f || bounds.size.z < 0.001f)))
                {
                    reason = source.name + ": " + renderers.Length + " selected renderers, " + parts.Count + " mesh parts; bounds=" + bounds.size;
                    return null;
                }
                if (longAxis >= 0 || thinAxis >= 0)
                {
                    float[] dimensions = { bounds.size.x, bounds.size.y, bounds.size.z };
                    // On a tie, the first matching axis is used.
                    int measured = Array.IndexOf(dimensions, longAxis >= 0 ? dimensions.Max() : dimensions.Min());
                    int target = longAxis >= 0 ? longAxis : thinAxis;
                    Vector3[] basis = { Vector3.right, Vector3.up, Vector3.forward };
                    // Rotates the measured axis onto the target, then rebuilds the bounds from the
                    // rotated parts.
                    Matrix4x4 axisAlign = Matrix4x4.Rotate(Quaternion.FromToRotation(basis[measured], basis[target]));
                    first = true;
                    foreach (Part part in parts)
                    {
                        part.Matrix = axisAlign * part.Matrix;
                        if (container != null && Under(part.Renderer.transform, container.m_open) && !Under(part.Renderer.transform, container.m_closed)) { continue; }
                        Bounds original = part.Mesh.bounds;
                        for (int xi = -1; xi <= 1; xi += 2)
                        {
                            for (int yi = -1; yi <= 1; yi += 2)
                            {
                                for (int zi = -1; zi <= 1; zi += 2)
                                {
                                    Vector3 corner = part.Matrix.MultiplyPoint3x4(original.center + Vector3.Scale(original.extents, new Vector3(xi, yi, zi)));
                                    if (first) { bounds = new Bounds(corner, Vector3.zero); first = false; }
                                    else { bounds.Encapsulate(corner); }
                                }
                            }
                        }
                    }
                }
                if (bannerOnly)
                {
                    // The 5 mm floor keeps the scale division below off zero.
                    bounds = new Bounds(bounds.center, new Vector3(Mathf.Max(bounds.size.x, 0.005f), Mathf.Max(bounds.size.y, 0.005f), Mathf.Max(bounds.size.z, 0.005f)));
                }
                fitted = ExpeditionGeometry.New(parent, name);
                fitted.transform.localPosition = center;
                fitted.transform.localRotation = Quaternion.Euler(angles);
                GameObject measuredRoot = ExpeditionGeometry.New(fitted.transform, "NativeMeshOnly");
                // Stretches each axis separately: bounds 2×1×1 into size 1×1×1 gives scale (.5, 1,
                // 1).
                measuredRoot.transform.localScale = new Vector3(size.x / bounds.size.x, size.y / bounds.size.y, size.z / bounds.size.z);
                if (uniform)
                {
                    // Uses the smallest factor, so the copy fits inside size on every axis without
                    // distortion.
                    float uniformScale = Mathf.Min(measuredRoot.transform.localScale.x, measuredRoot.transform.localScale.y, measuredRoot.transform.localScale.z);
                    measuredRoot.transform.localScale = Vector3.one * uniformScale;
                }
                if (nativeScale)
                {
                    measuredRoot.transform.localScale = source.transform.localScale;
                }
                // This can differ from size when uniform or nativeScale is set. The collider uses
                // it.
                Vector3 finalSize = Vector3.Scale(bounds.size, measuredRoot.transform.localScale);
                GameObject openRoot = chest ? ExpeditionGeometry.New(measuredRoot.transform, "NomadChestOpen") : null;
                GameObject closedRoot = chest ? ExpeditionGeometry.New(measuredRoot.transform, "NomadChestClosed") : null;
                foreach (Part part in parts)
                {
                    Transform meshParent = measuredRoot.transform;
                    if (container != null)
                    {
                        if (Under(part.Renderer.transform, container.m_open)) { meshParent = openRoot.transform; }
                        else if (Under(part.Renderer.transform, container.m_closed)) { meshParent = closedRoot.transform; }
                    }
                    GameObject visual = ExpeditionGeometry.New(meshParent, part.Renderer.name);
                    Matrix4x4 matrix = part.Matrix;
                    // Offsets by the bounds centre so the copy's middle sits at center.
                    visual.transform.localPosition = (Vector3)matrix.GetColumn(3) - bounds.center;
                    // Rebuilds each part from the matrix as translation, rotation from its z and y
                    // columns, and per-axis scale from the column lengths.
                    visual.transform.localRotation = Quaternion.LookRotation(matrix.GetColumn(2), matrix.GetColumn(1));
                    visual.transform.localScale = new Vector3(matrix.GetColumn(0).magnitude, matrix.GetColumn(1).magnitude, matrix.GetColumn(2).magnitude);
                    visual.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                    Material[] materials = part.Renderer.sharedMaterials;
                    // Every kept renderer has a surface material, so First finds one. Snow slots
                    // take it, which keeps the slot count equal to the submesh count.
                    Material surfaceMaterial = materials.First(IsSurface);
                    visual.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(mat => IsSurface(mat) ? mat : surfaceMaterial).ToArray();
                }
                // The closed state shows; the open state stays hidden until toggled.
                if (openRoot != null) { openRoot.SetActive(false); }
                if (solid)
                {
                    // Solid donors get their contact only after exact mesh bounds are known.
                    BoxCollider contact = fitted.AddComponent<BoxCollider>();
                    contact.size = finalSize;
                }
                complete = true;
                HaldorWagonPlugin.Log.LogDebug("Nomad mesh donor: " + name + " <- " + source.name + " parts=" + parts.Count + " baked=" + bakedMeshes.Count);
                return fitted;
            }
            catch (Exception exception)
            {
                reason = source.name + ": " + exception.GetType().Name + ": " + exception.Message;
                return null;
            }
            finally
            {
                // On success, baked meshes are kept because the copy's MeshFilters use them.
                if (!complete)
                {
                    if (fitted != null) { UnityEngine.Object.DestroyImmediate(fitted); }
                    foreach (Mesh bakedMesh in bakedMeshes) { UnityEngine.Object.DestroyImmediate(bakedMesh); }
                }
            }
        }
    }
}
