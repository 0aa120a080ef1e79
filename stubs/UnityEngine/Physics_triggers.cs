// Stand-in for Unity's trigger messages (UnityEngine physics): each physics step, every trigger collider that overlaps a
// solid collider, with a Rigidbody on either side, sends OnTriggerEnter, then OnTriggerStay while they overlap, and
// OnTriggerExit when they part, to the MonoBehaviours of both objects.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Physics
    {
        static readonly string[] s_triggerMessages = { "OnTriggerEnter", "OnTriggerStay", "OnTriggerExit" };
        static HashSet<(Collider trigger, Collider other)> s_touching = new HashSet<(Collider, Collider)>();

        static void StepTriggers()
        {
            Collider[] live = Resources.FindObjectsOfTypeAll<Collider>().Where(c => c.Active).ToArray();
            // A pair whose objects have no script that takes the messages sends nothing, so it is not tested.
            var listening = new HashSet<Collider>(live.Where(c => c.GetComponents<MonoBehaviour>().Any(m => m != null && s_triggerMessages.Any(n => MonoBehaviour.Find(m.GetType(), n, typeof(Collider)) != null))));
            var body = new Dictionary<Collider, Rigidbody>();
            var boxes = new Dictionary<Collider, Bounds>();
            Rigidbody Body(Collider c) { if (!body.TryGetValue(c, out Rigidbody r)) body[c] = r = c.attachedRigidbody; return r; }
            Bounds Box(Collider c) { if (!boxes.TryGetValue(c, out Bounds b)) boxes[c] = b = c.bounds; return b; }
            var now = new HashSet<(Collider, Collider)>();
            Collider[] solids = live.Where(c => !c.isTrigger).ToArray();
            foreach (Collider t in live.Where(c => c.isTrigger))
                foreach (Collider o in solids)
                    if ((listening.Contains(t) || listening.Contains(o)) && (Body(t) != null || Body(o) != null) && Body(t) != Body(o) &&
                        Box(t).Intersects(Box(o)) && !GetIgnoreCollision(t, o) && Touch(t, o))
                        now.Add((t, o));
            foreach (var pair in now) Send(pair, s_touching.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter");
            foreach (var pair in s_touching.Where(p => !now.Contains(p) && p.trigger != null && p.other != null).ToList()) Send(pair, "OnTriggerExit");
            s_touching = now;
        }

        static bool Touch(Collider a, Collider b)
        {
            Hull[] bs = b.Pieces(b.transform.position, b.transform.rotation).ToArray();
            return a.Pieces(a.transform.position, a.transform.rotation).Any(h => bs.Any(g => h.Box.Intersects(g.Box) && Overlaps(h, g)));
        }

        static void Send((Collider trigger, Collider other) pair, string message)
        {
            Deliver(pair.trigger.gameObject, message, pair.other);
            Deliver(pair.other.gameObject, message, pair.trigger);
        }

        static void Deliver(GameObject target, string message, Collider other)
        {
            foreach (MonoBehaviour m in target.GetComponents<MonoBehaviour>())
                if (m != null && m.isActiveAndEnabled) m.Call(MonoBehaviour.Find(m.GetType(), message, typeof(Collider)), other);
        }
    }
}
