using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    // A place to sit on the wagon: a trigger that seats the player on its anchor,
    // as a chair does, so the player rides with the wagon body.
    public sealed class WagonSeat : MonoBehaviour, Hoverable, Interactable
    {
        public Transform Anchor;
        public Vector3 DetachOffset;
        public string Title;
        private WagonRecovery recovery;

        internal static void Build(GameObject wagon)
        {
            // Two seats on the front bench (the raised board if WagonBench built it,
            // else the native front platform), facing the lox.
            Bounds bench = new Bounds(new Vector3(0f, 2.045f, -2.575f), new Vector3(2.62f, .19f, .91f));
            var board = wagon.GetComponentsInChildren<BoxCollider>(true).FirstOrDefault(c => c.name == "RaisedFrontBench");
            if (board != null) bench = InWagon(wagon.transform, new[] { board });
            float half = bench.extents.x * .5f, outside = bench.extents.x + .75f;
            foreach (int side in new[] { -1, 1 })
                Make(wagon, side < 0 ? "FrontSeatLeft" : "FrontSeatRight", "Wagon Bench",
                    new Vector3(bench.center.x + side * half, bench.max.y, bench.center.z), 180f,
                    new Vector3(bench.extents.x + .05f, .9f, bench.size.z + .2f),
                    // The anchor faces -z, so its local x is the wagon's -x: step off to that side.
                    new Vector3(-side * (outside - half), -1f, 0f));

            // One seat on the tail of the bed, facing back, legs over the edge.
            Bounds bed = new Bounds(new Vector3(0f, 1.89f, .6f), new Vector3(1f, .09f, 5.2f));
            var floor = wagon.GetComponentsInChildren<BoxCollider>(true).Where(c => c.name.StartsWith("BedCollision", System.StringComparison.Ordinal)).ToArray();
            if (floor.Length > 0) bed = InWagon(wagon.transform, floor);
            Make(wagon, "RearSeat", "Tailboard",
                new Vector3(0f, WagonCargo.InteriorFloor(0f) + .02f, bed.max.z - .25f), 0f,
                new Vector3(1f, .9f, .7f), new Vector3(0f, -.95f, .85f));
            HaldorWagonPlugin.Log.LogDebug("Wagon seats ready: front bench top=" + bench.max.y + (board != null ? " (raised)" : " (native)") + ", tailboard z=" + (bed.max.z - .25f));
        }

        // The wagon-space bounds of some box colliders.
        private static Bounds InWagon(Transform wagon, BoxCollider[] boxes)
        {
            Bounds result = default; bool first = true;
            foreach (BoxCollider box in boxes)
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = box.center + Vector3.Scale(box.size * .5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = wagon.InverseTransformPoint(box.transform.TransformPoint(corner));
                if (first) { result = new Bounds(p, Vector3.zero); first = false; } else result.Encapsulate(p);
            }
            return result;
        }

        private static void Make(GameObject wagon, string name, string title, Vector3 anchor, float yaw, Vector3 size, Vector3 detach)
        {
            GameObject seat = new GameObject(name) { layer = wagon.layer };
            seat.transform.SetParent(wagon.transform, false);
            seat.transform.localPosition = anchor;
            seat.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            // The trigger reaches a little below the sitting surface so it is hit before the board.
            BoxCollider trigger = seat.AddComponent<BoxCollider>();
            trigger.isTrigger = true; trigger.size = size; trigger.center = new Vector3(0f, size.y * .5f - .2f, 0f);
            Transform point = new GameObject("SeatAnchor").transform;
            point.SetParent(seat.transform, false);
            WagonSeat use = seat.AddComponent<WagonSeat>();
            use.Anchor = point; use.DetachOffset = detach; use.Title = title;
        }

        private WagonRecovery Recovery { get { if (recovery == null) recovery = GetComponentInParent<WagonRecovery>(); return recovery; } }
        private bool Seated(Player player) { return player != null && Anchor != null && player.IsAttached() && player.GetAttachPoint() == Anchor; }

        public string GetHoverName() { return string.IsNullOrEmpty(Title) ? "Seat" : Title; }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText()
        {
            var player = Player.m_localPlayer;
            if (!WagonInteraction.Within(this, player)) return "";
            if (Recovery != null && Recovery.IsOverturned) return Recovery.GetHoverText();
            var text = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Sit";
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            if (hold || player == null || player.IsDead() || Anchor == null) return false;
            if (Recovery != null && Recovery.IsOverturned) return alt && Recovery.Interact(user, hold, true);
            if (!WagonInteraction.Within(this, player) || player.IsAttached() || player.IsEncumbered()) return false;
            if (Player.GetAllPlayers().Any(p => p != null && p != player && p.IsAttached() && Vector3.Distance(p.transform.position, Anchor.position) < .5f))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
                return false;
            }
            var wagon = GetComponentInParent<Vagon>();
            player.AttachStart(Anchor, wagon != null ? wagon.gameObject : transform.parent.gameObject, false, false, false, "attach_chair", DetachOffset);
            return true;
        }

        // A seated player gets off when the wagon goes over.
        private void Update()
        {
            var player = Player.m_localPlayer;
            if (Seated(player) && Recovery != null && Recovery.IsOverturned) player.AttachStop();
        }
    }
}
