/*
 * Stage i shows once the number of occupied slots reaches Slots[i]; e.g. stage 2 needs 5.
 */
using System;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class NomadCargoProgression
    {
        internal static readonly int[] Slots = { 1, 3, 5, 7, 9, 11, 13, 15, 17, 19, 22, 24 };
        internal static bool Visible(int stage, int occupied) { return stage >= 0 && stage < Slots.Length && Math.Max(0, occupied) >= Slots[stage]; }
    }
}
