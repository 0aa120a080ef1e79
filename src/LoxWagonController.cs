/*
 * Harmony patches and a per-wagon component that, while human pulling is off, replace the game's
 * player-cart hitch with a lox hitch shared over the network. The hitch target's ZDOID lives in
 * the wagon's ZDO under a custom key. A player's Interact sends an RPC, and the owner's
 * ToggleHitch checks it and records the target. After that, the owner's FixedUpdate
 * (TickNetworkHitch) builds, checks or drops the joint through the cart's private AttachTo/Detach.
 * Wagon ownership moves to whoever owns the lox. Remote clients draw the rope from the stored
 * target, and wagon-to-lox collisions are ignored while hitched and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod;

public sealed class LoxWagonController : MonoBehaviour
{
    /// <summary>
    /// Awake registers this name and Interact invokes it, so both must use the same string.
    /// </summary>
    private const string HitchRpc = "valdelin_LoxWagon_ToggleHitch";
    /// <summary>
    /// Private Vagon members reached by reflection, looked up once when the class is first used.
    /// </summary>
    private static readonly MethodInfo Attach = AccessTools.Method(typeof(Vagon),"AttachTo",new[]{typeof(GameObject)});
    private static readonly MethodInfo Detach = AccessTools.Method(typeof(Vagon),"Detach");
    private static readonly FieldInfo JointField = AccessTools.Field(typeof(Vagon),"m_attachJoin");
    private static readonly FieldInfo AttachedObjectField = AccessTools.Field(typeof(Vagon),"m_attachedObject");
    /// <summary>
    /// The game's own attach-joint ZDO key, which TickNetworkHitch, RequestHitch and the AttachTo
    /// postfix write.
    /// </summary>
    private static readonly int AttachedHash = ZDOVars.s_attachJointHash;
    private static readonly MethodInfo UpdateAudio=AccessTools.Method(typeof(Vagon),"UpdateAudio");
    private static readonly MethodInfo CanAttach=AccessTools.Method(typeof(Vagon),"CanAttach");
    /// <summary>
    /// Returning false skips the vanilla Update for lox wagons in network mode, so its player-hitch
    /// handling never runs there. Only the cart audio keeps updating, and only while the view is
    /// valid.
    /// </summary>
    [HarmonyPatch(typeof(Vagon),"Update")] private static class NetworkHitchUpdate
    {
        private static bool Prefix(Vagon __instance)
        {
            var w = __instance.GetComponent<LoxWagonController>();
            if (w == null || HaldorWagonPlugin.AllowHumanPulling.Value) return true;
            if (w._net != null && w._net.IsValid()) UpdateAudio.Invoke(__instance, new object[] { Time.deltaTime });
            return false;
        }
    }
    /// <summary>
    /// Draws the rope from the ZDO target rather than a local joint, so every client sees it. The
    /// rope runs from attach point 0, through the lox position plus the line offset, to attach
    /// point 1. When the target isn't loaded the line is hidden, and vanilla LateUpdate is skipped
    /// either way.
    /// </summary>
    [HarmonyPatch(typeof(Vagon),"LateUpdate")] private static class RemoteHitchRope
    {
        private static bool Prefix(Vagon __instance)
        {
            var w = __instance.GetComponent<LoxWagonController>();
            if (w == null || HaldorWagonPlugin.AllowHumanPulling.Value) return true;
            var line=__instance.GetComponent<LineRenderer>();
            if(line == null)return false;
            var lox=ZNetScene.instance == null?null:ZNetScene.instance.FindInstance(w.HitchTarget);
            line.enabled=lox != null;
            if(lox != null){line.positionCount=3;line.SetPosition(0,__instance.m_lineAttachPoints0.position);line.SetPosition(1,lox.transform.position+__instance.m_lineAttachOffset);line.SetPosition(2,__instance.m_lineAttachPoints1.position);}
            return false;
        }
    }
    [HarmonyPatch(typeof(Vagon),"AttachTo")] private static class PersistHitchTarget
    {
        /// <summary>
        /// Replaces AttachTo's call to the static DetachAll with "ldarg_0; call PrepareAttach".
        /// DetachAll takes no arguments, so the pushed cart is exactly what PrepareAttach consumes
        /// and the stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            int replacements=0;
            foreach(var instruction in instructions)
            {
                if(instruction.Calls(AccessTools.Method(typeof(Vagon),"DetachAll")))
                {
                    instruction.opcode=System.Reflection.Emit.OpCodes.Ldarg_0;instruction.operand=null;yield return instruction;
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call,AccessTools.Method(typeof(LoxWagonController),nameof(PrepareAttach)));
                    replacements++;
                }else yield return instruction;
            }
            // Anything other than exactly one rewritten call throws, so the patch fails at patch
            // time instead of leaving AttachTo half-changed.
            if(replacements!=1)throw new System.Exception("Cannot isolate LoxWagon hitch from vanilla DetachAll");
        }
        /// <summary>
        /// After AttachTo, only the owner with a joint actually created persists the target's ZDOID
        /// and the attached flag. __0 is the GameObject passed to AttachTo.
        /// </summary>
        private static void Postfix(Vagon __instance,GameObject __0)
        {
            var w = __instance.GetComponent<LoxWagonController>();
            if(w == null||w._net == null||!w._net.IsValid()||!w._net.IsOwner()||w.HitchJoint == null)return;
            var znv=__0.GetComponent<ZNetView>();
            if(znv == null||!znv.IsValid())return;
            w._net.GetZDO().Set(TargetKey,znv.GetZDO().m_uid);
            w._net.GetZDO().Set(AttachedHash,true);
            w._hadJoint=true;
        }
    }
    [HarmonyPatch(typeof(Vagon),"DetachAll")] private static class ProtectOtherWagons
    {
        /// <summary>
        /// Detaches only carts without this component and skips the original, so no DetachAll call,
        /// vanilla or from PrepareAttach, drops a lox wagon. A copy of the instance list is
        /// iterated, so a detach that changes the list cannot disturb the loop.
        /// </summary>
        private static bool Prefix()
        {
            var instances = (System.Collections.Generic.List<Vagon>)AccessTools.Field(typeof(Vagon), "m_instances").GetValue(null);
            foreach (var cart in instances.ToArray())
                if (cart != null && cart.GetComponent<LoxWagonController>() == null) Detach.Invoke(cart, null);
            return false;
        }
    }
    private ZNetView _net;
    private Vagon _cart;
    private bool _hadJoint;
    /// <summary>
    /// Starts at -1, so the first report differs by at least .01 from any total of zero or more and
    /// is logged.
    /// </summary>
    private float _reportedMass=-1f;
    internal void ReportMass(float total)
    {
        // Only the owner logs, and only on a change of .01 or more: a report of 300.004 after 300
        // is ignored.
        if(_net == null||!_net.IsValid()||!_net.IsOwner()||_cart==null||Mathf.Abs(total-_reportedMass)<.01f)return;
        _reportedMass=total;
        HaldorWagonPlugin.Log.LogDebug($"Wagon mass wagon={_net.GetZDO().m_uid} inventoryWeight={_cart.m_container.GetInventory().GetTotalWeight()} baseMass={_cart.m_baseMass} cargoFactor={_cart.m_itemWeightMassFactor} totalMass={total}");
    }
    /// <summary>
    /// Each pair keeps the ignore state it had before this class touched it, so a release restores
    /// that state instead of forcing collisions back on.
    /// </summary>
    private readonly System.Collections.Generic.List<CollisionPair>_ignored=new System.Collections.Generic.List<CollisionPair>();
    private struct CollisionPair{public Collider A;public Collider B;public bool Previous;}
    /// <summary>
    /// _verifyAt of 0 means no one-second check is pending.
    /// </summary>
    private float _verifyAt; private ZDOID _verifyTarget; private Rigidbody _collisionTarget; private float _nextPairScan;

    /// <summary>
    /// Pairs whose colliders are destroyed are skipped. Clearing _collisionTarget lets the next
    /// FixedUpdate pick the lox up again and rescan.
    /// </summary>
    public void ReleaseCollisionPairs()
    {
        foreach(var pair in _ignored)
            if(pair.A!=null&&pair.B!=null)Physics.IgnoreCollision(pair.A,pair.B,pair.Previous);
        _ignored.Clear();_collisionTarget=null;
    }
    private void OnDisable(){ReleaseCollisionPairs();}
    private void FixedUpdate()
    {
        if(_cart == null||_net == null||!_net.IsValid())return;
        if(!HaldorWagonPlugin.AllowHumanPulling.Value)TickNetworkHitch();
        var joint=HitchJoint;
        var target=joint == null?null:joint.connectedBody;
        var character=target == null?null:target.GetComponent<Character>();
        // Lost means one of two things: a joint exists whose body is gone, is not a Character, or
        // is dead; or there is no joint although one existed last tick or the cart still reports
        // itself attached.
        bool lost=(joint!=null&&(target==null||character==null||character.IsDead()))||((_hadJoint||_cart.IsAttached())&&joint==null);
        // This cleanup runs only in human-pulling mode; in network mode TickNetworkHitch handles
        // losses.
        if(lost&&_net.IsOwner()&&HaldorWagonPlugin.AllowHumanPulling.Value)
        {
            var chassis=GetComponent<ArticulatedChassis>();
            string reason=joint==null?"joint missing":target==null?"connected body missing":character==null?"character missing":"character dead";
            HaldorWagonPlugin.Log.LogWarning($"Hitch cleanup reason={reason}{(chassis == null ? "" : chassis.LossContext())}");
            Detach.Invoke(_cart, null);target=null;joint=null;character=null;
        }
        // Kept for the next tick's loss test and for TickNetworkHitch, which treats a vanished
        // joint as a break.
        _hadJoint=joint!=null;
        bool tamedLox=character!=null&&character.IsTamed()&&Utils.GetPrefabName(character.gameObject)=="Lox";
        // When the hitched body changes or stops being a tamed Lox, old pairs are released. A new
        // lox gets a scan time of 0, so the scan below runs at once.
        if(!tamedLox||target!=_collisionTarget){ReleaseCollisionPairs();if(tamedLox){_collisionTarget=target;_nextPairScan=0f;}}
        if(_collisionTarget==null||Time.time<_nextPairScan)return;
        // Rescans every half second, so colliders enabled after hitching are also ignored.
        _nextPairScan=Time.time+.5f;
        var wagonColliders=GetComponentsInChildren<Collider>(true);
        foreach(var wagonCollider in wagonColliders)
        {
            var loxColliders=_collisionTarget.GetComponentsInChildren<Collider>(true);
            foreach(var loxCollider in loxColliders)
            {
                if(wagonCollider==null||loxCollider==null||wagonCollider.isTrigger||loxCollider.isTrigger||!wagonCollider.enabled||!loxCollider.enabled)continue;
                // A pair is recorded only once, so later scans cannot overwrite its original state
                // with the true this loop sets.
                if(!_ignored.Any(pair=>pair.A==wagonCollider&&pair.B==loxCollider))
                    _ignored.Add(new CollisionPair{A=wagonCollider,B=loxCollider,Previous=Physics.GetIgnoreCollision(wagonCollider,loxCollider)});
                Physics.IgnoreCollision(wagonCollider,loxCollider,true);
            }
        }
    }
    /// <summary>
    /// Read fresh from the cart on each use; null whenever the cart holds no joint.
    /// </summary>
    internal ConfigurableJoint HitchJoint=>(ConfigurableJoint)JointField.GetValue(_cart);

    /// <summary>
    /// Builds a diagnostic string. The gap is the distance between the target-side anchor (attach
    /// offset in the target's space) and the wagon's attach point, or -1 when either is missing.
    /// </summary>
    private string HitchState(GameObject target)
    {
        var joint=HitchJoint;
        var character=target!=null?target.GetComponent<Character>():null;
        float gap=target!=null&&_cart.m_attachPoint!=null?Vector3.Distance(target.transform.TransformPoint(_cart.m_attachOffset),_cart.m_attachPoint.position):-1f;
        return $" owner={(_net!=null&&_net.IsValid()&&_net.IsOwner())} joint={(joint!=null)} body={(joint!=null&&joint.connectedBody!=null)} " +
            $"target={(target!=null?Utils.GetPrefabName(target):"none")} tamed={(character!=null&&character.IsTamed())} dead={(character!=null&&character.IsDead())} " +
            $"radius={(character!=null?character.GetRadius():-1f)} wagonAnchor={(_cart.m_attachPoint!=null?_cart.m_attachPoint.position.ToString("F3"):"none")} " +
            $"targetAnchor={(target!=null?target.transform.TransformPoint(_cart.m_attachOffset).ToString("F3"):"none")} " +
            $"actualJointAnchor={(joint!=null?joint.transform.TransformPoint(joint.anchor).ToString("F3"):"none")} " +
            $"actualConnectedAnchor={(joint!=null&&joint.connectedBody!=null?joint.connectedBody.transform.TransformPoint(joint.connectedAnchor).ToString("F3"):"none")} " +
            $"gap={gap} limit={_cart.m_detachDistance} upright={transform.up.y} offset={_cart.m_attachOffset} breakForce={(joint!=null?joint.breakForce:_cart.m_breakForce)}";
    }
    /// <summary>
    /// Check and detach messages are logged only before _traceUntil, and each only once per trace
    /// window.
    /// </summary>
    private bool _checkLogged,_detachLogged;private float _traceUntil;
    public void LogCheckFailure(GameObject target){if(Time.time>_traceUntil||_checkLogged)return;_checkLogged=true;HaldorWagonPlugin.Log.LogDebug("Hitch CanAttach rejected:"+HitchState(target));}
    public void LogDetach()
    {
        var chassis=GetComponent<ArticulatedChassis>();
        // A non-preview chassis always logs the detach with its loss context, outside any trace
        // window.
        if(chassis!=null&&!chassis.Preview){var joint=HitchJoint;HaldorWagonPlugin.Log.LogDebug("Chassis detach"+chassis.LossContext()+" "+HitchState(joint!=null&&joint.connectedBody!=null?joint.connectedBody.gameObject:null));return;}
        if(Time.time>_traceUntil||_detachLogged)return;_detachLogged=true;var j=HitchJoint;HaldorWagonPlugin.Log.LogDebug("Hitch detached:"+HitchState(j!=null&&j.connectedBody!=null?j.connectedBody.gameObject:null));
    }
    private void OnJointBreak(float force){if(Time.time>_traceUntil)return;HaldorWagonPlugin.Log.LogWarning($"Wagon OnJointBreak: force={force} hitchJointPresent={HitchJoint!=null}");}
    private void Update()
    {
        // A one-shot report one second after a request, saying whether the joint survived.
        if(_verifyAt<=0||Time.time<_verifyAt)return;_verifyAt=0;var j=HitchJoint;
        HaldorWagonPlugin.Log.LogDebug($"Hitch after 1s: target={_verifyTarget} attached={_cart.IsAttached()} joint={j!=null} connectedBody={j!=null&&j.connectedBody!=null}");
    }
    public void BeginHumanTrace(Humanoid user)
    {
        // Opens a five-second trace window for a player hitch and schedules the one-second check
        // for that player.
        _traceUntil=Time.time+5;_checkLogged=false;_detachLogged=false;_verifyAt=Time.time+1;_verifyTarget=user.GetZDOID();
        HaldorWagonPlugin.Log.LogDebug("Player hitch requested:"+HitchState(user.gameObject));
    }
    private void Awake()
    {
        _cart = GetComponent<Vagon>();
        _net = GetComponent<ZNetView>();
        // Interact sends to this name, and ToggleHitch refuses to act anywhere but on the owner.
        if (_net != null) _net.Register<ZDOID>(HitchRpc,ToggleHitch);
    }

    public bool Interact(Humanoid user, bool hold)
    {
        // Declines in human-pulling mode, on a hold, or with an invalid view.
        if (HaldorWagonPlugin.AllowHumanPulling.Value || hold || _net == null || !_net.IsValid()) return false;
        // When already attached no lox is looked up and ZDOID.None is sent, which the owner reads
        // as a detach because it tests IsAttached before the target.
        var lox = _cart.IsAttached() ? null : NearestLox();
        if (!_cart.IsAttached() && lox == null) { user.Message(MessageHud.MessageType.Center, "No tamed lox nearby."); return true; }
        var selected = lox != null ? lox.GetZDOID() : ZDOID.None;
        HaldorWagonPlugin.Log.LogDebug($"Hitch interaction: attached={_cart.IsAttached()} selected={selected} owner={_net.IsOwner()}");
        _net.InvokeRPC(HitchRpc, selected);
        return true;
    }

    private Character NearestLox()
    {
        // Candidates must be tamed Lox within 12 m of the wagon. The winner has the anchor nearest
        // the wagon's attach point, and that distance must also be under 12. A lox 10 m away with
        // an anchor gap of 9.5 beats one 8 m away with a gap of 11.
        Character best = null; float distance = 12f;
        foreach (var candidate in Character.GetAllCharacters())
        {
            if (candidate == null || candidate.IsDead() || !candidate.IsTamed() || candidate.GetComponent<ZNetView>() == null || Utils.GetPrefabName(candidate.gameObject) != "Lox" || Vector3.Distance(candidate.transform.position, transform.position) > 12f) continue;
            float anchorDistance = Vector3.Distance(candidate.transform.TransformPoint(_cart.m_attachOffset), _cart.m_attachPoint.position);
            HaldorWagonPlugin.Log.LogDebug($"Candidate lox {candidate.GetZDOID()} distance={anchorDistance}");
            if (anchorDistance < distance) { distance = anchorDistance; best = candidate; }
        }
        return best;
    }

    private void ToggleHitch(long sender, ZDOID target)
    {
        // The request is checked again on the owner, since the lox may have died, moved or gone
        // between the sender's check and now.
        if (HaldorWagonPlugin.AllowHumanPulling.Value) return;
        if (_net == null || !_net.IsValid() || !_net.IsOwner()) { HaldorWagonPlugin.Log.LogWarning("Hitch request reached a non-owner or invalid network view"); return; }
        if (_cart.IsAttached()) { Detach.Invoke(_cart, null); return; }
        if (target == ZDOID.None) return;
        var lox = Character.GetAllCharacters().FirstOrDefault(c => c != null && c.GetZDOID() == target);
        if (lox == null || lox.IsDead() || !lox.IsTamed() || lox.GetComponent<ZNetView>() == null || Utils.GetPrefabName(lox.gameObject) != "Lox") { HaldorWagonPlugin.Log.LogWarning("Hitch rejected: selected character is unavailable or not a tamed lox"); return; }
        float distance = Vector3.Distance(lox.transform.position, transform.position);
        if (distance > 12f) { HaldorWagonPlugin.Log.LogWarning($"Hitch rejected: lox distance {distance}"); return; }
        if (lox.GetComponent<Rigidbody>() == null) { HaldorWagonPlugin.Log.LogWarning("Hitch rejected: lox has no root rigidbody"); return; }
        try
        {
            // Overwrites the cart's attach offset before hitching. The anchor math in NearestLox
            // and HitchState then uses this value too.
            _cart.m_attachOffset = new Vector3(0f,1.25f,0f);
            _traceUntil=Time.time+5;_checkLogged=false;_detachLogged=false;
            HaldorWagonPlugin.Log.LogDebug("Hitch before creation:" + HitchState(lox.gameObject));
            // Writes the target to the ZDO and ticks at once. That tick may attach, or may hand
            // ownership to the lox's owner, so a successful request can still show no local joint
            // here.
            RequestHitch(lox);
            _detachLogged = false;
            var joint = HitchJoint;
            // Counts only a joint bound to this lox's own rigidbody.
            bool created = joint != null && joint.connectedBody == lox.GetComponent<Rigidbody>();
            HaldorWagonPlugin.Log.LogDebug($"Hitch result: lox={target} attached={_cart.IsAttached()} connected={created}");
            HaldorWagonPlugin.Log.LogDebug("Hitch created:" + HitchState(lox.gameObject));
            if (created)
            {
                _verifyAt = Time.time + 1;_verifyTarget = target;
            }
        }
        catch (Exception ex) { HaldorWagonPlugin.Log.LogError("Hitch failed: " + ex); }
    }
    /// <summary>
    /// Read from the shared ZDO, so every peer sees the same target; None when the view is invalid.
    /// </summary>
    internal ZDOID HitchTarget=>_net!=null&&_net.IsValid()?_net.GetZDO().GetZDOID(TargetKey):ZDOID.None;
    private const string TargetKey="lw_hitch_target";
    internal void ReleaseLocalHitch()
    {
        if(_cart==null)return;
        // The cart's joint and attached-object fields are cleared before the joint is destroyed,
        // so the cart never holds a destroyed joint. The ZDO target is left alone, so the owner
        // can rebuild the hitch later.
        var joint=HitchJoint;JointField.SetValue(_cart,null);AttachedObjectField.SetValue(_cart,null);
        if(joint!=null)UnityEngine.Object.DestroyImmediate(joint);_hadJoint=false;ReleaseCollisionPairs();
    }
    internal bool BeforeDetach()
    {
        // A non-owner only drops its local joint and returns false. The owner returns true only
        // when a joint, an attachment or a stored target existed and was cleared.
        if(_net==null||!_net.IsValid()||!_net.IsOwner()){ReleaseLocalHitch();return false;}
        if(HitchJoint==null&&!_cart.IsAttached()&&HitchTarget==ZDOID.None)return false;
        _net.GetZDO().Set(TargetKey,ZDOID.None);if(HitchJoint!=null)LogDetach();ReleaseCollisionPairs();_hadJoint=false;return true;
    }
    /// <summary>
    /// Setting nextRestore to 0 skips the one-second restore throttle, so the first attach attempt
    /// happens in this call.
    /// </summary>
    internal void RequestHitch(Character lox){_net.GetZDO().Set(TargetKey,lox.GetZDOID());_net.GetZDO().Set(AttachedHash,true);nextRestore=0;TickNetworkHitch();}
    private float nextRestore;
    private void TickNetworkHitch()
    {
        // Only the owner simulates the joint; other peers drop any local one and rely on the ZDO.
        if(!_net.IsOwner()){if(HitchJoint!=null)ReleaseLocalHitch();return;}
        var chassis=GetComponent<ArticulatedChassis>();
        if(chassis==null||!chassis.PhysicsReady)return;
        var id=HitchTarget;
        // With no target, a stale attached flag is cleared once no joint is left.
        if(id==ZDOID.None){if(HitchJoint==null&&_cart.IsAttached())_net.GetZDO().Set(AttachedHash,false);return;}
        var lox=ZNetScene.instance==null?null:ZNetScene.instance.FindInstance(id);
        // An unloaded lox keeps the stored target and drops only the joint, so the hitch comes
        // back when the lox is found again.
        if(lox==null){ReleaseLocalHitch();return;}
        var character=lox.GetComponent<Character>();
        var znv=lox.GetComponent<ZNetView>();
        var body=lox.GetComponent<Rigidbody>();
        // A dead, untamed or non-Lox target ends the hitch through the full Detach.
        if(character==null||character.IsDead()||!character.IsTamed()||Utils.GetPrefabName(lox)!="Lox"){Detach.Invoke(_cart,null);return;}
        if(znv==null||!znv.IsValid()||body==null){ReleaseLocalHitch();return;}
        long loxOwner=znv.GetZDO().GetOwner();
        if(loxOwner==0){ReleaseLocalHitch();return;}
        // The wagon takes the lox's owner, so both bodies are simulated by one peer. The chassis
        // publishes its state before the handoff, and the new owner rebuilds the joint on its own
        // tick.
        if(loxOwner!=_net.GetZDO().GetOwner())
        {
            chassis.PublishForHandoff();
            _net.GetZDO().SetOwner(loxOwner);ReleaseLocalHitch();
            HaldorWagonPlugin.Log.LogDebug("Hitch authority handed to lox owner wagon="+_net.GetZDO().m_uid+" target="+id);return;
        }
        var joint=HitchJoint;
        // A joint to some other body is discarded and rebuilt below.
        if(joint!=null&&joint.connectedBody!=body){ReleaseLocalHitch();joint=null;}
        if(joint!=null)
        {
            // A live joint is checked against CanAttach on every tick and detached once it fails.
            if(!(bool)CanAttach.Invoke(_cart,new object[]{lox}))Detach.Invoke(_cart,null);
            return;
        }
        // A joint that existed last tick but is gone now is treated as broken and fully detached,
        // not silently rebuilt.
        if(_hadJoint){Detach.Invoke(_cart,null);return;}
        // Rebuild attempts happen at most once per second.
        if(Time.time<nextRestore)return;nextRestore=Time.time+1;
        if(!(bool)CanAttach.Invoke(_cart,new object[]{lox})){Detach.Invoke(_cart,null);return;}
        try
        {
            Attach.Invoke(_cart,new object[]{lox});_hadJoint=HitchJoint!=null;
            HaldorWagonPlugin.Log.LogDebug("Hitch restored by owner wagon="+_net.GetZDO().m_uid+" target="+id);
        }catch(Exception ex){ReleaseLocalHitch();HaldorWagonPlugin.Log.LogError("Hitch restore failed: "+ex);}
    }
    /// <summary>
    /// Stands in for AttachTo's DetachAll. A lox wagon drops only its own previous joint. Other
    /// carts still call DetachAll, whose prefix detaches only carts without this component.
    /// </summary>
    internal static void PrepareAttach(Vagon cart)
    {
        var own=cart.GetComponent<LoxWagonController>();
        if(own!=null)own.ReleaseLocalHitch();
        else AccessTools.Method(typeof(Vagon),"DetachAll").Invoke(null,null);
    }
}
