/*
 * Shares one wagon chest between clients through a single-editor lease stored on the wagon's
 * networked ZDO. A client sends the ZDO owner an open request carrying a random 32-character
 * token. The owner grants the lease, reloads the chest and replies with a sequence number and a
 * full inventory snapshot. From then on, each local change goes back as a whole snapshot with a
 * higher sequence, which the owner saves and acknowledges, while heartbeat writes keep the lease
 * alive. Harmony patches send the game's interaction, permission, in-use, lid, change, native RPC
 * and UI checks for wagon chests through this lease, and reach is measured to the wagon body. A
 * separate helper builds rope lashing meshes from a cloned rope material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HaldorWagonMod
{
    public sealed class WagonInventoryAccess : MonoBehaviour
    {
        private const string OpenRpc = "lw_inventory_open", ReplyRpc = "lw_inventory_reply";
        private const string WriteRpc = "lw_inventory_write", AckRpc = "lw_inventory_ack";
        /// <summary>
        /// ZDO keys shared by all peers: the editor's peer id, the token of its granted request,
        /// the lease end in ZNet ticks, and the sequence of the last saved snapshot.
        /// </summary>
        private const string EditorKey = "lw_inventory_editor", TokenKey = "lw_inventory_token";
        private const string UntilKey = "lw_inventory_until", SequenceKey = "lw_inventory_sequence";
        /// <summary>
        /// Private game members reached by reflection; m_loading is set around Apply so the game
        /// treats the load as a load and not a user edit, and m_inUse is set directly to bypass the
        /// patched SetInUse.
        /// </summary>
        private static readonly FieldInfo View = AccessTools.Field(typeof(Container), "m_nview");
        private static readonly FieldInfo Loading = AccessTools.Field(typeof(Container), "m_loading");
        private static readonly FieldInfo InUse = AccessTools.Field(typeof(Container), "m_inUse");
        private static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly MethodInfo Save = AccessTools.Method(typeof(Container), "Save");
        private static readonly MethodInfo Load = AccessTools.Method(typeof(Container), "Load");
        private static readonly MethodInfo Close = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
        private Container storage;
        private ZNetView net;
        /// <summary>
        /// ready means the RPCs are registered; applying is true only inside Apply; closing means a
        /// release write is outstanding; dirty makes Update send on its next frame.
        /// </summary>
        private bool ready, applying, closing, dirty;
        /// <summary>
        /// pendingToken is an open request still waiting for its reply, token a granted lease; both
        /// null means this client holds nothing.
        /// </summary>
        private string pendingToken, token;
        /// <summary>
        /// sequence counts local snapshots within one lease and starts from the value the owner
        /// replies with, which is 0 for a fresh grant.
        /// </summary>
        private int pendingKind, sequence;
        private byte[] pendingBytes;
        /// <summary>
        /// Deadlines in local Time.time: the next open retry, the next heartbeat write, and when
        /// the local view of the lease lapses.
        /// </summary>
        private float nextOpen, nextSend, expires;
        /// <summary>
        /// ZNet's synchronized clock in 100 ns ticks, so the lease length below is 12 *
        /// TicksPerSecond.
        /// </summary>
        private static long Now => ZNet.instance.GetTime().Ticks;
        /// <summary>
        /// Example: editor 0 gives true; editor 7, requester 9, until 100, now 120 gives true
        /// because the lease ran out; same values with now 90 give false.
        /// </summary>
        internal static bool Available(long editor, long requester, long until, long now) => editor == 0 || editor == requester || until <= now;
        /// <summary>
        /// Example: editor 5, sender 5, matching tokens, saved 3 and incoming 3 is accepted as a
        /// heartbeat, while incoming 2 is refused here.
        /// </summary>
        internal static bool AcceptWrite(long editor, long sender, string current, string request, int saved, int incoming)
            => editor == sender && editor != 0 && current == request && incoming >= saved;
        /// <summary>
        /// The search includes inactive parents, so a chest under a disabled part of the wagon
        /// still finds its controller.
        /// </summary>
        internal static WagonInventoryAccess Find(Container c) => c == null ? null : c.GetComponentInParent<WagonInventoryAccess>(true);
        private void Start() => Initialize();
        /// <summary>
        /// Called from Start, Update and Open until the wagon's container and a valid ZNetView
        /// exist; once ready is set, later calls return at once, so the RPC handlers are registered
        /// a single time. The chest is made public and ward checks are turned off so that the lease
        /// alone decides access.
        /// </summary>
        private bool Initialize()
        {
            if (ready) return true;
            Vagon owner = GetComponent<Vagon>();
            storage = owner == null ? null : owner.m_container;
            if (storage == null || storage.GetInventory() == null) return false;
            net = View.GetValue(storage) as ZNetView;
            if (net == null || !net.IsValid()) return false;
            storage.m_privacy = Container.PrivacySetting.Public;
            storage.m_checkGuardStone = false;
            net.Register<ZPackage>(OpenRpc, OnOpen);
            net.Register<ZPackage>(ReplyRpc, OnReply);
            net.Register<ZPackage>(WriteRpc, OnWrite);
            net.Register<ZPackage>(AckRpc, OnAck);
            ready = true;
            return true;
        }
        /// <summary>
        /// Returns true when the request was handled or queued, not when access is granted; kind 0
        /// shows the chest UI, 1 stacks into the chest, and 2 takes everything.
        /// </summary>
        internal bool Open(Humanoid user, int kind)
        {
            if (!(user is Player) || !Initialize()) return false;
            // Every player opens the authoritative wagon-owned container; no
            // alternate inventory is created for the wagon.
            if (Editing) { Action(kind); return true; }
            // A token without Editing means a release is still waiting for its ack or the local
            // lease lapsed, so no second lease is requested yet.
            if (token != null) { user.Message(MessageHud.MessageType.Center, "Finishing the inventory update. Try again shortly.", 0, null); return true; }
            // Keeping the existing pending token across calls lets the owner see a retry as the
            // same request and renew it instead of refusing.
            if (pendingToken == null) pendingToken = Guid.NewGuid().ToString("N");
            pendingKind = kind; nextOpen = 0; SendOpen(); return true;
        }
        /// <summary>
        /// Each send schedules a retry one second later through Update; a missing or dead local
        /// player abandons the request.
        /// </summary>
        private void SendOpen()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) { pendingToken = null; return; }
            ZPackage package = new ZPackage();
            package.Write(player.GetZDOID()); package.Write(pendingToken); package.Write(pendingKind);
            nextOpen = Time.time + 1f;
            net.InvokeRPC(OpenRpc, package);
        }
        // Reach is measured to the nearest solid collider of the wagon body,
        // not to the chest itself.
        private bool Near(Player player) => player != null && !player.IsDead() &&
            WagonInventoryRange.Distance(storage, player.transform.position) <= 4.5f;
        /// <summary>
        /// Runs only on the ZDO owner, and a malformed or unverified request is dropped without any
        /// reply.
        /// </summary>
        private void OnOpen(long sender, ZPackage package)
        {
            if (!net.IsValid() || !net.IsOwner()) return;
            ZDOID player = package.ReadZDOID(); string request = package.ReadString(); int kind = package.ReadInt();
            // Tokens must be 32 characters, the length of a Guid in "N" format, and kind must be
            // 0, 1 or 2.
            if (request.Length != 32 || kind < 0 || kind > 2) return;
            GameObject instance = ZNetScene.instance.FindInstance(player);
            Player body = instance == null ? null : instance.GetComponent<Player>();
            ZNetView view = instance == null ? null : instance.GetComponent<ZNetView>();
            // The sender must own the ZDO of the player it names, and that player must be within
            // reach of the wagon.
            if (view == null || !view.IsValid() || view.GetZDO().GetOwner() != sender || !Near(body)) return;
            ZDO node = net.GetZDO(); long editor = node.GetLong(EditorKey, 0); string existing = node.GetString(TokenKey, "");
            // A resend from the current lease holder renews the lease without reloading or
            // resetting the sequence, so snapshots still in flight stay valid.
            bool same = editor == sender && existing == request;
            bool ok = same || Available(editor, sender, node.GetLong(UntilKey, 0), Now);
            ZPackage reply = new ZPackage();
            reply.Write(request); reply.Write(ok); reply.Write(kind);
            if (ok)
            {
                // On a new grant the chest is reloaded from saved data before the snapshot is
                // taken, so the new editor starts from the persisted state with sequence 0.
                if (!same) { Load.Invoke(storage, null); node.Set(EditorKey, sender); node.Set(TokenKey, request); node.Set(SequenceKey, 0); }
                // Lease lasts 12 seconds from now and is extended by each accepted write.
                node.Set(UntilKey, Now + TimeSpan.TicksPerSecond * 12);
                reply.Write(node.GetInt(SequenceKey, 0)); reply.Write(Snapshot());
            }
            // The reply goes only to the requester; a refusal carries no sequence or snapshot.
            net.InvokeRPC(sender, ReplyRpc, reply);
        }
        private byte[] Snapshot() { ZPackage p = new ZPackage(); storage.GetInventory().Save(p); return p.GetArray(); }
        /// <summary>
        /// Loads a snapshot with applying and m_loading set, so change callbacks raised by the load
        /// are not published again; the finally block restores both even if the load throws.
        /// </summary>
        private void Apply(byte[] bytes)
        {
            applying = true; bool old = (bool)Loading.GetValue(storage); Loading.SetValue(storage, true);
            try { storage.GetInventory().Load(new ZPackage(bytes)); } finally { Loading.SetValue(storage, old); applying = false; }
        }
        /// <summary>
        /// Accepts only replies from the current ZDO owner that match the outstanding request; late
        /// or duplicate replies are ignored.
        /// </summary>
        private void OnReply(long sender, ZPackage package)
        {
            if (!net.IsValid() || sender != net.GetZDO().GetOwner()) return;
            string request = package.ReadString(); bool ok = package.ReadBool(); int kind = package.ReadInt();
            if (request != pendingToken) return;
            pendingToken = null;
            if (!ok) { if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse", 0, null); return; }
            // Adopts the lease: the sequence comes from the owner, the snapshot replaces local
            // contents, and leftover write state from an earlier lease is cleared.
            token = request; sequence = package.ReadInt(); Apply(package.ReadByteArray()); pendingBytes = null; dirty = false; closing = false;
            // nextSend set to 0 makes the next Update send a heartbeat at once, which also
            // confirms the lease with the owner.
            expires = Time.time + 12f; InUse.SetValue(storage, true); nextSend = 0;
            // If the player left reach or there is no inventory UI, the fresh lease is released
            // straight away.
            if (!Near(Player.m_localPlayer) || InventoryGui.instance == null) { CloseLocal(); return; }
            Action(kind);
        }
        /// <summary>
        /// Kind 0 opens the UI and keeps the lease; kinds 1 and 2 act once and then release unless
        /// this chest's UI is showing.
        /// </summary>
        private void Action(int kind)
        {
            if (kind == 0)
            {
                InventoryGui.instance.Show(storage, 1);
                return;
            }
            else if (kind == 1)
            {
                storage.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), true);
            }
            else
            {
                Player.m_localPlayer.GetInventory().MoveAll(storage.GetInventory());
                if (storage.m_onTakeAllSuccess != null) storage.m_onTakeAllSuccess();
            }
            if (!Visible) CloseLocal();
        }
        /// <summary>
        /// Reached from the OnContainerChanged patch; changes outside a live lease, or caused by
        /// Apply or game loading, are not published. Example: sequence 3 becomes 4 and the snapshot
        /// is sent on the next Update.
        /// </summary>
        private void Changed()
        {
            if (!Editing || applying || (bool)Loading.GetValue(storage)) return;
            // Only the active editor lease publishes a complete snapshot.
            sequence++;
            pendingBytes = Snapshot(); dirty = true; nextSend = 0;
        }
        /// <summary>
        /// Sends the pending snapshot, or an empty array as a heartbeat; pendingBytes survives
        /// until an ack for its sequence, so an unacknowledged snapshot is sent again every second.
        /// </summary>
        private void Send()
        {
            if (token == null || !net.IsValid()) return;
            ZPackage p = new ZPackage(); p.Write(token); p.Write(sequence); p.Write(closing); p.Write(pendingBytes ?? Array.Empty<byte>());
            dirty = false; nextSend = Time.time + 1f; net.InvokeRPC(WriteRpc, p);
        }
        /// <summary>
        /// Owner-side handler for snapshots, heartbeats and releases; requests with a bad token
        /// length, more than 1 MiB of data or a negative sequence get no ack.
        /// </summary>
        private void OnWrite(long sender, ZPackage package)
        {
            if (!net.IsValid() || !net.IsOwner()) return;
            string request = package.ReadString(); int sent = package.ReadInt(); bool release = package.ReadBool(); byte[] bytes = package.ReadByteArray();
            if (request.Length != 32 || bytes.Length > 1024 * 1024 || sent < 0) return;
            ZDO node = net.GetZDO(); int saved = node.GetInt(SequenceKey, 0);
            bool writerOk = AcceptWrite(node.GetLong(EditorKey, 0), sender, node.GetString(TokenKey, ""), request, saved, sent);
            // A client can miss the ack after the authority has already written or
            // closed; its repeated write or close is acknowledged as well.
            bool repeatedWrite = node.GetLong(EditorKey, 0) == sender && node.GetString(TokenKey, "") == request && sent < saved;
            // A release clears the editor but leaves the token, so a resent close with the same
            // sequence is still acknowledged as closed.
            bool repeatedFinalClose = node.GetLong(EditorKey, 0) == 0 && node.GetString(TokenKey, "") == request && sent == saved;
            if (writerOk)
            {
                // Newer snapshot; a higher sequence with no bytes is dropped without an ack, and
                // the client sends it again.
                if (sent > saved)
                {
                    if (bytes.Length == 0) return;
                    // When the owner itself holds this lease its inventory already has the change;
                    // otherwise the received snapshot is applied before saving.
                    if (token != request) Apply(bytes);
                    Save.Invoke(storage, null);
                    node.Set(SequenceKey, sent);
                }
                else if (sent == saved && token != request)
                {
                    // Heartbeat from another client: the owner reloads saved data so its local
                    // copy matches what was persisted.
                    Load.Invoke(storage, null);
                }
                // A release ends the lease now; any other accepted write extends it by 12 seconds.
                node.Set(UntilKey, release ? 0L : Now + TimeSpan.TicksPerSecond * 12);
                if (release) node.Set(EditorKey, 0L);
                // Pushes the updated ZDO to the editor at once, so its lease keys are current.
                ZDOMan.instance.ForceSendZDO(sender, node.m_uid);
            }
            // The ack carries the highest known sequence; example: saved 5 and a stale retry of 4
            // yields ack 5, accepted through repeatedWrite. Refused writes still get an ack, with
            // ok false.
            ZPackage ack = new ZPackage(); ack.Write(request); ack.Write(Math.Max(sent, saved));
            ack.Write(writerOk || repeatedWrite || repeatedFinalClose); ack.Write(release && writerOk || repeatedFinalClose);
            net.InvokeRPC(sender, AckRpc, ack);
        }
        /// <summary>
        /// A failed ack ends the lease locally; any accepted ack from the owner pushes the local
        /// expiry 12 seconds ahead.
        /// </summary>
        private void OnAck(long sender, ZPackage package)
        {
            if (!net.IsValid() || sender != net.GetZDO().GetOwner()) return;
            string request = package.ReadString(); int ack = package.ReadInt(); bool ok = package.ReadBool(); bool close = package.ReadBool();
            if (request != token) return;
            if (!ok) { LoseAccess(); return; }
            expires = Time.time + 12f;
            // Only an ack for the newest sequence clears the pending snapshot; after ack 4 while
            // sequence is 5, the snapshot stays queued and is sent again.
            if (ack == sequence)
            {
                pendingBytes = null;
                // The token is kept until the close ack, so Open keeps refusing new requests while
                // the release is unconfirmed.
                if (close) { token = null; closing = false; InUse.SetValue(storage, false); }
            }
        }
        /// <summary>
        /// Starts the release by sending a write with the closing flag; closing turns Editing off,
        /// so later changes are not published, and Update resends every second until the close ack.
        /// </summary>
        private void CloseLocal()
        {
            if (token == null || closing) return;
            closing = true; InUse.SetValue(storage, false); Send();
        }
        /// <summary>
        /// Drops the lease without a release write, closes this chest's UI and discards any
        /// unacknowledged snapshot.
        /// </summary>
        private void LoseAccess()
        {
            if (Visible && InventoryGui.instance != null) Close.Invoke(InventoryGui.instance, null);
            token = null; closing = false; pendingBytes = null; InUse.SetValue(storage, false);
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Inventory connection interrupted. Reopen the wagon chest.", 0, null);
        }
        /// <summary>
        /// Local view of the lease: granted, not releasing, and renewed by an ack within the last
        /// 12 seconds.
        /// </summary>
        private bool Editing => ready && net.IsValid() && token != null && !closing && Time.time < expires;
        private bool Visible => InventoryGui.instance != null && Current.GetValue(InventoryGui.instance) as Container == storage;
        /// <summary>
        /// Shared view read from the ZDO on every peer: an editor is set and its lease end is still
        /// in the future.
        /// </summary>
        private bool Active => ready && net.IsValid() && net.GetZDO().GetLong(EditorKey, 0) != 0 && net.GetZDO().GetLong(UntilKey, 0) > Now;
        /// <summary>
        /// Retries the open, enforces reach and expiry, sends writes, lets the owner clear a lapsed
        /// editor, then refreshes the lid.
        /// </summary>
        private void Update()
        {
            if (!Initialize()) return;
            if (pendingToken != null && Time.time >= nextOpen)
            {
                if (!Near(Player.m_localPlayer)) pendingToken = null;
                else SendOpen();
            }
            if (token != null)
            {
                // Walking out of reach or letting the lease lapse closes this chest's UI and
                // starts the release.
                if (!closing && (!Near(Player.m_localPlayer) || Time.time >= expires)) { if (Visible && InventoryGui.instance != null) Close.Invoke(InventoryGui.instance, null); CloseLocal(); }
                // Writes go out at most once a second unless a change marked them dirty.
                if (dirty || Time.time >= nextSend) Send();
            }
            // Only the owner writes the ZDO; it clears an editor whose lease has run out so the
            // stored key matches Active.
            if (net.IsOwner() && net.GetZDO().GetLong(EditorKey, 0) != 0 && !Active) net.GetZDO().Set(EditorKey, 0L);
            Visual();
        }
        /// <summary>
        /// Shows the open lid exactly while the lease is active; checking activeSelf first avoids
        /// redundant SetActive calls.
        /// </summary>
        private void Visual()
        {
            bool open = Active;
            if (storage.m_open != null && storage.m_open.activeSelf != open) storage.m_open.SetActive(open);
            if (storage.m_closed != null && storage.m_closed.activeSelf == open) storage.m_closed.SetActive(!open);
        }
        /// <summary>
        /// Disabling the component releases a lease this client holds.
        /// </summary>
        private void OnDisable() { if (ready) CloseLocal(); }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class OpenPublicWagon
        {
            /// <summary>
            /// A hold interaction (__1) reports false; otherwise the result is true only when
            /// NomadChest.Permitted passes and Open handled the request.
            /// </summary>
            private static bool Prefix(Container __instance, Humanoid __0, bool __1, ref bool __result)
            {
                WagonInventoryAccess access = Find(__instance);
                if (access == null) return true;
                __result = !__1 && NomadChest.Permitted(__instance) && access.Open(__0, 0);
                return false;
            }
        }
        [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
        private static class PublicPermissions
        {
            /// <summary>
            /// Wagon chests skip the game's access check, since the lease decides access.
            /// </summary>
            private static bool Prefix(Container __instance, ref bool __result)
            {
                if (Find(__instance) == null) return true;
                __result = true;
                return false;
            }
        }
        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        private static class EditorLifetime
        {
            /// <summary>
            /// Closing the UI starts the lease release, and m_inUse stays true only while this
            /// client is editing.
            /// </summary>
            private static bool Prefix(Container __instance, bool __0)
            {
                WagonInventoryAccess access = Find(__instance);
                if (access == null) return true;
                if (!__0) access.CloseLocal();
                InUse.SetValue(__instance, __0 && access.Editing);
                return false;
            }
        }
        [HarmonyPatch(typeof(Container), nameof(Container.IsInUse))]
        private static class ExclusiveEditor
        {
            /// <summary>
            /// Every peer reports the chest busy exactly while the shared lease is active.
            /// </summary>
            private static void Postfix(Container __instance, ref bool __result)
            {
                WagonInventoryAccess access = Find(__instance);
                if (access != null) __result = access.Active;
            }
        }
        // Drive the chest lid from the editor lease.
        [HarmonyPatch(typeof(Container), "UpdateUseVisual")]
        private static class ChestLid
        {
            /// <summary>
            /// Runs after the game sets the lid, so the lease-driven state wins.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                WagonInventoryAccess access = Find(__instance);
                if (access != null && access.ready) access.Visual();
            }
        }
        [HarmonyPatch(typeof(Container), "OnContainerChanged")]
        private static class SaveToAuthority
        {
            /// <summary>
            /// Skips the game handler while a snapshot is applied or a release is pending,
            /// publishes a snapshot instead while editing, and otherwise lets the game run.
            /// </summary>
            private static bool Prefix(Container __instance)
            {
                WagonInventoryAccess access = Find(__instance);
                if (access == null || !access.ready) return true;
                if (access.applying) return false;
                if (access.Editing) { access.Changed(); return false; }
                return !access.closing;
            }
        }
        [HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
        private static class PublicStack
        {
            /// <summary>
            /// Queues a stack request through the lease and never runs the game's StackAll for
            /// wagon chests.
            /// </summary>
            private static bool Prefix(Container __instance)
            {
                WagonInventoryAccess access = Find(__instance);
                if (access == null) return true;
                access.Open(Player.m_localPlayer, 1);
                return false;
            }
        }
        [HarmonyPatch(typeof(Container), nameof(Container.TakeAll))]
        private static class PublicTake
        {
            /// <summary>
            /// The result reports only that the take-all request was handled or queued, as in Open.
            /// </summary>
            private static bool Prefix(Container __instance, Humanoid __0, ref bool __result)
            {
                WagonInventoryAccess access = Find(__instance);
                if (access == null) return true;
                __result = access.Open(__0, 2);
                return false;
            }
        }
        [HarmonyPatch]
        private static class NativeRequests
        {
            /// <summary>
            /// The game's own open, stack and take-all RPC handlers return early for wagon chests,
            /// so only the lease RPCs change them.
            /// </summary>
            private static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string rpc in new[] { "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll" })
                    yield return AccessTools.Method(typeof(Container), rpc);
            }
            private static bool Prefix(Container __instance) => Find(__instance) == null;
        }
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class ShowForEditor
        {
            /// <summary>
            /// IsOwner is an instance call whose target is already on the stack, so the static
            /// CanDisplay(Container) takes the same stack and returns a bool; patching throws
            /// unless exactly one such call is found.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
            {
                int replaced = 0;
                // Route the container owner check through the editor-lease decision.
                MethodInfo original = typeof(Container).GetMethod(nameof(Container.IsOwner));
                foreach (CodeInstruction instruction in code)
                {
                    if (instruction.Calls(original))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = typeof(WagonInventoryAccess).GetMethod(
                            nameof(CanDisplay),
                            BindingFlags.Static | BindingFlags.NonPublic);
                        replaced++;
                    }
                    yield return instruction;
                }
                if (replaced != 1) throw new InvalidOperationException("Wagon inventory display patch: unexpected owner check layout");
            }
        }
        /// <summary>
        /// Wagon chests are shown only to the current lease holder; other containers keep the
        /// game's owner check.
        /// </summary>
        internal static bool CanDisplay(Container container)
        {
            WagonInventoryAccess access = Find(container);
            return access != null ? access.Editing : container.IsOwner();
        }
    }
    // Measures reach to the nearest solid collider of a wagon body; other
    // containers keep the plain distance check.
    internal static class WagonInventoryRange
    {
        private static readonly FieldInfo Current = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo CloseDistance = AccessTools.Field(typeof(InventoryGui), "m_autoCloseDistance");
        /// <summary>
        /// Only enabled, non-trigger colliders attached to the wagon's own rigidbody count, and a
        /// point inside a collider measures 0. With no such collider, the distance to the chest
        /// position is used.
        /// </summary>
        internal static float Distance(Container container, Vector3 point)
        {
            LoxWagonController wagon = container.GetComponentInParent<LoxWagonController>(true);
            Component owner = wagon != null ? wagon.transform : container.transform;
            Rigidbody body = owner.GetComponent<Rigidbody>();
            float best = float.PositiveInfinity;
            foreach (Collider collider in owner.GetComponentsInChildren<Collider>()) if (collider.enabled && !collider.isTrigger && collider.attachedRigidbody == body)
                best = Mathf.Min(best, Vector3.Distance(point, collider.ClosestPoint(point)));
            return float.IsPositiveInfinity(best) ? Vector3.Distance(container.transform.position, point) : best;
        }
        /// <summary>
        /// Allowed range is the UI auto-close distance minus 0.1, clamped at 0; an auto-close
        /// distance of 4 allows 3.9.
        /// </summary>
        internal static bool CanAccess(Container container, Humanoid user)
        {
            if (user == null || InventoryGui.instance == null) return false;
            return Distance(container, user.transform.position) <= Mathf.Max(0f, (float)CloseDistance.GetValue(InventoryGui.instance) - 0.1f);
        }
        /// <summary>
        /// Its parameters match what is on the stack after the transpiler: the two vectors meant
        /// for Vector3.Distance plus the InventoryGui; other containers get the plain distance.
        /// </summary>
        private static float ContainerDistance(Vector3 original, Vector3 player, InventoryGui gui)
        {
            Container container = Current.GetValue(gui) as Container;
            return container == null || container.GetComponentInParent<LoxWagonController>(true) == null
                ? Vector3.Distance(original, player) : Distance(container, player);
        }
        [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
        private static class KeepCargoOpenAtBody
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int count = 0;
                MethodInfo distance = AccessTools.Method(typeof(Vector3), nameof(Vector3.Distance), new[] { typeof(Vector3), typeof(Vector3) });
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(distance))
                    {
                        // The matched instruction is reused as ldarg.0, pushing the InventoryGui,
                        // so any labels on it stay in place; the call to ContainerDistance follows
                        // it.
                        instruction.opcode = OpCodes.Ldarg_0; instruction.operand = null; yield return instruction;
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(WagonInventoryRange), nameof(ContainerDistance)));
                        count++;
                    }
                    else yield return instruction;
                }
                if (count != 1) throw new Exception("Unexpected inventory distance-check layout; wagon range patch not applied");
            }
        }
    }
    // Rope lashings over the wagon cover, built as lit tube meshes that use a
    // clone of the vanilla rope material.
    internal static class WagonLashings
    {
        /// <summary>
        /// Cloned material shared by every rope mesh; it stays null until Initialize finds a
        /// source.
        /// </summary>
        private static Material material;

        /// <summary>
        /// Runs once per session: a rope line renderer on the cart is tried first, then any loaded
        /// material whose name contains "rope", ignoring case.
        /// </summary>
        internal static void Initialize(GameObject vanillaCart)
        {
            if (material != null) return;
            LineRenderer vanillaRope = vanillaCart.GetComponentsInChildren<LineRenderer>(true)
                .FirstOrDefault(r => r.sharedMaterial != null && r.sharedMaterial.shader != null);
            Material source = vanillaRope != null ? vanillaRope.sharedMaterial : null;
            if (source == null) source = Resources.FindObjectsOfTypeAll<Material>()
                .FirstOrDefault(m => m != null && m.shader != null && m.name.ToLowerInvariant().Contains("rope"));
            if (source == null)
            {
                HaldorWagonPlugin.Log.LogWarning("Lashings: no loaded vanilla rope material; no incomplete renderers created.");
                return;
            }
            material = new Material(source) { name = "LoxWagon_NativeRope" };
            HaldorWagonPlugin.Log.LogDebug("Lashings: cloned complete vanilla material " + source.name + " shader=" + source.shader.name);
        }

        /// <summary>
        /// Throws when no material was cloned; Build catches this for each lashing.
        /// </summary>
        internal static void Tube(Transform parent, string name, List<Vector3> points, float radius)
        {
            // UVs run along the rope so the texture follows its length.
            if (material == null) throw new InvalidOperationException("Vanilla rope material unavailable");
            // Each ring has 9 vertices, the last repeating the first position with v = 1, so the
            // texture wraps without a seam.
            const int sides = 8;
            List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            float length = 0;
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0) length += Vector3.Distance(points[i - 1], points[i]);
                // Central difference of neighbouring points, one-sided at the two ends.
                Vector3 tangent = (points[Mathf.Min(i + 1, points.Count - 1)] - points[Mathf.Max(0, i - 1)]).normalized;
                Vector3 axis = Vector3.Cross(tangent, Vector3.forward).normalized;
                // A tangent parallel to forward makes the cross product normalize to zero, so up
                // is used instead.
                if (axis.sqrMagnitude < .01f) axis = Vector3.Cross(tangent, Vector3.up).normalized;
                Vector3 plane = Vector3.Cross(tangent, axis).normalized;
                for (int s = 0; s <= sides; s++)
                {
                    float angle = s * Mathf.PI * 2f / sides;
                    Vector3 normal = axis * Mathf.Cos(angle) + plane * Mathf.Sin(angle);
                    vertices.Add(points[i] + normal * radius); normals.Add(normal);
                    // u grows 6 per unit of rope length; a point 0.5 units along gets u = 3.
                    uv.Add(new Vector2(length * 6, s / (float)sides));
                    if (i > 0 && s < sides)
                    {
                        // Example: ring 1, side 0 gives a = 9 and b = 0, forming triangles (0, 1,
                        // 9) and (1, 10, 9).
                        int a = i * (sides + 1) + s, b = a - (sides + 1);
                        triangles.AddRange(new[] { b, b + 1, a, b + 1, a + 1, a });
                    }
                }
            }
            Mesh mesh = new Mesh { name = name };
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.colors = Enumerable.Repeat(Color.white, vertices.Count).ToArray();
            mesh.RecalculateTangents(); mesh.RecalculateBounds();
            GameObject rope = new GameObject(name);
            rope.transform.SetParent(parent, false);
            rope.AddComponent<MeshFilter>().sharedMesh = mesh;
            rope.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        /// <summary>
        /// The cover array is read in rows of 25 points; each chosen row gives one lashing, with
        /// its z taken from the row's first point.
        /// </summary>
        internal static void Build(Transform parent, Vector3[] cover, Vector3[] normals)
        {
            WagonRugSurface.PrepareSurface(cover);
            int drawn = 0;
            // Four cross-load lashings, each with a rail wrap on both sides.
            foreach (int bend in new[] { 3, 17, 32, 45 }) try
            {
                float z = cover[bend * 25].z;
                // The rope starts and ends at fixed rail points at x = ±1.735, with the 25 row
                // points in between adjusted by LashingPoint.
                List<Vector3> crossing = new List<Vector3> { new Vector3(-1.735f, 3.037f, z) };
                for (int s = 0; s < 25; s++)
                    crossing.Add(WagonRugSurface.LashingPoint(cover, cover[bend * 25 + s]));
                crossing.Add(new Vector3(1.735f, 3.037f, z));
                Tube(parent, "HempLashing" + bend, crossing, 0.022f);

                foreach (int side in new[] { -1, 1 })
                {
                    List<Vector3> wrap = new List<Vector3>();
                    for (int s = 0; s <= 32; s++)
                    {
                        // The angle spans 4π over 33 points: two turns of an ellipse 0.10 wide and
                        // 0.08 tall around the rail, advancing 0.065 along z.
                        float angle = s / 32f * 4f * Mathf.PI;
                        wrap.Add(new Vector3(side * (1.72f + .10f * Mathf.Sin(angle)), 2.957f + .08f * Mathf.Cos(angle), z + s / 32f * .065f));
                    }
                    Tube(parent, "RailWrap" + bend + "_" + side, wrap, 0.019f);
                }
                drawn++;
            }
            catch (Exception ex) { HaldorWagonPlugin.Log.LogWarning("Lashing " + bend + " failed independently: " + ex.Message); }
            // drawn counts only the rows built without an exception.
            HaldorWagonPlugin.Log.LogDebug("Lashings ready: " + drawn + "/4 cross-load ropes with rail wraps.");
        }
    }
}
