/*
 * Relays Unity's joint-break callback to the nearest ArticulatedChassis on this object or its
 * parents, passing the object's name and force.
 */
using UnityEngine;

namespace HaldorWagonMod
{
    public sealed class ChassisJointEvents : MonoBehaviour
    {
        private void OnJointBreak(float force)
        {
            ArticulatedChassis chassis = GetComponentInParent<ArticulatedChassis>();
            // With no chassis found, the break is dropped.
            if (chassis != null)
                chassis.JointBroken(gameObject.name, force);
        }
    }
}
