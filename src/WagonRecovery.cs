using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod
{
    /// <summary>
    /// Lets a player right an overturned wagon. The client's alt-use sends a request RPC to the
    /// wagon. The peer that owns the wagon checks the player and runs a chain of checks. It then
    /// sends the resulting text back to the requesting peer only, where it is shown in the centre
    /// of the screen.
    /// </summary>
    public sealed class WagonRecovery : MonoBehaviour
    {
        /// <summary>
        /// Both RPC names are registered in Awake and invoked by name, so every peer must use the
        /// same strings.
        /// </summary>
        const string RequestRpc = "lw_right_wagon";
        const string ResultRpc = "lw_right_result";
        ZNetView net;
        ArticulatedChassis chassis;
        /// <summary>
        /// Time before which this client will not send another request, one second after the last
        /// one.
        /// </summary>
        float nextRequest;
        /// <summary>
        /// Time before which the owner will not run another attempt, set one second after each
        /// accepted request.
        /// </summary>
        float nextRecovery;

        // Tilted more than forty degrees from vertical counts as overturned.
        public bool IsOverturned => Vector3.Dot(transform.up, Vector3.up) < 0.766f;

        void Awake()
        {
            net = GetComponent<ZNetView>();
            chassis = GetComponent<ArticulatedChassis>();
            if (net == null || !net.IsValid()) return;
            net.Register<ZDOID>(RequestRpc, OnRequest);
            // Messages are shown only when they come from the wagon's current ZDO owner, so result
            // text from any other peer is ignored.
            net.Register<string>(ResultRpc, (sender, message) =>
            {
                if (net.IsValid() && sender == net.GetZDO().GetOwner() && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
            });
        }

        public string GetHoverName() => "Wagon";
        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            string action = GetComponent<Vagon>().IsAttached() ? "Detach" : "Use wagon";
            return Localization.instance.Localize(
                "Wagon\n[<color=yellow><b>$KEY_Use</b></color>] " + action +
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Right wagon");
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A plain use goes straight to the wagon's own Vagon interaction, with alt forced to
            // false.
            if (!alt) return GetComponent<Vagon>().Interact(user, hold, false);
            if (hold || !(user is Player) || net == null || !net.IsValid() || !IsOverturned) return false;
            // During the cooldown this returns true, so the input counts as handled but no second
            // request is sent.
            if (Time.time < nextRequest) return true;

            nextRequest = Time.time + 1f;
            net.InvokeRPC(RequestRpc, user.GetZDOID());
            return true;
        }

        /// <summary>
        /// Used to drop the wagon's own parts from the ground raycasts.
        /// </summary>
        bool Own(Collider c) =>
            c != null && c.transform.IsChildOf(transform);

        /// <summary>
        /// Distance is measured to the closest point of each enabled collider, not to the root, so
        /// a long wagon can be reached from any side within 3.5 m.
        /// </summary>
        bool Near(Player player) =>
            GetComponentsInChildren<Collider>().Any(c =>
                c.enabled && Vector3.Distance(c.ClosestPoint(player.transform.position),
                    player.transform.position) < 3.5f);

        void OnRequest(long sender, ZDOID playerId)
        {
            if (net == null || !net.IsValid() || !net.IsOwner() || Time.time < nextRecovery) return;
            var instance = ZNetScene.instance.FindInstance(playerId);
            var player = instance != null ? instance.GetComponent<Player>() : null;
            var playerNet = instance != null ? instance.GetComponent<ZNetView>() : null;
            // The player's ZDO owner must be the RPC sender, so a peer can only ask on behalf of a
            // player it controls.
            if (player == null || player.IsDead() || playerNet == null || !playerNet.IsValid() ||
                playerNet.GetZDO().GetOwner() != sender || !Near(player))
                return;

            // The cooldown is set before the attempt, so failed attempts also wait a second.
            nextRecovery = Time.time + 1f;
            var result = TryRecover();
            net.InvokeRPC(sender, ResultRpc, result);
        }

        string TryRecover()
        {
            if (!IsOverturned) return "Wagon is already upright.";
            if (chassis == null || !chassis.PhysicsReady)
                return "Wagon physics is not ready. Try again shortly.";
            var controller = GetComponent<LoxWagonController>();
            if (GetComponent<Vagon>().IsAttached() ||
                controller.HitchTarget != ZDOID.None || controller.HitchJoint != null)
                return "Detach the wagon before righting it.";
            // An attached player within 0.35 m of any solid wagon collider counts as a passenger.
            if (Player.GetAllPlayers().Any(p => p.IsAttached() &&
                GetComponentsInChildren<Collider>().Any(c =>
                    c.enabled && !c.isTrigger &&
                    Vector3.Distance(c.ClosestPoint(p.transform.position),
                        p.transform.position) < 0.35f)))
                return "Wagon passengers must dismount first.";
            if (GetComponentsInChildren<Rigidbody>().Any(b =>
                    b.linearVelocity.magnitude > 1.2f || b.angularVelocity.magnitude > 1.1f))
                return "Wait for the wagon to stop moving.";

            var heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (heading.sqrMagnitude < 0.01f)
                heading = Vector3.Cross(Vector3.ProjectOnPlane(transform.right, Vector3.up), Vector3.up);
            if (heading.sqrMagnitude < 0.01f) return "Cannot determine wagon heading.";

            var upright = Quaternion.LookRotation(heading.normalized, Vector3.up);
            float highest = float.NegativeInfinity;
            float lowest = float.PositiveInfinity;
            // Ground is sampled on a 3×3 grid, ±1.45 m sideways and ±2 m lengthwise, in the
            // upright frame. Each ray starts 7 m above and runs 14 m down.
            foreach (float x in new[] { -1.45f, 0f, 1.45f })
            foreach (float z in new[] { -2f, 0f, 2f })
            {
                var samples = Physics.RaycastAll(
                    transform.position + upright * new Vector3(x, 0f, z) + Vector3.up * 7f,
                    Vector3.down, 14f, ~0, QueryTriggerInteraction.Ignore)
                    .Where(h => !Own(h.collider))
                    .OrderBy(h => h.distance).ToArray();
                // The nearest hit that is not part of the wagon must have no rigidbody and a
                // normal with y of at least 0.6, which allows a slope of about 53° at most.
                if (samples.Length == 0 || samples[0].collider.attachedRigidbody != null ||
                    samples[0].normal.y < 0.6f)
                    return "No safe, solid footing here. Move the wagon to clearer ground.";
                highest = Mathf.Max(highest, samples[0].point.y);
                lowest = Mathf.Min(lowest, samples[0].point.y);
            }
            // For example, samples from 7.8 to 10.0 differ by 2.2 and are rejected.
            if (highest - lowest > 2.1f)
                return "Ground is too uneven to right the wagon here.";

            // The wagon sits 0.22 m above the highest sample, so with a highest sample of 10.0 it
            // is placed at 10.22.
            var position = new Vector3(transform.position.x, highest + 0.22f, transform.position.z);
            if (Mathf.Abs(position.y - transform.position.y) > 5f)
                return "No safe recovery position nearby.";
            bool clear = false;
            // Lifts are tried in 0.15 m steps up to 0.45 m, and the first clear pose is used.
            foreach (float lift in new[] { 0f, 0.15f, 0.30f, 0.45f })
            {
                var candidate = position + Vector3.up * lift;
                if (chassis.RecoveryClear(candidate, upright))
                {
                    position = candidate;
                    clear = true;
                    break;
                }
            }
            if (!clear)
                return "Not enough clear space to right the wagon. Move away from its body and shafts.";
            chassis.RecoverUpright(position, upright);
            HaldorWagonPlugin.Log.LogDebug(
                "Wagon righted wagon=" + chassis.Identity + " position=" + position);
            return "Wagon righted.";
        }
    }

    /// <summary>
    /// Forwards hover and use calls from a child object to the WagonRecovery on a parent, which is
    /// looked up again on every call.
    /// </summary>
    public sealed class WagonRecoveryHandle : MonoBehaviour, Hoverable, Interactable
    {
        WagonRecovery Recovery => GetComponentInParent<WagonRecovery>();
        public string GetHoverName() => "Wagon";
        public float GetHoverOffset() => 0f;
        public string GetHoverText() => Recovery.GetHoverText();
        public bool Interact(Humanoid user, bool hold, bool alt) =>
            Recovery.Interact(user, hold, alt);
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
