/*
 * Builds the materials and primitive geometry for a living space parented under a wagon object.
 * The constructor looks up game prefabs by name through Find and derives wood, iron and leather
 * materials from their surface materials. It also takes crate and barrel visuals from a cart's
 * Vagon load list and initializes WagonLashings. Tube and Fit then create objects under Root,
 * defaulting to the derived wood material. The static helpers New, Mesh and Render assemble the
 * game objects, meshes and renderers those calls need.
 */
using System; using System.Collections.Generic; using System.Linq; using UnityEngine; using UnityEngine.Rendering;
namespace HaldorWagonMod
{
    internal sealed class ExpeditionGeometry
    {
        internal readonly Transform Root;
        internal readonly Material Wood, Iron, Leather;
        internal readonly GameObject Crate, Barrel;
        /// <summary>
        /// Takes the renderers chosen by ExpeditionDonors.SelectRenderers, flattens every shared
        /// material slot and keeps only those IsSurface accepts, so callers take the first
        /// qualifying material.
        /// </summary>
        internal static IEnumerable<Material> Materials(GameObject go) { return ExpeditionDonors.SelectRenderers(go).SelectMany(r => r.sharedMaterials).Where(ExpeditionDonors.IsSurface); }
        /// <summary>
        /// Names are tried in order and the first hit wins; each name is checked against ZNetScene
        /// prefabs, then ObjectDB item prefabs, then every loaded GameObject. Returns null when
        /// nothing matches.
        /// </summary>
        internal static GameObject Find(params string[] names)
        {
            foreach (string name in names)
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (go == null && ObjectDB.instance != null) { go = ObjectDB.instance.GetItemPrefab(name); }
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so this
                // last resort scans everything in memory for an exact name match.
                if (go == null) { go = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => o.name == name); }
                if (go != null) { return go; }
            }
            return null;
        }
        /// <summary>
        /// Works on a copy so the game's shared material keeps its colour; a shader without _Color
        /// yields an untinted copy.
        /// </summary>
        private static Material Tint(Material source, Color color, string name)
        {
            Material material = new Material(source) { name = name };
            if (material.HasProperty("_Color")) { material.SetColor("_Color", color); }
            return material;
        }
        internal ExpeditionGeometry(GameObject wagon, GameObject cart)
        {
            // Derive materials from real game materials.
            Root = New(wagon.transform, "ExpeditionLivingSpace").transform;
            GameObject woodPrefab = Find("wood_pole_log", "wood_pole_log_4", "wood_beam");
            Material wood = woodPrefab != null ? Materials(woodPrefab).FirstOrDefault() : null;
            // First throws if the wagon visual has no surface material, so construction fails
            // rather than continuing without wood.
            if (wood == null) { wood = Materials(wagon.transform.Find("HaldorWagonVisual").gameObject).First(); }
            Wood = new Material(wood) { name = "Expedition_NativeWood" };
            GameObject ironPrefab = Find("Iron", "IronNails");
            // A missing prefab, or one with no surface material, falls back to the wood copy,
            // which is then tinted dark as ironwork.
            Iron = Tint(ironPrefab != null ? Materials(ironPrefab).FirstOrDefault() ?? Wood : Wood, new Color(0.25f, 0.24f, 0.21f), "Expedition_Ironwork");
            GameObject leatherPrefab = Find("LeatherScraps", "DeerHide", "LoxPelt");
            Leather = Tint(leatherPrefab != null ? Materials(leatherPrefab).FirstOrDefault() ?? Wood : Wood, new Color(0.55f, 0.43f, 0.29f), "Expedition_Leather");
            // Vagon keeps the exact loaded/unloaded cargo presenter prefabs.
            List<Vagon.LoadData> loads = cart.GetComponent<Vagon>().m_loadVis;
            // First throws InvalidOperationException when no load entry has a game object named
            // exactly "default" or "barrel".
            Crate = loads.First(l => l.m_gameobject != null && l.m_gameobject.name == "default").m_gameobject;
            Barrel = loads.First(l => l.m_gameobject != null && l.m_gameobject.name == "barrel").m_gameobject;
            WagonLashings.Initialize(cart);
            // Logs the source material found, not the renamed copy held in Wood.
            HaldorWagonPlugin.Log.LogDebug("Nomad frame material=" + wood.name + " shader=" + wood.shader.name);
        }
        internal static GameObject New(Transform parent, string name)
        { GameObject go = new GameObject(name) { layer = parent.gameObject.layer }; go.transform.SetParent(parent, false); return go; }
        internal static Mesh Mesh(string name, List<Vector3> vertices, List<Vector2> uv, List<int> triangles, List<Vector3> normals = null)
        {
            Mesh mesh = new Mesh { name = name };
            // The default 16-bit index format cannot address more than 65535 vertices, so larger
            // meshes switch to 32-bit indices.
            if (vertices.Count > 65535) { mesh.indexFormat = IndexFormat.UInt32; }
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0); mesh.colors = Enumerable.Repeat(Color.white, vertices.Count).ToArray();
            if (normals == null) { mesh.RecalculateNormals(); } else { mesh.SetNormals(normals); }
            mesh.RecalculateTangents(); mesh.RecalculateBounds(); return mesh;
        }
        internal static GameObject Render(Transform parent, string name, Mesh mesh, Material material)
        { GameObject go = New(parent, name); go.AddComponent<MeshFilter>().sharedMesh = mesh; MeshRenderer renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.TwoSided; return go; }
        /// <summary>
        /// Sweeps a ring of sides+1 vertices around each path point; the duplicated seam vertex
        /// lets u run from 0 to 1, and v is the distance travelled along the path.
        /// </summary>
        internal GameObject Tube(string name, Vector3[] path, float radius, bool solid = false, Material material = null, Transform parent = null)
        {
            const int sides = 10; List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>(); List<Vector2> uv = new List<Vector2>(); List<int> triangles = new List<int>();
            float length = 0f;
            for (int i = 0; i < path.Length; i++)
            {
                if (i > 0) { length += Vector3.Distance(path[i - 1], path[i]); }
                // The tangent is a central difference, falling back to a one-sided difference at
                // either end of the path.
                Vector3 tangent = (path[Mathf.Min(i + 1, path.Length - 1)] - path[Mathf.Max(0, i - 1)]).normalized;
                // When the tangent is nearly parallel to forward, the cross product is near zero,
                // so up is used instead. For example, tangent (0,0,1) gives a zero cross with
                // forward and takes the up branch.
                Vector3 normal = Vector3.Cross(tangent, Vector3.forward).normalized; if (normal.sqrMagnitude < 0.1f) { normal = Vector3.Cross(tangent, Vector3.up).normalized; }
                Vector3 binormal = Vector3.Cross(tangent, normal);
                for (int side = 0; side <= sides; side++)
                {
                    float angle = side * 2 * Mathf.PI / sides; Vector3 direction = normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle);
                    vertices.Add(path[i] + direction * radius); normals.Add(direction); uv.Add(new Vector2(side / (float)sides, length));
                    if (i > 0 && side < sides)
                    {
                        // c is this ring's vertex and p the same side on the previous ring. With
                        // 10 sides, i=1 and side=0 give c=11 and p=0.
                        int c = i * (sides + 1) + side, p = c - sides - 1;
                        triangles.AddRange(new[] { p, c, p + 1, p + 1, c, c + 1 });
                    }
                }
            }
            // Each end is closed by a fan from the ring's first vertex; with 10 sides, side runs
            // 1..8, giving 8 triangles over vertices 0..9. The start cap's winding is reversed so
            // both caps face outward.
            for (int end = 0; end < 2; end++)
            {
                for (int side = 1; side < sides - 1; side++)
                {
                    int offset = end * (path.Length - 1) * (sides + 1);
                    if (end == 0) { triangles.AddRange(new[] { offset, offset + side + 1, offset + side }); }
                    else { triangles.AddRange(new[] { offset, offset + side, offset + side + 1 }); }
                }
            }
            GameObject go = Render(parent ?? Root, name, Mesh(name, vertices, uv, triangles, normals), material ?? Wood);
            if (solid)
            {
                for (int i = 1; i < path.Length; i++)
                {
                    // Each segment gets its own capsule at the midpoint, rotated so local up
                    // follows the segment, matching capsule direction 1 (the Y axis).
                    GameObject segment = New(go.transform, "Contact" + i); segment.transform.localPosition = (path[i] + path[i - 1]) * .5f; segment.transform.localRotation = Quaternion.FromToRotation(Vector3.up, path[i] - path[i - 1]);
                    // Capsule height includes its rounded ends, so adding 2*radius makes the
                    // straight part span the whole segment.
                    CapsuleCollider capsule = segment.AddComponent<CapsuleCollider>(); capsule.radius = radius; capsule.height = Vector3.Distance(path[i], path[i - 1]) + 2 * radius; capsule.direction = 1;
                }
            }
            return go;
        }
        internal static GameObject ItemVisual(GameObject prefab)
        {
            if (prefab == null) { return null; }
            // Uses the prefab's "attach" child when it has one, otherwise the prefab itself.
            Transform attach = prefab.transform.Find("attach");
            return attach != null ? attach.gameObject : prefab;
        }
        internal GameObject Fit(string name, GameObject source, Vector3 center, Vector3 size, Vector3 angles, bool solid, int longAxis = -1, int thinAxis = -1)
        {
            string reason;
            // Fit turns a failed TryCopy into an exception carrying TryCopy's reason, so callers
            // never receive null.
            GameObject fitted = ExpeditionDonors.TryCopy(Root, name, source, center, size, angles, solid, out reason, true, longAxis, thinAxis);
            if (fitted == null) { throw new InvalidOperationException("Cannot copy native " + name + ": " + reason); }
            return fitted;
        }
        internal static void Unpainted(GameObject shield)
        {
            foreach (var renderer in shield.GetComponentsInChildren<Renderer>(true))
            {
                // Reading the existing block first keeps other per-renderer overrides; the block
                // sets _Style to 0 without editing shared materials, and the true flag on
                // GetComponentsInChildren includes inactive children.
                MaterialPropertyBlock b = new MaterialPropertyBlock(); renderer.GetPropertyBlock(b); b.SetInt("_Style", 0); renderer.SetPropertyBlock(b);
            }
        }
    }
}
