/*
 * Turns a player brushing against the wagon's trigger into a push on the linked swing and lantern
 * motions. The push comes from the player's velocity relative to the wagon at that point, and
 * pushes are spaced at least 0.22 seconds apart.
 */
namespace HaldorWagonMod;
using UnityEngine;

public sealed class NomadBump : MonoBehaviour
{
    public NomadMotion Motion;
    public ExpeditionLanternSwing Lantern;
    Rigidbody wagon;
    float nextBump;
    void Awake() { wagon = GetComponentInParent<Rigidbody>(); }
    void OnTriggerEnter(Collider other) { React(other, true); }
    void OnTriggerStay(Collider other) { React(other, false); }
    void React(Collider other, bool entering)
    {
        if (Time.time < nextBump) return;
        var player = other.GetComponentInParent<Player>();
        if (player == null || player.IsDead() || player.IsAttached()) return;
        var body = player.GetComponent<Rigidbody>();
        if (body == null) return;
        var relative = body.linearVelocity - (wagon != null ? wagon.GetPointVelocity(body.position) : Vector3.zero);
        // The thresholds are squared speeds, so entering needs a relative speed above 0.2 and
        // staying in contact needs one above 0.4.
        if (relative.sqrMagnitude < (entering ? 0.04f : 0.16f)) return;
        var local = (wagon != null ? wagon.transform : transform).InverseTransformDirection(relative);
        var direction = new Vector2(-local.z * 16f, local.x * 12f);
        if (Mathf.Abs(local.y) > 0.2f) direction.x += local.y * 8f;
        if (Motion != null) Motion.Bump(direction);
        if (Lantern != null) Lantern.Bump(direction);
        nextBump = Time.time + 0.22f;
    }
}
