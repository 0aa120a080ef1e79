/*
 * Empty MonoBehaviour with no members. Only its presence on an object matters.
 */
using UnityEngine;

namespace HaldorWagonMod
{
    public sealed class NomadSnowExempt : MonoBehaviour
    {
    }
}
