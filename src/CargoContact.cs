/*
 * Computes how far boxes, each given as eight corners, can be lowered straight down before meeting
 * the interior floor or a support box: floor clearance caps the fall, then a swept separating-axis
 * test narrows it for each box pair.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace HaldorWagonMod
{
    // Oriented-box overlap (SAT over box face normals & edge cross products), used for settling.
    internal static class CargoContact
    {
        internal static float Drop(List<Vector3[]> moving, IEnumerable<List<Vector3[]>> supports)
        {
            // The fall is capped at 1.5 and keeps each corner 0.012 above the floor.
            const float liftLimit = 1.5f; float drop = liftLimit;
            foreach (var m in moving)
            foreach (var c in m) drop = Mathf.Min(drop, c.y - WagonCargo.InteriorFloor(c.x) - 0.012f);
            drop = Mathf.Max(0f, drop);
            foreach (var support in supports)
            foreach (var m in moving)
            foreach (var s in support)
            {
                // Edges run from corner 0 to corners 1, 2 and 4, and their cross products give the
                // face and edge axes.
                var al = new[] { m[1] - m[0], m[2] - m[0], m[4] - m[0] };
                var bl = new[] { s[1] - s[0], s[2] - s[0], s[4] - s[0] };
                var axes = new List<Vector3>();
                for (int i = 0; i < 3; i++) { axes.Add(Vector3.Cross(al[i], al[(i + 1) % 3])); axes.Add(Vector3.Cross(bl[i], bl[(i + 1) % 3])); }
                foreach (var a in al) foreach (var b in bl) axes.Add(Vector3.Cross(a, b));
                float tMin = 0f, tMax = drop; bool ok = true;
                foreach (var raw in axes)
                {
                    if (raw.sqrMagnitude < 0.0000000001f) continue;
                    var ax = raw.normalized;
                    float am = float.MaxValue, aM = float.MinValue, bm = float.MaxValue, bM = float.MinValue;
                    foreach (var c in m) { float d = Vector3.Dot(c, ax); am = Mathf.Min(am, d); aM = Mathf.Max(aM, d); }
                    foreach (var c in s) { float d = Vector3.Dot(c, ax); bm = Mathf.Min(bm, d); bM = Mathf.Max(bM, d); }
                    // Flat axes don't change with the fall, so a gap on one means the boxes never
                    // touch.
                    if (Mathf.Abs(ax.y) < 0.000001f)
                    { if (aM < bm - 0.0001f || bM < am - 0.0001f) { ok = false; break; } continue; }
                    // Lowering by t shifts the moving projection by t·ax.y; for example, moving
                    // 1.0–2.0 over support 0–0.5 on the y axis overlaps for t in 0.5..2.
                    float t1 = (am - bM) / ax.y, t2 = (aM - bm) / ax.y;
                    tMin = Mathf.Max(tMin, Mathf.Min(t1, t2)); tMax = Mathf.Min(tMax, Mathf.Max(t1, t2));
                    if (tMin > tMax) { ok = false; break; }
                }
                // Stops 0.003 short of first contact, which gives 0.497 in that example.
                if (ok && tMax >= 0f) drop = Mathf.Min(drop, Mathf.Max(0f, tMin - 0.003f));
            }
            return drop;
        }
    }
}
