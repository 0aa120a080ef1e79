/*
 * Decides whether a player may interact with a target, reading the player's private reach field
 * through Harmony reflection.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod
{
    // Measures distance to the target's collider surface against the
    // player's own interaction reach.
    internal static class WagonInteraction
    {
        private static readonly FieldInfo Reach = AccessTools.Field(
            typeof(Player), "m_maxInteractDistance");

        /// <summary>
        /// False for null or dead players and for targets without an enabled collider. Reach falls
        /// back to 3.5 when the field is absent, and tolerance extends it.
        /// </summary>
        internal static bool Within(Component target, Player player, float tolerance = 0f)
        {
            if (target == null || player == null || player.IsDead())
                return false;
            var collider = target.GetComponent<Collider>();
            if (collider == null || !collider.enabled)
                return false;
            var eye = player.GetEyePoint();
            var reach = Reach != null ? (float)Reach.GetValue(player) : 3.5f;
            return Vector3.Distance(eye, collider.ClosestPoint(eye)) <= reach + tolerance;
        }
    }
}
