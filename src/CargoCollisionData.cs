using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    // One convex contact hull per cargo prop, under the load stage that shows it: the
    // prism over the prop's contact boxes (a box for a sack, a 12-sided drum for a barrel).
    internal static class CargoCollisionData
    {
        /// <summary>
        /// Builds one hull per entry of CargoLayout.Items, parented to stages[item.Stage], so
        /// stages needs an entry for every stage index an item uses.
        /// </summary>
        internal static void Build(Transform[] stages)
        {
            int built = 0;
            foreach (CargoLayout.Item item in CargoLayout.Items)
            {
                List<Vector3[]> boxes = CargoLayout.Boxes(item);
                Vector3[] frame = boxes[0];
                // These are the first box's local x and z edges. The rim corners are sorted by
                // their angle about item.Position in that plane.
                Vector3 across = frame[1] - frame[0], along = frame[4] - frame[0];
                // Each bottom corner (y bit clear) with its top corner, in order around the axis.
                var rim = boxes.SelectMany(b => new[] { 0, 1, 4, 5 }.Select(i => new { Bottom = b[i], Top = b[i | 2] }))
                    .OrderBy(c => Mathf.Atan2(Vector3.Dot(c.Bottom - item.Position, along.normalized),
                        Vector3.Dot(c.Bottom - item.Position, across.normalized))).ToArray();
                // A sack gives 4 rim corners; a barrel's three boxes give 12.
                int n = rim.Length;
                // Bottoms come first and tops after, so the top of rim corner k is vertex n + k.
                Vector3[] vertices = rim.Select(c => c.Bottom).Concat(rim.Select(c => c.Top)).ToArray();
                List<int> triangles = new List<int>();
                // Fans both caps from corner 0. This is valid only because the sorted rim is
                // convex and in angular order.
                for (int k = 1; k < n - 1; k++) triangles.AddRange(new[] { 0, k, k + 1, n, n + k, n + k + 1 });
                for (int k = 0; k < n; k++)
                {
                    int next = (k + 1) % n;
                    triangles.AddRange(new[] { k, next, n + next, k, n + next, n + k });
                }
                // Wind every face outward.
                for (int t = 0; t < triangles.Count; t += 3)
                {
                    Vector3 a = vertices[triangles[t]], b = vertices[triangles[t + 1]], c = vertices[triangles[t + 2]];
                    // Flips a face whose normal points toward the prop's centre. This relies on
                    // item.Position lying inside the hull.
                    if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - item.Position) < 0f)
                    { int swap = triangles[t + 1]; triangles[t + 1] = triangles[t + 2]; triangles[t + 2] = swap; }
                }
                // The running count keeps hull names unique across stages.
                WagonCollision.Hull(stages[item.Stage], "CargoContact" + built++ + "_" + item.Kind, vertices, triangles.ToArray());
            }
            HaldorWagonPlugin.Log.LogDebug("Cargo contact hulls ready: " + built + " convex props over " + stages.Length + " load stages");
        }
    }
}
