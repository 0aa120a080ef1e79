/*
 * Pure helpers for smoothing motion, capping prediction time, deciding when to snap, and a fixed
 * index hierarchy.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace HaldorWagonMod
{
    internal static class WagonMotionFilter
    {
        /// <summary>
        /// A negative dt gives 0; a dt of 0.075 gives about 0.63.
        /// </summary>
        internal static float Blend(float dt) => 1f - Mathf.Exp(-Mathf.Max(0f, dt) / 0.075f);
        internal static float Prediction(float age) => Mathf.Clamp(age, 0f, 0.15f);
        internal static bool Snap(float distance) => distance > 5f;
        /// <summary>
        /// Index 1's parent is 0, indices 2 and 3 share parent 1, and anything else returns -1.
        /// </summary>
        internal static int Parent(int i) => i is 2 or 3 ? 1 : i is 1 ? 0 : -1;
    }
}
