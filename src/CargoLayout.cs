using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    // The visible load: sacks ('C...', the cart's sack model) and barrels in a fixed
    // arrangement, loaded front to back and bottom to top, one prop per inventory slot.
    // Each prop is dropped onto the bed and the props loaded before it, so every load
    // stage rests on itself; the canvas is a tensioned membrane over the full load.
    internal static class CargoLayout
    {
        /// <summary>
        /// Position and Angles are in the wagon's space. Stage indexes the load stages that follow
        /// Percentages.
        /// </summary>
        internal sealed class Item
        {
            internal string Kind;
            internal int Stage;
            internal Vector3 Position, Angles;
        }

        /// <summary>
        /// USeg and VSeg are the canvas grid's segment counts along z and x.
        /// </summary>
        private const int Slots = 32, USeg = 48, VSeg = 24;
        /// <summary>
        /// Fill percentages at which each load stage first shows, measured against Slots.
        /// </summary>
        private static readonly float[] Percentages = { 1f, 10f, 20f, 40f, 60f, 80f, 95f };
        // The canvas spans x -1.62..1.62 and z -1.73..2.86; the load keeps clear of its ends.
        private const float CanvasLeft = -1.62f, CanvasRight = 1.62f, CanvasFront = -1.73f, CanvasRear = 2.86f;
        /// <summary>
        /// Gives LoadFront = -1.60 and LoadRear = 2.60, a 4.2 span for the lanes.
        /// </summary>
        private const float LoadFront = CanvasFront + .13f, LoadRear = CanvasRear - .26f;

        internal static readonly Item[] Items;
        internal static readonly float[] CoverHeights;

        /// <summary>
        /// Arrange must run first, because Cover reads the settled positions it produces.
        /// </summary>
        static CargoLayout()
        {
            Items = Arrange();
            CoverHeights = Cover(Items);
        }

        internal static Vector3 Size(string kind)
        {
            switch (kind)
            {
                case "CSack": return new Vector3(.56f, .34f, .78f);
                case "Barrel": return new Vector3(.58f, .8f, .58f);
                case "Keg": return new Vector3(.44f, .56f, .44f);
                default: throw new ArgumentException("Unknown cargo kind " + kind);
            }
        }

        // Contact boxes of an item in the wagon's space, corners indexed by x (1), y (2), z (4).
        // A sack fills its box; a barrel is a cylinder about its local y axis, covered by
        // three boxes whose corners lie on its rim every 22.5 degrees.
        internal static List<Vector3[]> Boxes(Item item)
        {
            Vector3 size = Size(item.Kind);
            Quaternion rotation = Quaternion.Euler(item.Angles);
            List<Vector3[]> boxes = new List<Vector3[]>();
            // Any kind starting with 'C' is treated as a sack, here and in Lane.
            bool sack = item.Kind[0] == 'C';
            foreach (float turn in sack ? new[] { 0f } : new[] { 22.5f, 45f, 67.5f })
            {
                // For turn 22.5 on a barrel, half = (.29·cos22.5, .4, .29·sin22.5) ≈ (.268, .4,
                // .111), so the x/z corners sit on the .29 radius.
                Vector3 half = sack ? size * .5f : new Vector3(size.x * .5f * Mathf.Cos(turn * Mathf.Deg2Rad),
                    size.y * .5f, size.z * .5f * Mathf.Sin(turn * Mathf.Deg2Rad));
                Vector3[] corners = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    corners[i] = item.Position + rotation * Vector3.Scale(half,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                boxes.Add(corners);
            }
            return boxes;
        }

        private static Item[] Arrange()
        {
            Vector3 sack = Size("CSack"), barrel = Size("Barrel"), keg = Size("Keg");
            // side = .29 + .25 + .28 = .82 and straddle = .42.
            float side = barrel.x * .5f + .25f + sack.x * .5f, straddle = sack.x * .75f;
            var tiers = new List<Item>[3];
            for (int t = 0; t < 3; t++) tiers[t] = new List<Item>();
            // Bed: upright barrels down the middle, sacks on both slopes, tilted to the floor.
            Lane(tiers[0], "Barrel", 0f, 6, barrel.z, Vector3.zero);
            foreach (int s in new[] { -1, 1 })
            {
                float x = s * side, w = sack.x * .5f;
                // Roll is the floor's rise across the sack's width (2w = .56), so the sack lies
                // flush on the slope.
                float roll = Mathf.Atan2(WagonCargo.InteriorFloor(x + w) - WagonCargo.InteriorFloor(x - w), 2f * w) * Mathf.Rad2Deg;
                Lane(tiers[0], "CSack", x, 5, sack.z, new Vector3(0f, 0f, roll));
            }
            // Second tier: sacks straddling the barrels and the slope sacks.
            foreach (int s in new[] { -1, 1 }) Lane(tiers[1], "CSack", s * straddle, 5, sack.z, Vector3.zero);
            // Top: kegs on their sides along the ridge.
            Lane(tiers[2], "Keg", 0f, 4, keg.y, new Vector3(90f, 0f, 0f));

            // Tiers are taken in order, and within a tier front to back then left to right. Array
            // order is therefore load order, and every prop lands on earlier ones only.
            Item[] items = tiers.SelectMany(t => t.OrderBy(i => i.Position.z).ThenBy(i => i.Position.x)).ToArray();
            var placed = new List<List<Vector3[]>>();
            for (int n = 0; n < items.Length; n++)
            {
                Item item = items[n];
                int stage = 0;
                while (stage < Percentages.Length - 1 && n >= Mathf.Max(1, Mathf.RoundToInt(Percentages[stage] * Slots / 100f))) stage++;
                item.Stage = stage;
                // Lower it from above the load until it rests on the bed or the props below.
                item.Position.y = 6f;
                // Keeps lowering while a step drops at least 1.499, since such a step isn't taken
                // as resting yet. Sixteen steps bound the loop.
                for (int step = 0; step < 16; step++)
                {
                    float drop = CargoContact.Drop(Boxes(item), placed);
                    item.Position.y -= drop;
                    if (drop < 1.499f) break;
                }
                // Stores the settled boxes, so later props stack on this one.
                placed.Add(Boxes(item));
            }
            return items;
        }

        // n props of the given length along z, spread evenly over the load, with a slight
        // alternating yaw so the rows don't look stamped.
        private static void Lane(List<Item> tier, string kind, float x, int n, float length, Vector3 angles)
        {
            // For six barrels: (4.2 - .58) / 5 = .724 between centres. Max(1, n - 1) avoids a zero
            // divisor when n is 1.
            float pitch = (LoadRear - LoadFront - length) / Mathf.Max(1, n - 1);
            for (int k = 0; k < n; k++)
            {
                Vector3 a = angles;
                // Only sacks get the ±3 degree yaw.
                if (kind[0] == 'C') a.y += k % 2 == 0 ? 3f : -3f;
                tier.Add(new Item { Kind = kind, Position = new Vector3(x, 0f, LoadFront + length * .5f + k * pitch), Angles = a });
            }
        }

        // Canvas heights: the tops of the full load (widened by one grid cell, plus a
        // small clearance) hold the canvas up; it is tied over the side rails and tucked
        // onto the bed at both ends, and pulled taut between (projected SOR on the
        // membrane equation).
        private static float[] Cover(Item[] items)
        {
            // The grid is stored row by row, u along z then v along x. Cells are dx = 3.24/24 =
            // .135 and dz = 4.59/48 ≈ .096.
            int columns = VSeg + 1, count = (USeg + 1) * columns;
            float dx = (CanvasRight - CanvasLeft) / VSeg, dz = (CanvasRear - CanvasFront) / USeg;
            float[] support = new float[count], height = new float[count];
            for (int u = 0; u <= USeg; u++)
                for (int v = 0; v <= VSeg; v++)
                    support[u * columns + v] = WagonCargo.InteriorFloor(CanvasLeft + v * dx) + .03f;
            // Samples 9×9×9 points per contact box.
            const int lattice = 8;
            foreach (Item item in items)
                foreach (Vector3[] box in Boxes(item))
                    for (int i = 0; i <= lattice; i++)
                        for (int j = 0; j <= lattice; j++)
                            for (int k = 0; k <= lattice; k++)
                            {
                                Vector3 p = box[0] + (box[1] - box[0]) * (i / (float)lattice)
                                    + (box[2] - box[0]) * (j / (float)lattice) + (box[4] - box[0]) * (k / (float)lattice);
                                // Raises every grid node within one cell of the sample in x and z.
                                int v0 = Mathf.Max(0, Mathf.CeilToInt((p.x - CanvasLeft) / dx - 1f)), v1 = Mathf.Min(VSeg, Mathf.FloorToInt((p.x - CanvasLeft) / dx + 1f));
                                int u0 = Mathf.Max(0, Mathf.CeilToInt((p.z - CanvasFront) / dz - 1f)), u1 = Mathf.Min(USeg, Mathf.FloorToInt((p.z - CanvasFront) / dz + 1f));
                                for (int u = u0; u <= u1; u++)
                                    for (int v = v0; v <= v1; v++)
                                        support[u * columns + v] = Mathf.Max(support[u * columns + v], p.y + .03f);
                            }
            for (int u = 0; u <= USeg; u++)
                for (int v = 0; v <= VSeg; v++)
                {
                    int index = u * columns + v;
                    // The two side columns are held at least 7 cm above the floor there.
                    height[index] = v == 0 || v == VSeg
                        ? Mathf.Max(support[index], WagonCargo.InteriorFloor(CanvasLeft + v * dx) + .07f)
                        : support[index];
                }
            // Weights by inverse squared spacing, because the cells aren't square.
            float wx = 1f / (dx * dx), wz = 1f / (dz * dz), total = 2f * (wx + wz);
            // The border rows and columns are never relaxed and keep their support heights. This
            // is what pins the ends to the bed.
            for (int iteration = 0; iteration < 600; iteration++)
                for (int u = 1; u < USeg; u++)
                    for (int v = 1; v < VSeg; v++)
                    {
                        int index = u * columns + v;
                        float mean = (wz * (height[index - columns] + height[index + columns])
                            + wx * (height[index - 1] + height[index + 1])) / total;
                        // Over-relaxes in place by 1.8, then clamps to the support, so the canvas
                        // never sinks into the load.
                        height[index] = Mathf.Max(support[index], height[index] + 1.8f * (mean - height[index]));
                    }
            return height;
        }
    }
}
