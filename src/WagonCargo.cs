/*
 * Builds the wagon's visible cargo and its collision. Meshes from a vanilla cart's load visuals
 * are rescaled into fixed-size sacks and barrels. These are grouped into seven load-percentage
 * stages and appended to the wagon's Vagon load-visual list. The last stage also gets a lofted
 * canvas cover with a generated weave texture, which is passed to the tarp texture and lashing
 * helpers. Box colliders form the slanted bed floor, and convex cargo hulls use WagonLoadCollision
 * so they don't collide with the wagon's colliders on other rigidbodies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class WagonCargo
    {
        /// <summary>
        /// A cargo prop read from the vanilla cart: its mesh parts, plus eight bounding corners per
        /// part, all in the source object's local space.
        /// </summary>
        private sealed class Model
        {
            internal string Name;
            internal List<MeshPart> Parts = new List<MeshPart>();
            internal List<Vector3> Corners = new List<Vector3>();
        }
        /// <summary>
        /// One renderable piece of a Model; Matrix maps mesh space into the source root's local
        /// space, and PlaceFixed splits it back into position, rotation and scale.
        /// </summary>
        private sealed class MeshPart
        {
            internal Mesh Mesh;
            internal Material[] Materials;
            internal Matrix4x4 Matrix;
        }

        /// <summary>
        /// Returns floor height at lateral offset x, mirrored about the centre line, by linear
        /// interpolation between breakpoints s and heights h. Example: x = 0.25 falls in the first
        /// span, t ≈ 0.496, giving 1.91 + 0.085 × 0.496 ≈ 1.952.
        /// </summary>
        internal static float InteriorFloor(float x)
        {
            x = Mathf.Abs(x);
            float[] s =
            {
                0f, .5044f, 1.0087f, 1.3835f, 1.6927f
            };
            float[] h =
            {
                1.91f, 1.995f, 2.245f, 2.605f, 3.065f
            };
            for (int i = 1; i < s.Length; i++)
            {
                if (x <= s[i])
                    return Mathf.Lerp(h[i - 1], h[i], (x - s[i - 1]) / (s[i] - s[i - 1]));
            }
            // Past the last breakpoint the floor keeps rising at slope 2; x = 2 gives 3.065 +
            // 0.3073 × 2 ≈ 3.680.
            return h[h.Length - 1] + (x - s[s.Length - 1]) * 2f;
        }

        /// <summary>
        /// Clones the cart's "default" and "barrel" visuals into seven new stages, then swaps the
        /// wagon's m_loadVis for the extended list. Any exception destroys the half-built cargo
        /// root and is rethrown, except a failed tarp, which is only logged.
        /// </summary>
        internal static void Build(GameObject wagon, GameObject vanillaCart)
        {
            Vagon vagon = wagon.GetComponent<Vagon>();
            var source = vanillaCart.GetComponent<Vagon>();
            // First throws if no load visual has that name, and Read throws if it has no usable
            // mesh; either aborts the whole build.
            Func<string, Model> read = name => Read(
                source.m_loadVis.First(x => x.m_gameobject != null && x.m_gameobject.name == name).m_gameobject);
            Model sack = read("default");
            Model barrel = read("barrel");
            WagonLashings.Initialize(vanillaCart);

            GameObject cargo = new GameObject("WagonVisibleCargo");
            cargo.transform.SetParent(wagon.transform, false);
            cargo.SetActive(false);
            // A copy, so the original stages stay first and the Vagon keeps its old list until the
            // build succeeds.
            var loadStages = new
                List<Vagon.LoadData>(vagon.m_loadVis);
            // Stage i is registered with m_minPercentage = percentages[i]; index 6 (95%) is the
            // full-load stage that receives the canvas.
            Transform[] stages = new Transform[7];
            float[] percentages =
            {
                1f, 10f, 20f, 40f, 60f, 80f, 95f
            };
            int placedInFixedSlots = 0;
            try
            {
                for (int stageIndex = 0; stageIndex < stages.Length; stageIndex++)
                {
                    GameObject stage = new GameObject(
                        "CargoAt" + percentages[stageIndex] + "Percent");
                    stage.transform.SetParent(cargo.transform, false);
                    stage.SetActive(false);
                    stages[stageIndex] = stage.transform;
                    loadStages.Add(new Vagon.LoadData()
                    {
                        m_gameobject = stage,
                        m_minPercentage = percentages[stageIndex]
                    });
                }
                foreach (CargoLayout.Item item in CargoLayout.Items)
                {
                    // Kind codes starting with 'C' use the sack model; any other code uses the
                    // barrel.
                    Model model = item.Kind[0] == 'C' ? sack : barrel;
                    if (model == null)
                        continue;
                    // item.Stage indexes stages directly, so it must be 0 to 6.
                    PlaceFixed(model, stages[item.Stage], item);
                    placedInFixedSlots++;
                }
                WagonCollision.BuildCargo(stages);
                try
                {
                    BuildTarp(stages[6]);
                }
                catch (Exception ex)
                {
                    HaldorWagonPlugin.Log.LogWarning(
                        "Canvas unavailable; cargo retained: " + ex.Message);
                }
                // Assigned only after every stage exists, so an earlier failure leaves the wagon's
                // original load visuals untouched.
                vagon.m_loadVis = loadStages;
                cargo.SetActive(true);
                HaldorWagonPlugin.Log.LogDebug(
                    "Cargo ready: " + placedInFixedSlots + " fixed-size props; full-load cover stage is " +
                    percentages[6] + "% (31-32 occupied slots). See canvas log for construction status.");
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(cargo);
                throw;
            }
        }
        /// <summary>
        /// Places one prop: a parent with the layout position and rotation, a scaled
        /// "FixedDimensions" child, and one child per mesh part. The scale stretches the model's
        /// combined bounds to CargoLayout.Size(item.Kind) per axis, so bounds 0.8 wide and a target
        /// of 0.6 give scale.x = 0.75.
        /// </summary>
        private static void PlaceFixed(Model model, Transform stage, CargoLayout.Item item)
        {
            // Starting at the first corner with zero size grows the box around real corners only,
            // not the origin.
            Bounds b = new Bounds(model.Corners[0], Vector3.zero);
            foreach (Vector3 corner in model.Corners) b.Encapsulate(corner);
            Vector3 target = CargoLayout.Size(item.Kind), scale = new Vector3(
                target.x / b.size.x, target.y / b.size.y, target.z / b.size.z);
            GameObject parent = new GameObject(item.Kind + "_Cargo");
            parent.transform.SetParent(stage, false);
            parent.transform.localPosition = item.Position;
            parent.transform.localRotation = Quaternion.Euler(item.Angles);
            Transform visual = new GameObject("FixedDimensions").transform;
            visual.SetParent(parent.transform, false);
            visual.localScale = scale;
            foreach (MeshPart part in model.Parts)
            {
                GameObject child = new GameObject("Mesh");
                child.transform.SetParent(visual, false);
                // Subtracting the bounds centre puts the model's middle on the pivot; the offset
                // is in unscaled model units and scales with the mesh.
                child.transform.localPosition = (Vector3)part.Matrix.GetColumn(3) - b.center;
                // Rotation comes from the matrix's z and y columns, and scale from the column
                // lengths. This reproduces the part's transform as long as the matrix has no
                // shear.
                child.transform.localRotation = Quaternion.LookRotation(
                    part.Matrix.GetColumn(2), part.Matrix.GetColumn(1));
                child.transform.localScale = new Vector3(
                    part.Matrix.GetColumn(0).magnitude, part.Matrix.GetColumn(1).magnitude,
                    part.Matrix.GetColumn(2).magnitude);
                child.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = part.Materials;
            }
        }
        /// <summary>
        /// Makes a rope as a LineRenderer with points in the parent's local space, so it moves with
        /// the parent; three corner and cap vertices round its bends and ends.
        /// </summary>
        private static void Rope(Transform parent, string name, IEnumerable<Vector3> points,
            Material material, float width)
        {
            GameObject lashing = new GameObject(name);
            lashing.transform.SetParent(parent, false);
            LineRenderer rope = lashing.AddComponent<LineRenderer>();
            rope.useWorldSpace = false; rope.sharedMaterial = material;
            rope.startWidth = rope.endWidth = width;
            rope.numCornerVertices = 3; rope.numCapVertices = 3;
            Vector3[] path = points.ToArray();
            rope.positionCount = path.Length; rope.SetPositions(path);
        }
        /// <summary>
        /// Collects every mesh/renderer pair under source, inactive ones included, recording each
        /// part's matrix relative to source and its eight bound corners in that space.
        /// </summary>
        private static Model Read(GameObject source)
        {
            Model model = new Model { Name = source.name };
            foreach (MeshFilter filter in source.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                if (filter.sharedMesh == null || renderer == null) continue;
                // World-to-source times local-to-world maps mesh space into source space
                // regardless of where the cart sits in the world.
                Matrix4x4 matrix = source.transform.worldToLocalMatrix
                    * filter.transform.localToWorldMatrix;
                model.Parts.Add(new MeshPart
                {
                    Mesh = filter.sharedMesh,
                    Materials = renderer.sharedMaterials,
                    Matrix = matrix
                });
                Bounds b = filter.sharedMesh.bounds;
                for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                for (int z = -1; z <= 1; z += 2)
                    model.Corners.Add(matrix.MultiplyPoint3x4(b.center + Vector3.Scale(
                        b.extents, new Vector3(x, y, z))));
            }
            // A source with no usable parts throws, so PlaceFixed never indexes an empty corner
            // list.
            if (model.Corners.Count == 0) throw new Exception(
                "No mesh for cargo " + source.name);
            return model;
        }

        /// <summary>
        /// A single continuous, double-sided mesh lofted over the full-load cargo.
        /// </summary>
        private static void BuildTarp(Transform parent)
        {
            // The grid is 49 × 25 vertices (1225): u runs along the wagon and v across it.
            // CoverHeights is read with the same index, so it needs at least 1225 entries.
            const int uSeg = 48, vSeg = 24;
            Vector3[] vertices = new Vector3[(uSeg + 1) * (vSeg + 1)];
            Vector2[] uvs = new Vector2[vertices.Length];
            List<int> triangles = new List<int>();
            for (int u = 0; u <= uSeg; u++)
            {
                float along = u / (float)uSeg;
                for (int v = 0; v <= vSeg; v++)
                {
                    float width = v / (float)vSeg;
                    float x = Mathf.Lerp(-1.62f, 1.62f, width);
                    float z = Mathf.Lerp(-1.73f, 2.86f, along);
                    float y = CargoLayout.CoverHeights[u * (vSeg + 1) + v];
                    int index = u * (vSeg + 1) + v; vertices[index] = new Vector3(x, y, z);
                    // UVs repeat twice across and four times along; with the material's 8 × 8
                    // tiling, the weave shows 16 times across and 32 times along.
                    uvs[index] = new Vector2(width * 2f, along * 4f);
                    if (v >= vSeg || u >= uSeg) continue;
                    // next is the same v in the following u row; u = 1, v = 0 gives index 25 and
                    // next 50.
                    int next = index + vSeg + 1;
                    // Each quad gets two triangles plus the same two reversed, making the sheet
                    // visible from both sides: 48 × 24 quads × 4 triangles gives 13,824 indices.
                    triangles.AddRange(new[]
                    {
                        index, next, index + 1,
                        index + 1, next, next + 1,
                        index + 1, next, index,
                        next + 1, next, index + 1
                    });
                }
            }
            Mesh mesh = new Mesh { name = "LoxWagon_TensionedCanvas" };
            mesh.vertices = vertices; mesh.uv = uvs; mesh.triangles = triangles.ToArray();
            // Normals come from central differences, clamped to one-sided differences at the
            // edges. Cross(forward, across) points to +y for a flat sheet with u along +z and v
            // along +x. Reversed faces share these normals.
            Vector3[] normals = new Vector3[vertices.Length];
            for (int u = 0; u <= uSeg; u++) for (int v = 0; v <= vSeg; v++)
            {
                int index = u * (vSeg + 1) + v;
                Vector3 across = vertices[u * (vSeg + 1) + Mathf.Min(vSeg, v + 1)]
                    - vertices[u * (vSeg + 1) + Mathf.Max(0, v - 1)];
                Vector3 forward = vertices[Mathf.Min(uSeg, u + 1) * (vSeg + 1) + v]
                    - vertices[Mathf.Max(0, u - 1) * (vSeg + 1) + v];
                normals[index] = Vector3.Cross(forward, across).normalized;
            }
            mesh.normals = normals; mesh.RecalculateBounds();
            // If neither shader exists, the exception reaches Build's catch around BuildTarp, and
            // only the cover is lost.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null) throw new Exception("No supported canvas shader");
            Material material = new Material(shader) { name = "LoxWagon_WhiteCanvas" };
            material.color = new Color(.97f, .97f, .95f, 1f);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0f);
            Texture2D weave = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { name = "LoxWagon_CanvasWeave", wrapMode = TextureWrapMode.Repeat };
            Color[] colors = new Color[32 * 32];
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
            {
                // A 0.025 checker step plus a small sine ripple keeps every value between 0.925
                // and 0.98, so the tint stays near white.
                float value = .94f + .025f * ((x + y) % 2)
                    + .015f * Mathf.Sin(x * 1.7f + y * 2.3f);
                colors[y * 32 + x] = new Color(value, value, value, 1f);
            }
            weave.SetPixels(colors); weave.Apply();
            material.mainTexture = weave; material.mainTextureScale = new Vector2(8, 8);
            GameObject canvas = new GameObject("FullLoadCanvas");
            canvas.transform.SetParent(parent, false);
            canvas.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = canvas.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            WagonTarpTexture.Add(parent.root.gameObject, renderer);
            // Lashings are fitted to the finished cover vertices and normals.
            WagonLashings.Build(parent, vertices, normals);
            HaldorWagonPlugin.Log.LogDebug("White canvas mesh ready: " + vertices.Length +
                " vertices; shader=" + shader.name + "; stage=" + parent.name);
        }
    }

    /// <summary>
    /// On enable, turns off contacts between its collider and every non-trigger collider under the
    /// owning ArticulatedChassis that sits on a different rigidbody.
    /// </summary>
    public sealed class WagonLoadCollision : MonoBehaviour
    {
        /// <summary>
        /// Runs on each enable, so a hull in an inactive stage is set up once the stage is shown;
        /// returns if the collider or chassis is missing.
        /// </summary>
        private void OnEnable()
        {
            Collider cargo = GetComponent<Collider>();
            ArticulatedChassis owner = GetComponentInParent<ArticulatedChassis>();
            if (cargo == null || owner == null) return;
            foreach (Collider wagon in owner.GetComponentsInChildren<Collider>(true))
            {
                if (wagon != cargo && !wagon.isTrigger &&
                    wagon.attachedRigidbody != cargo.attachedRigidbody)
                    Physics.IgnoreCollision(cargo, wagon, true);
            }
        }
    }

    internal static class WagonCollision
    {
        /// <summary>
        /// Lays four slanted boxes per side along the bed profile. Each spans one pair of
        /// neighbouring inboard/height points and runs 5.2 units lengthwise around z = 0.6.
        /// </summary>
        internal static void BuildBed(GameObject wagon)
        {
            float[] inboard = { 0f, .504315f, 1.008629f, 1.38346f, 1.692595f };
            float[] height = { 1.888802f, 1.970892f, 2.21477f, 2.569429f, 3.018836f };
            foreach (int side in new[] { -1, 1 })
                for (int i = 0; i < 4; i++)
                {
                    GameObject segment = new GameObject("BedCollision" + side + "_" + i)
                    { layer = wagon.layer };
                    segment.transform.SetParent(wagon.transform, false);
                    // For i = 0: rise ≈ 0.0821, inward ≈ 0.5043, length ≈ 0.511, tilt ≈ 9.2°.
                    float rise = height[i + 1] - height[i];
                    float inward = inboard[i + 1] - inboard[i];
                    float length = Mathf.Sqrt(rise * rise + inward * inward);
                    // Unit normal of the segment's top face, pointing up and toward the centre
                    // line on either side.
                    Vector3 normal = new Vector3(-side * rise / length, inward / length, 0f);
                    // Centred on the segment midpoint, then pushed 0.042 against the normal so the
                    // 0.09-thick box lies just below the profile line.
                    segment.transform.localPosition = new Vector3(side
                        * (inboard[i] + inboard[i + 1]) * .5f,
                        (height[i] + height[i + 1]) * .5f, 0.6f) - normal * .042f;
                    // Tilt about z is mirrored by side, so each box rises toward the outer wall.
                    segment.transform.localRotation = Quaternion.Euler(0f, 0f,
                        side * Mathf.Atan2(rise, inward) * Mathf.Rad2Deg);
                    // The extra 0.01 overlaps neighbouring segments at their joints.
                    segment.AddComponent<BoxCollider>().size =
                        new Vector3(length + .01f, .09f, 5.2f);
                }
        }
        internal static void Hull(Transform parent, string name,
            Vector3[] vertices, int[] triangles)
        {
            GameObject hull = new GameObject(name)
            { layer = parent.root.gameObject.layer };
            hull.transform.SetParent(parent, false);
            Mesh mesh = new Mesh { name = name };
            mesh.vertices = vertices; mesh.triangles = triangles;
            mesh.RecalculateBounds();
            MeshCollider collider = hull.AddComponent<MeshCollider>();
            collider.sharedMesh = mesh; collider.convex = true;
            // Added after the collider so that OnEnable, which runs at once on an active object,
            // finds it.
            hull.AddComponent<WagonLoadCollision>();
        }

        internal static void BuildCargo(Transform[] stages)
        {
            CargoCollisionData.Build(stages);
        }
    }

}
