// Stand-in for Valheim's game content (assembly_valheim): the placeholder prefabs that LoxWagon looks up by name,
// built from boxes, rings and plain materials under one inactive holder, shaped where the mod measures them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>Builds triangle meshes from blocks, rings and cylinders; every face winds outward (normal = (b-a)x(c-a)).</summary>
sealed partial class Geo
{
    readonly List<Vector3> pos = new List<Vector3>();
    readonly List<Vector2> tex = new List<Vector2>();
    readonly List<List<int>> subs = new List<List<int>> { new List<int>() };
    int sub;
    Rect uv = new Rect(0, 0, 1, 1);

    /// <summary>Selects the sub-mesh (material slot) and the atlas rectangle that following faces use.</summary>
    public Geo In(int submesh, Rect? atlas = null) { while (subs.Count <= submesh) subs.Add(new List<int>()); sub = submesh; uv = atlas ?? new Rect(0, 0, 1, 1); return this; }

    public Geo Face(Vector3? inside, Vector3[] p, Vector2[] t)
    {
        int b = pos.Count; pos.AddRange(p); tex.AddRange(t.Select(q => new Vector2(uv.x + q.x * uv.width, uv.y + q.y * uv.height)));
        Vector3 c = Vector3.zero; foreach (Vector3 q in p) c += q;
        bool flip = inside.HasValue && Vector3.Dot(Vector3.Cross(p[1] - p[0], p[2] - p[0]), c / p.Length - inside.Value) < 0;
        for (int i = 1; i + 1 < p.Length; i++) subs[sub].AddRange(flip ? new[] { b, b + i + 1, b + i } : new[] { b, b + i, b + i + 1 });
        return this;
    }
    static readonly Vector2[] quadUv = { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
    public Geo Quad(Vector3? inside, Vector3 a, Vector3 b, Vector3 c, Vector3 d) => Face(inside, new[] { a, b, c, d }, quadUv);

    public static Vector3 Corner(Vector3 c, Vector3 hx, Vector3 hy, Vector3 hz, int i) => c + ((i & 1) != 0 ? hx : -hx) + ((i & 2) != 0 ? hy : -hy) + ((i & 4) != 0 ? hz : -hz);
    static readonly int[][] hexFaces = { new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 } };
    /// <summary>A convex six-faced solid from its eight corners (bit 0, 1, 2 select the +x, +y, +z corner).</summary>
    public Geo Hex(Vector3[] k)
    {
        Vector3 inside = Vector3.zero; foreach (Vector3 q in k) inside += q; inside /= 8;
        foreach (int[] f in hexFaces) Quad(inside, k[f[0]], k[f[1]], k[f[2]], k[f[3]]);
        return this;
    }
    /// <summary>A block around <paramref name="c"/> spanned by three half-axis vectors.</summary>
    public Geo Block(Vector3 c, Vector3 hx, Vector3 hy, Vector3 hz) => Hex(Enumerable.Range(0, 8).Select(i => Corner(c, hx, hy, hz, i)).ToArray());
    public Geo Box(Vector3 c, Vector3 size) => Block(c, new Vector3(size.x / 2, 0, 0), new Vector3(0, size.y / 2, 0), new Vector3(0, 0, size.z / 2));
    public Geo Box(float x0, float x1, float y0, float y1, float z0, float z1) => Box(new Vector3(x0 + x1, y0 + y1, z0 + z1) / 2, new Vector3(x1 - x0, y1 - y0, z1 - z0));
    /// <summary>A beam of cross-section w (sideways) by h (upwards) from a to b.</summary>
    public Geo Beam(Vector3 a, Vector3 b, float w, float h)
    {
        Vector3 d = (b - a).normalized, side = Vector3.Cross(Vector3.up, d);
        side = side.sqrMagnitude < 1e-6f ? Vector3.right : side.normalized;
        return Block((a + b) / 2, side * (w / 2), Vector3.Cross(d, side).normalized * (h / 2), (b - a) / 2);
    }
    /// <summary>A point at radius r and angle step k of n around an x-axis through c (angle from +y towards +z).</summary>
    public static Vector3 Around(Vector3 c, float x, float r, int k, int n) { double a = 2 * Math.PI * (k % n) / n; return c + new Vector3(x, r * (float)Math.Cos(a), r * (float)Math.Sin(a)); }
    /// <summary>A wheel rim: a ring of n segments around the x-axis through c.</summary>
    public Geo Ring(Vector3 c, float outer, float inner, float halfWidth, int n)
    {
        for (int k = 0; k < n; k++)
            Hex(Enumerable.Range(0, 8).Select(i => Around(c, (i & 1) != 0 ? halfWidth : -halfWidth, (i & 2) != 0 ? outer : inner, k + ((i & 4) != 0 ? 1 : 0), n)).ToArray());
        return this;
    }
    /// <summary>A closed n-sided cylinder of radius r from a to b; the sides carry u around and v along.</summary>
    public Geo Cylinder(Vector3 a, Vector3 b, float r, int n)
    {
        Vector3 d = (b - a).normalized, e1 = Vector3.Cross(d, Mathf.Abs(d.y) > .9f ? Vector3.right : Vector3.up).normalized, e2 = Vector3.Cross(d, e1);
        Vector3 P(Vector3 o, int k) { double t = 2 * Math.PI * (k % n) / n; return o + (e1 * (float)Math.Cos(t) + e2 * (float)Math.Sin(t)) * r; }
        Vector3 mid = (a + b) / 2; Rect whole = uv;
        for (int k = 0; k < n; k++)
        {
            uv = new Rect(whole.x + whole.width * k / n, whole.y, whole.width / n, whole.height);
            Quad(mid, P(a, k), P(b, k), P(b, k + 1), P(a, k + 1));
        }
        uv = whole;
        Vector2[] disc = Enumerable.Range(0, n).Select(k => new Vector2(.5f + .5f * Mathf.Cos(2 * Mathf.PI * k / n), .5f + .5f * Mathf.Sin(2 * Mathf.PI * k / n))).ToArray();
        Face(mid, Enumerable.Range(0, n).Select(k => P(a, k)).ToArray(), disc);
        return Face(mid, Enumerable.Range(0, n).Select(k => P(b, k)).ToArray(), disc);
    }
    /// <summary>A flat grid of cols by rows cells in the plane spanned by du and dv from corner o (double-sided when asked).</summary>
    public Geo Sheet(Vector3 o, Vector3 du, Vector3 dv, int cols, int rows, bool twoSided = false)
    {
        Rect whole = uv;
        for (int j = 0; j < rows; j++)
            for (int i = 0; i < cols; i++)
            {
                uv = new Rect(whole.x + whole.width * i / cols, whole.y + whole.height * j / rows, whole.width / cols, whole.height / rows);
                Vector3 p = o + du * ((float)i / cols) + dv * ((float)j / rows), u = du / cols, v = dv / rows;
                Face(null, new[] { p, p + v, p + u + v, p + u }, quadUv);
                if (twoSided) Face(null, new[] { p, p + u, p + u + v, p + v }, new[] { quadUv[0], quadUv[3], quadUv[2], quadUv[1] });
            }
        uv = whole;
        return this;
    }
    public Geo Tri(Vector3 a, Vector3 b, Vector3 c) => Face(null, new[] { a, b, c }, new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) });

    /// <summary>The mesh of everything added; a GPU-only mesh (readable false, as most game assets are) keeps only its buffers for scripts.</summary>
    public Mesh Build(string name, bool readable = true)
    {
        var mesh = new Mesh { name = name };
        mesh.SetVertices(pos); mesh.SetUVs(0, tex);
        mesh.subMeshCount = subs.Count;
        for (int i = 0; i < subs.Count; i++) mesh.SetTriangles(subs[i], i);
        mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
        if (!readable) mesh.UploadMeshData(true);
        return mesh;
    }
}

