/*
 * Builds six tinted wood materials from the top-face board regions of the native floor meshes
 * "wood_floor" and "wood_floor_1x1", and reports for each material whether the board's length runs
 * along texture U. Each upward-facing island yields a Plank: its dominant material, its UV
 * rectangle and its grain direction. Variants cycle through the planks found, crop each plank's
 * textures down to its rectangle and cache the result. Each variant is then a fresh copy with its
 * own tone. When no planks are found, all six variants copy the fallback and every grain flag
 * stays false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorWagonMod
{
    /// <summary>
    /// Builds six tinted floor-board wood variants from native floor-board
    /// regions and reports whether each variant's long grain follows U.
    /// </summary>
    internal static class NomadTimberTexture
    {
        internal static Material[] Create(Material fallback,
            out bool[] lengthIsU)
        {
            lengthIsU = new bool[6];
            var materials = new Material[6];
            var planks = new List<Plank>();
            var seen = new HashSet<string>();
            // Under a Null graphics device no mesh is read, so planks stays empty and every
            // variant copies the fallback.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                foreach (var name in
                    new[] { "wood_floor", "wood_floor_1x1" })
                {
                    // A failure on one source is logged, and the other source name is still read.
                    try
                    {
                        var source = ExpeditionGeometry.Find(name);
                        if (source == null) continue;
                        var triangles = NomadNativeMesh.Read(source, false);
                        var bounds = NomadNativeMesh.Bounds(triangles);
                        // Islands come from triangles whose unit normal has y above 0.92 (within
                        // about 23 degrees of straight up) and whose centroid sits above the
                        // mesh's bounds center, so only the top face is kept. Larger XZ footprints
                        // come first and get lower plank indices.
                        foreach (var island in NomadNativeMesh
                            .Islands(triangles.Where(t =>
                            {
                                var n = Vector3.Cross(
                                    t.B.Position - t.A.Position,
                                    t.C.Position - t.A.Position).normalized;
                                return n.y > 0.92f && (t.A.Position.y +
                                    t.B.Position.y + t.C.Position.y) / 3f >
                                    bounds.center.y;
                            }).ToList())
                            .OrderByDescending(q => q.Bounds.size.x *
                            q.Bounds.size.z))
                        {
                            // Only the island's most frequent material, counted by triangles,
                            // defines the UV region.
                            var group = island.Triangles.GroupBy(t =>
                                t.Material).OrderByDescending(q => q.Count())
                                .First();
                            var points = group.SelectMany(t => t.Vertices)
                                .ToArray();
                            var left = points.Min(v => v.UV.x);
                            var right = points.Max(v => v.UV.x);
                            var bottom = points.Min(v => v.UV.y);
                            var top = points.Max(v => v.UV.y);
                            // A practically collinear native coordinate group
                            // would make the deterministic region ambiguous.
                            if (right - left < 0.01f || top - bottom < .01f)
                                continue;
                            // The key rounds the bounds to four decimals, so an identical region
                            // on the same material from another island or the other source is
                            // added only once.
                            var key = group.Key.name + ":" +
                                left.ToString("F4") + ":" +
                                right.ToString("F4") + ":" +
                                bottom.ToString("F4") + ":" +
                                top.ToString("F4");
                            if (!seen.Add(key)) continue;
                            // Axis 0 is x and 2 is z; the board's longer horizontal extent is
                            // taken as its length, and ties go to z.
                            var axis = island.Bounds.size.x >
                                island.Bounds.size.z ? 0 : 2;
                            var mean = points.Average(v => v.Position[axis]);
                            var meanU = points.Average(v => v.UV.x);
                            var meanV = points.Average(v => v.UV.y);
                            // These sums are unnormalised covariances between position along the
                            // length and each UV coordinate. For example, if U rises from 0 to 1
                            // as x rises while V stays fixed, alongV is 0 and LengthIsU is true.
                            float alongU = 0f, alongV = 0f;
                            foreach (var point in points)
                            {
                                alongU += (point.Position[axis] - mean) *
                                    (point.UV.x - meanU);
                                alongV += (point.Position[axis] - mean) *
                                    (point.UV.y - meanV);
                            }
                            planks.Add(new Plank {
                                Material = group.Key,
                                UV = Rect.MinMaxRect(left, bottom, right, top),
                                LengthIsU = Mathf.Abs(alongU) >
                                    Mathf.Abs(alongV) });
                        }
                    }
                    catch (Exception e)
                    {
                        HaldorWagonPlugin.Log.LogWarning(
                            "Nomad floor-board atlas " + name + ": " +
                            e.Message);
                    }
                }
            }
            var variantForPlank = new Dictionary<int, Material>();
            var tones = new[] { 0.94f, 1f, 0.9f, 0.97f, 0.92f, 0.985f };
            for (var i = 0; i < 6; i++)
            {
                var material = fallback;
                if (planks.Count > 0)
                {
                    // Variants cycle over the planks: with four planks, variants 4 and 5 reuse
                    // planks 0 and 1 and share their cached cropped material.
                    var plankIndex = i % planks.Count;
                    var plank = planks[plankIndex];
                    if (!variantForPlank.TryGetValue(plankIndex, out material))
                    {
                        try
                        {
                            material = NomadMaterials.RigidMaterial(plank.Material);
                            // The crop is inset by 2.5% on each side. A rectangle starting at 0.2
                            // with width 0.4 becomes one starting at 0.21 with width 0.38.
                            var c = new Rect(plank.UV.x + plank.UV.width *
                                .025f, plank.UV.y + plank.UV.height * .025f,
                                plank.UV.width * .95f, plank.UV.height * .95f);
                            foreach (var p in new[] { "_MainTex", "_BumpMap",
                                "_MetallicGlossMap", "_MetalTex" })
                            {
                                if (!material.HasProperty(p) ||
                                    material.GetTexture(p) == null) continue;
                                var scale = material.GetTextureScale(p);
                                var offset = material.GetTextureOffset(p);
                                // The inset rectangle is mapped through the material's own tiling.
                                // With scale 2 and offset 0.1, a start of 0.21 becomes 0.52 and a
                                // width of 0.38 becomes 0.76.
                                material.SetTexture(p,
                                    NomadWoodTexture.Crop(material.GetTexture(p),
                                        new Rect(c.x * scale.x + offset.x,
                                            c.y * scale.y + offset.y,
                                            c.width * scale.x, c.height * scale.y),
                                        p != "_MainTex",
                                        "Nomad_FloorPlank" + plankIndex +
                                        p));
                                // The cropped texture already holds the region, so tiling is reset
                                // to identity.
                                material.SetTextureScale(p, Vector2.one);
                                material.SetTextureOffset(p, Vector2.zero);
                            }
                        }
                        catch (Exception e)
                        {
                            material = fallback;
                            // Plank is a class, so this also clears the flag on the list entry,
                            // and later variants reusing this plank report false too.
                            plank.LengthIsU = false;
                            HaldorWagonPlugin.Log.LogWarning(
                                "Nomad floor-board crop retained fallback: " +
                                e.Message);
                        }
                        // The fallback is cached as well, so a plank whose crop failed is not
                        // retried.
                        variantForPlank[plankIndex] = material;
                    }
                    lengthIsU[i] = plank.LengthIsU;
                }
                // Each variant is its own copy, so the tint never reaches the cached cropped
                // material or the fallback.
                var variant = new Material(material)
                {
                    name = "Nomad_FloorAndDividerWood" + i
                };
                if (variant.HasProperty("_Color"))
                {
                    var colour = variant.GetColor("_Color");
                    // Only RGB is scaled, with alpha kept: tone 0.9 turns a red of 0.8 into 0.72.
                    variant.SetColor("_Color", new Color(colour.r * tones[i],
                        colour.g * tones[i], colour.b * tones[i], colour.a));
                }
                if (variant.HasProperty("_Glossiness"))
                    variant.SetFloat("_Glossiness", .03f);
                materials[i] = variant;
            }
            // The warning is skipped under a Null device, where finding no planks is expected.
            if (planks.Count == 0 && SystemInfo.graphicsDeviceType !=
                GraphicsDeviceType.Null)
            {
                HaldorWagonPlugin.Log.LogWarning(
                    "Nomad timber retained fallback wood: native floor-board " +
                    "regions unavailable.");
            }
            return materials;
        }

        private sealed class Plank
        {
            internal Material Material;
            internal Rect UV;
            internal bool LengthIsU;
        }
    }
}
