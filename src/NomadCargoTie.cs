/*
 * Deforms a per-instance mesh copy every frame by blending each vertex between its rest position
 * and the position it would take if carried by another transform. NomadCargoTie weights that
 * follow by each vertex's horizontal texture coordinate. NomadSuspension instead pins vertices by
 * their radial distance from a roll centre. The execution order makes NomadCargoTie run after
 * NomadSuspension.
 */
namespace HaldorWagonMod;
using System.Linq;
using UnityEngine;

[DefaultExecutionOrder(110)]
public sealed class NomadCargoTie : MonoBehaviour
{
    public Transform FixedFrame;
    public bool FixedHitch;
    Mesh mesh;
    Vector3[] rest, normals, vertices, deformedNormals;
    float[] weight;
    void Start()
    {
        mesh = GetComponent<MeshFilter>().mesh;
        mesh.MarkDynamic();
        rest = mesh.vertices;
        normals = mesh.normals;
        vertices = new Vector3[rest.Length];
        deformedNormals = new Vector3[rest.Length];
        weight = new float[rest.Length];
        var coordinates = mesh.uv;
        // With FixedHitch set, every vertex follows the frame fully; otherwise u = 0 stays at rest
        // and u = 1 follows, eased by SmoothStep, so u = 0.5 gives a weight of 0.5.
        for (int i = 0; i < rest.Length; i++) weight[i] = FixedHitch ? 1f : Mathf.SmoothStep(0f, 1f, coordinates[i].x);
    }
    void LateUpdate()
    {
        if (mesh == null || FixedFrame == null) return;
        var current = transform.worldToLocalMatrix * FixedFrame.localToWorldMatrix;
        // Normals use the inverse transpose so they stay perpendicular to the surface under
        // non-uniform scale.
        var currentNormals = current.inverse.transpose;
        for (int i = 0; i < rest.Length; i++)
        {
            vertices[i] = Vector3.Lerp(rest[i], current.MultiplyPoint3x4(rest[i]), weight[i]);
            deformedNormals[i] = Vector3.Lerp(normals[i], currentNormals.MultiplyVector(normals[i]), weight[i]).normalized;
        }
        mesh.vertices = vertices;
        mesh.normals = deformedNormals;
        mesh.RecalculateBounds();
    }
    void OnDestroy() { if (mesh != null) Destroy(mesh); }
}
[DefaultExecutionOrder(100)]
public sealed class NomadSuspension : MonoBehaviour
{
    public Transform Moving;
    public Vector3 Anchor;
    public Vector3 RollCenter;
    public float WrapRadius;
    Mesh mesh;
    Vector3[] rest, normals, vertices, deformedNormals;
    float[] pinned;
    void Start()
    {
        mesh = GetComponent<MeshFilter>().mesh;
        mesh.MarkDynamic();
        rest = mesh.vertices;
        normals = mesh.normals;
        vertices = new Vector3[rest.Length];
        deformedNormals = new Vector3[rest.Length];
        pinned = new float[rest.Length];
        // pinned is 0 out to WrapRadius + 0.032 and reaches 1 near the anchor's radius: with
        // WrapRadius 0.1 and anchorRadial 0.5 it ramps from 0 at 0.132 to 1 at 0.482. The 0.04
        // floor keeps the divisor positive.
        float anchorRadial = new Vector2(Anchor.y - RollCenter.y, Anchor.z - RollCenter.z).magnitude;
        for (int i = 0; i < rest.Length; i++)
        {
            float restRadial = new Vector2(rest[i].y - RollCenter.y, rest[i].z - RollCenter.z).magnitude;
            // Keep the arch and its small wrap/attachment band anchored to the
            // cart, then blend the ordinary rope span into the moving hook.
            // This never wraps the original mesh around the grate roller.
            pinned[i] = Mathf.Clamp01((restRadial - WrapRadius - 0.032f) / Mathf.Max(0.04f, anchorRadial - WrapRadius - 0.05f));
        }
    }
    void LateUpdate()
    {
        if (mesh == null || Moving == null) return;
        var local = transform.worldToLocalMatrix * Moving.localToWorldMatrix;
        for (int i = 0; i < rest.Length; i++)
        {
            // The lerp runs from the moved position back to rest, so pinned 1 stays on the cart
            // and pinned 0 follows Moving.
            vertices[i] = Vector3.Lerp(local.MultiplyPoint3x4(rest[i]), rest[i], pinned[i]);
            deformedNormals[i] = Vector3.Lerp(local.MultiplyVector(normals[i]), normals[i], pinned[i]).normalized;
        }
        mesh.vertices = vertices;
        mesh.normals = deformedNormals;
        mesh.RecalculateBounds();
    }
    void OnDestroy() { if (mesh != null) Destroy(mesh); }
}
