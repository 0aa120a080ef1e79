/*
 * Builds a hanging banner from a source object's mesh and makes it sway. Build reads the source
 * triangles and turns them so the larger horizontal extent lies along x. It then samples texture
 * alpha along rows from the top down to find where solid cloth begins, and clips the mesh at that
 * height. The rest is scaled into the requested box and rendered under the parent, and vertices
 * near the new top edge are blended toward the native top edge's averaged UV2 and color.
 * NomadBannerGravity then bends every vertex each frame along a smoothed down direction that leans
 * against the parent's acceleration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class NomadBanner
    {
        /// <summary>
        /// A 256x256 CPU copy of a material's main texture, kept with its tiling, offset and alpha
        /// cutoff so alpha can be looked up at mesh UVs.
        /// </summary>
        private sealed class Mask
        {
            internal Color[] Pixels;
            internal Vector2 Scale;
            internal Vector2 Offset;
            internal float Cutoff;
            internal float Alpha(Vector2 uv)
            {
                // Tiling is applied first, then Repeat wraps into 0..1, so tiled or negative UVs
                // still hit the texture; e.g. uv (1.25, -0.1) with scale 1 and offset 0 becomes
                // (0.25, 0.9), which is pixel x 64, y 230.
                uv = Vector2.Scale(uv, Scale) + Offset;
                int x = Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(uv.x, 1f) * 256f), 0, 255), y = Mathf.Clamp(Mathf.FloorToInt(Mathf.Repeat(uv.y, 1f) * 256f), 0, 255);
                // Pixels are stored row by row, 256 per row.
                return Pixels[y * 256 + x].a;
            }
        }

        /// <summary>
        /// Returns null when there is no main texture, and callers treat null as fully opaque. Any
        /// texture size is blitted into a temporary 256x256 target and read back with ReadPixels,
        /// so its source need not be CPU-readable.
        /// </summary>
        private static Mask ReadMask(Material material)
        {
            if (!material.HasProperty("_MainTex") || material.mainTexture == null) return null;
            RenderTexture previous = RenderTexture.active, target = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
            Texture2D readable = null;
            try
            {
                Graphics.Blit(material.mainTexture, target);
                RenderTexture.active = target;
                readable = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, 256, 256), 0, 0);
                readable.Apply(false, false);
                // Without a _Cutoff property the cutoff defaults to 0.5.
                return new Mask { Pixels = readable.GetPixels(), Scale = material.mainTextureScale, Offset = material.mainTextureOffset, Cutoff = material.HasProperty("_Cutoff") ? material.GetFloat("_Cutoff") : .5f };
            }
            finally
            {
                // Runs even if Blit or ReadPixels throws, restoring the previous active target and
                // freeing the temporaries; GetPixels has already copied the data out.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                if (readable != null) UnityEngine.Object.DestroyImmediate(readable);
            }
        }

        /// <summary>
        /// When the mesh is deeper in z than wide in x, it is rotated 90 degrees about y, so (x, y,
        /// z) becomes (z, y, -x) for positions, normals and tangent xyz, with tangent w kept.
        /// Otherwise the same list comes back.
        /// </summary>
        internal static List<NomadTriangle> Orient(List<NomadTriangle> triangles)
        {
            Bounds bounds = NomadNativeMesh.Bounds(triangles);
            if (bounds.size.x >= bounds.size.z) return triangles;
            Func<Vector3, Vector3> turn = v => new Vector3(v.z, v.y, -v.x);
            Func<NomadVertex, NomadVertex> rotate = v => { v.Position = turn(v.Position); v.Normal = turn(v.Normal); Vector3 tan = turn(new Vector3(v.Tangent.x, v.Tangent.y, v.Tangent.z)); v.Tangent = new Vector4(tan.x, tan.y, tan.z, v.Tangent.w); return v; };
            return triangles.Select(t => new NomadTriangle { A = rotate(t.A), B = rotate(t.B), C = rotate(t.C), Material = t.Material }).ToList();
        }

        /// <summary>
        /// Walks down from the top in steps of 1/128 of the height, for at most 48 rows (the top
        /// 37.5%). Each row takes 40 evenly spaced x samples inside the middle 95% of the width. It
        /// returns the third of three consecutive rows with at least 39 opaque samples; e.g. if
        /// steps 5, 6 and 7 qualify, it returns max.y - size.y*7/128. Otherwise it falls back to
        /// 12% below the top.
        /// </summary>
        internal static float FindBodyTop(List<NomadTriangle> triangles, Bounds bounds, Func<NomadTriangle, Vector2, bool> opaqueAt)
        {
            int streak = 0;
            for (int step = 1; step <= 48; ++step)
            {
                float y = bounds.max.y - bounds.size.y * step / 128f; int opaqueSamples = 0;
                for (int sample = 0; sample < 40; ++sample)
                {
                    float x = Mathf.Lerp(bounds.min.x, bounds.max.x, .025f + .95f * (sample + .5f) / 40f); bool opaque = false;
                    foreach (NomadTriangle triangle in triangles)
                    {
                        // Barycentric weights in the xy plane only. Triangles that are degenerate
                        // in xy are skipped, and the -1e-4 tolerance keeps points on shared edges
                        // inside.
                        Vector3 a = triangle.A.Position, b = triangle.B.Position, c = triangle.C.Position; float denom = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                        if (Mathf.Abs(denom) < 1e-9f) continue; float wa = ((b.y - c.y) * (x - c.x) + (c.x - b.x) * (y - c.y)) / denom, wb = ((c.y - a.y) * (x - c.x) + (a.x - c.x) * (y - c.y)) / denom, wc = 1f - wa - wb;
                        if (wa < -1e-4f || wb < -1e-4f || wc < -1e-4f) continue; Vector2 uv = triangle.A.UV * wa + triangle.B.UV * wb + triangle.C.UV * wc;
                        if (opaqueAt(triangle, uv)) { opaque = true; break; }
                    }
                    if (opaque) ++opaqueSamples;
                }
                // A single row with gaps resets the streak.
                streak = opaqueSamples >= 39 ? streak + 1 : 0;
                if (streak >= 3) return y;
            }
            return bounds.max.y - bounds.size.y * .12f;
        }

        /// <summary>
        /// Reads one mask per distinct material. When a read throws or returns null, that material
        /// counts as opaque everywhere, so the scan follows the mesh outline. The threshold is the
        /// higher of 0.5 and the material cutoff.
        /// </summary>
        private static float BodyTop(List<NomadTriangle> triangles, Bounds bounds)
        {
            Dictionary<Material, Mask> masks = new Dictionary<Material, Mask>();
            foreach (Material material in triangles.Select(t => t.Material).Distinct()) try { masks[material] = ReadMask(material); } catch (Exception exception) { masks[material] = null; HaldorWagonPlugin.Log.LogWarning("Nomad banner alpha read failed; using mesh edge: " + exception.Message); }
            return FindBodyTop(triangles, bounds, (t, uv) => masks[t.Material] == null || masks[t.Material].Alpha(uv) >= Mathf.Max(.5f, masks[t.Material].Cutoff));
        }

        /// <summary>
        /// Returns the banner, or null with reason set to the exception message after any partly
        /// built banner is destroyed. top is a local position for the cloth's top edge, and size.x
        /// by size.y is the box it must fit.
        /// </summary>
        internal static GameObject Build(Transform parent, GameObject source, Vector3 top, Vector3 size, out string reason)
        {
            reason = null; GameObject banner = null;
            try
            {
                List<NomadTriangle> oriented = Orient(NomadNativeMesh.Read(source, true)); Bounds bounds = NomadNativeMesh.Bounds(oriented); if (oriented.Count == 0 || bounds.size.x < .01f || bounds.size.y < .01f) throw new InvalidOperationException("native banner cloth unavailable");
                // The uniform scale fits both limits; e.g. size (1, 2) with cloth (2, 2) gives
                // min(0.5, 1) = 0.5. depth is the cloth's scaled width.
                float bodyTop = BodyTop(oriented, bounds); List<NomadTriangle> clothOnly = NomadNativeMesh.ClipBelow(oriented, bodyTop); Bounds cloth = NomadNativeMesh.Bounds(clothOnly); float scale = Mathf.Min(size.x / cloth.size.x, size.y / cloth.size.y), depth = cloth.size.x * scale;
                // Vertices are centred in x and z and shifted so the cloth's top sits at y 0 with
                // the body below it. DeformVertex and the pinning below rely on this.
                banner = NomadNativeMesh.Render(parent, source.name, clothOnly, v => new Vector3((v.x - cloth.center.x) * scale, (v.y - cloth.max.y) * scale, (v.z - cloth.center.z) * scale));
                // The -90 degree turn maps local x onto z. The offset puts the cloth's far edge at
                // top.z + size.x/2 whatever its width; e.g. size.x 1 and depth 0.5 span top.z to
                // top.z + 0.5.
                banner.transform.localRotation = Quaternion.Euler(0, -90, 0); banner.transform.localPosition = new Vector3(top.x, top.y, top.z + size.x * .5f - depth * .5f);
                // Top-edge vertices are taken from the unclipped mesh, within 0.5% of its height
                // from the native top.
                Mesh mesh = banner.GetComponent<MeshFilter>().sharedMesh; NomadVertex[] topEdge = oriented.SelectMany(t => t.Vertices).Where(v => v.Position.y >= bounds.max.y - bounds.size.y * .005f).ToArray();
                if (topEdge.Length != 0)
                {
                    Vector2 fixedUv = topEdge.Aggregate(Vector2.zero, (a, v) => a + v.UV2) / topEdge.Length; Color fixedColor = topEdge.Aggregate(new Color(0, 0, 0, 0), (a, v) => a + v.Color) / topEdge.Length; Vector2[] uv2 = mesh.uv2; Color[] colors = mesh.colors; Vector3[] vertices = mesh.vertices;
                    // pinned is 0 at y 0 and reaches 1 at 0.075 below it. For example, a vertex at
                    // -0.03 gets pinned 0.4, so it keeps 60% of the averaged top-edge UV2 and
                    // color.
                    for (int i = 0; i < vertices.Length; ++i) { float pinned = Mathf.Clamp01(-vertices[i].y / .075f); uv2[i] = Vector2.Lerp(fixedUv, uv2[i], pinned); colors[i] = Color.Lerp(fixedColor, colors[i], pinned); } mesh.uv2 = uv2; mesh.colors = colors;
                }
                // The component captures this mesh as its rest shape in Start.
                banner.AddComponent<NomadBannerGravity>();
                HaldorWagonPlugin.Log.LogDebug("Nomad banner " + source.name + ": continuous cloth edge at " + ((bounds.max.y - bodyTop) / bounds.size.y).ToString("P0") + " below native top; gravity enabled"); return banner;
            }
            catch (Exception exception) { if (banner != null) UnityEngine.Object.DestroyImmediate(banner); reason = exception.Message; return null; }
        }
    }

    /// <summary>
    /// Bends the banner mesh every frame so it hangs along a down direction that lags behind the
    /// parent's motion.
    /// </summary>
    [DefaultExecutionOrder(90)]
    public sealed class NomadBannerGravity : MonoBehaviour
    {
        private Mesh mesh; private Vector3[] rest, vertices; private Rigidbody body; private Vector3 lastVelocity, acceleration, direction, directionSpeed, lastPosition; private bool initialized;

        /// <summary>
        /// Keeps rest x and z and drops y, then pushes the vertex -rest.y along down. With down (0,
        /// -1, 0), rest (0.1, -0.5, 0.2) stays put; tilting down swings each vertex in proportion
        /// to its depth, and the y 0 top row never moves.
        /// </summary>
        internal static Vector3 DeformVertex(Vector3 rest, Vector3 down) { return new Vector3(rest.x, 0f, rest.z) + down * -rest.y; }

        /// <summary>
        /// MeshFilter.mesh gives this object its own mesh instance, which OnDestroy frees; rest is
        /// captured once here.
        /// </summary>
        private void Start() { mesh = GetComponent<MeshFilter>().mesh; mesh.MarkDynamic(); rest = mesh.vertices; vertices = new Vector3[rest.Length]; body = GetComponentInParent<Rigidbody>(); }

        private void OnEnable() { initialized = false; }

        private void LateUpdate()
        {
            if (mesh == null) return; float delta = Time.deltaTime; if (delta <= 0f) return;
            // Uses rigidbody point velocity when the body is non-kinematic, otherwise a finite
            // difference of position, or zero on the first frame.
            Vector3 position = transform.position; Vector3 velocity = body != null && !body.isKinematic ? body.GetPointVelocity(position) : initialized ? (position - lastPosition) / delta : Vector3.zero;
            // Resets on the first frame, on frames longer than 0.2 s, or on a jump over 4 units
            // (16 squared), so a teleport cannot fling the cloth.
            if (!initialized || delta > .2f || (position - lastPosition).sqrMagnitude > 16f) { direction = Physics.gravity.normalized; directionSpeed = acceleration = Vector3.zero; lastVelocity = velocity; initialized = true; }
            // Acceleration is clamped to 12 and smoothed exponentially; at delta 1/60 the blend
            // factor is about 0.11.
            acceleration = Vector3.Lerp(acceleration, Vector3.ClampMagnitude((velocity - lastVelocity) / Mathf.Max(.001f, delta), 12f), 1f - Mathf.Exp(-7f * delta));
            // Subtracting 80% of acceleration tilts down against the motion, so the cloth trails.
            // SmoothDamp eases toward it over about 0.22 s with the step capped at 0.1 s, and the
            // result goes to local space because rest vertices are local.
            Vector3 inertialDown = (Physics.gravity - acceleration * .8f).normalized; direction = Vector3.SmoothDamp(direction, inertialDown, ref directionSpeed, .22f, 20f, Mathf.Min(delta, .1f)).normalized; Vector3 local = transform.InverseTransformDirection(direction).normalized;
            for (int i = 0; i < rest.Length; ++i) vertices[i] = DeformVertex(rest[i], local);
            // Normals and tangents follow the bent shape, and the bounds are padded by 0.45 so a
            // swung cloth is not culled.
            mesh.vertices = vertices; mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds(); Bounds bounds = mesh.bounds; bounds.Expand(.45f); mesh.bounds = bounds;
            lastVelocity = velocity; lastPosition = position;
        }

        /// <summary>
        /// Frees the per-instance mesh created in Start.
        /// </summary>
        private void OnDestroy() { if (mesh != null) Destroy(mesh); }
    }
}
