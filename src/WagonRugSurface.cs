/*
 * Builds a fur covering for a wagon tarp renderer out of the game's lox rug assets. Build searches
 * the loaded rug objects once. It first tries Warp, which re-tessellates a readable rug mesh and
 * drapes four rotated, overlapping copies over the cover mesh. If that fails it falls back to
 * MaterialShells, which drapes plain grids using the rug materials. The result is cached
 * statically and instanced under each tarp. Draping reads the static rows and longitudes paths
 * that PrepareSurface fills from a cover's 25 by 49 vertex grid, so PrepareSurface must run for a
 * cover before SurfacePoint, Drape or LashingPoint are used on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorWagonMod
{
    internal static class WagonRugSurface
    {
        /// <summary>
        /// ToRug maps the renderer's mesh space into the rug root's local space, so parts on nested
        /// children share one frame.
        /// </summary>
        private sealed class Part { internal Mesh Mesh; internal Matrix4x4 ToRug; internal Material[] Materials; }
        /// <summary>
        /// One finished mesh with its own copies of the materials.
        /// </summary>
        private sealed class Surface { internal Mesh Mesh; internal Material[] Materials; }

        /// <summary>
        /// Built from the first cover passed to Build and then reused by every later tarp. It stays
        /// null until an attempt succeeds, so a failed Build repeats the full search on the next
        /// call.
        /// </summary>
        private static Surface[] cached;
        /// <summary>
        /// Matches the fur rug by object name, or any piece whose name key is the lox rug.
        /// </summary>
        private static bool IsRug(GameObject p) { return p != null && (p.name == "rug_fur" || (p.GetComponent<Piece>() != null && p.GetComponent<Piece>().m_name == "$piece_rug_lox")); }

        internal static void Build(Renderer tarp)
        {
            // Guards against building twice on the same tarp; the root child created below carries
            // this name.
            if (tarp.transform.Find("NativeLoxFur") != null) return;
            Mesh cover = tarp.GetComponent<MeshFilter>().sharedMesh;
            if (cached == null)
            {
                // Searches every loaded GameObject, including inactive ones, and tries objects
                // named rug_fur before other lox rug pieces.
                GameObject[] rugs = Resources.FindObjectsOfTypeAll<GameObject>().Where(IsRug).OrderBy(p => p.name == "rug_fur" ? 0 : 1).ToArray();
                foreach (GameObject rug in rugs)
                {
                    // Prefer the first LOD that has renderers; fall back to all renderers.
                    MeshRenderer[] renderers = rug.GetComponentsInChildren<MeshRenderer>(true);
                    LODGroup group = rug.GetComponentInChildren<LODGroup>(true);
                    if (group != null)
                    {
                        // Takes the renderers of the first LOD level that has at least one
                        // non-null mesh renderer; if no level qualifies, lod is null and all child
                        // renderers are kept.
                        MeshRenderer[] lod = group.GetLODs().Select(l => l.renderers.OfType<MeshRenderer>().Where(r => r != null).ToArray()).FirstOrDefault(a => a.Length > 0);
                        if (lod != null) renderers = lod;
                    }
                    List<Part> parts = new List<Part>();
                    bool unreadable = false;
                    foreach (MeshRenderer r in renderers)
                    {
                        MeshFilter filter = r.GetComponent<MeshFilter>();
                        // Only renderers carrying the rug shader contribute; other renderers on
                        // the rug are ignored.
                        if (filter == null || filter.sharedMesh == null || !r.sharedMaterials.Any(m => m != null && m.shader.name == "Custom/Rug")) continue;
                        Mesh source = filter.sharedMesh;
                        HaldorWagonPlugin.Log.LogDebug("Lox rug surface source: " + rug.name + "/" + r.name + " mesh=" + source.name + " vertices=" + source.vertexCount + " readable=" + source.isReadable + " bounds=" + source.bounds);
                        // Warp reads vertices, UVs and colors from the CPU copy of the mesh, so
                        // one unreadable part marks the whole rug as unusable.
                        if (!source.isReadable) { unreadable = true; continue; }
                        parts.Add(new Part { Mesh = source, ToRug = rug.transform.worldToLocalMatrix * r.transform.localToWorldMatrix, Materials = r.sharedMaterials });
                    }
                    // A rug with an unreadable part is skipped entirely, even if its other parts
                    // are readable.
                    if (parts.Count == 0 || unreadable) continue;
                    // The first rug whose warp succeeds wins; a warp exception is logged and the
                    // next rug is tried.
                    try { cached = Warp(parts, cover); break; }
                    catch (Exception e) { HaldorWagonPlugin.Log.LogWarning("Native rug mesh warp unavailable: " + e.Message); }
                }
                // If MaterialShells throws, the exception leaves Build with cached still null.
                if (cached == null) cached = MaterialShells(cover, rugs);
            }
            if (cached == null || cached.Length == 0) throw new Exception("No usable native lox rug surface; opaque backing retained");
            GameObject root = new GameObject("NativeLoxFur"); root.transform.SetParent(tarp.transform, false);
            // Each cached surface gets its own child; meshes and materials are assigned as shared
            // assets, so all tarps use the same instances.
            for (int hide = 0; hide < cached.Length; hide++)
            {
                GameObject child = new GameObject("RugSurface" + hide); child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = cached[hide].Mesh;
                // TwoSided makes the surfaces cast shadows from both faces.
                MeshRenderer r = child.AddComponent<MeshRenderer>(); r.sharedMaterials = cached[hide].Materials; r.shadowCastingMode = ShadowCastingMode.TwoSided;
            }
            HaldorWagonPlugin.Log.LogDebug("Native lox fur surface ready: " + cached.Length + " render parts; four proportionally scaled overlapping hides; original rug shader, alpha and normal maps retained");
        }

        // Point on the cover grid's triangles.
        private static void Sample(Mesh cover, Vector3[] vertices, Vector3[] normals, float u, float v, out Vector3 p, out Vector3 n)
        {
            float x = Mathf.Clamp01(u) * 24f, y = Mathf.Clamp01(v) * 48f;
            int c = Mathf.Min((int)x, 23), r = Mathf.Min((int)y, 47);
            float rx = x - c, ry = y - r;
            int i = r * 25 + c, quad = i + 24 + 1;
            if (rx + ry <= 1f) { p = vertices[i] * (1 - rx - ry) + vertices[i + 1] * rx + vertices[quad] * ry; n = normals[i] * (1 - rx - ry) + normals[i + 1] * rx + normals[quad] * ry; }
            else { p = vertices[quad + 1] * (rx + ry - 1f) + vertices[quad] * (1 - rx) + vertices[i + 1] * (1 - ry); n = normals[quad + 1] * (rx + ry - 1f) + normals[quad] * (1 - rx) + normals[i + 1] * (1 - ry); }
            n.Normalize();
        }

        /// <summary>
        /// Polyline with cumulative arc lengths. At measures distance from the path's halfway
        /// length and extrapolates linearly past either end. Example: three points 1 m apart give
        /// Distances 0, 1, 2, and At(0.5) looks up d = 1.5, the middle of the second segment.
        /// </summary>
        private sealed class ArcPath
        {
            internal Vector3[] Points; internal float[] Distances;
            internal ArcPath(Vector3[] points) { Points = points; Distances = new float[points.Length]; for (int i = 1; i < points.Length; i++) Distances[i] = Distances[i - 1] + Vector3.Distance(points[i - 1], points[i]); }
            internal Vector3 At(float distance) { float d = distance + Distances[Distances.Length - 1] * .5f; int i = 1; while (i < Points.Length - 1 && Distances[i] < d) i++; return Vector3.LerpUnclamped(Points[i - 1], Points[i], (d - Distances[i - 1]) / (Distances[i] - Distances[i - 1])); }
        }
        private static ArcPath[] rows;
        private static ArcPath[] longitudes;

        internal static void PrepareSurface(Vector3[] cv)
        {
            // One path per cover row of 25 vertices, reading cv row-major as 49 rows of 25.
            rows = new ArcPath[49];
            for (int row = 0; row < 49; row++)
            {
                Vector3[] section = new Vector3[25]; Array.Copy(cv, row * 25, section, 0, 25);
                rows[row] = new ArcPath(section);
            }
            // The 161 longitudes sample each row at arc offsets from -4 m to +4 m in 0.05 m steps.
            // As a result, 'across' is a true distance over the curved cover rather than a
            // straight x.
            longitudes = new ArcPath[161];
            for (int longitude = 0; longitude < 161; longitude++)
            {
                Vector3[] points = new Vector3[49];
                for (int row = 0; row < 49; row++) points[row] = rows[row].At((longitude - 80) * .05f);
                longitudes[longitude] = new ArcPath(points);
            }
        }

        private static Vector3 SurfacePoint(Vector3[] cv, float across, float along)
        {
            // Converts across into a fractional longitude index. The base is clamped to 0..159 so
            // longitudeA+1 stays valid, and the unclamped fraction extrapolates beyond ±4 m.
            // Example: across 0.12 gives 82.4, blending longitudes 82 and 83 at 0.4.
            float longitude = across / .05f + 80f; int longitudeA = Mathf.Clamp(Mathf.FloorToInt(longitude), 0, 159);
            // Beyond ±1.9 m along, the excess becomes a skirt that continues on a straight
            // unit-length slope: 0.25 down for every 0.968 outward, since 0.25² + 0.968246² = 1.
            float clampedAlong = Mathf.Clamp(along, -1.9f, 1.9f), skirt = along - clampedAlong;
            Vector3 point = Vector3.LerpUnclamped(longitudes[longitudeA].At(clampedAlong), longitudes[longitudeA + 1].At(clampedAlong), longitude - longitudeA) + new Vector3(0, -Mathf.Abs(skirt) * .25f, skirt * .968246f);
            // Outside the grid footprint in x and z there is no cover height to compare against,
            // so the point is returned as is.
            if (point.x < -1.62f || point.x > 1.62f || point.z < -1.73f || point.z > 2.86f) return point;
            // Maps the point into the 24 by 48 cell grid over x -1.62..1.62 and z -1.73..2.86. For
            // example, x 0 gives column 12.0 and z -1.73 gives row 0.
            float x = (point.x + 1.62f) / 3.24f * 24f, y = (point.z + 1.73f) / 4.59f * 48f;
            int c = Mathf.Min((int)x, 23), r = Mathf.Min((int)y, 47);
            float rx = x - c, ry = y - r;
            int i = r * 25 + c;
            // Barycentric cover height on the lower or upper triangle of the cell, chosen by
            // rx+ry. The next line lifts the point to 3 mm above the cover wherever the arc paths
            // dip below it.
            float h = rx + ry <= 1f ? cv[i].y * (1 - rx - ry) + cv[i + 1].y * rx + cv[i + 25].y * ry : cv[i + 26].y * (rx + ry - 1f) + cv[i + 25].y * (1 - rx) + cv[i + 1].y * (1 - ry);
            point.y = Mathf.Max(point.y, h + 0.003f);
            return point;
        }

        private static void Drape(Vector3[] cv, float across, float along, out Vector3 p, out Vector3 n)
        {
            p = SurfacePoint(cv, across, along);
            // Central differences 1 cm to each side give the across and along tangents; their
            // cross product is the normal, flipped to point upward.
            Vector3 a = SurfacePoint(cv, across + .01f, along) - SurfacePoint(cv, across - .01f, along);
            Vector3 b = SurfacePoint(cv, across, along + .01f) - SurfacePoint(cv, across, along - .01f);
            n = Vector3.Cross(b, a).normalized; if (n.y < 0) n = -n;
        }

        internal static Vector3 LashingPoint(Vector3[] cv, Vector3 target)
        {
            // Newton solve for the across/along coordinates whose surface point has the target's x
            // and z; the along guess starts 0.565 below the target's z.
            float across = target.x, along = target.z - .565f;
            for (int i = 0; i < 10; i++)
            {
                // Forward-difference Jacobian with 2 mm steps.
                Vector3 p = SurfacePoint(cv, across, along), du = (SurfacePoint(cv, across + .002f, along) - p) / .002f, dv = (SurfacePoint(cv, across, along + .002f) - p) / .002f;
                float ex = target.x - p.x, ez = target.z - p.z, det = du.x * dv.z - dv.x * du.z;
                // A near-singular Jacobian ends the loop with the current estimate.
                if (Mathf.Abs(det) < .001f) break;
                // Cramer's rule for the 2x2 step, with each component limited to 0.5 so one bad
                // estimate cannot jump far across the surface.
                across += Mathf.Clamp((ex * dv.z - ez * dv.x) / det, -.5f, .5f); along += Mathf.Clamp((ez * du.x - ex * du.z) / det, -.5f, .5f);
            }
            // The lashing point sits 2.8 cm out along the draped normal.
            Vector3 pp, nn; Drape(cv, across, along, out pp, out nn); return pp + nn * .028f;
        }

        // Project every native rug triangle onto the cover, then let the game's rug
        // shader shade it. Tangents are recomputed in that space, so the shader's own
        // bump map follows the cover's folds.
        private static Surface[] Warp(List<Part> parts, Mesh cover)
        {
            // All part vertices in rug space, so one bounding box covers the whole rug.
            Vector3[] all = parts.SelectMany(part => part.Mesh.vertices.Select(p => part.ToRug.MultiplyPoint3x4(p))).ToArray();
            Bounds b = new Bounds(all[0], Vector3.zero); foreach (Vector3 p in all) b.Encapsulate(p);
            // Rejects rugs that do not lie flat in x-z or are thicker than 1 m; Build catches the
            // exception and tries the next rug.
            if (b.size.x < 0.2f || b.size.z < 0.2f || b.size.y > 1f) throw new Exception("Unexpected rug orientation/thickness " + b);

            Vector3[] cv = cover.vertices;
            Vector3[] normals = cover.normals;
            List<Surface> surfaces = new List<Surface>();
            WagonRugSurface.PrepareSurface(cv);
            // Scale the rug's larger side to 3.75 m.
            float scale = 3.75f / Mathf.Max(b.size.x, b.size.z);
            // Four hides, each rotated by its angle in degrees and centred at its across/along
            // offset, one per quadrant of the cover; MaterialShells uses the same layout.
            float[] hideAngle = { -12f, 15f, 10f, -17f }; Vector2[] hideCenter = { new Vector2(-.72f, -.82f), new Vector2(.73f, -.74f), new Vector2(-.71f, .92f), new Vector2(.74f, .98f) };
            try {
            for (int hide = 0; hide < 4; hide++)
            {
                foreach (Part part in parts)
                {
                    Mesh m = part.Mesh; Vector3[] v = m.vertices; Vector2[] uvs = m.uv; Color[] colors = m.colors;
                    // Missing UVs abort the warp; missing colors fall back to white further down.
                    if (uvs.Length != v.Length) throw new Exception("Rug has no primary UVs");
                    List<Vector3> P = new List<Vector3>(), N = new List<Vector3>(); List<Vector2> U = new List<Vector2>(); List<Color> C = new List<Color>(); List<int>[] tris = new List<int>[m.subMeshCount];
                    for (int sub = 0; sub < m.subMeshCount; sub++)
                    {
                        tris[sub] = new List<int>();
                        int[] t = m.GetTriangles(sub);
                        for (int i = 0; i < t.Length; i += 3)
                        {
                            int ia = t[i], ib = t[i + 1], ic = t[i + 2];
                            Vector3 pa = part.ToRug.MultiplyPoint3x4(v[ia]), pb = part.ToRug.MultiplyPoint3x4(v[ib]), pc = part.ToRug.MultiplyPoint3x4(v[ic]);
                            // Subdivides each source triangle so that a segment of its longest
                            // scaled edge spans at most about 13 cm, with the count capped at 48.
                            // Example: a 0.1 m edge at scale 7.5 is 0.75 m, giving ceil(5.77) = 6
                            // segments and 36 small triangles.
                            int segments = Mathf.Clamp(Mathf.CeilToInt(new[] { (pa - pb).magnitude, (pa - pc).magnitude, (pb - pc).magnitude }.Max() * scale / 0.13f), 1, 48);
                            // Keys ai*100+bi are unique because segments never exceeds 48. The
                            // vertices belong to this triangle only, so neighbouring triangles do
                            // not share them.
                            var grid = new Dictionary<int, int>();
                            for (int ai = 0; ai <= segments; ai++) for (int bi = 0; bi <= segments - ai; bi++)
                            {
                                float beta = (float)ai / segments, gamma = (float)bi / segments, alpha = 1 - beta - gamma;
                                Vector3 q = pa * alpha + pb * beta + pc * gamma; float angle = hideAngle[hide] * Mathf.Deg2Rad;
                                // The rug-space position is centred on the rug bounds and scaled,
                                // then rotated and shifted into this hide's place on the cover.
                                Vector2 rugUv = new Vector2(q.x - b.center.x, q.z - b.center.z) * scale;
                                Vector2 hideUv = new Vector2(rugUv.x * Mathf.Cos(angle) - rugUv.y * Mathf.Sin(angle), rugUv.x * Mathf.Sin(angle) + rugUv.y * Mathf.Cos(angle)) + hideCenter[hide];
                                Vector3 p, n; Drape(cv, hideUv.x, hideUv.y, out p, out n);
                                // Fur height is the rug's own thickness (clamped to 30 cm, then
                                // scaled) plus 14 mm. Each later hide sits 9 mm higher, so
                                // overlapping hides stack in order, and CompressedHeight flattens
                                // the result near the folds.
                                float flatY = Mathf.Clamp(q.y - b.min.y, 0f, 0.3f); float height = WagonRugSurface.CompressedHeight((p.z + 1.73f) / 4.59f, flatY * scale + .014f + hide * .009f);
                                grid[ai * 100 + bi] = P.Count; P.Add(p + n * height); N.Add(n); U.Add(uvs[ia] * alpha + uvs[ib] * beta + uvs[ic] * gamma);
                                C.Add(colors.Length == v.Length ? colors[ia] * alpha + colors[ib] * beta + colors[ic] * gamma : Color.white);
                            }
                            // Triangulates the barycentric grid: each strip gives one triangle per
                            // step plus a second triangle except at its last step. For example, 2
                            // segments give 4 triangles.
                            for (int down = 0; down < segments; down++) for (int bi = 0; bi < segments - down; bi++)
                            {
                                tris[sub].AddRange(new[] { grid[down * 100 + bi], grid[(down + 1) * 100 + bi], grid[down * 100 + bi + 1] });
                                if (bi + down < segments - 1) tris[sub].AddRange(new[] { grid[(down + 1) * 100 + bi], grid[(down + 1) * 100 + bi + 1], grid[down * 100 + bi + 1] });
                            }
                        }
                    }
                    // The budget applies to each part-and-hide mesh, and is checked before any
                    // Mesh object is created for it.
                    if (P.Count > 500000) throw new Exception("Rug tessellation exceeds budget");
                    // 32-bit indices, since one mesh can exceed 65535 vertices.
                    Mesh w = new Mesh { name = "LoxWagon_NativeRugWarp_Hide" + hide, indexFormat = IndexFormat.UInt32 };
                    w.SetVertices(P); w.SetNormals(N); w.SetUVs(0, U); w.SetColors(C); w.subMeshCount = tris.Length;
                    // Bounds are skipped per submesh and computed once, after all submeshes are
                    // set.
                    for (int sub = 0; sub < tris.Length; sub++) w.SetTriangles(tris[sub], sub, false);
                    w.RecalculateTangents(); w.RecalculateBounds();
                    // Each surface gets its own material copies, which the catch below destroys
                    // along with the meshes if a later part or hide fails.
                    surfaces.Add(new Surface { Mesh = w, Materials = part.Materials.Select(mat => mat == null ? null : new Material(mat)).ToArray() });
                    HaldorWagonPlugin.Log.LogDebug("Lox rug native geometry warped: " + part.Mesh.name + " -> " + P.Count + " vertices; source thickness=" + b.size.y);
                }
            }
            } catch { foreach (Surface built in surfaces) { UnityEngine.Object.DestroyImmediate(built.Mesh); foreach (Material copy in built.Materials) if (copy != null) UnityEngine.Object.DestroyImmediate(copy); } throw; }
            return surfaces.ToArray();
        }

        /// <summary>
        /// v is a fraction of the cover's 4.59 m length, and the fold centres sit at grid rows 3,
        /// 17, 32 and 45 of 48. Within 4 cm of the nearest fold the height is 4 mm, from 13 cm on
        /// it is the full height, and in between it blends linearly; for example, 8.5 cm from a
        /// fold gives the halfway value.
        /// </summary>
        private static float CompressedHeight(float v, float height)
        {
            float fold = 100f;
            foreach (int center in new[] { 3, 17, 32, 45 }) fold = Mathf.Min(fold, Mathf.Abs(v - center / 48f) * 4.59f);
            return Mathf.Lerp(.004f, height, Mathf.Clamp01((fold - .04f) / .09f));
        }

        // Fallback: four plain grid hides per rug fur material layer, draped over the cover.
        private static Surface[] MaterialShells(Mesh cover, GameObject[] rugs)
        {
            // Takes rug-shader materials from the found rugs and then from every loaded material,
            // without duplicates, so a layer can still be found when no rug object qualified.
            Material[] rugMaterials = rugs.SelectMany(p => p.GetComponentsInChildren<Renderer>(true)).SelectMany(r => r.sharedMaterials).Concat(Resources.FindObjectsOfTypeAll<Material>()).Where(m => m != null && m.shader != null && m.shader.name == "Custom/Rug").Distinct().ToArray();
            List<Surface> surfaces = new List<Surface>(); Vector3[] cv = cover.vertices;
            WagonRugSurface.PrepareSurface(cv);
            float[] angle = { -12f, 15f, 10f, -17f }; Vector2[] centre = { new Vector2(-.72f, -.82f), new Vector2(.73f, -.74f), new Vector2(-.71f, .92f), new Vector2(.74f, .98f) };
            string[] layers = { "rug_fur", "rug_fur_l2" };
            for (int layer = 0; layer < layers.Length; layer++)
            {
                // Matches the layer name exactly or followed by a suffix in parentheses; a missing
                // layer is logged and skipped.
                string wanted = layers[layer]; Material material = rugMaterials.FirstOrDefault(m => m.name == wanted || m.name.StartsWith(wanted + " (")); if (material == null) { HaldorWagonPlugin.Log.LogWarning("Lox hide layer not found: " + wanted); continue; }
            for (int hide = 0; hide < 4; hide++)
            {
                List<Vector3> P = new List<Vector3>(), N = new List<Vector3>(); List<Vector2> U = new List<Vector2>(); List<int> I = new List<int>();
                float radians = angle[hide] * Mathf.Deg2Rad;
                for (int r = 0; r <= 32; r++) for (int c = 0; c <= 32; c++)
                {
                    float u = c / 32f, v = r / 32f;
                    // A 33 by 33 vertex grid covering a 3.75 m square centred on the hide, with
                    // texture coordinates running 0..1 across it.
                    Vector2 rugUv = new Vector2(u - .5f, v - .5f) * 3.75f;
                    Vector2 hideUv = new Vector2(rugUv.x * Mathf.Cos(radians) - rugUv.y * Mathf.Sin(radians), rugUv.x * Mathf.Sin(radians) + rugUv.y * Mathf.Cos(radians)) + centre[hide];
                    // Base fur height is 25 mm for rug_fur and 75 mm for the other layer, plus 9
                    // mm per hide.
                    Vector3 p, n; Drape(cv, hideUv.x, hideUv.y, out p, out n); float height = WagonRugSurface.CompressedHeight((p.z + 1.73f) / 4.59f, (wanted == "rug_fur" ? 0.025f : 0.075f) + hide * .009f); P.Add(p + n * height); N.Add(n); U.Add(new Vector2(u, v));
                    // Each cell gets two triangles plus the same two with reversed winding, so the
                    // shell is visible from both sides.
                    if (c < 32 && r < 32) { int q = r * 33 + c; I.AddRange(new[] { q, q + 33, q + 1, q + 1, q + 33, q + 34, q + 1, q + 33, q, q + 34, q + 33, q + 1 }); }
                }
                Mesh w = new Mesh { name = "LoxWagon_RugMaterial_" + wanted + "_" + hide };
                w.SetVertices(P); w.SetNormals(N); w.SetUVs(0, U); w.SetTriangles(I, 0); w.colors = Enumerable.Repeat(Color.white, P.Count).ToArray(); w.RecalculateTangents(); w.RecalculateBounds();
                surfaces.Add(new Surface { Mesh = w, Materials = new[] { new Material(material) } });
            }
                HaldorWagonPlugin.Log.LogDebug("Lox hides: GPU-only compatible layer " + wanted + "; four hides; shader=" + material.shader.name);
            }
            // Throwing keeps cached null, so the next Build repeats the whole search.
            if (surfaces.Count == 0) throw new Exception("Native rug materials not available yet");
            return surfaces.ToArray();
        }
    }
}
