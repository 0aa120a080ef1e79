// Stand-in for Valheim's carts, creatures and tools (assembly_valheim): the Cart, Haldor's merchant wagon
// (trader_wagon_destructable), the BatteringRam, the Player and Lox prefabs and the Hammer with its piece table.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class Content
{
    static Mesh Wheel(string name, float r, float halfWidth) =>
        new Geo().Ring(Vector3.zero, r, r * .8f, halfWidth, 12).Box(Vector3.zero, new Vector3(halfWidth * 3, r * .3f, r * .3f))
            .Box(Vector3.zero, new Vector3(halfWidth, r * 1.6f, .05f)).Box(Vector3.zero, new Vector3(halfWidth, .05f, r * 1.6f)).Build(name);

    static void BuildCart()
    {
        Material wood = WoodMat("cart_wood", WoodBrown, 4), iron = Mat("cart_iron", "Standard", IronGrey);
        GameObject cart = Prefab("Cart", LayerVehicle);
        cart.AddComponent<ZSyncTransform>();
        cart.AddComponent<Rigidbody>().mass = 20;
        // The cart asks for iron nails in this stub, while the game's cart is built with bronze
        // nails.
        MakePiece(cart, "$tool_cart", "A cart for hauling goods.", WoodBrown, ("Wood", 20), ("IronNails", 10));
        Mesh body = new Geo().Box(-.7f, .7f, .55f, .62f, -1.1f, 1.1f).Box(-.72f, -.68f, .62f, 1f, -1.1f, 1.1f).Box(.68f, .72f, .62f, 1f, -1.1f, 1.1f)
            .Box(-.7f, .7f, .62f, 1f, -1.12f, -1.08f).Box(-.7f, .7f, .62f, .85f, 1.08f, 1.12f)
            .Beam(new Vector3(-.45f, .6f, 1.1f), new Vector3(-.3f, .8f, 2.2f), .06f, .06f).Beam(new Vector3(.45f, .6f, 1.1f), new Vector3(.3f, .8f, 2.2f), .06f, .06f)
            .Box(-.35f, .35f, .77f, .83f, 2.17f, 2.23f).In(1).Box(-.75f, .75f, .45f, .55f, -.25f, -.15f).Build("cart");
        // Snow on the bed, which the game's wear shows in a cold biome.
        Wear(cart, 1000, body, wood, iron).m_snow = Part(cart.transform, "snow", new Geo().Box(-.68f, .68f, .62f, .66f, -1.08f, 1.08f).Build("cart_snow"), Mat("cart_snow", "Custom/Piece", Color.white));
        Solid(cart, new Vector3(0, .75f, 0), new Vector3(1.44f, .5f, 2.24f));
        cart.AddComponent<Floating>();
        cart.AddComponent<ImpactEffect>();
        Transform holder = Child(cart.transform, "Container");
        var container = holder.gameObject.AddComponent<Container>();
        container.m_name = "$tool_cart"; container.m_width = 6; container.m_height = 3;

        Mesh wheelMesh = Wheel("cart_wheel", .5f, .04f);
        var wheels = new List<Rigidbody>();
        foreach (float side in new[] { -1f, 1f })
        {
            Transform w = Child(cart.transform, side < 0 ? "WheelLeft" : "WheelRight", new Vector3(side * .8f, .5f, -.2f));
            Rigidbody body2 = w.gameObject.AddComponent<Rigidbody>(); body2.mass = 5;
            w.gameObject.AddComponent<SphereCollider>().radius = .5f;
            Part(w, "wheel", wheelMesh, wood);
            wheels.Add(body2);
        }

        // What the cart shows as it fills: a crate (its "default" load) and a barrel.
        Transform load = Child(cart.transform, "Load", new Vector3(0, .62f, 0));
        Transform crate = Child(load, "default", new Vector3(-.3f, 0, -.4f), false), barrel = Child(load, "barrel", new Vector3(.3f, 0, .4f), false);
        Part(crate, "crate", new Geo().Box(-.3f, .3f, 0, .5f, -.3f, .3f).In(1).Box(-.31f, .31f, .2f, .26f, -.31f, .31f).Build("cart_crate", false), WoodMat("crate", new Color(.62f, .46f, .3f), 5), iron);
        Part(barrel, "barrel", new Geo().Cylinder(Vector3.zero, new Vector3(0, .76f, 0), .25f, 12).In(1).Cylinder(new Vector3(0, .12f, 0), new Vector3(0, .17f, 0), .26f, 12)
            .Cylinder(new Vector3(0, .59f, 0), new Vector3(0, .64f, 0), .26f, 12).Build("cart_barrel", false), WoodMat("barrel", WoodBrown, 8), iron);

        var vagon = cart.AddComponent<Vagon>();
        vagon.m_name = "$tool_cart";
        vagon.m_attachPoint = Child(cart.transform, "AttachPoint", new Vector3(0, .8f, 2.3f));
        vagon.m_lineAttachPoints0 = Child(cart.transform, "LineAttach0", new Vector3(-.3f, .8f, 2.2f));
        vagon.m_lineAttachPoints1 = Child(cart.transform, "LineAttach1", new Vector3(.3f, .8f, 2.2f));
        vagon.m_lineAttachOffset = new Vector3(0, 1f, 0);
        vagon.m_attachOffset = new Vector3(0, .8f, 0);
        vagon.m_detachDistance = 2; vagon.m_baseMass = 20; vagon.m_itemWeightMassFactor = 1; vagon.m_playerExtraPullMass = 50;
        vagon.m_wheels = wheels.ToArray();
        vagon.m_container = container;
        vagon.m_loadVis = new List<Vagon.LoadData> { new Vagon.LoadData { m_gameobject = crate.gameObject, m_minPercentage = 1 }, new Vagon.LoadData { m_gameobject = barrel.gameObject, m_minPercentage = 50 } };
        var rope = cart.AddComponent<LineRenderer>();
        rope.sharedMaterial = Mat("rope", "Standard", new Color(.55f, .45f, .3f), Tex("rope_d", 16, 16, (u, v) => new Color(.8f, .7f, .5f) * (.8f + .2f * Mathf.Sin((u + v) * 40))));
        rope.startWidth = rope.endWidth = .04f; rope.positionCount = 0; rope.enabled = false;
    }

    /// <summary>Haldor's wagon as one mesh whose islands WheelMeshBuilder and WagonBench separate: four wheels of rim
    /// (a ring with spokes) and hub at x = ±1.44, y = 1, z = ±2; two shafts; a front axle; a front platform; the body.</summary>
    static void BuildMerchantWagon()
    {
        const float wheelX = 1.44284f, outer = .98f, inner = .6f, rimHalf = .06f, spoke = .58f, spokeHalf = .04f;
        var g = new Geo();
        float[] s = { 0f, .5044f, 1.0087f, 1.3835f, 1.6927f }, h = { 1.91f, 1.995f, 2.245f, 2.605f, 3.065f };
        foreach (int side in new[] { -1, 1 })
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = new Vector3(side * s[i], h[i], 0), b = new Vector3(side * s[i + 1], h[i + 1], 0), along = (b - a) / 2;
                g.Block(new Vector3((a.x + b.x) / 2, (a.y + b.y) / 2, .73f), along, new Vector3(-along.y, along.x, 0).normalized * .025f, new Vector3(0, 0, 2.65f));
            }
        g.Box(-1.7f, 1.7f, 1.85f, 3.05f, -1.97f, -1.92f).Box(-1.7f, 1.7f, 1.85f, 3.05f, 3.38f, 3.43f)
            .Box(-.5f, -.36f, 1.3f, 1.86f, -1.9f, 3.3f).Box(.36f, .5f, 1.3f, 1.86f, -1.9f, 3.3f)
            .Box(-.6f, .6f, 1.1f, 1.3f, -2.15f, -1.85f).Box(-1.3f, 1.3f, .9f, 1.1f, 1.9f, 2.1f)
            .Box(-1.2f, 1.2f, 1.97f, 2.1f, -3f, -2.15f).Box(-.5f, -.4f, 1.3f, 1.94f, -2.9f, -2.8f).Box(.4f, .5f, 1.3f, 1.94f, -2.9f, -2.8f)
            .Box(-1.3f, 1.3f, .9f, 1.1f, -2.1f, -1.9f);
        foreach (int side in new[] { -1, 1 }) g.Beam(new Vector3(side * .517f, 1.22f, -2.5f), new Vector3(side * .517f, 1.66f, -6.5f), .1f, .12f);
        foreach (float x in new[] { -wheelX, wheelX })
            foreach (float z in new[] { -2f, 2f })
            {
                var c = new Vector3(x, 1, z);
                g.In(1).Ring(c, outer, inner, rimHalf, 16).Box(c, new Vector3(.36f, .3f, .3f)).In(0);
                for (int j = 0; j < 4; j++)
                {
                    double t = j * Math.PI / 4;
                    Vector3 hx = new Vector3(.05f, 0, 0), hy = new Vector3(0, (float)Math.Cos(t), (float)Math.Sin(t)) * spoke, hz = new Vector3(0, -(float)Math.Sin(t), (float)Math.Cos(t)) * spokeHalf;
                    g.Block(c, hx, hy, hz);
                    // Each spoke end is joined to the rim's inner face by a web triangle.
                    foreach (int end in new[] { 0, 1 })
                        g.Tri(Geo.Corner(c, hx, hy, hz, 1 | (end == 1 ? 2 : 0) | 4), Geo.Around(c, rimHalf, inner, 2 * j + 8 * (1 - end), 16), Geo.Around(c, -rimHalf, inner, 2 * j + 8 * (1 - end), 16));
                }
            }
        GameObject merchant = Prefab("trader_wagon_destructable", LayerPiece);
        Part(merchant.transform, "trader_wagon", g.Build("trader_wagon"), WoodMat("trader_wagon", WoodBrown, 6), Mat("trader_wagon_metal", "Standard", IronGrey));
    }

    static void BuildRam()
    {
        GameObject ram = Prefab("BatteringRam", LayerVehicle);
        ram.AddComponent<Rigidbody>().mass = 100;
        MakePiece(ram, "$piece_batteringram", "", Dark, ("RoundLog", 10), ("IronNails", 20));
        Material wood = WoodMat("ram_wood", Dark, 2);
        Part(ram.transform, "ram", new Geo().Cylinder(new Vector3(0, 1.2f, -2), new Vector3(0, 1.2f, 2), .25f, 10).Box(-.6f, .6f, .5f, .6f, -1.5f, 1.5f).Build("batteringram"), wood);
        Transform w = Child(ram.transform, "Wheel", new Vector3(0, .6f, 0));
        Rigidbody wheel = w.gameObject.AddComponent<Rigidbody>(); wheel.mass = 10;
        Mesh wheelMesh = new Geo().Cylinder(new Vector3(-.1f, 0, 0), new Vector3(.1f, 0, 0), .6f, 16).Build("batteringram_wheel");
        var collider = w.gameObject.AddComponent<MeshCollider>(); collider.sharedMesh = wheelMesh; collider.convex = true;
        Part(w, "wheel", wheelMesh, wood);
        var vagon = ram.AddComponent<Vagon>();
        vagon.m_name = "$piece_batteringram"; vagon.m_wheels = new[] { wheel };
        vagon.m_attachPoint = Child(ram.transform, "AttachPoint", new Vector3(0, .8f, 2.3f));
        vagon.m_baseMass = 100; vagon.m_detachDistance = 2; vagon.m_attachOffset = new Vector3(0, .8f, 0);
    }

    static void BuildCreatures()
    {
        GameObject player = Prefab("Player", LayerCharacter);
        player.GetComponent<ZNetView>().m_persistent = false; // a player lives in its character file, not in the world save
        player.AddComponent<ZSyncTransform>();
        player.AddComponent<Rigidbody>().mass = 50;
        var capsule = player.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0, .9f, 0); capsule.radius = .4f; capsule.height = 1.8f;
        Part(player.transform, "body", new Geo().Box(-.25f, .25f, .8f, 1.5f, -.15f, .15f).Box(-.12f, .12f, 1.5f, 1.8f, -.12f, .12f).Box(-.2f, -.05f, 0, .8f, -.1f, .1f).Box(.05f, .2f, 0, .8f, -.1f, .1f).Build("player"),
            Mat("player_skin", "Custom/Player", new Color(.8f, .65f, .5f)));
        Child(player.transform, "EyePos", new Vector3(0, 1.6f, 0));
        var self = player.AddComponent<Player>();
        self.m_name = "Player"; self.m_faction = Character.Faction.Players;

        GameObject lox = Prefab("Lox", LayerCharacter);
        lox.AddComponent<ZSyncTransform>();
        lox.AddComponent<Rigidbody>().mass = 500;
        var body = lox.AddComponent<CapsuleCollider>(); body.center = new Vector3(0, 1.6f, 0); body.radius = 1.1f; body.height = 4.2f; body.direction = 2;
        Part(lox.transform, "body", Legs(new Geo().Box(-1, 1, 1.1f, 2.7f, -1.8f, 1.8f).Box(-.5f, .5f, 1.6f, 2.6f, 1.8f, 2.8f), .7f, 1.3f, 1.1f, .4f)
            .In(1).Beam(new Vector3(-.4f, 2.5f, 2.4f), new Vector3(-.9f, 3f, 2.6f), .12f, .12f).Beam(new Vector3(.4f, 2.5f, 2.4f), new Vector3(.9f, 3f, 2.6f), .12f, .12f).Build("lox"),
            Mat("lox", "Custom/Creature", new Color(.45f, .35f, .25f), Plain("lox_d", Color.white, .3f)), Mat("lox_horn", "Custom/Creature", new Color(.85f, .8f, .7f)));
        Child(lox.transform, "EyePos", new Vector3(0, 2.4f, 2.6f));
        // The Lox gets a plain Character and a Tameable here, with no monster AI, unlike the
        // game's Lox, which walks and fights on its own.
        var character = lox.AddComponent<Character>();
        character.m_name = "$enemy_lox"; character.m_health = 1000; character.m_faction = Character.Faction.PlainsMonsters;
        lox.AddComponent<Tameable>();
    }

    static void BuildHammer()
    {
        var table = Child(Holder.transform, "_HammerPieceTable").gameObject.AddComponent<PieceTable>();
        // The hammer's table lists only these three pieces here, where the game's hammer offers
        // many more.
        table.m_pieces = new List<GameObject> { NetworkPrefabs.First(p => p.name == "piece_workbench"), NetworkPrefabs.First(p => p.name == "piece_chest_wood"), NetworkPrefabs.First(p => p.name == "Cart") };
        ItemDrop hammer = Item("Hammer", "$item_hammer", 2, 1, new Geo().Box(-.02f, .02f, 0, .5f, -.02f, .02f).In(1).Box(-.08f, .08f, .45f, .55f, -.04f, .04f).Build("hammer"), WoodMat("hammer", WoodBrown));
        hammer.GetComponentInChildren<MeshRenderer>(true).sharedMaterials = new[] { hammer.GetComponentInChildren<MeshRenderer>(true).sharedMaterial, Mat("hammer_head", "Standard", IronGrey) };
        hammer.m_itemData.m_shared.m_buildPieces = table;
        hammer.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
    }

}
