/*
 * Holds a point on a moving Rigidbody under the player and returns a horizontal pull that keeps
 * the player on that point.
 */
#nullable disable
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod {
    public sealed class NomadFooting : MonoBehaviour {
        private Rigidbody platform; private Vector3 localPoint; private float lastContact;
        internal void Release() { platform = null; }
        /// <summary>
        /// Re-anchors when the ground changes or after more than 0.12 s without contact. Drift
        /// above 0.3 m releases the anchor; otherwise 10× the drift is returned, capped at 0.8, so
        /// 0.05 m gives 0.5.
        /// </summary>
        internal Vector3 Correction(Rigidbody ground, Rigidbody player, float time) {
            if (platform != ground || time - lastContact > .12f) { platform = ground; localPoint = ground.transform.InverseTransformPoint(player.position); }
            lastContact = time; Vector3 correction = ground.transform.TransformPoint(localPoint) - player.position; correction.y = 0; if (correction.sqrMagnitude > .09f) { Release(); return Vector3.zero; }
            return Vector3.ClampMagnitude(correction * 10f, .8f);
        }
    }
}
