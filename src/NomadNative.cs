/*
 * Turns a game object's renderers into a flat list of triangles in the object's own local space,
 * then reshapes that list and builds new meshes from it. Read produces the triangles that Bounds,
 * ClipBelow, Islands, Render and NomadPropOrientation.FindBottom consume. Each triangle carries
 * copies of its three vertices and its material. Separately, NomadResource checks a binary layout
 * resource field by field and fills the plain NomadLayout data classes, rejecting any count, name
 * or number that is out of range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorWagonMod
{
    /// <summary>
    /// A set of triangles joined through shared vertex positions. Islands fills Bounds only after
    /// every triangle of the island has been added.
    /// </summary>
    internal sealed class NomadMeshIsland
    {
        internal Bounds Bounds;
        internal List<NomadTriangle> Triangles = new List<NomadTriangle>();
    }

    internal static class NomadNativeMesh
    {
        /// <summary>
        /// Bakes skinned renderers into a temporary mesh and reads other renderers through their
        /// MeshFilter's shared mesh. Readable meshes are read through the managed arrays, and other
        /// meshes through raw vertex attribute and index buffers. Only triangle submeshes whose
        /// material passes the surface check are kept, and degenerate triangles are dropped. With
        /// bannerOnly set, both renderer selection and the per-submesh material filter are
        /// narrowed.
        /// </summary>
        internal static List<NomadTriangle> Read(GameObject source, bool bannerOnly = false)
        {
            List<NomadTriangle> triangles = new List<NomadTriangle>();
            foreach (Renderer renderer in ExpeditionDonors.SelectRenderers(source, false, bannerOnly))
            {
                // owned is true only for the baked mesh created here, so the finally block never
                // destroys a shared mesh that belongs to a MeshFilter.
                Mesh mesh = null; bool owned = false;
                try
                {
                    if (renderer is SkinnedMeshRenderer skinned)
                    {
                        mesh = new Mesh();
                        skinned.BakeMesh(mesh, false);
                        owned = true;
                    }
                    else
                    {
                        MeshFilter filter = renderer.GetComponent<MeshFilter>();
                        if (filter != null) mesh = filter.sharedMesh;
                    }
                    // continue leaves through the finally block, so an empty baked mesh is still
                    // destroyed.
                    if (mesh == null || mesh.vertexCount == 0) continue;
                    // Maps renderer-local points to world space and then into the source's local
                    // space. For example, a child renderer offset by (0,1,0) with no rotation or
                    // scale maps its origin to (0,1,0).
                    Matrix4x4 model = source.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                    // Normals are transformed with the inverse transpose so that they stay
                    // perpendicular to surfaces under non-uniform scale.
                    Matrix4x4 normalModel = model.inverse.transpose;
                    // One dictionary per mesh is handed to every raw attribute read of that mesh.
                    Dictionary<int, byte[]> buffers = new Dictionary<int, byte[]>();
                    // Returns null when the mesh lacks the attribute. The vertex loop treats null
                    // as a signal to use a default value.
                    Func<VertexAttribute, int, float[]> floats = (attr, n) => mesh.HasVertexAttribute(attr) ? NomadWoodTexture.Attribute(mesh, attr, n, buffers) : null;
                    Vector3[] managedPositions = null, managedNormals = null;
                    Vector2[] managedUV = null, managedUV2 = null;
                    Color[] managedColors = null; Vector4[] managedTangents = null;
                    float[] rawPositions = null, rawNormals = null, rawUV = null, rawUV2 = null, rawColors = null, rawTangents = null;
                    // Exactly one of the two sets, either the managed arrays or the raw float
                    // arrays, is filled. The other set stays null.
                    if (mesh.isReadable)
                    {
                        managedPositions = mesh.vertices; managedNormals = mesh.normals; managedUV = mesh.uv;
                        managedUV2 = mesh.uv2; managedColors = mesh.colors; managedTangents = mesh.tangents;
                    }
                    else
                    {
                        rawPositions = floats(VertexAttribute.Position, 3); rawNormals = floats(VertexAttribute.Normal, 3);
                        rawUV = floats(VertexAttribute.TexCoord0, 2); rawUV2 = floats(VertexAttribute.TexCoord1, 2);
                        rawColors = floats(VertexAttribute.Color, 4); rawTangents = floats(VertexAttribute.Tangent, 4);
                    }
                    NomadVertex[] managed = new NomadVertex[mesh.vertexCount];
                    for (int i = 0; i < managed.Length; i++)
                    {
                        NomadVertex v = new NomadVertex();
                        // Raw positions are packed three floats per vertex, so vertex 2 reads
                        // entries 6, 7 and 8.
                        v.Position = model.MultiplyPoint3x4(managedPositions != null ? managedPositions[i] : new Vector3(rawPositions[i * 3], rawPositions[i * 3 + 1], rawPositions[i * 3 + 2]));
                        // Each attribute falls back in a fixed order: first the managed array
                        // (which may be empty when the attribute is absent, hence the length
                        // test), then the raw floats, then a default value. The default normal is
                        // up.
                        Vector3 normal = normalModel.MultiplyVector(managedNormals != null && managedNormals.Length > i ? managedNormals[i] : (rawNormals != null ? new Vector3(rawNormals[i * 3], rawNormals[i * 3 + 1], rawNormals[i * 3 + 2]) : Vector3.up));
                        v.Normal = normal.normalized;
                        // Missing UVs default to zero, and missing colors default to white.
                        v.UV = managedUV != null && managedUV.Length > i ? managedUV[i] : (rawUV != null ? new Vector2(rawUV[i * 2], rawUV[i * 2 + 1]) : Vector2.zero);
                        v.UV2 = managedUV2 != null && managedUV2.Length > i ? managedUV2[i] : (rawUV2 != null ? new Vector2(rawUV2[i * 2], rawUV2[i * 2 + 1]) : Vector2.zero);
                        v.Color = managedColors != null && managedColors.Length > i ? managedColors[i] : (rawColors != null ? new Color(rawColors[i * 4], rawColors[i * 4 + 1], rawColors[i * 4 + 2], rawColors[i * 4 + 3]) : Color.white);
                        // A missing tangent defaults to +X with handedness 1.
                        Vector4 tangent = managedTangents != null && managedTangents.Length > i ? managedTangents[i] : (rawTangents != null ? new Vector4(rawTangents[i * 4], rawTangents[i * 4 + 1], rawTangents[i * 4 + 2], rawTangents[i * 4 + 3]) : new Vector4(1, 0, 0, 1));
                        Vector3 tangentOut = model.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z)).normalized;
                        // A negative determinant means the model matrix mirrors geometry. The
                        // handedness sign is flipped in that case, so the bitangent rebuilt from
                        // normal and tangent keeps its orientation.
                        v.Tangent = new Vector4(tangentOut.x, tangentOut.y, tangentOut.z, tangent.w * (model.determinant < 0 ? -1f : 1f));
                        managed[i] = v;
                    }
                    byte[] rawIndices = null;
                    if (!mesh.isReadable)
                    {
                        // For non-readable meshes the whole index buffer is copied out once, and
                        // each submesh then decodes its own range.
                        using (var indexBuffer = mesh.GetIndexBuffer())
                        {
                            // The cap is 8 × 1024 × 1024 bytes. The throw leaves Read entirely,
                            // and the finally block still releases a baked mesh.
                            if (indexBuffer == null || indexBuffer.count * indexBuffer.stride > 8388608) throw new InvalidOperationException("Native index buffer unavailable or too large");
                            rawIndices = new byte[indexBuffer.count * indexBuffer.stride];
                            indexBuffer.GetData(rawIndices);
                        }
                    }
                    Material[] materials = renderer.sharedMaterials;
                    for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                    {
                        // A submesh needs a material at the same index that passes
                        // ExpeditionDonors.IsSurface. Submeshes beyond the material array are
                        // skipped.
                        if (submesh >= materials.Length || !ExpeditionDonors.IsSurface(materials[submesh])) continue;
                        // In banner mode a submesh is kept only if its material name contains
                        // "banner" or its shader name contains "cloth", ignoring case.
                        if (bannerOnly && materials[submesh].name.IndexOf("banner", StringComparison.OrdinalIgnoreCase) < 0 && materials[submesh].shader.name.IndexOf("cloth", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        SubMeshDescriptor descriptor = mesh.GetSubMesh(submesh);
                        if (descriptor.topology != MeshTopology.Triangles) continue;
                        // The raw path allocates indexCount entries and fills them from the copied
                        // bytes below.
                        int[] indices = mesh.isReadable ? mesh.GetIndices(submesh) : new int[descriptor.indexCount];
                        if (rawIndices != null)
                        {
                            // The byte offset is the absolute index position times the index size.
                            // For example, indexStart 30 with 16-bit indices starts at byte 60.
                            // baseVertex is added here so that raw indices address the whole
                            // vertex array.
                            for (int i = 0; i < indices.Length; i++)
                                indices[i] = (int)(mesh.indexFormat == IndexFormat.UInt16
                                    ? BitConverter.ToUInt16(rawIndices, (descriptor.indexStart + i) * 2)
                                    : BitConverter.ToUInt32(rawIndices, (descriptor.indexStart + i) * 4)) + descriptor.baseVertex;
                        }
                        // Stepping by three, with the i + 2 bound, ignores any trailing incomplete
                        // triple.
                        for (int i = 0; i + 2 < indices.Length; i += 3)
                        {
                            NomadVertex a = managed[indices[i]], b = managed[indices[i + 1]], c = managed[indices[i + 2]];
                            // Mirroring reverses winding, so swapping B and C restores the
                            // original front face.
                            if (model.determinant < 0)
                            {
                                NomadVertex swap = b; b = c; c = swap;
                            }
                            // Drops triangles whose cross product has squared length under 1e-14,
                            // which is an area below about 5e-8.
                            if (Vector3.Cross(b.Position - a.Position, c.Position - a.Position).sqrMagnitude < 1E-14f) continue;
                            NomadTriangle triangle = new NomadTriangle(); triangle.A = a; triangle.B = b; triangle.C = c;
                            triangle.Material = materials[submesh]; triangles.Add(triangle);
                        }
                    }
                }
                finally { if (owned && mesh != null) UnityEngine.Object.DestroyImmediate(mesh); }
            }
            return triangles;
        }

        /// <summary>
        /// The first vertex seeds a zero-size box, and every later vertex grows it. With no
        /// vertices the result is a default Bounds with zero center and zero size.
        /// </summary>
        internal static Bounds Bounds(IEnumerable<NomadTriangle> triangles)
        {
            Bounds value = new Bounds();
            bool first = true;
            foreach (NomadTriangle triangle in triangles)
                foreach (NomadVertex vertex in triangle.Vertices)
                {
                    if (first) { value = new Bounds(vertex.Position, Vector3.zero); first = false; }
                    else value.Encapsulate(vertex.Position);
                }
            return value;
        }

        /// <summary>
        /// Keeps only the part of each triangle at or below the given height, clipping against that
        /// single horizontal plane. Each edge contributes its start vertex when that vertex is
        /// kept, plus an interpolated vertex where the edge crosses the plane. The resulting
        /// polygon of 0, 3 or 4 vertices is fanned back into triangles that keep the original
        /// material.
        /// </summary>
        internal static List<NomadTriangle> ClipBelow(IEnumerable<NomadTriangle> input, float height)
        {
            List<NomadTriangle> clipped = new List<NomadTriangle>();
            foreach (NomadTriangle triangle in input)
            {
                NomadVertex[] vertices = new[] { triangle.A, triangle.B, triangle.C };
                List<NomadVertex> polygon = new List<NomadVertex>();
                for (int i = 0; i < 3; i++)
                {
                    NomadVertex current = vertices[i], next = vertices[(i + 1) % 3];
                    bool keepCurrent = current.Position.y <= height;
                    bool keepNext = next.Position.y <= height;
                    if (keepCurrent) polygon.Add(current);
                    // This branch runs only when the two ends lie on opposite sides, so the y
                    // difference in the divisor is never zero. For example, with a vertex at y 0,
                    // the next at y 2 and a height of 1, t is 0.5.
                    if (keepCurrent != keepNext)
                        polygon.Add(NomadVertex.Lerp(current, next, (height - current.Position.y) / (next.Position.y - current.Position.y)));
                }
                // Traced example: A at y 0, B at y 2, C at y 0, height 1. The polygon is A, mid
                // AB, mid BC, C, which gives two triangles. A triangle entirely above the plane
                // yields no vertices and no output.
                for (int i = 1; i + 1 < polygon.Count; i++)
                    clipped.Add(new NomadTriangle { A = polygon[0], B = polygon[i], C = polygon[i + 1], Material = triangle.Material });
            }
            return clipped;
        }

        /// <summary>
        /// Groups triangles into connected islands with union-find. Two triangles join when any of
        /// their vertex positions round to the same key. The islands come back in dictionary
        /// enumeration order, each with its own bounds.
        /// </summary>
        internal static List<NomadMeshIsland> Islands(List<NomadTriangle> triangles)
        {
            int[] parent = Enumerable.Range(0, triangles.Count).ToArray();
            Dictionary<Vector3Int, int> lookup = new Dictionary<Vector3Int, int>();
            Func<int, int> root = null;
            // Recursive lookup that also compresses paths, pointing every visited entry straight
            // at its root.
            root = i => parent[i] == i ? i : parent[i] = root(parent[i]);
            for (int i = 0; i < triangles.Count; i++)
                foreach (NomadVertex vertex in triangles[i].Vertices)
                {
                    // Positions are quantized to 1/10000 of a unit, so x 0.123456 becomes 1235.
                    // Positions that round to the same integer triple are treated as one point.
                    Vector3Int key = new Vector3Int(Mathf.RoundToInt(vertex.Position.x * 10000f), Mathf.RoundToInt(vertex.Position.y * 10000f), Mathf.RoundToInt(vertex.Position.z * 10000f));
                    // The first triangle to touch a key registers itself. Later triangles with
                    // that key merge their set into it.
                    if (lookup.TryGetValue(key, out int other)) parent[root(i)] = root(other);
                    else lookup[key] = i;
                }
            Dictionary<int, NomadMeshIsland> values = new Dictionary<int, NomadMeshIsland>();
            for (int i = 0; i < triangles.Count; i++)
            {
                // root is called again for each triangle, so every member of a set resolves to the
                // same owner index.
                int owner = root(i);
                if (!values.TryGetValue(owner, out NomadMeshIsland island)) { island = new NomadMeshIsland(); values[owner] = island; }
                island.Triangles.Add(triangles[i]);
            }
            // Bounds are computed only after the loop above has collected every triangle of each
            // island.
            foreach (NomadMeshIsland island in values.Values) island.Bounds = Bounds(island.Triangles);
            return values.Values.ToList();
        }

        /// <summary>
        /// Creates a child object with a fresh mesh in which every triangle gets three unshared
        /// vertices. There is one submesh per distinct material. The optional position function
        /// remaps positions only; normals and tangents are copied unchanged.
        /// </summary>
        internal static GameObject Render(Transform parent, string name, List<NomadTriangle> triangles, Func<Vector3, Vector3> position = null)
        {
            GameObject go = ExpeditionGeometry.New(parent, name);
            // Distinct keeps first-appearance order, so submesh i is drawn with materials[i].
            Material[] materials = triangles.Select(t => t.Material).Distinct().ToArray();
            List<Vector3> outVertices = new List<Vector3>(); List<Vector3> outNormals = new List<Vector3>();
            List<Vector2> outUV = new List<Vector2>(), outUV2 = new List<Vector2>();
            List<Color> outColors = new List<Color>(); List<Vector4> outTangents = new List<Vector4>();
            List<int>[] values = materials.Select(m => new List<int>()).ToArray();
            foreach (NomadTriangle triangle in triangles)
            {
                // Finds the submesh index list for this triangle's material.
                List<int> output = values[Array.IndexOf(materials, triangle.Material)];
                foreach (NomadVertex v in triangle.Vertices)
                {
                    // Each new index is the next vertex's position in the list, so the indices
                    // simply count upward.
                    output.Add(outVertices.Count);
                    outVertices.Add(position != null ? position(v.Position) : v.Position);
                    outNormals.Add(v.Normal); outUV.Add(v.UV); outUV2.Add(v.UV2); outColors.Add(v.Color); outTangents.Add(v.Tangent);
                }
            }
            // More than 65535 vertices needs 32-bit indices. For example, 30000 triangles produce
            // 90000 vertices.
            Mesh mesh = new Mesh { name = name, indexFormat = outVertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.SetVertices(outVertices); mesh.SetNormals(outNormals); mesh.SetUVs(0, outUV); mesh.SetUVs(1, outUV2);
            mesh.SetColors(outColors); mesh.SetTangents(outTangents); mesh.subMeshCount = materials.Length;
            for (int i = 0; i < values.Length; i++) mesh.SetTriangles(values[i], i);
            // Bounds are recalculated from the final, possibly remapped, positions.
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return go;
        }
    }

    internal static class NomadPropOrientation
    {
        /// <summary>
        /// Returns the rotation that turns the detected base normal to point straight down, so the
        /// base rests flat.
        /// </summary>
        internal static Quaternion Tankard(GameObject source)
        {
            Vector3 normal = FindBottom(NomadNativeMesh.Read(source));
            HaldorWagonPlugin.Log.LogDebug("Nomad tankard base normal: " + normal);
            return Quaternion.FromToRotation(normal, Vector3.down);
        }
        /// <summary>
        /// Tests the six axis directions in the order −X, +X, −Y, +Y, −Z, +Z. Each direction is
        /// scored by the area of faces that face it and sit close to the bounds face on that side.
        /// Ties keep the earlier direction because of the strict comparison.
        /// </summary>
        internal static Vector3 FindBottom(List<NomadTriangle> triangles)
        {
            // The resting pose is determined by the flat base, not by the handle,
            // loop, text or decorative ridges around it.
            Bounds bounds = NomadNativeMesh.Bounds(triangles);
            // best starts at zero, so a direction must collect some area to be chosen.
            float best = 0f; Vector3 normal = Vector3.down;
            for (int axis = 0; axis < 3; axis++)
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    Vector3 candidate = Vector3.zero; candidate[axis] = sign;
                    float area = 0f;
                    // Negative directions measure against the bounds minimum and positive ones
                    // against the maximum. For example, with y spanning 0 to 10 and direction −Y,
                    // centroids within 0.8 of y 0 count.
                    float extremeAlong = sign < 0 ? bounds.min[axis] : bounds.max[axis];
                    foreach (NomadTriangle t in triangles)
                    {
                        Vector3 cross = Vector3.Cross(t.B.Position - t.A.Position, t.C.Position - t.A.Position);
                        float triangleArea = cross.magnitude * .5f;
                        Vector3 centroid = (t.A.Position + t.B.Position + t.C.Position) / 3f;
                        // The face normal follows the A, B, C winding. The 0.94 dot threshold
                        // allows roughly 20 degrees of tilt. The positive area test keeps
                        // zero-length cross products from being normalized.
                        if (triangleArea > 0f && Vector3.Dot(cross.normalized, candidate) > .94f &&
                            Mathf.Abs(centroid[axis] - extremeAlong) < bounds.size[axis] * .08f) area += triangleArea;
                    }
                    if (area > best) { best = area; normal = candidate; }
                }
            if (best <= 0f) throw new InvalidOperationException("Native tankard has no recognizable flat base");
            return normal;
        }
    }

    /// <summary>
    /// Parses a binary layout resource: a signature, version 4, and a length-prefixed payload that
    /// is decoded in a fixed field order. Any mismatch throws InvalidDataException.
    /// </summary>
    internal static class NomadResource
    {
        // Bounded reader: the payload (at most 1 MB) declares every count and
        // length before allocation. Invalid or truncated data therefore fails
        // at the container boundary instead of corrupting geometry construction.
        internal static NomadLayout ReadLayout(BinaryReader input, int[] cargoSlots)
        {
            // BinaryReader reads the signature as a little-endian Int32.
            if (input.ReadInt32() != 0x4E4F4D41) throw new InvalidDataException("Nomad resource signature is invalid");
            int version = input.ReadInt32();
            if (version != 4) throw new InvalidDataException("Unsupported Nomad resource version: " + version);
            // Reading the payload into its own memory stream means field reads cannot run past it
            // into the outer input.
            int payloadLength = Count(input, "layout bytes", 1, 1024 * 1024);
            byte[] payload = input.ReadBytes(payloadLength);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, hence the length
            // comparison.
            if (payload.Length != payloadLength) throw new InvalidDataException("Nomad layout is truncated");
            using (MemoryStream stream = new MemoryStream(payload, false))
            using (BinaryReader r = new BinaryReader(stream))
            try
            {
                NomadLayout layout = new NomadLayout();
                layout.bed = new NomadBed { center = Vector(r, "bed.center"), size = Size(r, "bed.size"), anchor = Vector(r, "bed.anchor"), angles = Vector(r, "bed.angles") };
                layout.workbench = new NomadWorkbenchData { center = Vector(r, "workbench.center"), size = Size(r, "workbench.size"), roof = Vector(r, "workbench.roof"), connection = Vector(r, "workbench.connection"), usePoint = Vector(r, "workbench.usePoint") };
                layout.stages = new NomadStage[Count(r, "cargo stages", 1, 64)];
                // The stage count is checked before any stage is read. A null cargoSlots array is
                // rejected as well.
                if (cargoSlots == null || layout.stages.Length != cargoSlots.Length) throw new InvalidDataException("Nomad cargo stage count does not match the runtime progression: " + layout.stages.Length);
                for (int i = 0; i < layout.stages.Length; i++)
                {
                    // support has no emptiness check, unlike the id and label fields read through
                    // Name.
                    NomadStage stage = new NomadStage { id = Name(r, "cargo stage ID"), label = Name(r, "cargo stage label"), support = r.ReadString(), slots = r.ReadInt32() };
                    // Each stage's slot count must equal the runtime value at the same index.
                    if (stage.slots != cargoSlots[i]) throw new InvalidDataException("Nomad cargo threshold mismatch at stage " + stage.id);
                    layout.stages[i] = stage;
                }
                layout.donors = new NomadDonor[Count(r, "native props", 1, 256)];
                for (int i = 0; i < layout.donors.Length; i++)
                {
                    NomadDonor donor = new NomadDonor { id = Name(r, "native prop ID"), kind = Name(r, "native prop kind"), assembly = r.ReadString(), stage = r.ReadInt32(), center = Vector(r, "prop.center"), size = Size(r, "prop.size"), angles = Vector(r, "prop.angles") };
                    // Stage −1 is accepted here. Stages must be parsed before this point so the
                    // upper limit is known.
                    if (donor.stage < -1 || donor.stage >= layout.stages.Length) throw new InvalidDataException("Invalid cargo stage for Nomad prop " + donor.id);
                    // The kind must be one of the listed names or start with "item:", compared
                    // ordinally.
                    if (donor.kind != "crate" && donor.kind != "barrel" && donor.kind != "shield" && donor.kind != "chest" &&
                        donor.kind != "sparewheel" && donor.kind != "cartography" && !donor.kind.StartsWith("item:", StringComparison.Ordinal))
                        throw new InvalidDataException("Unknown Nomad prop kind: " + donor.kind);
                    layout.donors[i] = donor;
                }
                // Exactly two lanterns: the first must be "rear" and swing, and the second must be
                // "interior" and not swing.
                layout.lights = new NomadLight[Count(r, "lanterns", 2, 2)];
                for (int i = 0; i < layout.lights.Length; i++)
                    layout.lights[i] = new NomadLight { id = Name(r, "lantern ID"), swing = r.ReadBoolean(), center = Vector(r, "light.center"), anchor = Vector(r, "light.anchor"), size = Size(r, "light.size"), angles = Vector(r, "light.angles") };
                if (layout.lights[0].id != "rear" || !layout.lights[0].swing || layout.lights[1].id != "interior" || layout.lights[1].swing)
                    throw new InvalidDataException("Nomad rear/interior lantern channels do not match the runtime controls");
                layout.coverRopeZ = new float[Count(r, "cover ropes", 1, 64)];
                // Each cover rope is a single finite float.
                for (int i = 0; i < layout.coverRopeZ.Length; i++) layout.coverRopeZ[i] = Finite(r, "cover rope");
                layout.boarding = Vector(r, "boarding");
                layout.bannerAnchor = Vector(r, "bannerAnchor"); layout.bannerTop = Vector(r, "bannerTop");
                layout.bannerSize = Size(r, "bannerSize");
                layout.rollAnchor = Vector(r, "rollAnchor");
                layout.rollCenter = Vector(r, "rollCenter");
                layout.rollSize = Size(r, "rollSize");
                layout.rollPivot = Vector(r, "rollPivot");
                layout.rollBeamAttachment = Vector(r, "rollBeamAttachment");
                // Exactly two roll supports, read without a count prefix.
                layout.rollSupports = new[] { Vector(r, "roll support 0"), Vector(r, "roll support 1") };
                // Exactly three herb bundles are read. Unlike donor stages, herb stages may not be
                // −1.
                layout.herbs = new NomadHerbs[Count(r, "herb bundles", 3, 3)];
                for (int i = 0; i < layout.herbs.Length; i++)
                {
                    NomadHerbs herbs = new NomadHerbs { anchor = Vector(r, "herb anchor"), stage = r.ReadInt32() };
                    if (herbs.stage < 0 || herbs.stage >= layout.stages.Length) throw new InvalidDataException("Invalid herb stage");
                    layout.herbs[i] = herbs;
                }
                layout.chest = new NomadChestData { center = Vector(r, "chest.center"), size = Size(r, "chest.size"), angles = Vector(r, "chest.angles") };
                layout.colliders = new NomadCollider[Count(r, "contacts", 1, 2048)];
                for (int i = 0; i < layout.colliders.Length; i++)
                    layout.colliders[i] = new NomadCollider { name = Name(r, "contact name"), center = Vector(r, "contact.center"), size = Size(r, "contact.size"), angles = Vector(r, "contact.angles") };
                layout.hulls = new NomadHull[Count(r, "fitted hulls", 1, 64)];
                for (int i = 0; i < layout.hulls.Length; i++)
                {
                    // A hull has 4 to 256 vertices, each made of three floats.
                    NomadHull hull = new NomadHull { name = Name(r, "hull name"), vertices = new float[Count(r, "hull vertices", 4, 256)][] };
                    for (int j = 0; j < hull.vertices.Length; j++) hull.vertices[j] = Vector(r, "hull vertex");
                    // The index count ranges from 12 to 765 and must be a multiple of three, which
                    // means 4 to 255 triangles. Each index is checked against the vertex count
                    // read just before.
                    hull.triangles = new int[Count(r, "hull indices", 12, 255 * 3)];
                    if (hull.triangles.Length % 3 != 0) throw new InvalidDataException("Incomplete hull triangle");
                    for (int j = 0; j < hull.triangles.Length; j++)
                    {
                        int index = r.ReadInt32();
                        if (index < 0 || index >= hull.vertices.Length) throw new InvalidDataException("Invalid hull index");
                        hull.triangles[j] = index;
                    }
                    layout.hulls[i] = hull;
                }
                // The payload must be consumed exactly, with no trailing bytes left.
                if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected bytes at the end of the Nomad layout");
                return layout;
            }
            catch (EndOfStreamException e) { throw new InvalidDataException("Nomad layout ended before all fields were read", e); }
        }

        /// <summary>
        /// Reads an Int32 and requires minimum ≤ value ≤ maximum, both ends inclusive.
        /// </summary>
        private static int Count(BinaryReader r, string field, int minimum, int maximum)
        {
            int value = r.ReadInt32();
            if (value < minimum || value > maximum) throw new InvalidDataException("Invalid Nomad " + field + ": " + value);
            return value;
        }

        /// <summary>
        /// Reads a length-prefixed string and rejects null or empty values.
        /// </summary>
        private static string Name(BinaryReader r, string field)
        {
            string value = r.ReadString();
            if (string.IsNullOrEmpty(value)) throw new InvalidDataException("Empty Nomad " + field);
            return value;
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static float Finite(BinaryReader r, string field)
        {
            float value = r.ReadSingle();
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("Nonfinite Nomad " + field);
            return value;
        }

        /// <summary>
        /// C# evaluates array initializers left to right, so the floats are read in x, y, z order.
        /// </summary>
        private static float[] Vector(BinaryReader r, string field)
        {
            return new[] { Finite(r, field), Finite(r, field), Finite(r, field) };
        }

        /// <summary>
        /// Every component must be strictly positive, so zero is rejected.
        /// </summary>
        private static float[] Size(BinaryReader r, string field)
        {
            float[] value = Vector(r, field);
            if (value[0] <= 0 || value[1] <= 0 || value[2] <= 0) throw new InvalidDataException("Nonpositive Nomad " + field);
            return value;
        }
    }

    /// <summary>
    /// Filled only by ReadLayout. Every vector is stored as a float[3], and every size has positive
    /// components.
    /// </summary>
    internal sealed class NomadLayout
    {
        public NomadBed bed;
        public NomadWorkbenchData workbench;
        /// <summary>
        /// Each donor's stage ranges from −1 to stages.Length − 1.
        /// </summary>
        public NomadDonor[] donors;
        /// <summary>
        /// Always exactly two entries: rear, then interior.
        /// </summary>
        public NomadLight[] lights;
        public NomadStage[] stages;
        public float[] coverRopeZ;
        public float[] boarding;
        public NomadCollider[] colliders;
        public NomadChestData chest;
        public float[] bannerAnchor;
        public float[] bannerTop;
        public float[] bannerSize;
        public float[] rollAnchor;
        public float[] rollCenter;
        public float[] rollSize;
        public float[] rollPivot;
        public float[] rollBeamAttachment;
        /// <summary>
        /// Always two vectors.
        /// </summary>
        public float[][] rollSupports;
        /// <summary>
        /// Always three bundles.
        /// </summary>
        public NomadHerbs[] herbs;
        public NomadHull[] hulls;
    }

    internal sealed class NomadChestData
    {
        public float[] center;
        public float[] size;
        public float[] angles;
    }

    internal sealed class NomadBed
    {
        public float[] center;
        public float[] size;
        public float[] anchor;
        public float[] angles;
    }

    internal sealed class NomadWorkbenchData
    {
        public float[] center;
        public float[] size;
        public float[] roof;
        public float[] connection;
        public float[] usePoint;
    }

    internal sealed class NomadDonor
    {
        public string id;
        public string kind;
        public string assembly;
        public int stage;
        public float[] center;
        public float[] size;
        public float[] angles;
    }

    internal sealed class NomadLight
    {
        public string id;
        public float[] center;
        public float[] anchor;
        public float[] size;
        public float[] angles;
        public bool swing;
    }

    internal sealed class NomadStage
    {
        public string id;
        public string label;
        public string support;
        /// <summary>
        /// Equals cargoSlots at the same index once ReadLayout succeeds.
        /// </summary>
        public int    slots;
    }

    internal sealed class NomadHerbs
    {
        public float[] anchor;
        public int stage;
    }

    internal sealed class NomadHull
    {
        public string      name;
        public float[][]   vertices;
        /// <summary>
        /// Triples of indices into vertices, with every index checked to be in range.
        /// </summary>
        public int[]       triangles;
    }

    internal sealed class NomadCollider
    {
        public string   name;
        public float[]  center;
        public float[]  size;
        public float[]  angles;
    }
}
