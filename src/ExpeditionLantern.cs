/*
 * Builds a wagon lantern from a native lantern model and adds a light and a toggle component to
 * it. The model is copied and blackened, then aligned to an anchor, and gets a point light copied
 * from a native template or a fallback. Interior lanterns also get a second fill light. The on/off
 * state is a boolean on the network ZDO under a per-channel key. Toggles go by RPC to OnToggle,
 * which validates the sender and flips that key. Every instance polls the key in Update and
 * applies it only when it changes. Swinging lanterns get a damped pendulum that tilts their anchor
 * against the wagon's acceleration.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HaldorWagonMod
{
    public sealed class ExpeditionLantern : MonoBehaviour
    {
        private static readonly int State = "lw_expedition_lantern_on".GetStableHashCode();
        private const string Rpc = "lw_expedition_lantern";
        private ZNetView net;
        private float nextToggle;
        /// <summary>
        /// Null until the first Apply, so the first call always writes the lights and emission.
        /// </summary>
        private bool? rendered;
        private readonly List<Emission> emissions = new List<Emission>();
        public Light Lamp, CabinFill;
        public Renderer[] ModelRenderers;
        public string Channel = "rear";
        /// <summary>
        /// Treated as on when there is no valid net view or the key was never set, because GetBool
        /// defaults to true here.
        /// </summary>
        public bool IsOn => net == null || (!net.IsValid()) || net.GetZDO().GetBool(StateKey, true);
        /// <summary>
        /// Any channel other than "rear" maps to the interior RPC and key, so all non-rear lanterns
        /// on one wagon share a single state.
        /// </summary>
        private string RpcName => Channel == "rear" ? Rpc : "lw_expedition_lantern_interior";
        private int StateKey => Channel == "rear" ? State : "lw_expedition_lantern_interior_on".GetStableHashCode();

        /// <summary>
        /// Remembers each renderer slot's original emission colour, so Apply can restore it after
        /// blacking it out.
        /// </summary>
        private sealed class Emission
        {
            internal Renderer Renderer; internal int Slot; internal string Property; internal Color Color;
        }

        internal static void Build(GameObject wagon, ExpeditionGeometry g, NomadLight data)
        {
            var center = ExpeditionStructure.V(data.center);
            var anchor = ExpeditionGeometry.New(g.Root, data.swing ? "RearLanternSwingPivot" : "InteriorLanternStand");
            anchor.transform.localPosition = data.swing ? ExpeditionStructure.V(data.anchor) : center;
            var prefab = ExpeditionGeometry.Find("Lantern", "dvergrprops_lantern");
            var model = g.Fit("NativeDvergrLantern_" + data.id, ExpeditionGeometry.ItemVisual(prefab), center,
                ExpeditionStructure.V(data.size), ExpeditionStructure.V(data.angles), false);
            MatteBlack(model);
            NomadMaterials.RigidProp(model);
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var bounds = VisualBounds(model);
            // A swinging lantern hangs with its top 0.32 below the anchor. A standing one rests
            // its bottom at the box floor: with center.y 1.0, size y 0.4 and bounds.min.y -0.15,
            // the target is 0.8 and center.y becomes 0.95.
            var targetY = data.swing ? anchor.transform.localPosition.y - 0.32f : center.y - data.size[1] * .5f;
            center.y += targetY - (center.y + (data.swing ? bounds.max.y : bounds.min.y));
            model.transform.localPosition = center;
            // Reparenting without world-position stays keeps the old local position, so the next
            // line re-expresses it relative to the anchor.
            model.transform.SetParent(anchor.transform, false);
            model.transform.localPosition = center - anchor.transform.localPosition;
            if (data.swing)
            {
                var rope = wagon.GetComponent<NomadMaterials>().Get("rope");
                // The rope runs from just above the anchor to 0.325 below it, meeting the lantern
                // top placed at -0.32.
                g.Tube("RearLanternSuspensionRope", new[] { new Vector3(0, .015f, 0), new Vector3(.004f, -.16f, 0), new Vector3(0, -.325f, 0) }, .016f, false, rope, anchor.transform);
                // Parented to the root rather than the anchor, so the beam wrap stays still while
                // the lantern swings.
                var wrap = g.Tube("LanternBeamRopeWrap", new[] { new Vector3(-.145f, .12f, 0), new Vector3(-.145f, -.015f, 0), new Vector3(0, -.025f, 0), new Vector3(.145f, -.015f, 0), new Vector3(.145f, .23f, 0), new Vector3(-.145f, .23f, 0), new Vector3(-.145f, .12f, 0) }, .015f, false, rope, g.Root);
                wrap.transform.localPosition = anchor.transform.localPosition;
                anchor.AddComponent<ExpeditionLanternSwing>();
            }

            var lightObject = ExpeditionGeometry.New(anchor.transform, "LanternLight");
            lightObject.transform.localPosition = center - anchor.transform.localPosition;
            var light = lightObject.AddComponent<Light>();
            Light source = null;
            // Takes the first point light found, trying these names in order.
            foreach (var name in new[] { "Lantern", "dvergrprops_lantern", "piece_dvergr_lantern" })
            {
                var candidate = ExpeditionGeometry.Find(name);
                if (candidate == null) continue;
                foreach (var candidateLight in candidate.GetComponentsInChildren<Light>(true))
                    if (candidateLight.type == LightType.Point) { source = candidateLight; break; }
                if (source != null) break;
            }
            if (source != null)
            {
                light.type = source.type; light.color = source.color; light.range = source.range; light.intensity = source.intensity;
                light.useColorTemperature = source.useColorTemperature; light.colorTemperature = source.colorTemperature;
                light.shadows = source.shadows; light.shadowStrength = source.shadowStrength;
                light.bounceIntensity = source.bounceIntensity; light.renderMode = source.renderMode; light.cullingMask = source.cullingMask;
                HaldorWagonPlugin.Log.LogDebug("Nomad " + data.id + " lantern uses vanilla light: range=" + light.range + " intensity=" + light.intensity);
            }
            else
            {
                light.type = LightType.Point; light.range = 10; light.intensity = 1; light.color = new Color(1f, .94f, .84f); light.shadows = LightShadows.None;
                HaldorWagonPlugin.Log.LogWarning("Nomad native lantern light template unavailable; default fallback point light used.");
            }
            // Warms the copied light by 400 K, with a floor of 1000 K, or by reducing green and
            // blue when colour temperature is off.
            if (light.useColorTemperature)
                light.colorTemperature = Mathf.Max(1000, light.colorTemperature - 400);
            else
                light.color = new Color(light.color.r, light.color.g * .965f, light.color.b * .900f, light.color.a);
            if (data.swing) light.range *= 1.5f;
            Light bounce = null;
            // The interior lamp forces an amber colour, a range of at least 6.2 and 1.35×
            // intensity. It also adds a bounce light at 0.32× the original intensity, so a
            // template intensity of 1 gives 1.35 and 0.32.
            if (!data.swing)
            {
                var lampIntensity = light.intensity;
                light.useColorTemperature = false;
                light.color = new Color(1f, .75f, .47f); light.range = Mathf.Max(6.2f, light.range); light.intensity = lampIntensity * 1.35f; light.renderMode = LightRenderMode.ForcePixel;
                var bounceObject = ExpeditionGeometry.New(anchor.transform, "CabinLanternBounce");
                // The anchor sits at center for standing lanterns, so -center.x puts the bounce
                // light at the root's x = 0.
                bounceObject.transform.localPosition = new Vector3(-center.x, 0.65f, 1.6f);
                bounce = bounceObject.AddComponent<Light>();
                bounce.type = LightType.Point; bounce.color = new Color(1f, .69f, .39f); bounce.range = 4.7f;
                bounce.intensity = lampIntensity * .32f; bounce.shadows = LightShadows.None; bounce.cullingMask = light.cullingMask;
                bounce.renderMode = LightRenderMode.ForcePixel;
            }

            var lantern = anchor.AddComponent<ExpeditionLantern>();
            lantern.Channel = data.id; lantern.Lamp = light; lantern.ModelRenderers = model.GetComponentsInChildren<Renderer>(true);
            lantern.CabinFill = bounce;
            // The use trigger is 0.08 larger than the lantern on each axis, so it is easy to hit.
            var use = ExpeditionUse.Make(wagon, "LanternToggle_" + data.id, center, ExpeditionStructure.V(data.size) + Vector3.one * .08f, ExpeditionUse.Action.Lantern);
            use.transform.SetParent(anchor.transform, false);
            use.transform.localPosition = center - anchor.transform.localPosition;
            // Gives the bump component a reference to this anchor's swing.
            if (data.swing) use.gameObject.AddComponent<NomadBump>().Lantern = anchor.GetComponent<ExpeditionLanternSwing>();
        }

        /// <summary>
        /// Transforms all eight corners of each mesh's local bounds into the model's space and
        /// unions them. Returns a zero-size Bounds at the origin when no mesh is found.
        /// </summary>
        internal static Bounds VisualBounds(GameObject model)
        {
            var bounds = new Bounds(); var first = true;
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                var local = filter.sharedMesh.bounds;
                foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 }) foreach (int z in new[] { -1, 1 })
                {
                    var point = model.transform.InverseTransformPoint(filter.transform.TransformPoint(local.center +
                        Vector3.Scale(local.extents, new Vector3(x, y, z))));
                    if (first) { bounds = new Bounds(point, Vector3.zero); first = false; }
                    else bounds.Encapsulate(point);
                }
            }
            return bounds;
        }

        /// <summary>
        /// Replaces every material with a dark, low-gloss copy, so the source prefab's shared
        /// materials stay unchanged.
        /// </summary>
        private static void MatteBlack(GameObject model)
        {
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    var copy = new Material(materials[i]) { name = "Nomad_BlackIron_" + materials[i].name };
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", new Color(.055f, .055f, .055f, 1));
                    if (copy.HasProperty("_BaseColor")) copy.SetColor("_BaseColor", new Color(.055f, .055f, .055f, 1));
                    foreach (var p in new[] { "_Glossiness", "_Smoothness" }) if (copy.HasProperty(p)) copy.SetFloat(p, .12f);
                    if (copy.HasProperty("_Metallic")) copy.SetFloat("_Metallic", .15f);
                    materials[i] = copy;
                }
                renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Registers the toggle handler, records every emissive property per material slot, then
        /// renders the current state.
        /// </summary>
        private void Awake()
        {
            net = GetComponentInParent<ZNetView>();
            if (net != null && net.IsValid()) net.Register<ZDOID>(RpcName, OnToggle);
            if (ModelRenderers != null)
                foreach (var renderer in ModelRenderers)
                {
                    if (renderer == null) continue;
                    var materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                    {
                        var material = materials[i];
                        if (material == null) continue;
                        foreach (var property in new[] { "_EmissionColor", "_EmissiveColor" })
                            if (material.HasProperty(property))
                                emissions.Add(new Emission { Renderer = renderer, Slot = i, Property = property, Color = material.GetColor(property) });
                    }
                }
            Apply();
        }

        /// <summary>
        /// Sends only the player's ZDOID; OnToggle does all the validation.
        /// </summary>
        public void Toggle(Player player)
        {
            if (player != null && net != null && net.IsValid())
                net.InvokeRPC(RpcName, player.GetZDOID());
        }

        /// <summary>
        /// Acts only on the owner, with a 0.25 s cooldown. The sender must own the named player's
        /// ZDO, and that player must be alive and within 0.25 of the use trigger. Only then is the
        /// stored state inverted.
        /// </summary>
        private void OnToggle(long sender, ZDOID playerId)
        {
            if (net == null || !net.IsValid() || !net.IsOwner() || Time.time < nextToggle || Lamp == null) return;
            var playerObj = ZNetScene.instance.FindInstance(playerId);
            var player = playerObj != null ? playerObj.GetComponent<Player>() : null;
            var playerNet = playerObj != null ? playerObj.GetComponent<ZNetView>() : null;
            if (player == null || player.IsDead() || playerNet == null || !playerNet.IsValid() || playerNet.GetZDO().GetOwner() != sender ||
                !WagonInteraction.Within(GetComponentInChildren<ExpeditionUse>(), player, .25f)) return;
            nextToggle = Time.time + .25f;
            net.GetZDO().Set(StateKey, !IsOn);
            Apply();
        }

        /// <summary>
        /// Polls every frame so state changes made elsewhere appear here. Apply returns at once
        /// when nothing changed.
        /// </summary>
        private void Update() { Apply(); }
        private void Apply()
        {
            var state = IsOn;
            if (rendered.HasValue && rendered.Value == state) return;
            rendered = state;
            if (Lamp != null) Lamp.enabled = state;
            if (CabinFill != null) CabinFill.enabled = state;
            foreach (var item in emissions)
            {
                if (item.Renderer == null) continue;
                // Per-slot property blocks change emission without editing the shared materials.
                // Black switches the glow off.
                var block = new MaterialPropertyBlock();
                item.Renderer.GetPropertyBlock(block, item.Slot);
                block.SetColor(item.Property, state ? item.Color : Color.black);
                item.Renderer.SetPropertyBlock(block, item.Slot);
            }
        }
    }

    /// <summary>
    /// A damped spring pendulum that leans the anchor toward the apparent gravity felt at its
    /// position.
    /// </summary>
    public sealed class ExpeditionLanternSwing : MonoBehaviour
    {
        private Rigidbody body;
        private Vector3 lastVelocity, lastPosition, acceleration;
        private Vector2 angle, speed;
        private bool initialized;
        /// <summary>
        /// Each impulse is clamped to 55 deg/s before being added to the angular speed.
        /// </summary>
        internal void Bump(Vector2 impulse) => speed += Vector2.ClampMagnitude(impulse, 55f);

        private void Awake() => body = GetComponentInParent<Rigidbody>();
        /// <summary>
        /// Forces a reset on the next LateUpdate after re-enabling.
        /// </summary>
        private void OnEnable() => initialized = false;

        private void LateUpdate()
        {
            var dt = Time.deltaTime; if (dt <= 0 || transform.parent == null) return;
            var point = transform.position;
            // Uses the rigidbody's point velocity when it is dynamic, otherwise the frame-to-frame
            // displacement.
            var pointVelocity = body != null && !body.isKinematic ? body.GetPointVelocity(point) :
                initialized ? (point - lastPosition) / dt : Vector3.zero;
            // Resets to hanging straight on the first frame, on frames longer than 0.2 s, or on
            // jumps over 5 m (squared distance 25), so teleports cause no swing.
            if (!initialized || dt > .2f || (point - lastPosition).sqrMagnitude > 25f)
            {
                initialized = true; lastVelocity = pointVelocity; lastPosition = point;
                acceleration = Vector3.zero; angle = speed = Vector2.zero;
                transform.localRotation = Quaternion.identity; return;
            }
            // Acceleration is clamped to 18 and then smoothed. At dt 0.016 each frame moves it
            // about 11 % toward the new value.
            var rawAcceleration = Vector3.ClampMagnitude((pointVelocity - lastVelocity) / dt, 18f);
            acceleration = Vector3.Lerp(acceleration, rawAcceleration, 1 - Mathf.Exp(-7f * dt));
            // Gravity minus acceleration, in the parent's frame, is the direction the lantern
            // should hang. Its x and z tilts become target pitch and roll, clamped to ±22°.
            var local = transform.parent.InverseTransformDirection(Physics.gravity - acceleration);
            var target = new Vector2(Mathf.Atan2(-local.z, -local.y), Mathf.Atan2(local.x, -local.y)) * Mathf.Rad2Deg;
            target.x = Mathf.Clamp(target.x, -22, 22); target.y = Mathf.Clamp(target.y, -22, 22);
            // Splits the frame into substeps of at most 0.016 s for stability: dt 0.05 gives 4
            // steps of 0.0125.
            int steps = Mathf.CeilToInt(dt / .016f); float h = dt / steps;
            for (int i = 0; i < steps; i++)
            {
                // Spring stiffness is 16.9 and damping 1.55. Angles past ±27° are clamped and that
                // axis's speed is zeroed, acting as a hard stop.
                speed += ((target - angle) * 16.9f - speed * 1.55f) * h;
                angle += speed * h;
                if (Mathf.Abs(angle.x) > 27) { angle.x = Mathf.Clamp(angle.x, -27, 27); speed.x = 0; }
                if (Mathf.Abs(angle.y) > 27) { angle.y = Mathf.Clamp(angle.y, -27, 27); speed.y = 0; }
            }
            transform.localRotation = Quaternion.Euler(angle.x, 0, angle.y);
            lastVelocity = pointVelocity; lastPosition = point;
        }
    }
}
