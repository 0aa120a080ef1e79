/*
 * Replaces a wagon's single rigid body with an articulated assembly: a yawing turntable, a
 * pitching axle carrier, and four wheel bodies. Build creates these bodies on the wagon, and Start
 * rebuilds their joints on each networked instance. The network owner simulates the assembly and
 * writes each moving body's local pose and velocities into the ZDO under index-suffixed keys.
 * Other peers read those keys and drive the bodies kinematically, blending toward them. Harmony
 * patches route ZSyncTransform, the vanilla hitch joint, mass changes and placement ghosts through
 * the chassis, and recovery helpers can test and restore the captured assembled pose at a new
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod;

public sealed class ArticulatedChassis : MonoBehaviour
{
    /// <summary>
    /// Invoked by reflection from Fail, and only when the local peer owns the wagon.
    /// </summary>
    private static readonly MethodInfo Detach = AccessTools.Method(typeof(Vagon), "Detach");
    /// <summary>
    /// Reads the vanilla hitch joint for logging, for JointBroken and for the AttachTo postfix,
    /// which reshapes it.
    /// </summary>
    private static readonly FieldInfo AttachField = AccessTools.Field(typeof(Vagon), "m_attachJoin");
    /// <summary>
    /// Six wagon-local boxes that RecoveryClear tests twice, once as given and once with the
    /// centre's x mirrored; any collider outside this wagon inside a box blocks recovery.
    /// </summary>
    private static readonly Bounds[] ShaftClearance = new Bounds[]
    {
        new Bounds(new Vector3(1.649999f, 1.549505f, -6.159133f), new Vector3(0.254959f, 0.593596f, 0.7516f)),
        new Bounds(new Vector3(1.649999f, 1.393525f, -5.5f), new Vector3(0.254959f, 0.474853f, 0.766667f)),
        new Bounds(new Vector3(1.640056f, 1.29946f, -4.833333f), new Vector3(0.274846f, 0.469766f, 0.766667f)),
        new Bounds(new Vector3(1.441271f, 1.253699f, -4.166667f), new Vector3(0.632641f, 0.378245f, 0.766667f)),
        new Bounds(new Vector3(1.063589f, 1.253699f, -3.5f), new Vector3(0.632641f, 0.378245f, 0.766667f)),
        new Bounds(new Vector3(0.695851f, 1.253699f, -2.850885f), new Vector3(0.612754f, 0.378245f, 0.731563f))
    };
    /// <summary>
    /// Smoothed state for non-owners, indexed like moving; the local arrays blend toward the ZDO
    /// values, and the world arrays are rebuilt from the parent's world pose each step.
    /// </summary>
    private readonly Vector3[] remoteLocal = new Vector3[6];
    private readonly Vector3[] remoteWorld = new Vector3[6];
    private readonly Quaternion[] remoteLocalRotation = new Quaternion[6];
    private readonly Quaternion[] remoteWorldRotation = new Quaternion[6];
    /// <summary>
    /// Starts at -100 so LossContext reports a large secondsSinceBreak before any joint has broken.
    /// </summary>
    private float lastBreakAt = -100f;
    private string lastBreakBody = "none";
    /// <summary>
    /// False forces the next MoveRemoteAssembly to snap instead of blend; FixedUpdate clears it
    /// whenever ownership changes.
    /// </summary>
    private bool remoteReady;
    /// <summary>
    /// Last distinct root sample read from the ZDO and the time it was first seen; prediction
    /// extrapolates from this sample.
    /// </summary>
    private float receivedAt;
    private Vector3 receivedPosition;
    private Vector3 receivedVelocity;
    private Vector3 remotePosition;
    private Quaternion receivedRotation;
    private Quaternion remoteRotation;
    /// <summary>
    /// Assigned in Build; Start checks them through BodiesValid and disables the chassis if any is
    /// missing.
    /// </summary>
    public Rigidbody Turntable, Carrier;
    public Rigidbody[] Wheels;
    private Rigidbody body;
    private ZNetView net;
    private Vagon cart;
    /// <summary>
    /// Holds Turntable, Carrier, then Wheels 0 to 3; the index is the suffix of every lw_chassis
    /// ZDO key, so this order must match on all peers.
    /// </summary>
    private Rigidbody[] moving;
    /// <summary>
    /// Local poses captured in Start, used as ZDO defaults for non-owners and as the reset pose
    /// after a large root jump.
    /// </summary>
    private Vector3[] restPositions;
    private Quaternion[] restRotations;
    /// <summary>
    /// owner mirrors net.IsOwner() as applied by the last FixedUpdate; initialized stays false
    /// until that first application; faulted is latched by Fail and never cleared here.
    /// </summary>
    private bool owner, initialized, ready, faulted;
    public bool Preview;
    /// <summary>
    /// settlingHitch is non-null only while SettleHitch is easing the vanilla hitch anchor toward
    /// desiredHitchAnchor.
    /// </summary>
    private ConfigurableJoint yawJoint, pitchJoint, settlingHitch;
    /// <summary>
    /// Child-in-parent rotations at Start, used by Twist as the zero reference for the logged
    /// deflection.
    /// </summary>
    private Quaternion yawRest, pitchRest;
    private Vector3 desiredHitchAnchor;
    private float nextPublish, nextLog;
    private Vector3 lastRoot;
    /// <summary>
    /// Root-relative poses of the moving bodies and of every non-trigger collider, filled once by
    /// CaptureRecoveryPose.
    /// </summary>
    private RecoveryShape[] recoveryShapes;
    private Vector3[] recoveryPositions;
    private Quaternion[] recoveryRotations;
    /// <summary>
    /// Pairs whose collision Start turned off, with their earlier setting, so that OnDestroy can
    /// restore them.
    /// </summary>
    private readonly List<CollisionPair> ignored = new List<CollisionPair>();

    private bool RemoteSyncReady => ready && !Preview && !faulted && net != null && net.IsValid();

    /// <summary>
    /// Puts the root body in the mode that matches ownership: dynamic with gravity for the owner,
    /// kinematic for others. The block runs only when isKinematic disagrees with that.
    /// </summary>
    private void PrepareRootAuthority()
    {
        if (!RemoteSyncReady || body == null) return;
        bool wantOwner = net.IsOwner();
        if (body.isKinematic == wantOwner)
        {
            // Unity allows only speculative continuous detection on kinematic bodies, so the mode
            // changes before the body turns kinematic and after it turns dynamic.
            if (!wantOwner) body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.isKinematic = !wantOwner; body.useGravity = wantOwner;
            if (wantOwner)
            {
                body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                // A new owner resumes with the last published velocities instead of starting from
                // rest.
                body.linearVelocity = net.GetZDO().GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero);
                body.angularVelocity = net.GetZDO().GetVec3(ZDOVars.s_bodyAVelHash, Vector3.zero);
            }
        }
        body.interpolation = RigidbodyInterpolation.Interpolate;
    }

    /// <summary>
    /// Non-owner path: blends the root toward a predicted ZDO position, then rebuilds each moving
    /// body's world pose from its parent's smoothed pose.
    /// </summary>
    private void MoveRemoteAssembly(float dt)
    {
        ZDO zdo = net.GetZDO();
        Vector3 pos = zdo.GetPosition();
        Quaternion rot = zdo.GetRotation();
        Vector3 vel = zdo.GetVec3(ZDOVars.s_bodyVelHash, Vector3.zero);
        // Snaps on the first call after an ownership change, or when WagonMotionFilter.Snap
        // accepts the gap between the ZDO position and the smoothed position.
        bool snap = !remoteReady || WagonMotionFilter.Snap(Vector3.Distance(pos, remotePosition));
        // The sample is refreshed only when a value changed, so Time.time - receivedAt grows
        // between network updates and feeds the prediction.
        if (snap || pos != receivedPosition || rot != receivedRotation || vel != receivedVelocity)
        {
            receivedAt = Time.time;
            receivedPosition = pos;
            receivedRotation = rot;
            receivedVelocity = vel;
        }
        float blend = WagonMotionFilter.Blend(dt);
        // Extrapolates along the received velocity by a time that WagonMotionFilter.Prediction
        // derives from the sample's age.
        Vector3 expected = receivedPosition + receivedVelocity * WagonMotionFilter.Prediction(Time.time - receivedAt);
        remotePosition = snap ? pos : Vector3.Lerp(remotePosition, expected, blend);
        remoteRotation = snap ? rot : Quaternion.Slerp(remoteRotation, receivedRotation, blend);
        // Snapping assigns the pose directly as a teleport; otherwise MovePosition and
        // MoveRotation let the kinematic body travel to the target during the step.
        if (snap) { body.position = remotePosition; body.rotation = remoteRotation; }
        else { body.MovePosition(remotePosition); body.MoveRotation(remoteRotation); }
        for (int i = 0; i < moving.Length; i++)
        {
            // Missing keys fall back to the rest pose, so a wagon with no published chassis data
            // shows its built layout.
            Vector3 local = zdo.GetVec3("lw_chassis_p" + i, restPositions[i]);
            Quaternion localRot = zdo.GetQuaternion("lw_chassis_q" + i, restRotations[i]);
            remoteLocal[i] = snap ? local : Vector3.Lerp(remoteLocal[i], local, blend);
            remoteLocalRotation[i] = snap ? localRot : Quaternion.Slerp(remoteLocalRotation[i], localRot, blend);
            // A negative parent means the root. remoteWorld[parent] is current for this step only
            // when the parent index is below i, and moving lists Turntable and Carrier before the
            // wheels.
            int parent = WagonMotionFilter.Parent(i);
            Vector3 parentPos = parent < 0 ? remotePosition : remoteWorld[parent];
            Quaternion parentRot = parent < 0 ? remoteRotation : remoteWorldRotation[parent];
            // Example: a parent at the origin rotated 90 degrees about y, with local offset
            // (1,0,0), gives a world position of (0,0,-1).
            remoteWorld[i] = parentPos + parentRot * remoteLocal[i];
            remoteWorldRotation[i] = parentRot * remoteLocalRotation[i];
            if (snap) { moving[i].position = remoteWorld[i]; moving[i].rotation = remoteWorldRotation[i]; }
            else { moving[i].MovePosition(remoteWorld[i]); moving[i].MoveRotation(remoteWorldRotation[i]); }
        }
        remoteReady = true;
    }

    internal bool PhysicsReady => ready && owner && !faulted && !Preview;
    /// <summary>
    /// Uses the ZDO uid when networked and the object instance id otherwise, so log lines can be
    /// matched to one wagon.
    /// </summary>
    internal string Identity => net != null && net.IsValid() ? net.GetZDO().m_uid.ToString() : gameObject.GetInstanceID().ToString();

    /// <summary>
    /// Throws unless the wagon has four separated visual wheels, shafts and a front axle, and
    /// unless the ram's first wheel has a MeshCollider with a mesh; that mesh becomes each wheel's
    /// contact shape.
    /// </summary>
    internal static void Build(GameObject wagon, GameObject ram)
    {
        var wheels = wagon.GetComponent<VisualWheelRotation>();
        if (wheels == null || wheels.Shafts == null || wheels.FrontAxle == null || wheels.Wheels.Length != 4)
            throw new Exception("Articulated chassis requires separated wheels, shafts and front axle.");
        var cart = wagon.GetComponent<Vagon>();
        var ramCart = ram != null ? ram.GetComponent<Vagon>() : null;
        var ramWheel = ramCart != null && ramCart.m_wheels.Length > 0 ? ramCart.m_wheels[0] : null;
        var ramCollider = ramWheel != null ? ramWheel.GetComponent<MeshCollider>() : null;
        if (ramCollider == null || ramCollider.sharedMesh == null)
            throw new Exception("BatteringRam wheel collider unavailable; chassis cannot be built.");
        var c = wagon.AddComponent<ArticulatedChassis>();
        c.body = wagon.GetComponent<Rigidbody>();
        // Turntable sits at local (0,1.25,-2) and may yaw up to 32 degrees each way. Start
        // destroys this joint and recreates it with damping 3.
        c.Turntable = NewBody("FrontTurntable", wagon.transform, new Vector3(0f,1.25f,-2f), 3f);
        LimitedJoint(c.Turntable, c.body, Vector3.up, Vector3.forward, 32f, 1.5f);
        c.Carrier = NewBody("FrontAxleCarrier", c.Turntable.transform, new Vector3(0f,0f,.55f), 3.6f);
        LimitedJoint(c.Carrier, c.Turntable, Vector3.right, Vector3.up, 18f, .8f);
        c.Wheels = new Rigidbody[4];
        for (int i=0;i<4;i++)
        {
            // Indices 0 and 1 are front wheels on the Carrier, so they steer and pitch; 2 and 3
            // are rear wheels on the body. Even indices are left at x -1.44284, odd are right,
            // front at z -2, rear at +2.
            bool front=i<2; Rigidbody parent=front?c.Carrier:c.body; float side=i%2==0?-1.44284f:1.44284f, length=front?-2f:2f;
            // The wheel point is placed in wagon space and then converted into the parent's local
            // space, because the Carrier has its own offset and rotation.
            Rigidbody wheel=NewBody((front?"Front":"Rear")+(i%2==0?"Left":"Right")+"Wheel", parent.transform, parent.transform.InverseTransformPoint(wagon.transform.TransformPoint(new Vector3(side,1f,length))), 2.1f);
            wheel.transform.rotation=wagon.transform.rotation;
            GameObject contactObject = new GameObject("WheelContact"); contactObject.layer=ramCollider.gameObject.layer; contactObject.transform.SetParent(wheel.transform,false);
            // Scales the ram mesh to 0.14 wide and 1.96 tall and deep; for a mesh 0.5 wide, x
            // scale is 0.14/0.5 = 0.28.
            Bounds b=ramCollider.sharedMesh.bounds; contactObject.transform.localScale=new Vector3(.14f/b.size.x,1.96f/b.size.y,1.96f/b.size.z);
            // Shifts by the scaled mesh centre so the contact shape is centred on the wheel body's
            // origin.
            contactObject.transform.localPosition=-Vector3.Scale(b.center,contactObject.transform.localScale);
            MeshCollider contact=contactObject.AddComponent<MeshCollider>(); contact.sharedMesh=ramCollider.sharedMesh; contact.convex=true; contact.sharedMaterial=ramCollider.sharedMaterial;
            // The wheel is locked to its parent except for rotation about its local x axis, so it
            // can roll freely. Projection is off for that joint.
            ConfigurableJoint j=LockedJoint(wheel,parent,Vector3.right,Vector3.up); j.angularXMotion=ConfigurableJointMotion.Free; j.projectionMode=JointProjectionMode.None; c.Wheels[i]=wheel;
            // The visual wheel hangs from a mount on the parent body, not on the wheel rigidbody,
            // so it follows steering and pitch but not the physics spin.
            Transform mount=new GameObject("VisualWheelMount"+i).transform; mount.SetParent(parent.transform,false);
            mount.position=wheels.Wheels[i].position; mount.rotation=wagon.transform.rotation; wheels.Wheels[i].SetParent(mount,true);
        }
        // worldPositionStays keeps each object where it was while making it follow the Carrier's
        // yaw and pitch.
        wheels.Shafts.SetParent(c.Carrier.transform,true); wheels.FrontAxle.SetParent(c.Carrier.transform,true); cart.m_attachPoint.SetParent(c.Carrier.transform,true);
        if (cart.m_lineAttachPoints0 != null) cart.m_lineAttachPoints0.SetParent(c.Carrier.transform,true);
        if (cart.m_lineAttachPoints1 != null) cart.m_lineAttachPoints1.SetParent(c.Carrier.transform,true);
        // Carry the actual hitch too.
        var hitch = wagon.transform.Find("LoxHitch");
        if (hitch != null) hitch.SetParent(c.Carrier.transform, true);
        // Removes the original wheels. It then strips every non-trigger collider whose nearest
        // rigidbody is the main body; the new wheel contacts have their own rigidbodies and are
        // kept.
        foreach (var r in cart.m_wheels) if (r != null) UnityEngine.Object.DestroyImmediate(r.gameObject);
        foreach (var collider in wagon.GetComponentsInChildren<Collider>(true)) if (!collider.isTrigger && collider.GetComponentInParent<Rigidbody>(true)==c.body) UnityEngine.Object.DestroyImmediate(collider);
        // Real wagon envelope spanning the sprung body.
        var col=wagon.AddComponent<BoxCollider>(); col.center=new Vector3(0,1.74f,.6f); col.size=new Vector3(1.85f,.2f,5.2f);
        cart.m_slipperyCollider=null; WagonCollision.BuildBed(wagon);
        // Vanilla code that reads m_wheels now sees the four physics wheel bodies.
        cart.m_wheels=c.Wheels;
        // High solver counts and a low depenetration speed keep the jointed chain stiff; the
        // centre of mass is set by hand because the body's colliders were replaced.
        c.body.solverIterations=20; c.body.solverVelocityIterations=8; c.body.maxDepenetrationVelocity=2f; c.body.centerOfMass=new Vector3(0,1.65f,.35f);
        c.SetMass(cart.m_baseMass);
        HaldorWagonPlugin.Log.LogDebug("Articulated chassis built: BatteringRam wheel contacts; yaw +/-32, offset pitch +/-18; shafts AND actual hitch on carrier; four physical wheels; roll locked.");
    }

    /// <summary>
    /// Creates a child body at a local position with fixed solver, damping and continuous-detection
    /// settings. The inertia tensor is set explicitly rather than derived from colliders; SetMass
    /// later replaces it.
    /// </summary>
    private static Rigidbody NewBody(string name, Transform parent, Vector3 pos, float mass)
    {
        var o = new GameObject(name); o.layer=parent.gameObject.layer; o.transform.SetParent(parent,false); o.transform.localPosition=pos;
        var r=o.AddComponent<Rigidbody>(); r.mass=mass; r.linearDamping=0; r.angularDamping=.1f; r.solverIterations=20; r.solverVelocityIterations=8; r.maxDepenetrationVelocity=2f; r.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic; r.interpolation=RigidbodyInterpolation.Interpolate; r.maxAngularVelocity=15f; r.inertiaTensor=Vector3.one*.8f; r.inertiaTensorRotation=Quaternion.identity; return r;
    }
    /// <summary>
    /// Locks every axis and computes the connected anchor from the child's current position, so the
    /// joint holds the pair exactly where they stand when it is made. Parent collisions are off,
    /// and projection pulls the pair back past 0.05 m or 3 degrees.
    /// </summary>
    private static ConfigurableJoint LockedJoint(Rigidbody child, Rigidbody parent, Vector3 axis, Vector3 secondary)
    {
        var j=child.gameObject.AddComponent<ConfigurableJoint>(); j.autoConfigureConnectedAnchor=false; j.connectedBody=parent; j.anchor=Vector3.zero; j.connectedAnchor=parent.transform.InverseTransformPoint(child.transform.position);
        j.axis=axis; j.secondaryAxis=secondary; j.xMotion=j.yMotion=j.zMotion=ConfigurableJointMotion.Locked; j.angularXMotion=j.angularYMotion=j.angularZMotion=ConfigurableJointMotion.Locked;
        j.enableCollision=false; j.enablePreprocessing=true; j.projectionMode=JointProjectionMode.PositionAndRotation; j.projectionDistance=.05f; j.projectionAngle=3f; return j;
    }
    /// <summary>
    /// Frees only rotation about the primary axis within plus or minus limit degrees, with no
    /// spring, so the bodies hold no preferred angle and are only damped.
    /// </summary>
    private static void LimitedJoint(Rigidbody child, Rigidbody parent, Vector3 axis, Vector3 secondary, float limit, float damping)
    {
        var j=LockedJoint(child,parent,axis,secondary); j.angularXMotion=ConfigurableJointMotion.Limited; j.lowAngularXLimit=new SoftJointLimit{limit=-limit,bounciness=0,contactDistance=2f}; j.highAngularXLimit=new SoftJointLimit{limit=limit,bounciness=0,contactDistance=2f};
        j.angularXDrive=new JointDrive{positionSpring=0,positionDamper=damping,maximumForce=30f};
    }

    private bool BodiesValid() => body != null && Turntable != null && Carrier != null && Wheels != null && Wheels.Length == 4 && Wheels.All(w => w != null);
    /// <summary>
    /// Splits the total mass: 50% body, 10% turntable, 12% carrier, 7% per wheel, for 100% in all.
    /// For 400 this gives 200, 40, 48 and 28 each, with turntable inertia 32 per axis and carrier
    /// inertia (144,144,24).
    /// </summary>
    internal void SetMass(float total)
    {
        if (Preview || faulted) return; if (body == null) body = GetComponent<Rigidbody>(); if (!BodiesValid()) return;
        body.mass = total * .5f; Turntable.mass = total * .1f; Carrier.mass = total * .12f;
        foreach (var w in Wheels) w.mass = total * .07f;
        Turntable.inertiaTensor = Vector3.one * Turntable.mass * .8f; Carrier.inertiaTensor = new Vector3(3,3,.5f) * Carrier.mass; foreach (var w in Wheels) w.ResetInertiaTensor();
    }
    private string MissingBodies() { var missing=new List<string>(); if (body == null) missing.Add("WagonBody"); if (Turntable == null) missing.Add("FrontTurntable"); if (Carrier == null) missing.Add("FrontAxleCarrier"); for (int i=0;i<4;i++) if (Wheels == null || Wheels.Length <= i || Wheels[i] == null) missing.Add("Wheel"+i); return string.Join(",", missing); }
    /// <summary>
    /// Runs once. It drops the hitch when this peer owns the wagon, freezes all moving bodies as
    /// kinematic, and disables the component, after which FixedUpdate does nothing.
    /// </summary>
    private void Fail(string reason)
    {
        if (faulted) return; faulted=true; ready=false; HaldorWagonPlugin.Log.LogError("Chassis disabled wagon="+Identity+" reason="+reason);
        if (cart != null && net != null && net.IsValid() && net.IsOwner()) Detach.Invoke(cart,null);
        if (moving!=null) foreach (var r in moving) if (r!=null) { r.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative; r.isKinematic=true; }
        enabled=false;
    }

    /// <summary>
    /// Preview or unnetworked instances disable themselves; everything else validates the bodies,
    /// rebuilds the joints, and captures the rest and recovery poses before ready is set.
    /// </summary>
    private void Start()
    {
        body=GetComponent<Rigidbody>(); net=GetComponent<ZNetView>(); cart=GetComponent<Vagon>();
        if (Preview || net == null || !net.IsValid()) { enabled=false; return; }
        if (!BodiesValid()) { Fail("missing bodies: "+MissingBodies()); return; }
        // Flushes transform changes to physics so the captured rest poses and the rebuilt joint
        // anchors match the scene.
        Physics.SyncTransforms();
        moving=new[]{Turntable,Carrier}.Concat(Wheels).ToArray(); restPositions=moving.Select(r=>r.transform.localPosition).ToArray(); restRotations=moving.Select(r=>r.transform.localRotation).ToArray(); lastRoot=transform.position;
        foreach (var r in moving)
        {
            // Existing joints are destroyed and rebuilt, so the connected anchors come from this
            // instance's current pose.
            foreach (var j in r.GetComponents<ConfigurableJoint>()) DestroyImmediate(j);
            if (r.GetComponent<ChassisJointEvents>()==null) r.gameObject.AddComponent<ChassisJointEvents>();
        }
        LimitedJoint(Turntable,body,Vector3.up,Vector3.forward,32f,3f); LimitedJoint(Carrier,Turntable,Vector3.right,Vector3.up,18f,2f);
        yawJoint=Turntable.GetComponent<ConfigurableJoint>(); pitchJoint=Carrier.GetComponent<ConfigurableJoint>();
        yawRest=Quaternion.Inverse(body.rotation)*Turntable.rotation;
        pitchRest=Quaternion.Inverse(Turntable.rotation)*Carrier.rotation;
        for (int i=0;i<4;i++) { var wheel=LockedJoint(Wheels[i],i<2?Carrier:body,Vector3.right,Vector3.up); wheel.angularXMotion=ConfigurableJointMotion.Free; wheel.projectionMode=JointProjectionMode.None; }
        var cols=GetComponentsInChildren<Collider>(true).Where(c=>!c.isTrigger).ToArray();
        // Turns off collisions between colliders on different rigidbodies of this wagon. With n
        // colliders this is at most n(n-1)/2 pairs, each stored with its earlier setting.
        for (int i=0;i<cols.Length;i++) for (int j=i+1;j<cols.Length;j++) if (cols[i].attachedRigidbody!=cols[j].attachedRigidbody) { ignored.Add(new CollisionPair{A=cols[i],B=cols[j],Previous=Physics.GetIgnoreCollision(cols[i],cols[j])}); Physics.IgnoreCollision(cols[i],cols[j],true); }
        // Mass includes the cargo weight scaled by the vagon's factor, matching what vanilla would
        // pass to SetMass.
        SetMass(cart.m_baseMass + cart.m_container.GetInventory().GetTotalWeight() * cart.m_itemWeightMassFactor);
        CaptureRecoveryPose();
        ready=true; HaldorWagonPlugin.Log.LogDebug("Chassis initialized wagon="+Identity+" bodies=7 joints=6 yawRest="+yawRest+" pitchRest="+pitchRest+" yawAnchorError="+AnchorError(yawJoint).ToString("F4")+" pitchAnchorError="+AnchorError(pitchJoint).ToString("F4"));
        // Applies ownership and kinematic state in the same frame instead of waiting for the next
        // physics step.
        FixedUpdate();
    }

    /// <summary>
    /// Only records and logs the break. The time and source feed LossContext, which is appended to
    /// later failure messages.
    /// </summary>
    internal void JointBroken(string source, float force)
    {
        lastBreakAt = Time.time; lastBreakBody = source;
        var hitch = cart != null ? AttachField.GetValue(cart) as ConfigurableJoint : null;
        HaldorWagonPlugin.Log.LogWarning("Chassis joint break wagon="+Identity+" source="+source+" force="+force.ToString()+" hitchPresent="+(hitch!=null)+" yawPresent="+(yawJoint!=null)+" pitchPresent="+(pitchJoint!=null));
    }
    internal string LossContext() => " wagon="+Identity+" lastBreakBody="+lastBreakBody+" secondsSinceBreak="+(Time.time-lastBreakAt).ToString("F2");
    /// <summary>
    /// Returns the world distance between the joint's two anchor points, or -1 when there is no
    /// joint or no connected body.
    /// </summary>
    private static float AnchorError(ConfigurableJoint j)
    {
        if (j == null || j.connectedBody == null) return -1f;
        return Vector3.Distance(j.transform.TransformPoint(j.anchor), j.connectedBody.transform.TransformPoint(j.connectedAnchor));
    }
    /// <summary>
    /// Decomposes the child's rotation relative to its parent and rest pose into twist about the
    /// axis and remaining swing. For 20 degrees about the axis, the vector part is sin 10 degrees
    /// times the axis and w is cos 10 degrees, so the result is 2 times 10 = 20. The axis must be
    /// unit length.
    /// </summary>
    private static float Twist(Rigidbody child, Rigidbody parent, Quaternion rest, Vector3 axis, out float swing)
    {
        Quaternion q = Quaternion.Inverse(rest) * (Quaternion.Inverse(parent.rotation) * child.rotation);
        Vector3 vector = new Vector3(q.x, q.y, q.z);
        Vector3 projection = axis * Vector3.Dot(vector, axis);
        Quaternion twist = new Quaternion(projection.x, projection.y, projection.z, q.w).normalized;
        swing = Quaternion.Angle(Quaternion.identity, q * Quaternion.Inverse(twist));
        return Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(Vector3.Dot(projection, axis), q.w) * Mathf.Rad2Deg);
    }
    /// <summary>
    /// Slides the hitch's connected anchor toward the vanilla offset at 0.75 m/s, about 0.015 m per
    /// 0.02 s step. It moves only while the joint gap is under 0.3 m and stops once within 0.01 m.
    /// </summary>
    private void SettleHitch()
    {
        if (settlingHitch == null || settlingHitch.connectedBody == null) return;
        if (AnchorError(settlingHitch) < .3f) settlingHitch.connectedAnchor = Vector3.MoveTowards(settlingHitch.connectedAnchor, desiredHitchAnchor, 0.75f * Time.fixedDeltaTime);
        if ((settlingHitch.connectedAnchor - desiredHitchAnchor).sqrMagnitude < .0001f) { HaldorWagonPlugin.Log.LogDebug("Hitch settled wagon="+Identity); settlingHitch = null; }
    }

    /// <summary>
    /// Validates the bodies and joints each step, applies ownership changes, and then either
    /// simulates and publishes as owner or follows the ZDO as a non-owner.
    /// </summary>
    private void FixedUpdate()
    {
        if (!ready || Preview || faulted) return;
        if (!BodiesValid()) { Fail("runtime missing bodies: "+MissingBodies()); return; }
        if (yawJoint==null || pitchJoint==null) { Fail("structural joint missing"+LossContext()); return; }
        bool networked = net != null && net.IsValid(); bool o=networked&&net.IsOwner(); PrepareRootAuthority();
        if (!initialized || o!=owner) {
            // A peer that is losing ownership releases its local hitch before its bodies turn
            // kinematic.
            if (initialized && owner && !o) GetComponent<LoxWagonController>().ReleaseLocalHitch();
            foreach(var r in moving) { if(!o) r.collisionDetectionMode=CollisionDetectionMode.ContinuousSpeculative; r.isKinematic=!o; if(o)r.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic; }
            // A new owner restores each body's local pose and velocities from the ZDO, falling
            // back to its current values, so simulation resumes where the previous owner left off.
            if (o) for (int i=0;i<moving.Length;i++) { var r=moving[i]; r.transform.localPosition=net.GetZDO().GetVec3("lw_chassis_p"+i,r.transform.localPosition); r.transform.localRotation=net.GetZDO().GetQuaternion("lw_chassis_q"+i,r.transform.localRotation); r.position=r.transform.position; r.rotation=r.transform.rotation; r.linearVelocity=net.GetZDO().GetVec3("lw_chassis_v"+i,body.linearVelocity); r.angularVelocity=net.GetZDO().GetVec3("lw_chassis_w"+i,body.angularVelocity); }
            remoteReady=false; owner=o; initialized=true; HaldorWagonPlugin.Log.LogDebug("Articulated chassis physics owner="+owner);
        }
        if (!networked) return;
        if (owner) {
            SettleHitch();
            // A root jump of more than 10 m (squared 100) in one step, such as a teleport, resets
            // every moving body to its rest pose and gives it the body's velocity.
            if ((transform.position-lastRoot).sqrMagnitude>100f)
            {
                for(int i=0;i<moving.Length;i++){moving[i].transform.localPosition=restPositions[i];moving[i].transform.localRotation=restRotations[i];moving[i].position=moving[i].transform.position;moving[i].rotation=moving[i].transform.rotation;moving[i].linearVelocity=body.linearVelocity;moving[i].angularVelocity=Vector3.zero;}
            }
            // Publishes at most every 0.1 s; PublishForHandoff writes the same keys immediately.
            if (Time.time>=nextPublish) {nextPublish=Time.time+.1f;for(int i=0;i<moving.Length;i++)
               {net.GetZDO().Set("lw_chassis_p"+i,moving[i].transform.localPosition);net.GetZDO().Set("lw_chassis_q"+i,moving[i].transform.localRotation);net.GetZDO().Set("lw_chassis_v"+i,moving[i].linearVelocity);net.GetZDO().Set("lw_chassis_w"+i,moving[i].angularVelocity);}}
            // Every 10 s logs the hitch gap, the twist and swing of both structural joints, and
            // their anchor errors.
            if (Time.time>=nextLog) {nextLog=Time.time+10f;
                var joint=AttachField.GetValue(cart) as ConfigurableJoint;
                float actualHitchGap = joint!=null && joint.connectedBody!=null ? Vector3.Distance(joint.transform.TransformPoint(joint.anchor),joint.connectedBody.transform.TransformPoint(joint.connectedAnchor)) : 0f;
                float yawSwing, pitchSwing, yaw=Twist(Turntable,body,yawRest,Vector3.up,out yawSwing), pitch=Twist(Carrier,Turntable,pitchRest,Vector3.right,out pitchSwing);
                HaldorWagonPlugin.Log.LogDebug("Chassis state wagon="+Identity+" yawTwist="+yaw.ToString("F1")+" pitchTwist="+pitch.ToString("F1")+" yawSwing="+yawSwing.ToString("F1")+" pitchSwing="+pitchSwing.ToString("F1")+" yawAnchorError="+AnchorError(yawJoint).ToString("F3")+" pitchAnchorError="+AnchorError(pitchJoint).ToString("F3")+" attached="+(joint!=null)+" settling="+(settlingHitch!=null)+" hitchGap="+actualHitchGap.ToString("F3")+" speed="+body.linearVelocity.magnitude.ToString("F2"));}
        } else MoveRemoteAssembly(Time.fixedDeltaTime);
        lastRoot=transform.position;
    }

    /// <summary>
    /// Writes the current chassis state at once, for callers that need it in the ZDO before the
    /// next 0.1 s publish, such as recovery.
    /// </summary>
    internal void PublishForHandoff()
    {
        if (!PhysicsReady || net==null || !net.IsValid() || !net.IsOwner()) return;
        for(int i=0;i<moving.Length;i++)
        {
            net.GetZDO().Set("lw_chassis_p"+i,moving[i].transform.localPosition);
            net.GetZDO().Set("lw_chassis_q"+i,moving[i].transform.localRotation);
            net.GetZDO().Set("lw_chassis_v"+i,moving[i].linearVelocity);
            net.GetZDO().Set("lw_chassis_w"+i,moving[i].angularVelocity);
        }
    }

    /// <summary>
    /// Returning false skips vanilla client sync for non-owners, so it does not fight
    /// MoveRemoteAssembly; owners run it normally after the root mode is corrected.
    /// </summary>
    [HarmonyPatch(typeof(ZSyncTransform), "ClientSync")] private static class RemoteChassisSync { static bool Prefix(ZSyncTransform __instance)
        { var c=__instance.GetComponent<ArticulatedChassis>(); if(c==null || !c.RemoteSyncReady)return true; c.PrepareRootAuthority(); return c.net.IsOwner(); } }
    [HarmonyPatch(typeof(ZSyncTransform), "OwnerSync")] private static class OwnedChassisSync { static void Prefix(ZSyncTransform __instance)
        { var c=__instance.GetComponent<ArticulatedChassis>(); if(c!=null)c.PrepareRootAuthority(); } }
    /// <summary>
    /// Replaces each generic GameObject.AddComponent&lt;ConfigurableJoint&gt; call in AttachTo with
    /// MakeHitch, which takes the same GameObject off the stack and returns the joint. It throws if
    /// no such call is found.
    /// </summary>
    [HarmonyPatch(typeof(Vagon), "AttachTo")] private static class RouteHitch { static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        { bool patched=false; foreach(var i in instructions){ if(i.operand is MethodInfo m && m.Name=="AddComponent" && m.IsGenericMethod && m.GetGenericArguments()[0]==typeof(ConfigurableJoint))
        { i.opcode=OpCodes.Call; i.operand=AccessTools.Method(typeof(ArticulatedChassis),nameof(MakeHitch)); patched=true; } yield return i; } if(!patched) throw new Exception("Cannot route vanilla hitch joint to articulated carrier."); }

        static void Postfix(Vagon __instance)
        {
            var c=__instance.GetComponent<ArticulatedChassis>(); if(c==null)return; var j=AttachField.GetValue(__instance) as ConfigurableJoint; if(j==null)return;
            // The joint lives on the Carrier, so the anchor is the attach point in Carrier space;
            // the vanilla attach offset becomes the target that SettleHitch moves toward.
            j.anchor=j.transform.InverseTransformPoint(__instance.m_attachPoint.position); j.enableCollision=false; c.desiredHitchAnchor=__instance.m_attachOffset;
            // The gap is measured before the connected anchor is moved onto the attach point, so
            // the log shows the vanilla gap while the joint starts with zero gap.
            float nominalGap=AnchorError(j); j.connectedAnchor=j.connectedBody.transform.InverseTransformPoint(__instance.m_attachPoint.position);
            // Linear motion is limited to 0.08 m instead of locked, leaving slack while the anchor
            // settles.
            j.yMotion=j.zMotion=j.xMotion=ConfigurableJointMotion.Limited; j.linearLimit=new SoftJointLimit{limit=.08f,bounciness=0,contactDistance=.01f}; c.settlingHitch=j;
            HaldorWagonPlugin.Log.LogDebug("Hitch settling wagon="+c.Identity+" initialNominalGap="+nominalGap.ToString("F3")+" actualGap="+AnchorError(j).ToString("F3")+" spring="+j.linearLimitSpring.spring+" damper="+j.linearLimitSpring.damper+" breakForce="+j.breakForce);
        }
    }

    /// <summary>
    /// A placement ghost gets a disabled chassis, vagon and controller, and Preview makes SetMass
    /// and the sync patches skip it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")] private static class IgnorePlacementPreview { static void Postfix(Player __instance)
        { var ghost=AccessTools.Field(typeof(Player),"m_placementGhost").GetValue(__instance) as GameObject; if(ghost==null)return; var chassis=ghost.GetComponent<ArticulatedChassis>(); if(chassis==null)return; chassis.Preview=true; chassis.enabled=false; var cart=ghost.GetComponent<Vagon>(); if(cart!=null){cart.CancelInvoke();cart.enabled=false;} var controller=ghost.GetComponent<LoxWagonController>(); if(controller!=null) controller.enabled=false; } }

    /// <summary>
    /// Fully replaces vanilla SetMass on chassis wagons so the mass split stays in place; preview
    /// instances get no mass change at all.
    /// </summary>
    [HarmonyPatch(typeof(Vagon), "SetMass")] private static class PreserveMassRatios { static bool Prefix(Vagon __instance, float __0) { var c=__instance.GetComponent<ArticulatedChassis>(); if(c==null)return true; if(!c.Preview)c.SetMass(__0); return false; } }
    /// <summary>
    /// Chassis wagons get the hitch joint on the Carrier and throw if the chassis is not ready;
    /// wagons without a chassis get it on the wagon as before.
    /// </summary>
    internal static ConfigurableJoint MakeHitch(GameObject wagon)
    {
        var chassis = wagon.GetComponent<ArticulatedChassis>();
        if (chassis != null && (!chassis.ready || chassis.faulted || !chassis.BodiesValid()))
            throw new InvalidOperationException("Articulated chassis is not ready for hitching.");
        return (chassis != null ? chassis.Carrier.gameObject : wagon).AddComponent<ConfigurableJoint>();
    }

    /// <summary>
    /// Stores poses relative to the root so RecoverUpright and RecoveryClear can place them at any
    /// position and rotation.
    /// </summary>
    private void CaptureRecoveryPose()
    {
        recoveryPositions=moving.Select(r=>transform.InverseTransformPoint(r.position)).ToArray();
        recoveryRotations=moving.Select(r=>Quaternion.Inverse(transform.rotation)*r.rotation).ToArray();
        recoveryShapes=GetComponentsInChildren<Collider>(true).Where(c=>!c.isTrigger)
            .Select(c=>new RecoveryShape{Collider=c,Position=transform.InverseTransformPoint(c.transform.position),Rotation=Quaternion.Inverse(transform.rotation)*c.transform.rotation})
            .ToArray();
    }
    /// <summary>
    /// Returns false when nothing was captured. Otherwise each enabled collider is placed at the
    /// target pose and tested against nearby colliders outside this wagon, then the shaft boxes are
    /// checked on both sides.
    /// </summary>
    internal bool RecoveryClear(Vector3 position,Quaternion rotation)
    {
        if(recoveryShapes==null)return false;
        Physics.SyncTransforms();
        foreach(var shape in recoveryShapes)
        {
            Collider collider=shape.Collider;
            if(collider==null||!collider.enabled||!collider.gameObject.activeInHierarchy)continue;
            Vector3 colliderPosition=position+rotation*shape.Position;
            Quaternion colliderRotation=rotation*shape.Rotation;
            // A conservative search radius: bounds half-diagonal plus the offset of the bounds
            // centre from the pivot plus 0.05. For example, 1.0 + 0.3 + 0.05 = 1.35.
            float radius=collider.bounds.extents.magnitude+Vector3.Distance(collider.bounds.center,collider.transform.position)+.05f;
            foreach(Collider other in Physics.OverlapSphere(colliderPosition,radius,~0,QueryTriggerInteraction.Ignore))
            {
                if(other.transform.IsChildOf(transform))continue;
                if(Physics.ComputePenetration(collider,colliderPosition,colliderRotation,other,other.transform.position,other.transform.rotation,out _,out float depth))
                {
                    // Allows 2 mm of overlap against colliders with a rigidbody and 12 mm against
                    // those without.
                    float allowance=other.attachedRigidbody!=null?.002f:.012f;
                    if(depth>allowance)return false;
                }
            }
        }
        foreach(float side in new[] {-1f,1f})
        foreach(Bounds local in ShaftClearance)
        {
            Vector3 center=local.center; center.x*=side;
            foreach(Collider other in Physics.OverlapBox(position+rotation*center,local.extents,rotation,~0,QueryTriggerInteraction.Ignore))
                if(!other.transform.IsChildOf(transform))return false;
        }
        return true;
    }
    /// <summary>
    /// Owner only. It teleports the root and every moving body into the captured pose, zeroes their
    /// velocities, and drops any hitch settling.
    /// </summary>
    internal void RecoverUpright(Vector3 position,Quaternion rotation)
    {
        if(!PhysicsReady||recoveryPositions==null)throw new InvalidOperationException("Recovery requires initialized owner physics");
        body.position=position; body.rotation=rotation; transform.SetPositionAndRotation(position,rotation);
        body.linearVelocity=body.angularVelocity=Vector3.zero;
        for(int i=0;i<moving.Length;i++)
        {
            Vector3 p=position+rotation*recoveryPositions[i]; Quaternion q=rotation*recoveryRotations[i];
            moving[i].transform.SetPositionAndRotation(p,q); moving[i].position=p; moving[i].rotation=q;
            moving[i].linearVelocity=moving[i].angularVelocity=Vector3.zero; moving[i].WakeUp();
        }
        settlingHitch=null; lastRoot=position; body.WakeUp();
        Physics.SyncTransforms();
        // Writes the new root pose and the chassis state to the ZDO so other peers snap to it
        // rather than blend from the old spot.
        net.GetZDO().SetPosition(position); net.GetZDO().SetRotation(rotation);
        PublishForHandoff();
    }

    /// <summary>
    /// Puts back each collision-ignore setting that Start changed, skipping pairs whose colliders
    /// are already destroyed.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var p in ignored) if (p.A!=null && p.B!=null) Physics.IgnoreCollision(p.A,p.B,p.Previous);
    }
    private struct CollisionPair { public Collider A, B; public bool Previous; }
    private struct RecoveryShape { internal Collider Collider; internal Vector3 Position; internal Quaternion Rotation; }
}
