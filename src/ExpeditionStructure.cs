/*
 * Builds the cabin of the nomad wagon and the interactions it offers. Build reads an embedded
 * binary resource in two parts. The first part is a layout of donor props, colliders, hulls and
 * anchors. The second part is a list of mesh records. Donors are copied from existing game objects
 * where possible, and each mesh record whose donor was copied is skipped. Cargo stages are created
 * hidden, some under swinging motion assemblies. Once the stream is fully read, materials,
 * colliders, the chest, bed, boarding point, workbench, lanterns and weather are attached in turn.
 * The parsed layout stays in the static Layout field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class ExpeditionStructure
    {
        internal const float Floor = 2.38f;
        internal const float Front = -1.94f;
        internal const float Rear = 3.42f;
        /// <summary>
        /// Reassigned by every Build call, so it holds the layout of the most recently built wagon.
        /// </summary>
        internal static NomadLayout Layout;
        /// <summary>
        /// Height profile read by absolute x and linearly interpolated between the table points.
        /// For example, x = -1.0 falls between 0.54 and 1.17, so t ≈ 0.73 and the height is ≈ 5.03
        /// - 0.37 * 0.73 ≈ 4.76. Any |x| beyond 1.61 returns 3.
        /// </summary>
        internal static float Roof(float x)
        {
            x = Mathf.Abs(x);
            float[] z = { 0f, 0.54f, 1.17f, 1.48f, 1.61f }, h = { 5.10f, 5.03f, 4.66f, 4.12f, 3.10f };
            for (int i = 1; i < z.Length; i++) if (x <= z[i]) return Mathf.Lerp(h[i - 1], h[i], (x - z[i - 1]) / (z[i] - z[i - 1]));
            return 3f;
        }
        /// <summary>
        /// Reads the first three elements as x, y, z, so the array needs at least three entries.
        /// </summary>
        internal static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        internal static void Build(GameObject wagon, GameObject cart, Container inventory)
        {
            var g = new ExpeditionGeometry(wagon, cart);
            wagon.AddComponent<ExpeditionCamp>();
            // Removes cargo access children left under these names. DestroyImmediate clears them
            // before the new objects are added.
            foreach (var name in new[] { "CargoAccess-1", "CargoAccess1" })
            {
                var old = wagon.transform.Find(name);
                if (old != null) UnityEngine.Object.DestroyImmediate(old.gameObject);
            }
            var cargo = new Transform[NomadCargoProgression.Slots.Length];
            var cargoVisuals = wagon.AddComponent<NomadCargoVisuals>();
            cargoVisuals.Stages = new GameObject[cargo.Length];
            var materials = wagon.AddComponent<NomadMaterials>();
            materials.Initialize(g, cart);
            var surfaces = new List<NomadSurface>();
            var customization = wagon.AddComponent<NomadCustomization>();
            GameObject chestAnchor = null;
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LoxWagon.NomadGeometry"))
            {
                if (stream == null) throw new InvalidOperationException("Embedded Nomad geometry is missing");
                using (var r = new BinaryReader(stream))
                {
                    Layout = NomadResource.ReadLayout(r, NomadCargoProgression.Slots);
                    // Stages 0 to 2 sit directly on the root. Stages 10 and 11 nest under stages 5
                    // and 4, which the ascending loop has already created. Every other stage from
                    // 3 upward gets its own motion assembly.
                    for (int i = 0; i < cargo.Length; i++)
                    {
                        Transform parent = g.Root;
                        if (i == 10) parent = cargo[5];
                        else if (i == 11) parent = cargo[4];
                        else if (i >= 3)
                        {
                        Vector3 pivot = Vector3.zero;
                        // The pivot comes from the center of the first donor on this stage. Stage
                        // 3 uses a fixed pivot instead.
                        foreach (var d in Layout.donors) if (d.stage == i) { pivot = V(d.center); break; }
                        if (i == 3) pivot = new Vector3(1.6f, 3f, -0.59f);
                        // Raises the pivot by 0.28 but never below 2.98. A center y of 2.5 gives
                        // 2.98, and stage 3's y of 3 gives 3.28.
                        pivot.y = Mathf.Max(pivot.y + 0.28f, 2.98f);
                        parent = NomadMotion.Assembly(g.Root, "CargoMotion" + i, pivot, i == 3 ? 10.4f : 4.55f,
                            i == 3 ? 16.5f : 32f, i == 3 ? 3.4f : 7.2f, i == 3 ? 0.0208f : 0.013f, -1f, 1.3f);
                        }
                        GameObject n = ExpeditionGeometry.New(parent, "NomadCargo_" + i);
                        // Stages start inactive and are handed to the cargo visuals component
                        // through its Stages array.
                        n.SetActive(false); cargo[i] = n.transform; cargoVisuals.Stages[i] = n;
                    }
                    var cover = ExpeditionGeometry.New(g.Root, "SwitchableRoofAndFrontHide"); customization.Cover = cover;
                    var motion = NomadMotion.Assembly(g.Root, "DanglingRearHideRoll", V(Layout.rollPivot),
                        18f, 13f, 2.6f, 0.012f, 5f, 1f);
                    var banner = ExpeditionGeometry.New(g.Root, "StarboardBannerExtension");
                    // Named parents that donor and mesh records select through their assembly
                    // field.
                    var bones = new Dictionary<string, Transform>
                    {
                        {"cover", cover.transform}, {"roll", motion}, {"banner", banner.transform}
                    };
                    // Each sparewheel donor adds a swinging bone, and a later one replaces an
                    // earlier one. With no such donor the key is absent, and a wheelReturn mesh
                    // then fails its dictionary lookup.
                    foreach (var d in Layout.donors)
                        if (d.kind == "sparewheel")
                        {
                            Vector3 wheelPivot = V(d.center) + Vector3.up * 0.28f;
                            bones["sparewheel"] = NomadMotion.Assembly(g.Root, "SpareWheelMotion",
                                wheelPivot, 4.55f, 32f, 7.2f, 0.013f, -1f, 1.3f);
                        }
                    NomadSpiceRack.Build(g.Root, Layout.herbs, cargoVisuals);
                    var donorInstalled = new bool[Layout.donors.Length];
                    for (int i = 0; i < Layout.donors.Length; i++)
                    {
                        var d = Layout.donors[i];
                        if (d.kind == "cartography")
                        {
                            string reason;
                            var made = NomadCartography.Build(g.Root, d, out reason);
                            donorInstalled[i] = made != null;
                            if (made == null) HaldorWagonPlugin.Log.LogWarning("Nomad cartography unavailable: " + reason);
                            continue;
                        }
                        // Picks the object to copy by kind. Items drop their first five
                        // characters, so "item:Tankard" looks up "Tankard". A spare wheel uses the
                        // first wheel of the wagon's wheel rotation component, or null if there is
                        // none.
                        GameObject source = d.kind == "crate" ? g.Crate : d.kind == "barrel" ? g.Barrel :
                            d.kind == "chest" ? ExpeditionGeometry.Find("piece_chest_wood") :
                            d.kind == "sparewheel" ? wagon.GetComponent<VisualWheelRotation>() is VisualWheelRotation rotation && rotation.Wheels is { Length: > 0 } ? rotation.Wheels[0].gameObject : null :
                            ExpeditionGeometry.ItemVisual(ExpeditionGeometry.Find(d.kind == "shield" ? "ShieldWood" : d.kind.Substring(5)));
                        Transform parent = d.stage < 0 ? g.Root : cargo[d.stage];
                        // A non-empty assembly name overrides the stage parent and must exist in
                        // bones.
                        if (d.assembly.Length > 0) parent = bones[d.assembly];
                        // Chests always get a collider. Crates and barrels get one only on the
                        // root or stages 0 to 2, which are not under motion assemblies.
                        bool collider = d.kind == "chest" || ((d.kind == "crate" || d.kind == "barrel") && d.stage < 3);
                        Quaternion? localOverride = null;
                        // Keeps the wheel's current world orientation, expressed relative to the
                        // wagon.
                        if (d.kind == "sparewheel" && source != null) localOverride =
                            Quaternion.Inverse(wagon.transform.rotation) * source.transform.rotation;
                        // If the tankard orientation throws, the error is logged and the copy
                        // proceeds without an override.
                        if (d.kind == "item:Tankard") try { localOverride = NomadPropOrientation.Tankard(source); } catch (Exception e) { HaldorWagonPlugin.Log.LogWarning("Nomad tankard orientation: " + e.Message); }
                        var install = ExpeditionDonors.TryCopy(parent, d.id, source, V(d.center), V(d.size),
                            V(d.angles), collider, out string why, d.kind == "sparewheel" || d.kind == "shield" || d.kind.StartsWith("item:"),
                            d.kind == "item:Tankard" ? -1 : d.kind.StartsWith("item:") ? 2 : -1,
                            d.kind == "sparewheel" ? 0 : d.kind == "shield" ? 2 : -1, d.kind == "chest", false, localOverride, d.kind == "shield");
                        // Recorded so that mesh records tied to a copied donor are skipped later,
                        // and failed donors get fallback contacts.
                        donorInstalled[i] = install != null;
                        if (install != null) {
                            // Shields get an explicit rotation: a roll about z by the third angle,
                            // then the x/y angles, then a half turn about y.
                            if (d.kind == "shield") { install.transform.localRotation = Quaternion.AngleAxis(d.angles[2], Vector3.forward) * Quaternion.Euler(d.angles[0], d.angles[1], 0f) * Quaternion.Euler(0f, 180f, 0f); ExpeditionGeometry.Unpainted(install); install.AddComponent<NomadSnowExempt>(); }
                            // Sets the tankard so the lowest point of its visual bounds meets the
                            // bottom of the donor box. A center of 3.0, a size of 0.4 and a bounds
                            // minimum of -0.05 give y = 2.85.
                            if (d.kind == "item:Tankard") { var tankBounds = ExpeditionLantern.VisualBounds(install); var tankPos = install.transform.localPosition; tankPos.y = d.center[1] - d.size[1] * 0.5f - tankBounds.min.y; install.transform.localPosition = tankPos; }
                            NomadMaterials.RigidProp(install);
                            // If several chests install, the last one becomes the anchor.
                            if (d.kind == "chest") chestAnchor = install;
                        } else {
                            HaldorWagonPlugin.Log.LogWarning("Nomad retained fitted fallback for " + d.id + ": " + why);
                        }
                    }
                    // Mesh records follow the layout in the same stream. Each record holds three
                    // strings, four ints, then per vertex a position, a normal and a UV, then the
                    // indices.
                    int meshCount = r.ReadInt32();
                    for (int mesh = 0; mesh < meshCount; mesh++)
                    {
                        string name = r.ReadString(), kind = r.ReadString(), assembly = r.ReadString();
                        int stage = r.ReadInt32(), donor = r.ReadInt32(), vertexCount = r.ReadInt32(), indexCount = r.ReadInt32();
                        // Header limits reject corrupt counts before the lists are allocated.
                        if (vertexCount < 0 || vertexCount > 1000000 || indexCount < 0 || indexCount > 3000000 ||
                            stage < -1 || stage >= cargo.Length || donor < -1 || donor >= donorInstalled.Length)
                            throw new InvalidDataException("Invalid Nomad mesh header");
                        var vertices = new List<Vector3>(vertexCount); var normals = new List<Vector3>(vertexCount);
                        var uvs = new List<Vector2>(vertexCount); var indices = new List<int>(indexCount);
                        for (int v = 0; v < vertexCount; v++) { vertices.Add(ReadVector(r)); normals.Add(ReadVector(r)); uvs.Add(new Vector2(r.ReadSingle(), r.ReadSingle())); }
                        // Every index must point inside this mesh's own vertex list.
                        for (int t = 0; t < indexCount; t++) { int index = r.ReadInt32(); if (index < 0 || index >= vertexCount) throw new InvalidDataException("Invalid Nomad mesh index"); indices.Add(index); }
                        // The skip comes after the record has been fully read, so the stream stays
                        // aligned on the next record.
                        if (donor >= 0 && donorInstalled[donor]) continue;
                        Transform parent = stage < 0 ? g.Root : cargo[stage];
                        // The spare wheel mesh follows its bone, while hitch and sling meshes sit
                        // on the root. The cargoReturn and cargoHitch meshes keep their stage
                        // parent.
                        if (assembly == "wheelReturn") {
                            parent = bones["sparewheel"];
                        } else if (assembly == "wheelHitch") {
                            parent = g.Root;
                        } else if (assembly.StartsWith("sling")) {
                            parent = g.Root;
                        } else if (assembly.Length > 0 && assembly != "cargoReturn" && assembly != "cargoHitch" && !bones.TryGetValue(assembly, out parent)) {
                            throw new InvalidDataException("Unknown Nomad assembly: " + assembly);
                        }
                        Mesh mesh3D = ExpeditionGeometry.Mesh(name, vertices, uvs, indices, normals);
                        materials.MapMesh(kind, mesh3D);
                        GameObject part = ExpeditionGeometry.Render(parent, name, mesh3D, materials.Get(kind));
                        if (donor >= 0 && Layout.donors[donor].kind == "shield") part.AddComponent<NomadSnowExempt>();
                        // Tie parts are given the root as their fixed frame. Only cargoHitch sets
                        // FixedHitch.
                        if (assembly == "cargoReturn" || assembly == "cargoHitch" || assembly == "wheelReturn") { var tie = part.AddComponent<NomadCargoTie>(); tie.FixedFrame = g.Root; tie.FixedHitch = assembly == "cargoHitch"; }
                        surfaces.Add(new NomadSurface { Renderer = part.GetComponent<MeshRenderer>(), Kind = kind });
                        if (assembly.StartsWith("sling"))
                        {
                            // The sling lane comes from the suffix, so "sling1" gives lane 1.
                            // Lanes 0 and 1 anchor at roll supports, and higher lanes anchor at
                            // the beam attachment. A non-numeric suffix makes int.Parse throw.
                            int lane = int.Parse(assembly.Substring(5));
                            var sling = part.AddComponent<NomadSuspension>();
                            sling.Moving = motion;
                            sling.Anchor = V(lane < 2 ? Layout.rollSupports[lane] : Layout.rollBeamAttachment);
                            sling.RollCenter = V(Layout.rollCenter);
                            // Set to 88.5 percent of half the roll's height. A height of 0.6 gives
                            // a radius of about 0.2655.
                            sling.WrapRadius = Layout.rollSize[1] * 0.5f * 0.885f;
                        }
                    }
                    // The resource must end exactly after the last mesh record.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected Nomad geometry tail");
                    // Donors that failed to install keep a plain box collider, but only on the
                    // root or stages 0 to 2. Items, spare wheels and cartography are excluded.
                    for (int i = 0; i < Layout.donors.Length; i++)
                        if (!donorInstalled[i]) {
                            var d = Layout.donors[i];
                            if (d.stage < 3 && !d.kind.StartsWith("item:") && d.kind != "sparewheel" && d.kind != "cartography") {
                                var fallback = ExpeditionGeometry.New(d.stage < 0 ? g.Root : cargo[d.stage], d.id + "FallbackContact");
                                fallback.transform.localPosition = V(d.center); fallback.transform.localRotation = Quaternion.Euler(V(d.angles));
                                fallback.AddComponent<BoxCollider>().size = V(d.size);
                            }
                        }
                    customization.BuildBanners(wagon, g, banner.transform, V(Layout.bannerAnchor), V(Layout.bannerTop), V(Layout.bannerSize));
                    // The cover toggle is padded slightly beyond the roll size. Reparenting
                    // without keeping world position places its local values relative to the roll
                    // motion.
                    var cargoAccess = ExpeditionUse.Make(wagon, "RearRollCoverToggle", V(Layout.rollCenter), V(Layout.rollSize) + new Vector3(.04f, .08f, .08f), ExpeditionUse.Action.Cover);
                    cargoAccess.transform.SetParent(motion, false); customization.CoverControl = cargoAccess.transform;
                    // The bump component finds its motion on the roll transform or the nearest
                    // parent that has one.
                    cargoAccess.gameObject.AddComponent<NomadBump>().Motion = motion.GetComponentInParent<NomadMotion>();
                }
            }
            // Materials are applied only after all mesh surfaces have been collected.
            materials.Surfaces = surfaces.ToArray();
            materials.TryApply();
            foreach (var c in Layout.colliders)
            {
                var o = ExpeditionGeometry.New(g.Root, c.name); o.transform.localPosition = V(c.center);
                o.transform.localRotation = Quaternion.Euler(V(c.angles)); o.AddComponent<BoxCollider>().size = V(c.size);
            }
            foreach (var h in Layout.hulls)
            {
                // Hulls whose names begin with CoverContact go under the switchable cover, so they
                // follow it. All other hulls sit on the root.
                var o = ExpeditionGeometry.New(h.name.StartsWith("CoverContact", StringComparison.Ordinal) ? customization.Cover.transform : g.Root, h.name);
                var mesh = new Mesh { name = h.name };
                mesh.vertices = Array.ConvertAll(h.vertices, V);
                mesh.triangles = h.triangles;
                mesh.RecalculateBounds();
                var collider = o.AddComponent<MeshCollider>();
                collider.sharedMesh = mesh;
                // Each hull becomes a convex mesh collider built from the layout's vertices and
                // triangles.
                collider.convex = true;
            }
            // chestAnchor stays null when no chest donor installed.
            NomadChest.Connect(wagon, inventory, chestAnchor, Layout.chest);
            var bed = ExpeditionUse.Make(wagon, "TravelBedAccess", V(Layout.bed.center), V(Layout.bed.size), ExpeditionUse.Action.Bed);
            bed.Anchor = ExpeditionGeometry.New(g.Root, "SleepAnchor").transform;
            bed.Anchor.localPosition = V(Layout.bed.anchor); bed.Anchor.localRotation = Quaternion.Euler(V(Layout.bed.angles));
            var board = ExpeditionUse.Make(wagon, "RearBoarding", new Vector3(0f, 1.79f, 4.31f), new Vector3(1.84f, 1.10f, .63f), ExpeditionUse.Action.Board);
            board.Anchor = ExpeditionGeometry.New(g.Root, "BoardingAnchor").transform;
            // The boarding anchor is turned a half turn about y.
            board.Anchor.localPosition = V(Layout.boarding); board.Anchor.localRotation = Quaternion.Euler(0f, 180f, 0f);
            NomadWorkbench.Build(wagon, g, Layout.workbench);
            foreach (var l in Layout.lights) ExpeditionLantern.Build(wagon, g, l);
            wagon.AddComponent<NomadWeather>();
            HaldorWagonPlugin.Log.LogDebug("Nomad cabin and interactions initialized.");
        }
        /// <summary>
        /// Reads three consecutive floats in x, y, z order.
        /// </summary>
        private static Vector3 ReadVector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
    }
}