/// <summary>The placeholder prefabs, items and locations of the stand-in game, all under one inactive holder.</summary>
public static partial class Content
{
    public const int LayerCharacter = 9, LayerPiece = 10, LayerTerrain = 11, LayerItem = 12, LayerVehicle = 28;
    /// <summary>The inactive holder: prefabs under it never wake; Instantiate of one gives an active clone.</summary>
    public static GameObject Holder { get; private set; }
    /// <summary>Every network prefab (ZNetScene.m_prefabs) and every item prefab (ObjectDB.m_items).</summary>
    public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>(), Items = new List<GameObject>();
    static readonly Dictionary<string, ItemDrop> drops = new Dictionary<string, ItemDrop>();

    public static void Build()
    {
        if (Holder) return;
        NetworkPrefabs.Clear(); Items.Clear(); drops.Clear();
        Holder = new GameObject("_PlaceholderContent");
        Holder.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Holder);
        BuildItems();
        BuildDonors();
        BuildCart();
        BuildMerchantWagon();
        BuildRam();
        BuildCreatures();
        BuildHammer();
    }

    // ---- materials, textures and small helpers ----
    static Texture2D Tex(string name, int w, int h, Func<float, float, Color> f)
    {
        var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Repeat };
        var px = new Color[w * h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) px[y * w + x] = f((x + .5f) / w, (y + .5f) / h);
        t.SetPixels(px); t.Apply();
        return t;
    }
    /// <summary>Wood with grain running along u, darker seams across v at the given count of boards.</summary>
    static Texture2D Grain(string name, Color c, int boards = 1) => Tex(name, 64, 64, (u, v) =>
    {
        float seam = boards > 1 && Mathf.Repeat(v * boards, 1f) < .06f ? .6f : 1f;
        float g = .8f + .2f * Mathf.PerlinNoise(u * 3f, v * 40f);
        return new Color(c.r * g * seam, c.g * g * seam, c.b * g * seam, 1);
    });
    static Texture2D Plain(string name, Color c, float noise = .1f) => Tex(name, 32, 32, (u, v) => { float g = 1 - noise + noise * Mathf.PerlinNoise(u * 9, v * 9); return new Color(c.r * g, c.g * g, c.b * g, c.a); });
    static Material Mat(string name, string shader, Color color, Texture2D tex = null)
    {
        var m = new Material(Shader.Find(shader)) { name = name };
        m.SetColor("_Color", color);
        m.SetTexture("_MainTex", tex ?? Plain(name + "_d", Color.white, .05f));
        if (shader == "Custom/Piece") { m.SetFloat("_AddSnow", 1f); m.EnableKeyword("_ADDSNOW_ON"); } // pieces take the world's snow on their tops
        return m;
    }
    static Material WoodMat(string name, Color c, int boards = 1) => Mat(name, "Custom/Piece", Color.white, Grain(name + "_d", c, boards));
    static readonly Color WoodBrown = new Color(.55f, .38f, .22f), Dark = new Color(.3f, .22f, .14f), IronGrey = new Color(.35f, .35f, .37f);

    /// <summary>
    /// Each icon here is a flat square of one colour inside a clear margin, 32 by 32 pixels, where
    /// the game gives its items and pieces drawn artwork.
    /// </summary>
    static Sprite Icon(string name, Color c) => Sprite.Create(Tex(name + "_icon", 32, 32, (u, v) => Mathf.Max(Mathf.Abs(u - .5f), Mathf.Abs(v - .5f)) < .4f ? c : new Color(0, 0, 0, 0)), new Rect(0, 0, 32, 32), new Vector2(.5f, .5f));

    /// <summary>A network prefab (with its ZNetView) under the holder.</summary>
    static GameObject Prefab(string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(Holder.transform, false);
        go.AddComponent<ZNetView>(); NetworkPrefabs.Add(go);
        return go;
    }
    static Transform Child(Transform parent, string name, Vector3 at = default, bool active = true)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false); go.transform.localPosition = at; go.SetActive(active);
        return go.transform;
    }
    static MeshRenderer Part(Transform parent, string name, Mesh mesh, params Material[] mats)
    {
        Transform t = Child(parent, name);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = t.gameObject.AddComponent<MeshRenderer>(); r.sharedMaterials = mats;
        return r;
    }
    static BoxCollider Solid(GameObject go, Vector3 center, Vector3 size) { var b = go.AddComponent<BoxCollider>(); b.center = center; b.size = size; return b; }
    static Piece.Requirement[] Req(params (string item, int amount)[] list) =>
        list.Select(r => new Piece.Requirement { m_resItem = drops[r.item], m_amount = r.amount, m_recover = true }).ToArray();
    static Piece MakePiece(GameObject go, string token, string description, Color icon, params (string, int)[] resources)
    {
        var p = go.AddComponent<Piece>();
        p.m_name = token; p.m_description = description; p.m_icon = Icon(go.name, icon); p.m_resources = Req(resources);
        return p;
    }
    /// <summary>Fresh, worn and broken looks of a building piece (WearNTear shows one by health).</summary>
    static WearNTear Wear(GameObject go, float health, Mesh mesh, params Material[] mats)
    {
        var w = go.AddComponent<WearNTear>();
        w.m_health = health;
        Transform fresh = Child(go.transform, "new"), worn = Child(go.transform, "worn", default, false), broken = Child(go.transform, "broken", default, false);
        Part(fresh, go.name, mesh, mats);
        Part(worn, go.name + "_worn", mesh, mats.Select(m => Tinted(m, .8f)).ToArray());
        Part(broken, go.name + "_broken", mesh, mats.Select(m => Tinted(m, .6f)).ToArray());
        w.m_new = fresh.gameObject; w.m_worn = worn.gameObject; w.m_broken = broken.gameObject;
        return w;
    }
    static Material Tinted(Material m, float k) { var t = new Material(m) { name = m.name + (k > .7f ? "_worn" : "_broken") }; Color c = m.GetColor("_Color"); t.SetColor("_Color", new Color(c.r * k, c.g * k, c.b * k, c.a)); return t; }

    // ---- items ----
    static ItemDrop Item(string name, string token, float weight, int stack, Mesh mesh, Material mat, bool attach = false)
    {
        GameObject go = Prefab(name, LayerItem);
        go.AddComponent<Rigidbody>().mass = Mathf.Max(.1f, weight);
        Solid(go, mesh.bounds.center, mesh.bounds.size);
        Part(attach ? Child(go.transform, "attach") : go.transform, name + "_mesh", mesh, mat);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = new ItemDrop.ItemData { m_stack = 1, m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_weight = weight, m_maxStackSize = stack, m_icons = new[] { Icon(name, mat.GetColor("_Color")) } } };
        Items.Add(go); drops[name] = drop;
        return drop;
    }
    static void BuildItems()
    {
        Mesh plank = new Geo().Box(Vector3.zero, new Vector3(.12f, .04f, .8f)).Build("finewood_plank");
        Item("FineWood", "$item_finewood", 1f, 50, plank, WoodMat("finewood", new Color(.8f, .62f, .42f)));
        Item("RoundLog", "$item_roundlog", 2f, 50, new Geo().Cylinder(new Vector3(0, 0, -.5f), new Vector3(0, 0, .5f), .12f, 8).Build("roundlog"), WoodMat("roundlog", Dark));
        Item("Wood", "$item_wood", 2f, 50, new Geo().Cylinder(new Vector3(-.1f, 0, -.45f), new Vector3(-.1f, 0, .45f), .08f, 8).Cylinder(new Vector3(.1f, 0, -.45f), new Vector3(.1f, 0, .45f), .08f, 8)
            .Cylinder(new Vector3(0, .14f, -.45f), new Vector3(0, .14f, .45f), .08f, 8).Build("wood_bundle", false), WoodMat("wood", WoodBrown));
        Item("IronNails", "$item_ironnails", .5f, 100, new Geo().Box(Vector3.zero, new Vector3(.02f, .12f, .02f)).Box(new Vector3(0, .06f, 0), new Vector3(.05f, .01f, .05f)).Build("ironnails"), Mat("ironnails", "Standard", IronGrey));
        Item("BarrelRings", "$item_barrelrings", 1f, 50, new Geo().Ring(Vector3.zero, .3f, .27f, .02f, 16).Build("barrelrings"), Mat("barrelrings", "Standard", IronGrey));
        Item("LoxPelt", "$item_loxpelt", 1f, 50, new Geo().Box(Vector3.zero, new Vector3(.6f, .05f, .4f)).Build("loxpelt"), Mat("loxpelt", "Standard", new Color(.5f, .38f, .26f)));
        Item("LinenThread", "$item_linenthread", .2f, 50, new Geo().Cylinder(new Vector3(0, -.08f, 0), new Vector3(0, .08f, 0), .06f, 8).Build("linenthread"), Mat("linenthread", "Standard", new Color(.85f, .82f, .72f)));
        // The lantern and the shield carry their equipped look under "attach", as equipment does.
        var lanternGlass = Mat("lantern_glass", "Custom/Piece", new Color(1f, .85f, .55f)); lanternGlass.SetColor("_EmissionColor", new Color(1f, .7f, .35f));
        ItemDrop lantern = Item("Lantern", "$item_lantern", 1f, 1, new Geo().In(0).Box(0, .1f, .28f, .32f, 0, .1f).Box(-.08f, -.06f, 0, .28f, -.08f, -.06f).Box(.06f, .08f, 0, .28f, .06f, .08f)
            .Box(-.08f, .08f, 0, .03f, -.08f, .08f).In(1).Box(-.06f, .06f, .03f, .26f, -.06f, .06f).Build("lantern", false), Mat("lantern_iron", "Standard", IronGrey), true);
        MeshRenderer body = lantern.transform.Find("attach/Lantern_mesh").GetComponent<MeshRenderer>();
        body.sharedMaterials = new[] { body.sharedMaterial, lanternGlass };
        Light lamp = Child(lantern.transform.Find("attach"), "Light", new Vector3(0, .15f, 0)).gameObject.AddComponent<Light>();
        lamp.type = LightType.Point; lamp.color = new Color(1f, .78f, .5f); lamp.range = 8f; lamp.intensity = 1.3f; lamp.shadows = LightShadows.Soft;
        lantern.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
        var shieldMat = Mat("shield_wood", "Custom/Piece", Color.white, Grain("shield_wood_d", WoodBrown, 4)); shieldMat.SetFloat("_Style", 0f);
        ItemDrop shield = Item("ShieldWood", "$item_shield_wood", 4f, 1, new Geo().In(0).Cylinder(new Vector3(0, 0, -.02f), new Vector3(0, 0, .02f), .4f, 16)
            .In(1).Cylinder(new Vector3(0, 0, .02f), new Vector3(0, 0, .07f), .09f, 8).Build("shield_wood", false), shieldMat, true);
        MeshRenderer face = shield.transform.Find("attach/ShieldWood_mesh").GetComponent<MeshRenderer>();
        face.sharedMaterials = new[] { shieldMat, Mat("shield_boss", "Standard", IronGrey) };
        shield.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
    }
}
