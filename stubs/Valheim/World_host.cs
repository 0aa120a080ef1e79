// Stand-in for the game world's weather, water and hand-made events, as the console host drives them (biome, water, tip).
using System;
using System.Linq;
using UnityEngine;

/// <summary>What the host's world commands do to the stand-in world.</summary>
public static partial class WorldControls
{
    /// <summary><c>biome NAME</c>: the biome everywhere. False for an unknown name.</summary>
    public static bool SetBiome(string name)
    {
        if (!Enum.TryParse(name, true, out Heightmap.Biome biome) || !Enum.IsDefined(typeof(Heightmap.Biome), biome)) return false;
        Heightmap.s_worldBiome = biome;
        return true;
    }

    /// <summary><c>water HEIGHT</c>: the water level everywhere.</summary>
    public static void SetWaterLevel(float height) => Floating.s_waterLevel = height;

    /// <summary><c>tip [DEGREES]</c>: turns the nearest cart about its length (by default 100 degrees: onto its side). Null when there is none.</summary>
    public static Vagon TipNearest(Vector3 from, float degrees = 100f)
    {
        Vagon cart = UnityEngine.Object.FindObjectsOfType<Vagon>().Where(v => v.GetComponent<ZNetView>() != null && v.GetComponent<ZNetView>().IsValid())
            .OrderBy(v => Vector3.Distance(v.transform.position, from)).FirstOrDefault();
        if (cart == null) return null;
        Transform t = cart.transform;
        t.SetPositionAndRotation(t.position + Vector3.up * 0.5f, Quaternion.AngleAxis(degrees, t.forward) * t.rotation);
        foreach (Rigidbody body in cart.GetComponentsInChildren<Rigidbody>()) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
        Physics.SyncTransforms();
        return cart;
    }
}
