// Stand-in for Valheim's building pieces and furniture (assembly_valheim): the placeholder donors whose meshes,
// materials and textures the Nomad Wagon measures (workbench, chest, map tables, banners, rugs, wood, spice rack).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class Content
{
    static GameObject BuildingPiece(string name, string token, Color icon, float health, Mesh mesh, Material[] mats, params (string, int)[] resources)
    {
        GameObject go = Prefab(name, LayerPiece);
        MakePiece(go, token, "", icon, resources);
        Wear(go, health, mesh, mats);
        Solid(go, mesh.bounds.center, mesh.bounds.size);
        return go;
    }
    static Geo Legs(Geo g, float x, float z, float h, float t) { foreach (int i in new[] { 0, 1, 2, 3 }) g.Box(new Vector3((i & 1) == 0 ? -x : x, h / 2, (i & 2) == 0 ? -z : z), new Vector3(t, h, t)); return g; }
    /// <summary>A hide with a ragged oval outline in the alpha channel (fur, or sparse tips).</summary>
    static Texture2D Hide(string name, Color c, bool tips) => Tex(name, 64, 64, (u, v) =>
    {
        float d = Mathf.Pow((u - .5f) / .46f, 2) + Mathf.Pow((v - .5f) / .44f, 2), n = Mathf.PerlinNoise(u * 14, v * 14);
        bool inside = d < 1f - .15f * n && (!tips || Mathf.PerlinNoise(u * 31 + 5, v * 31) > .5f);
        float g = .8f + .25f * n;
        return new Color(c.r * g, c.g * g, c.b * g, inside ? 1 : 0);
    });
    static Material Rug(string name, Color c, bool tips)
    {
        Material m = Mat(name, "Custom/Rug", Color.white, Hide(name + "_d", c, tips));
        m.SetFloat("_Cutoff", .45f); m.SetTexture("_BumpMap", Plain(name + "_n", new Color(.5f, .5f, 1f), .2f));
        return m;
    }

    static void BuildDonors()
    {
        // Workbench: its top is the largest upward face above half height; tools hang on the back board.
        Material bench = WoodMat("workbench_wood", WoodBrown, 4), iron = Mat("workbench_iron", "Standard", IronGrey);
        Mesh wb = Legs(new Geo(), .72f, .34f, .9f, .08f).Box(-.8f, .8f, .9f, .98f, -.4f, .4f).Box(-.8f, .8f, .98f, 1.7f, -.4f, -.34f)
            .In(1).Box(-.5f, -.44f, 1.15f, 1.55f, -.34f, -.3f).Box(.15f, .55f, 1.4f, 1.46f, -.34f, -.3f).Build("workbench", false);
        GameObject workbench = BuildingPiece("piece_workbench", "$piece_workbench", WoodBrown, 1000, wb, new[] { bench, iron }, ("Wood", 10));
        workbench.GetComponent<WearNTear>().m_snow = Part(workbench.transform, "snow", new Geo().Box(-.8f, .8f, .98f, 1.0f, -.4f, .4f).Build("workbench_snow"), Mat("workbench_snow", "Custom/Piece", Color.white));
        var station = workbench.AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench"; station.m_icon = workbench.GetComponent<Piece>().m_icon;
        station.m_discoverRange = 4; station.m_rangeBuild = 20; station.m_extraRangePerLevel = 4; station.m_craftRequireRoof = true;
        station.m_showBasicRecipies = true; station.m_useDistance = 2; station.m_hasCraftTab = true; station.m_canRepair = true;
        station.m_roofCheckPoint = Child(workbench.transform, "roof", new Vector3(0, 1.8f, 0)); station.m_connectionPoint = Child(workbench.transform, "connection", new Vector3(0, 1.2f, -.4f));
        Transform baseArea = Child(workbench.transform, "PlayerBase");
        var sphere = baseArea.gameObject.AddComponent<SphereCollider>(); sphere.isTrigger = true; sphere.radius = 20;
        baseArea.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        station.m_effectAreaCollider = sphere;

        // Wooden chest: body with iron bands; the lid closed and (inactive) opened, as the Container shows them.
        Material chestWood = WoodMat("chest_wood", WoodBrown, 3), chestIron = Mat("chest_iron", "Standard", IronGrey);
        GameObject chest = BuildingPiece("piece_chest_wood", "$piece_chestwood", WoodBrown, 400,
            new Geo().Box(-.45f, .45f, 0, .5f, -.3f, .3f).In(1).Box(-.46f, .46f, .1f, .14f, -.31f, .31f).Box(-.46f, .46f, .36f, .4f, -.31f, .31f).Build("chest_body", false), new[] { chestWood, chestIron }, ("Wood", 10));
        var box = chest.AddComponent<Container>();
        box.m_name = "$piece_chestwood"; box.m_width = 5; box.m_height = 2;
        Transform lids = chest.GetComponent<WearNTear>().m_new.transform;
        box.m_closed = Part(lids, "closed", new Geo().Box(-.45f, .45f, .5f, .62f, -.3f, .3f).In(1).Box(-.05f, .05f, .44f, .56f, .3f, .32f).Build("chest_lid", false), chestWood, chestIron).gameObject;
        box.m_open = Part(lids, "open", new Geo().Box(-.45f, .45f, .5f, 1.1f, -.42f, -.3f).Build("chest_lid_open", false), chestWood).gameObject;
        box.m_open.SetActive(false);

        // Cartography table with its read and write switches.
        Material tableWood = WoodMat("cartography_wood", WoodBrown, 5), paper = Mat("cartography_map", "Custom/Piece", new Color(.86f, .8f, .64f), Plain("cartography_map_d", Color.white, .3f));
        GameObject carto = BuildingPiece("piece_cartographytable", "$piece_cartographytable", WoodBrown, 400,
            Legs(new Geo(), .55f, .35f, .9f, .08f).Box(-.6f, .6f, .9f, .96f, -.4f, .4f).In(1).Sheet(new Vector3(-.35f, .962f, -.25f), new Vector3(.7f, 0, 0), new Vector3(0, 0, .5f), 1, 1).Build("cartography_table", false),
            new[] { tableWood, paper }, ("Wood", 10));
        var map = carto.AddComponent<MapTable>();
        map.m_name = "$piece_cartographytable";
        map.m_readSwitch = MapSwitch(carto, "ReadMap", new Vector3(0, .98f, 0), "Read map");
        map.m_writeSwitch = MapSwitch(carto, "WriteMap", new Vector3(.45f, .98f, .25f), "Record discoveries");

        // Banners: a wooden pole and crossbar, and a cloth whose top band is see-through but for its loops.
        Material pole = WoodMat("woodpole", Dark);
        foreach (var (n, c) in new[] { ("01", new Color(.65f, .12f, .1f)), ("02", new Color(.15f, .25f, .6f)) })
        {
            Material cloth = Mat("banner" + n + "_cloth", "Custom/Piece", Color.white, Tex("banner" + n + "_d", 32, 64, (u, v) =>
            {
                bool loop = Mathf.Abs(Mathf.Repeat(u * 3, 1) - .5f) < .12f, top = v > .9f, tail = v < .15f && Mathf.Abs(u - .5f) < (.15f - v) * 2;
                float stripe = Mathf.Abs(v - .55f) < .05f ? 1.4f : 1f;
                return new Color(c.r * stripe, c.g * stripe, c.b * stripe, top && !loop || tail ? 0 : 1);
            }));
            cloth.SetFloat("_Cutoff", .5f);
            BuildingPiece("piece_banner" + n, "$piece_banner" + n, c, 100,
                new Geo().Box(-.03f, .03f, 0, 2.2f, -.03f, .03f).Box(-.45f, .45f, 2.05f, 2.11f, -.03f, .03f)
                    .In(1).Sheet(new Vector3(-.4f, .3f, .04f), new Vector3(.8f, 0, 0), new Vector3(0, 1.75f, 0), 4, 8, true).Build("banner" + n, false),
                new[] { pole, cloth }, ("FineWood", 2), ("LinenThread", 2));
        }

        // Rugs: flat hides in two Custom/Rug layers (fur and tips), readable, one renderer.
        foreach (var (n, token, c) in new[] { ("rug_fur", "$piece_rug_lox", new Color(.55f, .42f, .3f)), ("rug_wolf", "$piece_rug_wolf", new Color(.6f, .6f, .62f)) })
        {
            GameObject rug = Prefab(n, LayerPiece);
            // Both rugs cost lox pelts in this stub, while in the game the wolf rug takes wolf
            // pelts.
            MakePiece(rug, token, "", c, ("LoxPelt", 4));
            Geo g = new Geo().Sheet(new Vector3(-1f, .01f, -.7f), new Vector3(2f, 0, 0), new Vector3(0, 0, 1.4f), 4, 4);
            if (n == "rug_fur") g.In(1).Sheet(new Vector3(-.95f, .03f, -.65f), new Vector3(1.9f, 0, 0), new Vector3(0, 0, 1.3f), 4, 4);
            Part(rug.transform, n, g.Build(n), n == "rug_fur" ? new[] { Rug("rug_fur", c, false), Rug("rug_fur_l2", c, true) } : new[] { Rug(n, c, false) });
            Solid(rug, new Vector3(0, .02f, 0), new Vector3(2f, .04f, 1.4f));
        }

        // Wood: a barked log pole; floor boards whose top faces each use their own strip of one atlas; a fine-wood table.
        BuildingPiece("wood_pole_log", "$piece_woodpolelog", Dark, 200, new Geo().Cylinder(new Vector3(0, -1, 0), new Vector3(0, 1, 0), .1f, 8).Build("wood_pole_log", false),
            new[] { Mat("wood_log", "Custom/Piece", Color.white, Tex("wood_log_d", 64, 64, (u, v) => Dark * (.75f + .3f * Mathf.PerlinNoise(u * 30, v * 4)))) }, ("RoundLog", 2));
        Material floor = WoodMat("wood_floor", new Color(.6f, .43f, .26f), 6);
        Geo boards = new Geo(), small = new Geo();
        for (int i = 0; i < 4; i++) boards.In(0, new Rect(0, i / 6f, 1, 1 / 6f)).Box(-1, 1, -.1f, 0, -1 + i * .5f + .005f, -.5f + i * .5f - .005f);
        for (int i = 0; i < 2; i++) small.In(0, new Rect(0, (4 + i) / 6f, .5f, 1 / 6f)).Box(-.5f, .5f, -.1f, 0, -.5f + i * .5f + .005f, i * .5f - .005f);
        BuildingPiece("wood_floor", "$piece_woodfloor", WoodBrown, 400, boards.Build("wood_floor", false), new[] { floor }, ("Wood", 2));
        BuildingPiece("wood_floor_1x1", "$piece_woodfloor1x1", WoodBrown, 200, small.Build("wood_floor_1x1", false), new[] { floor }, ("Wood", 1));
        Geo top = Legs(new Geo(), .8f, .4f, .75f, .08f);
        for (int i = 0; i < 3; i++) top.In(0, new Rect(0, i / 3f, 1, 1 / 3f)).Box(-.9f, .9f, .75f, .8f, -.5f + i / 3f + .005f, -.5f + (i + 1) / 3f - .005f);
        BuildingPiece("piece_table", "$piece_table", WoodBrown, 300, top.Build("piece_table", false), new[] { WoodMat("finewood_table", new Color(.78f, .6f, .4f), 3) }, ("FineWood", 4));

        // Spice rack: a rail with its brackets above, and four cords each ending in a separate herb bundle below.
        Geo rack = new Geo().Box(-.5f, .5f, 1.1f, 1.2f, -.04f, .04f).Box(-.45f, -.4f, 1.2f, 1.3f, -.03f, .03f).Box(.4f, .45f, 1.2f, 1.3f, -.03f, .03f);
        foreach (float x in new[] { -.36f, -.12f, .12f, .36f }) rack.In(1).Box(x - .01f, x + .01f, .75f, 1.1f, -.01f, .01f).In(2).Box(x - .05f, x + .05f, .5f, .75f, -.05f, .05f);
        BuildingPiece("cauldron_ext1_spice", "$piece_cauldron_ext1", new Color(.3f, .5f, .2f), 100, rack.Build("cauldron_ext1_spice", false),
            new[] { WoodMat("spice_rack", WoodBrown), Mat("spice_rope", "Standard", new Color(.6f, .5f, .35f)), Mat("spice_herbs", "Custom/Piece", new Color(.35f, .55f, .22f), Plain("spice_herbs_d", Color.white, .4f)) }, ("Wood", 4));

        // A campfire: stones in a ring, crossed logs, heat and light.
        Geo pit = new Geo();
        for (int k = 0; k < 8; k++) pit.Box(new Vector3(Mathf.Cos(k * Mathf.PI / 4) * .6f, .08f, Mathf.Sin(k * Mathf.PI / 4) * .6f), new Vector3(.2f, .16f, .2f));
        pit.In(1).Beam(new Vector3(-.4f, .1f, 0), new Vector3(.4f, .3f, 0), .12f, .12f).Beam(new Vector3(0, .1f, -.4f), new Vector3(0, .3f, .4f), .12f, .12f);
        // The fire pit costs five wood here, where the game's recipe asks for stone as well as
        // wood.
        GameObject fire = BuildingPiece("fire_pit", "$piece_firepit", new Color(.9f, .5f, .2f), 400, pit.Build("fire_pit"), new[] { Mat("stone", "Custom/Piece", new Color(.5f, .5f, .5f)), WoodMat("firewood", Dark) }, ("Wood", 5));
        fire.GetComponent<Piece>().m_comfort = 1;
        var fireplace = fire.AddComponent<Fireplace>();
        fireplace.m_name = "$piece_firepit"; fireplace.m_fuelItem = drops["Wood"]; fireplace.m_startFuel = 3; fireplace.m_maxFuel = 10; fireplace.m_secPerFuel = 5000;
        Transform heat = Child(fire.transform, "FireArea", new Vector3(0, .5f, 0));
        var hot = heat.gameObject.AddComponent<SphereCollider>(); hot.isTrigger = true; hot.radius = 3;
        heat.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        fireplace.m_enabledObject = heat.gameObject;
        Light glow = Child(heat, "Light", new Vector3(0, .3f, 0)).gameObject.AddComponent<Light>();
        glow.type = LightType.Point; glow.color = new Color(1f, .6f, .3f); glow.range = 10; glow.intensity = 1.5f;
    }

    static Switch MapSwitch(GameObject table, string name, Vector3 at, string hover)
    {
        Transform t = Child(table.transform, name, at);
        var trigger = t.gameObject.AddComponent<BoxCollider>(); trigger.isTrigger = true; trigger.size = new Vector3(.3f, .1f, .3f);
        var s = t.gameObject.AddComponent<Switch>();
        s.m_name = "$piece_cartographytable"; s.m_hoverText = hover; s.m_holdRepeatInterval = 0;
        return s;
    }

    /// <summary>Hildir's camp, loaded on demand as a ZoneSystem location: a tent and her map table, whose Vegvisir
    /// sits on a child of the table; the table top carries a map sheet and a red ink bowl.</summary>
    public static GameObject BuildHildirCamp()
    {
        if (!Holder) Build();
        // The camp gets only the tent, the table and its Vegvisir here, while the game's location
        // also places Hildir herself as a trader.
        var camp = new GameObject("Hildir_camp");
        camp.transform.SetParent(Holder.transform, false);
        Part(camp.transform, "tent", new Geo().Beam(new Vector3(-2, 0, 3), new Vector3(0, 2.5f, 3), 3, .05f).Beam(new Vector3(2, 0, 3), new Vector3(0, 2.5f, 3), 3, .05f).Build("hildir_tent"),
            Mat("hildir_tent", "Custom/Piece", new Color(.7f, .55f, .4f), Plain("hildir_tent_d", Color.white, .3f)));
        Transform table = Child(camp.transform, "hildir_maptable", new Vector3(1.5f, 0, -1));
        Part(table, "maptable", Legs(new Geo(), .62f, .38f, .9f, .08f).Box(-.7f, .7f, .9f, .93f, -.45f, .45f)
                .In(1).Sheet(new Vector3(-.4f, .932f, -.3f), new Vector3(.75f, 0, 0), new Vector3(0, 0, .6f), 1, 1).In(2).Box(.45f, .57f, .93f, .98f, .2f, .32f).Build("hildir_maptable", false),
            WoodMat("hildir_table", WoodBrown, 5), Mat("hildir_map", "Custom/Piece", new Color(.88f, .82f, .66f), Plain("hildir_map_d", Color.white, .3f)),
            Mat("hildir_ink", "Custom/Piece", new Color(.55f, .06f, .05f), Plain("hildir_ink_d", Color.white, .1f)));
        Transform rune = Child(table, "maptable_rune", new Vector3(0, 1f, 0));
        var trigger = rune.gameObject.AddComponent<BoxCollider>(); trigger.isTrigger = true; trigger.size = new Vector3(1.4f, .2f, .9f);
        rune.gameObject.AddComponent<Vegvisir>().m_name = "$piece_hildir_maptable";
        return camp;
    }
}
