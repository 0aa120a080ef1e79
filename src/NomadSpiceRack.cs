/*
 * Builds the wagon's hanging spice bundles from a game prop mesh. It isolates the horizontal
 * support rail, splits everything hanging beneath it into strands and spreads those strands along
 * the herb mounts. Each strand gets its own swing motion and a deformer that holds its top to the
 * wagon. Failures are logged as a warning, and whatever groups were already built are still handed
 * to the cargo, inactive and with stages.
 */
namespace HaldorWagonMod;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class NomadSpiceRack
{
    internal static void Build(Transform parent, NomadHerbs[] mounts, NomadCargoVisuals cargo)
    {
        var objects = new List<GameObject>();
        var stages = new List<int>();
        try
        {
            var source = ExpeditionGeometry.Find("cauldron_ext1_spice");
            if (source == null) throw new InvalidOperationException("cauldron_ext1_spice was not found");
            var all = NomadNativeMesh.Read(source, false);
            var bounds = NomadNativeMesh.Bounds(all);
            // axis is the horizontal axis, x (0) or z (2), along which the prop is longer; 2 -
            // axis is then the other horizontal axis.
            int axis = bounds.size.x >= bounds.size.z ? 0 : 2;
            var islands = NomadNativeMesh.Islands(all);
            // The rail is an island spanning over 55% of the prop's length and under 36% of its
            // height, centred above 57% of the height. The largest by bounding volume is chosen.
            var rail = islands.Where(q => q.Bounds.size[axis] > bounds.size[axis] * 0.55f && q.Bounds.size.y < bounds.size.y * 0.36f && q.Bounds.center.y > bounds.min.y + bounds.size.y * 0.57f)
                .OrderByDescending(q => q.Bounds.size[axis] * q.Bounds.size.y * q.Bounds.size[2 - axis]).FirstOrDefault();
            if (rail == null) throw new InvalidOperationException("native rack support could not be isolated safely (" + islands.Count + " mesh islands)");
            float cut = rail.Bounds.min.y - 0.015f;
            var strands = NomadSpiceStrands.Split(islands.Where(q => q != rail).SelectMany(q => q.Triangles), cut, axis);
            if (strands.Count == 0) throw new InvalidOperationException("native rack has no isolated hangings");
            var hanging = NomadNativeMesh.Bounds(strands.SelectMany(q => q.Triangles));
            float span = Vector3.Distance(ExpeditionStructure.V(mounts[0].anchor), ExpeditionStructure.V(mounts[mounts.Length - 1].anchor)) + 0.35f;
            // The scale never exceeds 1. It shrinks the strands so their width fits the mount span
            // plus 0.35 and their drop below the cut fits 0.92, and the 0.1 floors stop division
            // by near zero.
            float scale = Mathf.Min(1f, span / Mathf.Max(0.1f, hanging.size[axis]), 0.92f / Mathf.Max(0.1f, cut - hanging.min.y));
            for (int i = 0; i < strands.Count; i++)
            {
                var strand = strands[i];
                float hook = strand.Hook;
                // Strands are spread evenly along the mount chain: with 5 strands and 3 mounts,
                // strand 3 gets cord 0.75 and mount 1.5, so it lands halfway between mounts 1 and
                // 2. Capping index at Length - 2 keeps the last strand on the final segment.
                float cord = strands.Count == 1 ? 0.5f : i / (float)(strands.Count - 1);
                float mount = cord * (mounts.Length - 1);
                int index = Mathf.Min(mounts.Length - 2, Mathf.FloorToInt(mount));
                var mountPosition = Vector3.Lerp(ExpeditionStructure.V(mounts[index].anchor), ExpeditionStructure.V(mounts[index + 1].anchor), mount - index);
                mountPosition.y -= 0.055f;
                var group = ExpeditionGeometry.New(parent, "NativeSpiceHanging" + i);
                group.transform.localPosition = mountPosition;
                var strandCenter = rail.Bounds.center;
                strandCenter[axis] = hook;
                strandCenter.y = cut;
                var render = NomadNativeMesh.Render(group.transform, "SpiceRackOriginalAssembly" + i, strand.Triangles,
                    point => (point - strandCenter) * scale);
                // Turning -90 degrees about y maps local x onto z, so props aligned along x hang
                // the same way as props aligned along z.
                render.transform.localRotation = axis == 0 ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity;
                NomadMaterials.RigidProp(render);
                var motion = group.AddComponent<NomadMotion>();
                motion.Limit = 27f;
                motion.SideLimit = 23f;
                motion.Spring = 11.5f + i % 3;
                motion.Damping = 1.65f + (i % 2) * 0.18f;
                motion.Bob = 0.006f;
                motion.Response = 1.7f;
                var hang = render.AddComponent<NomadHangingAttachment>();
                hang.Motion = motion;
                hang.FixedFrame = parent;
                hang.FixedAnchor = mountPosition;
                objects.Add(group);
                // Stages cycle through the mounts by strand index, independent of the segment the
                // strand was placed on.
                stages.Add(mounts[i % mounts.Length].stage);
                group.SetActive(false);
            }
            HaldorWagonPlugin.Log.LogDebug("Nomad native spice rack: " + strands.Count + " independent strands; upper rack ropes removed; native scale " + scale.ToString("F3"));
        }
        catch (Exception ex)
        {
            HaldorWagonPlugin.Log.LogWarning("Nomad spice rack hangings unavailable: " + ex.Message + ". No substitute pickup bundles were added.");
        }
        cargo.Herbs = objects.ToArray();
        cargo.HerbStages = stages.ToArray();
    }
}
[DefaultExecutionOrder(110)]
public sealed class NomadHangingAttachment : MonoBehaviour
{
    public NomadMotion Motion;
    public Transform FixedFrame;
    public Vector3 FixedAnchor;
    Mesh mesh;
    Vector3[] rest;
    Vector3[] vertices;
    Vector3[] normals;
    Vector3[] workNormals;
    float[] weights;
    Matrix4x4 restMatrix;
    void Start()
    {
        var filter = GetComponent<MeshFilter>();
        if (filter == null) return;
        mesh = filter.mesh;
        mesh.MarkDynamic();
        rest = mesh.vertices;
        normals = mesh.normals;
        vertices = new Vector3[rest.Length];
        workNormals = new Vector3[rest.Length];
        weights = new float[rest.Length];
        // restMatrix is the pose the mesh would have at FixedAnchor inside FixedFrame. It is
        // captured once from the local rotation and scale at Start.
        restMatrix = Matrix4x4.TRS(FixedAnchor, transform.localRotation, transform.localScale);
        // The weight is 0 at y = -0.14 or lower and 1 at y = -0.025 or higher. This pins the
        // strand's top near the hook to the fixed frame while the lower part swings with the
        // render.
        for (int index = 0; index < rest.Length; index++) weights[index] = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.14f, -0.025f, rest[index].y));
    }
    void LateUpdate()
    {
        if (mesh == null || FixedFrame == null) return;
        // current maps a rest vertex through the unswung anchor pose into this transform's local
        // space, cancelling the parent motion's effect wherever the weight is 1.
        var current = transform.worldToLocalMatrix * FixedFrame.localToWorldMatrix * restMatrix;
        var currentNormals = current.inverse.transpose;
        for (int index = 0; index < rest.Length; index++)
        {
            vertices[index] = Vector3.Lerp(rest[index], current.MultiplyPoint3x4(rest[index]), weights[index]);
            workNormals[index] = Vector3.Lerp(normals[index], currentNormals.MultiplyVector(normals[index]), weights[index]).normalized;
        }
        mesh.vertices = vertices;
        mesh.normals = workNormals;
        mesh.RecalculateBounds();
    }
    void OnDestroy()
    {
        if (mesh != null) Destroy(mesh);
    }
}
internal sealed class NomadSpiceStrand
{
    internal float Hook;
    internal List<NomadTriangle> Triangles = new();
}
internal static class NomadSpiceStrands
{
    internal static List<NomadSpiceStrand> Split(IEnumerable<NomadTriangle> source, float cut, int axis)
    {
        // Remove only the clipping cap/base polygon created by the cut.  A pair
        // of parallel wire sides can remain separate islands while still sharing
        // an end hook, so do not throw away slices or edges whose cross-section continues.
        var raw = NomadNativeMesh.Islands(NomadNativeMesh.ClipBelow(source, cut));
        // Islands taller than 0.08, or lying wholly more than 0.035 below the cut, count as
        // hangings; flat pieces left at the cut are dropped.
        var hanging = raw.Where(q => q.Bounds.size.y > 0.08f || q.Bounds.max.y < cut - 0.035f).ToList();
        var hooks = new List<float>();
        var positions = hanging.Where(q => q.Bounds.size.y > 0.15f).SelectMany(q => q.Triangles).SelectMany(q => q.Vertices)
            .Where(v => v.Position.y >= cut - 0.002f).Select(v => v.Position[axis]).OrderBy(x => x).ToArray();
        // Sorted positions of vertices touching the cut are grouped wherever consecutive gaps are
        // under 0.04, and each group's midpoint becomes a hook; 0.10, 0.12 and 0.30 give hooks at
        // 0.11 and 0.30.
        for (int first = 0; first < positions.Length;)
        {
            int end = first + 1;
            while (end < positions.Length && positions[end] - positions[end - 1] < 0.04f) end++;
            hooks.Add((positions[first] + positions[end - 1]) * 0.5f);
            first = end;
        }
        if (hooks.Count == 0) throw new InvalidOperationException("no individual spice cords reach the rack underside");
        var strands = hooks.Select(h => new NomadSpiceStrand { Hook = h }).ToList();
        // OrderBy is stable, so on a tie the lower hook index wins.
        Func<float, int> nearest = x => Enumerable.Range(0, hooks.Count).OrderBy(i => Mathf.Abs(hooks[i] - x)).First();
        foreach (var island in hanging)
        {
            var islandHooks = island.Triangles.SelectMany(q => q.Vertices).Where(v => v.Position.y >= cut - 0.002f)
                .Select(v => nearest(v.Position[axis])).Distinct().ToArray();
            if (islandHooks.Length > 1)
            {
                // A wire pair with a shared hook (the small four-cord set) may be
                // one connected island.  Do not leave a vertical bridge between
                // neighbouring hangings; assign every triangle to its own hook.
                foreach (var triangle in island.Triangles)
                {
                    float position = (triangle.A.Position[axis] + triangle.B.Position[axis] + triangle.C.Position[axis]) / 3f;
                    strands[nearest(position)].Triangles.Add(triangle);
                }
                continue;
            }
            int destination = islandHooks.Length == 1 ? islandHooks[0] : nearest(island.Bounds.center[axis]);
            strands[destination].Triangles.AddRange(island.Triangles);
        }
        // Strands no taller than 0.15 are discarded, so some hooks can end with no strand.
        return strands.Where(q => NomadNativeMesh.Bounds(q.Triangles).size.y > 0.15f).ToList();
    }
}
