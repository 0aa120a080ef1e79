/*
 * Adds a translucent snow layer to the upward-facing parts of a renderer. Build reads the mesh's
 * triangles and moves them into the root's space. It drops faces that are too steep and sorts the
 * rest into three bands by steepness. When a cover volume is found, Volume.Partition splits each
 * face into a part outside the cover (exposed) and a part inside it (sheltered). Make turns each
 * group into a disabled child mesh. Apply then turns those children on or off from the cold and
 * covered flags, and Destroy and Release free the per-surface and shared objects.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    /// <summary>
    /// Empty component that Make adds to every snow child object, so those objects carry this type.
    /// </summary>
    internal sealed class NomadSnowDusting : MonoBehaviour
    {
    }

    /// <summary>
    /// Projects the upward-facing triangles of a renderer into translucent
    /// child meshes, split into parts inside and outside the cover volume.
    /// </summary>
    internal sealed class NomadSnowSurface
    {
        /// <summary>
        /// Convex prism in root space, built from the cover mesh. It is the x-y hull of the mesh's
        /// points, pushed down to y = -10 and stretched along z between the mesh's lowest and
        /// highest z.
        /// </summary>
        internal sealed class Volume
        {
            /// <summary>
            /// Each plane is (normal, w), with signed distance n·v + w. A point counts as inside a
            /// plane when that distance is at most zero.
            /// </summary>
            internal readonly List<Vector4> Planes = new List<Vector4>();

            internal Volume(IEnumerable<Vector3> vertices)
            {
                // Needs at least one vertex, because hull[0] is read right away.
                Vector3[] values = vertices.ToArray();
                List<Vector2> hull = values.Select(v => new Vector2(v.x, v.y))
                    .Distinct().OrderBy(v => v.x).ThenBy(v => v.y).ToList();
                // Adding points at y = -10 under the leftmost and rightmost x makes the hull reach
                // down. Faces below the cover then also count as sheltered.
                float leftmost = hull[0].x, rightmost = hull[hull.Count - 1].x;
                hull.Add(new Vector2(leftmost, -10.0f));
                hull.Add(new Vector2(rightmost, -10.0f));
                hull = hull.OrderBy(v => v.x).ThenBy(v => v.y).ToList();
                List<Vector2> lower = new List<Vector2>(), upper = new List<Vector2>();
                foreach (Vector2 point in hull)
                {
                    // Andrew's monotone chain. Popping while the cross product is at most zero
                    // keeps only strict left turns, so the hull comes out counter-clockwise and
                    // has no collinear points.
                    while (lower.Count > 1 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], point) <= 0f)
                    {
                        lower.RemoveAt(lower.Count - 1);
                    }
                    lower.Add(point);
                }
                for (int i = hull.Count - 1; i >= 0; i--)
                {
                    Vector2 point = hull[i];
                    while (upper.Count > 1 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], point) <= 0f)
                    {
                        upper.RemoveAt(upper.Count - 1);
                    }
                    upper.Add(point);
                }
                // The last point of each chain is the first point of the other, so it is removed
                // before joining the chains.
                lower.RemoveAt(lower.Count - 1);
                upper.RemoveAt(upper.Count - 1);
                lower.AddRange(upper);
                for (int i = 0; i < lower.Count; i++)
                {
                    Vector2 a = lower[i], b = lower[(i + 1) % lower.Count];
                    // For a counter-clockwise hull, (dy, -dx) points to the right of a→b, which is
                    // outward.
                    Vector2 outward = new Vector2(b.y - a.y, a.x - b.x).normalized;
                    // Adding +0.008 to w means a point must lie 0.008 inside the edge to count as
                    // inside, so the volume shrinks slightly on every side.
                    Planes.Add(new Vector4(outward.x, outward.y, 0f, -Vector2.Dot(outward, a) + 0.008f));
                }
                // The two z planes keep z between min+0.008 and max−0.008. For example, -z + minZ
                // + 0.008 ≤ 0 gives z ≥ minZ + 0.008.
                Planes.Add(new Vector4(0f, 0f, -1f, values.Min(v => v.z) + 0.008f));
                Planes.Add(new Vector4(0f, 0f, 1f, -values.Max(v => v.z) + 0.008f));
            }

            /// <summary>
            /// Twice the signed area of abc. It is positive when c lies left of a→b.
            /// </summary>
            static float Cross(Vector2 a, Vector2 b, Vector2 c)
            {
                return (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            }

            // Sutherland–Hodgman split of one polygon against the volume's planes.
            internal void Partition(List<Vector3> polygon, List<List<Vector3>> exposed,
                List<List<Vector3>> sheltered)
            {
                foreach (Vector4 plane in Planes)
                {
                    // Each pass splits the current polygon into two convex pieces. The outside
                    // piece goes straight into exposed, and only the inside piece is clipped
                    // against the next plane.
                    List<Vector3> inside = new List<Vector3>();
                    List<Vector3> outside = new List<Vector3>();
                    for (int i = 0; i < polygon.Count; i++)
                    {
                        Vector3 a = polygon[i], b = polygon[(i + 1) % polygon.Count];
                        float da = Distance(plane, a), db = Distance(plane, b);
                        (da <= 0f ? inside : outside).Add(a);
                        if ((da <= 0f) != (db <= 0f))
                        {
                            // The signs differ, so da − db is never zero. For example, da = -1 and
                            // db = 3 give t = 0.25, a quarter of the way from a to b.
                            Vector3 point = Vector3.Lerp(a, b, da / (da - db));
                            inside.Add(point);
                            outside.Add(point);
                        }
                    }
                    if (outside.Count >= 3) exposed.Add(outside);
                    polygon = inside;
                    // Once the inside part falls below three vertices, nothing is sheltered, and
                    // the pieces already added to exposed are the whole result.
                    if (polygon.Count < 3) return;
                }
                sheltered.Add(polygon);
            }

            static float Distance(Vector4 p, Vector3 v)
            {
                return p.x * v.x + p.y * v.y + p.z * v.z + p.w;
            }
        }

        /// <summary>
        /// Shared by every surface and created once by EnsureMaterials. Release clears them.
        /// </summary>
        static Texture2D texture;
        static Material[] materials;
        readonly List<MeshRenderer> exposed = new List<MeshRenderer>();
        readonly List<MeshRenderer> sheltered = new List<MeshRenderer>();
        Renderer source;

        /// <summary>
        /// Looks for the first child mesh whose name contains "_hideBacking_" and ends with
        /// "_cover". It returns null when there is none, so Build then treats every face as
        /// exposed.
        /// </summary>
        internal static Volume FindVolume(Transform root)
        {
            MeshFilter covering = root.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.name.Contains("_hideBacking_") && f.name.EndsWith("_cover", System.StringComparison.Ordinal));
            if (covering == null || covering.sharedMesh == null) return null;
            // Maps the cover's local vertices into root space, the same space Build uses for
            // faces.
            Matrix4x4 toRoot = root.worldToLocalMatrix * covering.transform.localToWorldMatrix;
            return new Volume(covering.sharedMesh.vertices.Select(v => toRoot.MultiplyPoint3x4(v)));
        }

        /// <summary>
        /// Maps the y of a unit face normal to a snow band. Below 0.55 gives -1 (no snow), then 0,
        /// 1 and 2. For example, 0.8 gives band 1.
        /// </summary>
        internal static int Band(float up)
        {
            if (up < 0.55f) return -1;
            if (up < 0.72f) return 0;
            if (up < 0.90f) return 1;
            return 2;
        }

        internal static bool Visible(bool cold, bool covered, bool sheltered)
        {
            // Exposed parts show whenever it is cold. Sheltered parts show only when cold and not
            // covered.
            return cold && (!covered || !sheltered);
        }

        static void EnsureMaterials()
        {
            if (materials != null) return;
            // A 64×64 tiling noise texture. Grey levels run from about 0.84 to 0.95, and alpha
            // follows the same noise from about 0.22 to 0.91.
            texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.name = "Nomad_SnowDusting";
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float n = Mathf.PerlinNoise(x * 0.17f, y * 0.17f) * 0.7f
                        + Mathf.PerlinNoise(x * 0.61f + 13f, y * 0.61f + 7f) * 0.3f;
                    float value = 0.84f + 0.11f * n;
                    pixels[y * 64 + x] = new Color(value, value, value, 0.22f + 0.69f * n);
                }
            }
            texture.SetPixels(pixels);
            // The second argument frees the CPU copy after upload, so the pixels can't be read
            // back later.
            texture.Apply(false, true);
            materials = new Material[3];
            Shader shader = Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Standard");
            // One material per band, so flatter faces (higher bands) draw more opaque.
            float[] alphas = { 0.30f, 0.53f, 0.78f };
            for (int i = 0; i < 3; i++)
            {
                Material material = new Material(shader);
                material.name = "Nomad_SnowDusting_" + i;
                material.mainTexture = texture;
                material.color = new Color(1f, 1f, 1f, alphas[i]);
                // When the legacy transparent shader isn't found, the Standard shader is switched
                // to alpha-blend mode by hand: blend factors, no depth write, the keyword and the
                // transparent queue.
                if (shader.name == "Standard")
                {
                    material.SetFloat("_Mode", 3f);
                    material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    material.SetInt("_ZWrite", 0);
                    material.SetFloat("_Glossiness", 0f);
                    material.EnableKeyword("_ALPHABLEND_ON");
                    material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                }
                materials[i] = material;
            }
        }

        /// <summary>
        /// Returns null for excluded names, a missing or unreadable mesh, or when no face passes
        /// the filters. Otherwise the result holds one or two disabled child renderers.
        /// </summary>
        internal static NomadSnowSurface Build(Renderer renderer, Transform root, Volume volume)
        {
            string name = renderer.name.ToLowerInvariant();
            if (new[] { "rope", "sling", "lantern", "spice", "herb", "banner" }.Any(name.Contains))
            {
                return null;
            }
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return null;
            Mesh mesh = filter.sharedMesh;
            Vector3[] vertices;
            byte[] indices = null;
            try
            {
                // Meshes that aren't CPU-readable are rebuilt from the vertex position data and a
                // GPU copy of the index buffer.
                if (mesh.isReadable) vertices = mesh.vertices;
                else
                {
                    float[] raw = NomadWoodTexture.Attribute(mesh, UnityEngine.Rendering.VertexAttribute.Position,
                        3, new Dictionary<int, byte[]>());
                    vertices = new Vector3[mesh.vertexCount];
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        vertices[i] = new Vector3(raw[i * 3], raw[i * 3 + 1], raw[i * 3 + 2]);
                    }
                    using (GraphicsBuffer gpu = mesh.GetIndexBuffer())
                    {
                        // The index buffer is refused when it is missing or larger than 8 MiB. The
                        // exception lands in the catch below, which logs it and returns null.
                        if (gpu == null || gpu.count * gpu.stride > 8 * 1024 * 1024)
                        {
                            throw new System.InvalidOperationException("Native snow index buffer unavailable");
                        }
                        indices = new byte[gpu.count * gpu.stride];
                        gpu.GetData(indices);
                    }
                }
            }
            catch (System.Exception exception)
            {
                HaldorWagonPlugin.Log.LogDebug("Nomad snow surface unavailable for "
                    + renderer.name + ": " + exception.Message);
                return null;
            }
            Matrix4x4 toRoot = root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            Geometry geometry = new Geometry(), shelteredGeometry = new Geometry();
            // Faces of a renderer whose own name ends in "_cover" are never split, so the cover
            // itself is not tested against its own volume.
            bool insideCover = renderer.name.EndsWith("_cover", System.StringComparison.Ordinal);
            for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                Material[] materials = renderer.sharedMaterials;
                Material material = submesh < materials.Length ? materials[submesh] : null;
                // Skips submeshes with no material or shader, or whose shader name contains
                // "Particle" or "Vegetation".
                if (material == null || material.shader == null ||
                    material.shader.name.Contains("Particle") ||
                    material.shader.name.Contains("Vegetation")) continue;
                UnityEngine.Rendering.SubMeshDescriptor descriptor = mesh.GetSubMesh(submesh);
                if (descriptor.topology != MeshTopology.Triangles) continue;
                // When readable, the indices come from the mesh. Otherwise an empty array of the
                // right length is filled below from the raw bytes.
                int[] triangles = mesh.isReadable ? mesh.GetIndices(submesh) : new int[descriptor.indexCount];
                if (indices != null)
                {
                    for (int i = 0; i < triangles.Length; i++)
                    {
                        // Index width follows the mesh's index format, 2 or 4 bytes, counted from
                        // the submesh's start. baseVertex is then added so the value indexes the
                        // full vertex array.
                        int stored = mesh.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16
                            ? System.BitConverter.ToUInt16(indices, (descriptor.indexStart + i) * 2)
                            : (int)System.BitConverter.ToUInt32(indices, (descriptor.indexStart + i) * 4);
                        triangles[i] = stored + descriptor.baseVertex;
                    }
                }
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    Vector3 a = toRoot.MultiplyPoint3x4(vertices[triangles[i]]);
                    Vector3 b = toRoot.MultiplyPoint3x4(vertices[triangles[i + 1]]);
                    Vector3 c = toRoot.MultiplyPoint3x4(vertices[triangles[i + 2]]);
                    // The normal is taken in root space, so the steepness test uses root up, not
                    // the renderer's local axes.
                    Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
                    int band = Band(normal.y);
                    if (band < 0) continue;
                    List<Vector3> polygon = new List<Vector3> { a, b, c };
                    // toRoot.inverse maps root-space points back into the renderer's local space,
                    // where the child meshes live.
                    if (insideCover || volume == null) geometry.Add(polygon, normal, band, toRoot.inverse);
                    else
                    {
                        List<List<Vector3>> exposedParts = new List<List<Vector3>>(), shadowed = new List<List<Vector3>>();
                        volume.Partition(polygon, exposedParts, shadowed);
                        foreach (List<Vector3> part in exposedParts) geometry.Add(part, normal, band, toRoot.inverse);
                        foreach (List<Vector3> part in shadowed) shelteredGeometry.Add(part, normal, band, toRoot.inverse);
                    }
                }
            }
            if (geometry.Vertices.Count + shelteredGeometry.Vertices.Count == 0) return null;
            EnsureMaterials();
            NomadSnowSurface result = new NomadSnowSurface { source = renderer };
            result.Make(geometry, false);
            result.Make(shelteredGeometry, true);
            return result;
        }

        void Make(Geometry data, bool inside)
        {
            // Empty groups make no child, so a surface may hold only an exposed or only a
            // sheltered renderer.
            if (data.Vertices.Count == 0) return;
            // 32-bit indices let a large number of split pieces fit into one mesh.
            Mesh mesh = new Mesh { name = "NomadSnowSurface", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(data.Vertices);
            mesh.SetNormals(data.Normals);
            mesh.SetUVs(0, data.UV);
            // Submesh i matches band i and so uses materials[i].
            mesh.subMeshCount = 3;
            for (int submesh = 0; submesh < 3; submesh++) mesh.SetTriangles(data.Triangles[submesh], submesh);
            mesh.RecalculateBounds();
            GameObject child = new GameObject(inside ? "NomadSnow_Sheltered" : "NomadSnow_Exposed");
            child.layer = source.gameObject.layer;
            // Parenting with worldPositionStays false keeps the renderer-local vertices lined up
            // with the source renderer.
            child.transform.SetParent(source.transform, false);
            child.AddComponent<NomadSnowDusting>();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = materials;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            // Starts hidden. Only Apply turns it on.
            renderer.enabled = false;
            (inside ? sheltered : exposed).Add(renderer);
        }

        sealed class Geometry
        {
            internal readonly List<Vector3> Vertices = new List<Vector3>();
            internal readonly List<Vector3> Normals = new List<Vector3>();
            internal readonly List<Vector2> UV = new List<Vector2>();
            /// <summary>
            /// One triangle list per band.
            /// </summary>
            internal readonly List<int>[] Triangles = { new List<int>(), new List<int>(), new List<int>() };

            internal void Add(List<Vector3> polygon, Vector3 normal, int band, Matrix4x4 toLocal)
            {
                int first = Vertices.Count;
                // The inverse-transpose carries the normal correctly through non-uniform scale.
                Vector3 localNormal = toLocal.inverse.transpose.MultiplyVector(normal).normalized;
                foreach (Vector3 point in polygon)
                {
                    // Each vertex is lifted 0.004 root units along the face normal, so the layer
                    // sits just above the surface it copies.
                    Vertices.Add(toLocal.MultiplyPoint3x4(point + normal * 0.004f));
                    Normals.Add(localNormal);
                    // UVs are a planar projection of root x and z. This keeps the noise continuous
                    // across split pieces and across renderers.
                    UV.Add(new Vector2(point.x, point.z) * 1.35f);
                }
                // Fan triangulation. A polygon with n points gives n − 2 triangles. This works
                // because Partition only produces convex pieces.
                for (int i = 1; i < polygon.Count - 1; i++)
                {
                    Triangles[band].Add(first);
                    Triangles[band].Add(first + i);
                    Triangles[band].Add(first + i + 1);
                }
            }
        }

        internal void Apply(bool cold, bool covered)
        {
            // The snow stays hidden while its source renderer is disabled or destroyed, whatever
            // the weather flags say.
            bool sourceVisible = source != null && source.enabled;
            foreach (MeshRenderer renderer in exposed)
            {
                if (renderer != null) renderer.enabled = sourceVisible && Visible(cold, covered, false);
            }
            foreach (MeshRenderer renderer in sheltered)
            {
                if (renderer != null) renderer.enabled = sourceVisible && Visible(cold, covered, true);
            }
        }

        internal void Destroy()
        {
            foreach (MeshRenderer renderer in exposed.Concat(sheltered))
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                    // Each child's mesh is created by Make and owned by this surface, so it is
                    // destroyed along with the child object. The shared materials are left for
                    // Release.
                    Object.Destroy(renderer.GetComponent<MeshFilter>().sharedMesh);
                    Object.Destroy(renderer.gameObject);
                }
            }
        }

        /// <summary>
        /// Frees the shared materials and texture. The next Build recreates them through
        /// EnsureMaterials.
        /// </summary>
        internal static void Release()
        {
            if (materials != null)
            {
                foreach (Material material in materials) Object.Destroy(material);
            }
            materials = null;
            if (texture != null) Object.Destroy(texture);
            texture = null;
        }
    }
}
