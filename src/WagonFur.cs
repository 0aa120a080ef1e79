/*
 * Builds fur cargo covers from the game's lox rug prefab. It finds the prefab by its name text,
 * collects its renderer meshes with matrices into the prefab's own space, and measures their
 * combined bounds. If the rug's thinnest axis is not Y, every part is rotated so the rug lies flat
 * in XZ. Readable meshes are subdivided and bent into rolled hides, three draped layers and rope
 * lashings; GPU-only meshes, or any failure while draping, fall back to scaled copies of the
 * original meshes. The loads list is shared state: rolls append bounds that the draping surface
 * then reads, and a failure removes them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class WagonFur
    {
        /// <summary>
        /// Draped layers and lashings go under full, rolls under nearlyFull. Throws when no rug
        /// prefab, no usable mesh or a degenerate plane is found; exceptions raised while draping
        /// are caught and replaced by the native cover.
        /// </summary>
        internal static void Build(Transform full, Transform nearlyFull,
            List<Bounds> loads, GameObject cart, List<Vector3> rollCenters)
        {
            var scene = ZNetScene.instance;
            // Matches when the prefab name, joined with its Piece display name if it has one,
            // contains both "rug" and "lox", ignoring case.
            Func<GameObject, bool> isRug = p =>
            {
                if (p == null)
                    return false;
                var text = p.name;
                var piece = p.GetComponent<Piece>();
                if (piece != null)
                    text = text + " " + piece.m_name;
                return text.IndexOf("rug", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    text.IndexOf("lox", StringComparison.OrdinalIgnoreCase) >= 0;
            };
            // Registered network prefabs are searched first; the fallback scans every loaded
            // GameObject, including inactive assets that are not in a scene.
            var prefab = scene == null ? null : scene.m_prefabs.FirstOrDefault(isRug);
            if (prefab == null)
            {
                prefab = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(isRug);
            }
            if (prefab == null)
            {
                // For diagnosis, the error lists every registered prefab whose name contains
                // "rug".
                var names = scene == null ? "no ZNetScene" : string.Join(", ", scene.m_prefabs
                    .Where(p => p != null && p.name.IndexOf("rug", StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => p.name).ToArray());
                throw new Exception("No lox rug asset found. Registered rug candidates: " + names);
            }

            // Only mesh and skinned renderers carry geometry. When an LODGroup has levels, only
            // LOD 0 renderers are used, so lower-detail copies are not stacked on top of the
            // detailed mesh.
            var renderers = prefab.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            var lod = prefab.GetComponentInChildren<LODGroup>(true);
            if (lod != null && lod.GetLODs().Length != 0)
            {
                renderers = lod.GetLODs()[0].renderers
                    .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            }

            var parts = new List<Part>();
            var source = new Bounds();
            var hasBounds = false;
            foreach (var renderer in renderers)
            {
                var filter = renderer.GetComponent<MeshFilter>();
                var skinned = renderer as SkinnedMeshRenderer;
                var mesh = filter != null ? filter.sharedMesh :
                    skinned != null ? skinned.sharedMesh : null;
                if (mesh == null)
                    continue;

                // Maps mesh-local points into the prefab root's space, so the prefab's own world
                // placement cancels out and only the relative layout of its parts remains.
                var matrix = prefab.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                var bounds = mesh.bounds;
                // All eight corners of each mesh's local box are transformed and encapsulated,
                // giving an axis-aligned box in prefab space that still contains rotated meshes.
                // The first corner seeds the bounds, because a default Bounds would also include
                // the origin.
                for (var x = -1; x <= 1; x += 2)
                {
                    for (var y = -1; y <= 1; y += 2)
                    {
                        for (var z = -1; z <= 1; z += 2)
                        {
                            var point = matrix.MultiplyPoint3x4(bounds.center +
                                Vector3.Scale(bounds.extents, new Vector3(x, y, z)));
                            if (!hasBounds)
                            {
                                source = new Bounds(point, Vector3.zero);
                                hasBounds = true;
                            }
                            else
                            {
                                source.Encapsulate(point);
                            }
                        }
                    }
                }
                parts.Add(new Part
                {
                    Mesh = mesh,
                    Matrix = matrix,
                    Materials = renderer.sharedMaterials
                });
                HaldorWagonPlugin.Log.LogDebug("Lox rug mesh: prefab=" + prefab.name +
                    " renderer=" + renderer.GetType().Name +
                    " mesh=" + mesh.name + " readable=" + mesh.isReadable +
                    " materials=" + renderer.sharedMaterials.Length);
            }
            if (!hasBounds)
            {
                throw new Exception("Lox rug has no usable mesh renderers: " + prefab.name);
            }

            var rotation = Quaternion.identity;
            // The smallest extent is taken as the rug's thickness. For example, size (2, 1.5,
            // 0.02) picks Z, and a 90° turn about X maps Z onto Y; a thin X is turned onto Y about
            // Z instead.
            if (source.size.z < source.size.y && source.size.z < source.size.x)
            {
                rotation = Quaternion.Euler(90f, 0f, 0f);
            }
            else if (source.size.x < source.size.y && source.size.x < source.size.z)
            {
                rotation = Quaternion.Euler(0f, 0f, 90f);
            }
            if (rotation != Quaternion.identity)
            {
                // Bounds are recomputed from scratch in the rotated space with the same corner
                // method, because the old box does not rotate into a tight box.
                hasBounds = false;
                foreach (var part in parts)
                {
                    // Premultiplying applies the turn after each part's own mesh-to-prefab
                    // transform.
                    part.Matrix = Matrix4x4.Rotate(rotation) * part.Matrix;
                    var bounds = part.Mesh.bounds;
                    for (var x = -1; x <= 1; x += 2)
                    {
                        for (var y = -1; y <= 1; y += 2)
                        {
                            for (var z = -1; z <= 1; z += 2)
                            {
                                var point = part.Matrix.MultiplyPoint3x4(bounds.center +
                                    Vector3.Scale(bounds.extents, new Vector3(x, y, z)));
                                if (!hasBounds)
                                {
                                    source = new Bounds(point, Vector3.zero);
                                    hasBounds = true;
                                }
                                else
                                {
                                    source.Encapsulate(point);
                                }
                            }
                        }
                    }
                }
            }
            // The X and Z sizes become divisors in Deform and in the native-cover scale, so a
            // near-zero span would blow those values up.
            if (source.size.x < 0.01f || source.size.z < 0.01f)
            {
                throw new Exception("Lox rug plane is degenerate: " + source);
            }

            // Deform reads vertex and UV arrays, which a non-readable mesh cannot provide. One
            // such part sends the whole rug to the native cover, and no roll bounds are added to
            // loads.
            if (parts.Any(p => !p.Mesh.isReadable))
            {
                BuildNativeCover(full, parts, source, loads);
                HaldorWagonPlugin.Log.LogWarning("Lox rug is GPU-only: original fur meshes retained as flat overlapping covers; draping and rolls unavailable. Source=" + prefab.name);
                return;
            }

            var fullHides = new GameObject("FullLoadLoxHides");
            fullHides.transform.SetParent(full, false);
            var nearly = new GameObject("RolledLoxHides");
            nearly.transform.SetParent(nearlyFull, false);

            // Remembered so that the failure path removes only the roll bounds added here.
            var oldLoadCount = loads.Count;
            var created = new List<Mesh>();
            try
            {
                // Each roll wraps u twice around (angle 0 to 4π). The radius grows from 0.12 to
                // 0.155 along u, plus up to 0.03 with thickness, giving a spiral; v spans 0.74
                // along X. For example, u = 0.5 gives angle 2π and radius 0.1375 + 0.03·y. Roll
                // bounds are appended before draping so that Surface raises the hides over the
                // rolls.
                for (var r = 0; r < rollCenters.Count; r++)
                {
                    var center = rollCenters[r];
                    foreach (var p in parts)
                    {
                        var mesh = Deform(p, source, (u, v, y) =>
                        {
                            var angle = u * Mathf.PI * 4f;
                            var radius = 0.12f + u * 0.035f + y * 0.03f;
                            return center + new Vector3((v - 0.5f) * 0.74f,
                                Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                        });
                        created.Add(mesh);
                        AddMesh(nearly.transform, "FurBedroll" + r, mesh, p.Materials);
                    }
                    loads.Add(new Bounds(center, new Vector3(0.76f, 0.32f, 0.32f)));
                }

                // Hide centres along Z. Each layer is 3.52 wide and 2.4 deep, so neighbours 1.35
                // and 1.4 apart overlap by about 1. Lifts of 0, 0.085 and 0.17 stack later layers
                // above earlier ones. The middle layer flips u and v, turning its texture 180°
                // in-plane, and a 0.014 sine ripple plus 0.05 of thickness is added over the
                // surface height.
                var middles = new[] { -0.75f, 0.6f, 2f };
                for (var layer = 0; layer < middles.Length; layer++)
                {
                    var middle = middles[layer];
                    var layerLift = layer * 0.085f;
                    var reverse = layer == 1;
                    foreach (var p in parts)
                    {
                        var mesh = Deform(p, source, (u, v, y) =>
                        {
                            if (reverse)
                            {
                                u = 1f - u;
                                v = 1f - v;
                            }
                            var x = (u - 0.5f) * 3.52f;
                            var z = middle + (v - 0.5f) * 2.4f;
                            var rug = 0.014f * Mathf.Sin(x * 6f + z * 3f);
                            return new Vector3(x, Surface(loads, x, z) + layerLift + rug + y * 0.05f, z);
                        });
                        created.Add(mesh);
                        AddMesh(fullHides.transform, "DrapedLoxHide" + layer, mesh, p.Materials);
                    }
                }

                // Reuses the first non-null LineRenderer material on the cart. Otherwise it makes
                // a brown matte material from the Standard or legacy diffuse shader. If neither
                // shader exists, no lashings are built.
                var lashingMaterial = cart.GetComponentsInChildren<LineRenderer>(true)
                    .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
                if (lashingMaterial == null)
                {
                    var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
                    if (shader != null)
                    {
                        lashingMaterial = new Material(shader)
                        {
                            name = "LoxWagon_HempLashing",
                            color = new Color(0.30f, 0.22f, 0.12f, 1f)
                        };
                        if (lashingMaterial.HasProperty("_Glossiness"))
                            lashingMaterial.SetFloat("_Glossiness", 0f);
                    }
                }
                if (lashingMaterial != null)
                {
                    // Each row's lift matches the hide layer it crosses: 2.2 gives 2·0.085, 0.6
                    // gives 0.085, and -1.05 gives 0. The rope is anchored at height 2.47 at x =
                    // ±1.75, and 49 samples between follow the surface 0.09 above the hides.
                    foreach (var rowZ in new[] { -1.05f, 0.6f, 2.2f })
                    {
                        var rowLift = (rowZ > 0.8f ? 2 : rowZ > -0.6f ? 1 : 0) * 0.085f;
                        var path = new List<Vector3> { new Vector3(-1.75f, 2.47f, rowZ) };
                        for (var i = 0; i <= 48; i++)
                        {
                            var x = Mathf.Lerp(-1.75f, 1.75f, i / 48f);
                            path.Add(new Vector3(x, Surface(loads, x, rowZ) + rowLift + 0.09f, rowZ));
                        }
                        path.Add(new Vector3(1.75f, 2.47f, rowZ));
                        var mesh = Rope(path, 0.024f);
                        created.Add(mesh);
                        AddMesh(fullHides.transform, "CargoLashing", mesh, new[] { lashingMaterial });

                        // A knot at each rope end is 41 points on two turns of a 0.055 by 0.065
                        // ellipse. It advances 0.09 in Z so the coil spirals instead of retracing
                        // itself.
                        foreach (var side in new[] { -1f, 1f })
                        {
                            var knot = new List<Vector3>();
                            for (var i = 0; i <= 40; i++)
                            {
                                var angle = i / 40f * Mathf.PI * 4f;
                                knot.Add(new Vector3(side * (1.75f + 0.055f * Mathf.Cos(angle)),
                                    2.5f + 0.065f * Mathf.Sin(angle),
                                    rowZ - 0.045f + i / 40f * 0.09f));
                            }
                            var loop = Rope(knot, 0.02f);
                            created.Add(loop);
                            AddMesh(fullHides.transform, "LashingKnot", loop, new[] { lashingMaterial });
                        }
                    }
                }

                HaldorWagonPlugin.Log.LogDebug("Lox fur ready: source=" + prefab.name +
                    "; three overlapping draped hides, " + rollCenters.Count +
                    " rolled hides, full-load lashings. Original rug materials and UVs retained.");
            }
            catch (Exception ex)
            {
                // Removes every partial object and generated mesh and trims loads back to its
                // earlier count, then falls back to the flat original meshes. An exception from
                // that fallback leaves this method.
                UnityEngine.Object.DestroyImmediate(fullHides);
                UnityEngine.Object.DestroyImmediate(nearly);
                foreach (var mesh in created)
                    UnityEngine.Object.DestroyImmediate(mesh);
                if (loads.Count > oldLoadCount)
                    loads.RemoveRange(oldLoadCount, loads.Count - oldLoadCount);
                BuildNativeCover(full, parts, source, loads);
                HaldorWagonPlugin.Log.LogWarning(
                    "Lox fur draping failed; original flat hides retained instead: " + ex);
            }
        }

        /// <summary>
        /// For each of the same three hide centres, the cover sits on the highest load top whose Z
        /// range overlaps the hide's ±1.2 span, plus clearance and the layer lift. At least one
        /// such load must exist, or Max throws. The rug is scaled to 3.52 by 2.4; for example,
        /// source width 2 gives scale.x 1.76, and it is placed so its bottom rests at that height,
        /// centred on middle.
        /// </summary>
        private static void BuildNativeCover(Transform parent, List<Part> parts,
            Bounds source, List<Bounds> loads)
        {
            var root = new GameObject("NativeLoxFurFallback");
            root.transform.SetParent(parent, false);
            try
            {
                var middles = new[] { -0.75f, 0.6f, 2f };
                for (var c = 0; c < middles.Length; c++)
                {
                    var middle = middles[c];
                    var covered = loads.Where(b => b.max.z >= middle - 1.2f && b.min.z <= middle + 1.2f)
                        .Max(b => b.max.y) + 0.18f + c * 0.085f;
                    var hide = new GameObject("OriginalLoxHide" + c);
                    hide.transform.SetParent(root.transform, false);
                    var scale = new Vector3(3.52f / source.size.x, 1f, 2.4f / source.size.z);
                    hide.transform.localScale = scale;
                    hide.transform.localPosition = new Vector3(
                        -source.center.x * scale.x,
                        covered - source.min.y,
                        middle - source.center.z * scale.z);

                    foreach (var p in parts)
                    {
                        var part = new GameObject("OriginalRugMesh");
                        part.transform.SetParent(hide.transform, false);
                        // Splits the part matrix back into a transform: translation from column 3,
                        // rotation from the Z and Y axes, and scale from the column lengths. This
                        // reproduces matrices made only of rotation and per-axis scale.
                        part.transform.localPosition = p.Matrix.GetColumn(3);
                        part.transform.localRotation = Quaternion.LookRotation(
                            p.Matrix.GetColumn(2), p.Matrix.GetColumn(1));
                        part.transform.localScale = new Vector3(
                            p.Matrix.GetColumn(0).magnitude,
                            p.Matrix.GetColumn(1).magnitude,
                            p.Matrix.GetColumn(2).magnitude);
                        part.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
                        part.AddComponent<MeshRenderer>().sharedMaterials = p.Materials;
                    }
                }
            }
            catch
            {
                // Partial objects are removed before the exception reaches Build's caller.
                UnityEngine.Object.DestroyImmediate(root);
                throw;
            }
        }

        /// <summary>
        /// Base height has a 3.5 floor. Each load contributes a rounded mound that peaks 0.16 above
        /// its top and falls 0.68 per unit of distance outside its footprint. Beyond |x| = 1.48 the
        /// cover drops 1.2 per unit, but never below 2.8 or 0.1 above a load directly under it. For
        /// example, at x = 1.76 with no nearby load: 3.5 − 0.336 = 3.164.
        /// </summary>
        private static float Surface(List<Bounds> loads, float x, float z)
        {
            var height = 3.5f;
            foreach (var b in loads)
            {
                // Rounded, rather than rectangular, supports: the top decreases
                // gradually instead of exposing separate flat material boxes.
                var dx = Mathf.Max(b.min.x - x, 0f, x - b.max.x);
                var dz = Mathf.Max(b.min.z - z, 0f, z - b.max.z);
                height = Mathf.Max(height, b.max.y + 0.16f - 0.68f * Mathf.Sqrt(dx * dx + dz * dz));
            }
            var sway = Mathf.Max(Mathf.Abs(x) - 1.48f, 0f) * 1.2f;
            var support = 2.8f;
            foreach (var b in loads)
            {
                if (x >= b.min.x && x <= b.max.x && z >= b.min.z && z <= b.max.z)
                {
                    support = Mathf.Max(support, b.max.y + 0.1f);
                }
            }
            return Mathf.Max(support, height - sway);
        }

        /// <summary>
        /// Shares the mesh and materials with the new child object.
        /// </summary>
        private static void AddMesh(Transform parent, string name, Mesh mesh, Material[] materials)
        {
            var obj = new GameObject(name);
            obj.transform.SetParent(parent, false);
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            obj.AddComponent<MeshRenderer>().sharedMaterials = materials;
        }

        /// <summary>
        /// Takes the vertices into the part's prefab-space coordinates and subdivides the
        /// triangles. Each point is then normalized against the rug bounds into u (X), v (Z) and
        /// thickness (Y), each 0 to 1, and replaced by the shape callback's result. Colors and all
        /// eight UV channels are carried through.
        /// </summary>
        private static Mesh Deform(Part part, Bounds bounds, Func<float, float, float, Vector3> shape)
        {
            var src = part.Mesh;
            var positions = src.vertices.Select(p => part.Matrix.MultiplyPoint3x4(p)).ToList();
            var colors = src.colors.ToList();
            // Colors are interpolated only when the source has one per vertex.
            var hasColors = colors.Count == positions.Count;
            var uv = new List<Vector4>[8];
            for (var c = 0; c < uv.Length; c++)
            {
                uv[c] = new List<Vector4>();
                src.GetUVs(c, uv[c]);
            }
            var triangles = Enumerable.Range(0, src.subMeshCount).Select(i =>
                src.GetTriangles(i).ToList()).ToArray();

            // Each pass splits every triangle into four. A pass is skipped once the vertex count
            // reaches 12000, but a single pass can still go past that count.
            for (var pass = 0; pass < 3 && positions.Count < 12000; pass++)
            {
                var edges = new Dictionary<long, int>();
                Func<int, int, int> midpoint = (a, b) =>
                {
                    // The smaller index goes in the high 32 bits, so edges a-b and b-a share one
                    // key. Triangles that share an edge then reuse one midpoint vertex and the
                    // mesh stays connected. The dictionary is rebuilt each pass because indices
                    // change.
                    var key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                    int existing;
                    if (edges.TryGetValue(key, out existing))
                        return existing;
                    existing = positions.Count;
                    positions.Add((positions[a] + positions[b]) * 0.5f);
                    if (hasColors)
                        colors.Add(Color.Lerp(colors[a], colors[b], 0.5f));
                    for (var c = 0; c < uv.Length; c++)
                    {
                        // Only channels that held data are extended; empty channels stay empty.
                        if (uv[c].Count > 0)
                            uv[c].Add((uv[c][a] + uv[c][b]) * 0.5f);
                    }
                    edges[key] = existing;
                    return existing;
                };
                for (var m = 0; m < triangles.Length; m++)
                {
                    var old = triangles[m];
                    var result = new List<int>(old.Count * 4);
                    for (var i = 0; i < old.Count; i += 3)
                    {
                        var a = old[i];
                        var b = old[i + 1];
                        var c = old[i + 2];
                        var ab = midpoint(a, b);
                        var bc = midpoint(b, c);
                        var ca = midpoint(c, a);
                        // Three corner triangles plus the centre one, all keeping the original
                        // winding order.
                        result.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
                    }
                    triangles[m] = result;
                }
            }

            for (var i = 0; i < positions.Count; i++)
            {
                var p = positions[i];
                // A rug with no thickness gets y = 0, avoiding a division by zero.
                positions[i] = shape((p.x - bounds.min.x) / bounds.size.x,
                    (p.z - bounds.min.z) / bounds.size.z,
                    bounds.size.y > 0.001f ? (p.y - bounds.min.y) / bounds.size.y : 0f);
            }
            var mesh = new Mesh { name = "LoxWagon_DeformedLoxRug" };
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit.
            if (positions.Count > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(positions);
            mesh.subMeshCount = triangles.Length;
            if (hasColors)
                mesh.SetColors(colors);
            for (var c = 0; c < uv.Length; c++)
            {
                // Channels whose length does not match the vertex count are dropped. Normals are
                // recomputed for the bent shape, and tangents need UV0, so they are built only
                // when it is present.
                if (uv[c].Count == positions.Count)
                    mesh.SetUVs(c, uv[c]);
            }
            for (var m = 0; m < triangles.Length; m++)
                mesh.SetTriangles(triangles[m], m, false);
            mesh.RecalculateNormals();
            if (uv[0].Count == positions.Count)
                mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Sweeps a hexagonal tube along the path, six vertices per point, with open ends. The
        /// direction at each point comes from its neighbours. The side axis is perpendicular to
        /// that direction and world Z, falling back to world up when the rope runs along Z. V
        /// texture coordinate is four times the arc length.
        /// </summary>
        private static Mesh Rope(List<Vector3> path, float radius)
        {
            var vertices = new List<Vector3>();
            var uv = new List<Vector2>();
            var triangles = new List<int>();
            var distance = 0f;
            for (var i = 0; i < path.Count; i++)
            {
                if (i > 0) distance += Vector3.Distance(path[i], path[i - 1]);
                var forward = (path[Mathf.Min(i + 1, path.Count - 1)] -
                    path[Mathf.Max(i - 1, 0)]).normalized;
                var side = Vector3.Cross(forward, Vector3.forward).normalized;
                if (side.sqrMagnitude < 0.01f)
                    side = Vector3.Cross(forward, Vector3.up).normalized;
                var up = Vector3.Cross(forward, side).normalized;
                for (var j = 0; j < 6; j++)
                {
                    var angle = j * Mathf.PI * 2f / 6f;
                    vertices.Add(path[i] + radius * (side * Mathf.Cos(angle) + up * Mathf.Sin(angle)));
                    uv.Add(new Vector2(j / 6f, distance * 4f));
                    if (i > 0)
                    {
                        var a = (i - 1) * 6 + j;
                        var b = (i - 1) * 6 + (j + 1) % 6;
                        var c = i * 6 + j;
                        var d = i * 6 + (j + 1) % 6;
                        triangles.AddRange(new[] { a, b, c, b, d, c });
                    }
                }
            }
            var mesh = new Mesh { name = "LoxWagon_RopeLashing" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// One renderer's mesh and shared materials, with a matrix from mesh space into the rug's
        /// (possibly turned) prefab space.
        /// </summary>
        private sealed class Part
        {
            internal Mesh Mesh;
            internal Matrix4x4 Matrix;
            internal Material[] Materials;
        }
    }
}
