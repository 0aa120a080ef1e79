/*
 * Splits the single merchant wagon mesh into a body, four wheels, shafts and a front axle, and
 * gives each wheel its own child object so it can spin. It also clones a raised bench board with a
 * collider, and applies water buoyancy and drag to the articulated wagon. WheelMeshBuilder.Build
 * must run before WagonBench.Build, because the bench looks for the body mesh by the name
 * "LoxWagon_Body", which only Build assigns. All mesh geometry tests run in the wagon root's local
 * space, and results are converted back into the mesh filter's space.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod
{
    /// <summary>
    /// Finds wheel parts as connected vertex groups and widens their rims and spokes in copies of
    /// the mesh. Every step throws on unexpected geometry, so the original visual is left in place.
    /// </summary>
    internal static class WheelMeshBuilder
    {
        private const float CenterY=1f, RimInner=.595f, SpokeWidth=.14f, HubRadius=.25f, HubDetectSize=.5f, SpokeScale=1.5f, RimScale=2.2f;
        /// <summary>
        /// Wheel pivots sit at x = ±WheelX. The Bridge values set the z band over which the shaft
        /// ends are pushed outward.
        /// </summary>
        private const float WheelX=1.44284f, BridgeOuter=-2.55f, BridgeInner=-4.15f, BridgeOffset=1.1330464f;
        /// <summary>
        /// Union-find lookup with path halving: each visited node is pointed at its grandparent,
        /// which keeps later lookups short.
        /// </summary>
        private static int Find(int[] p,int i){ while(p[i]!=i){ p[i]=p[p[i]]; i=p[i]; } return i; }
        /// <summary>
        /// Joins two sets by pointing a's root at b's root.
        /// </summary>
        private static void Union(int[] p,int a,int b){ p[Find(p,a)]=Find(p,b); }
        /// <summary>
        /// A triangle counts as spoke only if each corner lies inside the rim and either sits
        /// within half a spoke width of the nearest 45° spoke line or lies inside the hub radius.
        /// </summary>
        private static bool IsSpokeTriangle(int[] indices,int offset,Vector3[] points,float z){
            const float step=Mathf.PI/4f; for(int k=0;k<3;k++){
                Vector3 q=points[indices[offset+k]]; float dy=q.y-CenterY, dz=q.z-z, radius=Mathf.Sqrt(dy*dy+dz*dz), angle=Mathf.Atan2(dz,dy);
                // Perpendicular distance from the nearest spoke line. For example, radius 0.4 at
                // 50° snaps to 45°, so the distance is 0.4·sin 5° ≈ 0.035, under the 0.07 limit.
                float residual=radius*Mathf.Sin(angle-Mathf.Round(angle/step)*step);
                if(radius>=RimInner || (Mathf.Abs(residual)>=SpokeWidth*.5f && radius>=HubRadius))return false;
            } return true;
        }
        /// <summary>
        /// Rebuilds one wheel mesh from its referenced triangles and scales non-hub geometry.
        /// Output vertices are expressed relative to the wheel pivot in filter space.
        /// </summary>
        private static void WidenWheel(Mesh mesh,Vector3 pivot,Vector3[] points,int[] parents,Dictionary<int,Bounds> bounds,Transform wagon,Transform filter){
            const float step=Mathf.PI/4f;
            Vector2[] uv=mesh.uv; Color[] colors=mesh.colors; List<Vector3> vertices=new List<Vector3>(); List<Vector2> uvs=new List<Vector2>(); List<Color> vertexColors=new List<Color>(); List<int[]> submeshes=new List<int[]>();
            Dictionary<long,int> clones=new Dictionary<long,int>();
            for(int sub=0;sub<mesh.subMeshCount;sub++){
                int[] triangles=mesh.GetTriangles(sub); List<int> output=new List<int>();
                for(int i=0;i<triangles.Length;i+=3){
                    Bounds part=bounds[Find(parents,triangles[i])];
                    // Components shorter than HubDetectSize on y are hubs and stay unscaled. Other
                    // triangles are treated as spoke (band 1) or rim (band 2).
                    bool hub=part.size.y<HubDetectSize, spoke=!hub && IsSpokeTriangle(triangles,i,points,part.center.z); int band=hub?0:spoke?1:2;
                    for(int k=0;k<3;k++){
                        // A vertex shared by triangles of different bands gets one copy per band,
                        // so a spoke and the rim it touches can be scaled differently. Because
                        // band is below 3, src*3+band is unique.
                        int src=triangles[i+k], dst; long key=src*3L+band;
                        if(!clones.TryGetValue(key,out dst)){
                            Vector3 o=points[src];
                            if(!hub){
                                // Widens along x around the component centre: by 1.5 for spokes
                                // and 2.2 for the rim.
                                o.x=part.center.x+(o.x-part.center.x)*(spoke?SpokeScale:RimScale);
                                if(spoke){
                                    // Thicken the spoke across its own direction in the wheel plane.
                                    float dy=o.y-CenterY, dz=o.z-part.center.z, angle=Mathf.Round(Mathf.Atan2(dz,dy)/step)*step;
                                    // Rotates into the frame of the nearest 45° spoke and scales
                                    // only the across-spoke part, so spoke length stays unchanged.
                                    float along=dy*Mathf.Cos(angle)+dz*Mathf.Sin(angle), across=(-dy*Mathf.Sin(angle)+dz*Mathf.Cos(angle))*SpokeScale;
                                    o.y=CenterY+along*Mathf.Cos(angle)-across*Mathf.Sin(angle); o.z=part.center.z+along*Mathf.Sin(angle)+across*Mathf.Cos(angle);
                                }
                            }
                            // Converts back from wagon space to filter space and subtracts the
                            // pivot, matching the offset applied in Build.
                            dst=vertices.Count; clones[key]=dst; vertices.Add(filter.InverseTransformPoint(wagon.TransformPoint(o))-pivot);
                            // Falls back to zero UVs and white colour when the source arrays are
                            // shorter than the vertex index, for example when they are empty.
                            uvs.Add(uv.Length>src?uv[src]:Vector2.zero); vertexColors.Add(colors.Length>src?colors[src]:Color.white);
                        } output.Add(dst);
                    }
                } submeshes.Add(output.ToArray());
            }
            // Clear drops all old vertices, so the mesh keeps only those copied for referenced
            // triangles.
            mesh.Clear(); mesh.SetVertices(vertices); mesh.SetUVs(0,uvs); mesh.SetColors(vertexColors); mesh.subMeshCount=submeshes.Count;
            for(int i=0;i<submeshes.Count;i++) mesh.SetTriangles(submeshes[i],i,false);
            mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();
        }
        /// <summary>
        /// Throws before any scene change if the mesh is not a single readable triangle mesh, or if
        /// the expected part counts differ.
        /// </summary>
        internal static void Build(GameObject wagon)
        {
            MeshFilter[] filters = wagon.transform.Find("HaldorWagonVisual").GetComponentsInChildren<MeshFilter>(true);
            if (filters.Length != 1) throw new Exception("Expected one merchant mesh; leaving original visual intact.");
            MeshFilter filter = filters[0]; Mesh source = filter.sharedMesh; if (!source.isReadable) throw new Exception("Merchant mesh is not readable.");
            Vector3[] original = source.vertices; Vector3[] points = new Vector3[original.Length];
            int[] parents=Enumerable.Range(0,original.Length).ToArray(); var quantized=new Dictionary<Vector3Int,int>();
            // Vertices whose wagon-space positions round to the same 1e-5 grid cell are merged, so
            // split seams still count as one connected part.
            for(int i=0;i<original.Length;i++){ points[i]=wagon.transform.InverseTransformPoint(filter.transform.TransformPoint(original[i])); var key=new Vector3Int(Mathf.RoundToInt(points[i].x*100000f),Mathf.RoundToInt(points[i].y*100000f),Mathf.RoundToInt(points[i].z*100000f)); int seen; if(quantized.TryGetValue(key,out seen)) Union(parents,i,seen); else quantized[key]=i; }
            int[][] all=new int[source.subMeshCount][];
            // Joining each triangle's corners makes each union-find root one connected component.
            for(int sub=0; sub<all.Length; sub++){ if(source.GetTopology(sub)!=MeshTopology.Triangles) throw new Exception("Unsupported merchant topology."); all[sub]=source.GetTriangles(sub); for(int i=0;i<all[sub].Length;i+=3){ Union(parents,all[sub][i],all[sub][i+1]); Union(parents,all[sub][i],all[sub][i+2]); } }
            // Builds a wagon-space bounding box per component root.
            Dictionary<int,Bounds> bounds = new Dictionary<int,Bounds>(); for (int i=0;i<original.Length;i++){ int r=Find(parents,i); Bounds b; if(!bounds.TryGetValue(r,out b)) b=new Bounds(points[i],Vector3.zero); else b.Encapsulate(points[i]); bounds[r]=b; }
            var component = new Dictionary<int,int>(); var counts=new int[4];
            foreach (KeyValuePair<int,Bounds> p in bounds)
            {
                Bounds b = p.Value; Vector3 c = b.center;
                // Rim test: centred at axle height near z = ±2, outboard of |x| 1.34 and narrow in
                // x.
                bool rim = Mathf.Abs(c.y-CenterY)<.02f && Mathf.Abs(Mathf.Abs(c.z)-2f)<.02f && Mathf.Abs(c.x)>1.34f && b.min.y>=-.01f && b.max.y<=2.01f && b.size.x<.6f && b.size.z<=2.01f;
                if(!rim && b.min.z<-6f && b.max.z<-2.4f && b.size.x<.3f){ component[p.Key]=5; continue; } // shafts
                if(!rim && Mathf.Abs(c.z+2f)<.1f && b.size.x>2.5f && b.size.y<.3f && b.size.z<.4f){ component[p.Key]=6; continue; } // front axle
                // Quadrant key: bit 1 is front (z > 0), bit 0 is right (x > 0). Components are
                // stored as key+1, and anything left unlabelled stays in the body.
                if(!rim) continue; int key=(c.z>0?2:0)+(c.x>0?1:0); component[p.Key]=key+1; ++counts[key];
            }
            // Each quadrant must hold exactly two rim-like components.
            if(counts.Any(c=>c!=2)) throw new Exception("Wheel/hub component validation failed; original mesh retained.");
            int shafts=component.Values.Count(v=>v==5), axles=component.Values.Count(v=>v==6); if(shafts!=2 || axles!=1)throw new Exception("Shaft/front axle mesh validation failed.");
            // Odd indices go left and even indices go right; indices 3 and 4 are at z = +2. This
            // matches key+1 above. Pivots 0, 5 and 6 stay at zero.
            Mesh[] meshes=new Mesh[7]; Vector3[] pivots = new Vector3[7]; for(int i=1;i<=4;i++){ float side=i%2==0?WheelX:-WheelX; pivots[i]=filter.transform.InverseTransformPoint(wagon.transform.TransformPoint(new Vector3(side,CenterY,i>2?2f:-2f))); }
            // On any failure, meshes created so far are destroyed and the exception is rethrown.
            try{
            for(int key=0;key<7;key++)
            {
                Mesh mesh=UnityEngine.Object.Instantiate(source); meshes[key]=mesh; mesh.name="LoxWagon_"+(key==0?"Body":"Wheel"+key);
                var v = original.Select(p=>p-pivots[key]).ToArray();
                if(key==5) for(int i=0;i<v.Length;i++){
                    // Smoothstep moves the shaft outward: 0 at z ≥ -2.55, full 1.133 at z ≤ -4.15.
                    // At z = -3.35, track is 0.5, the smoothstep is 0.5 and x moves by about
                    // 0.567.
                    Vector3 world=points[i]; float track=Mathf.InverseLerp(BridgeOuter,BridgeInner,world.z), track2=track*track*(3-2*track); world.x+=Mathf.Sign(world.x)*BridgeOffset*track2; v[i]=filter.transform.InverseTransformPoint(wagon.transform.TransformPoint(world));
                }
                mesh.vertices=v; bool found=false; Bounds kb=default;
                for(int sub=0; sub<all.Length; sub++){
                    var list=new List<int>();
                    // Triangles are routed by the component of their first vertex. Components
                    // missing from the map read as 0 and go to the body.
                    for(int i=0;i<all[sub].Length;i+=3){ int comp; component.TryGetValue(Find(parents,all[sub][i]),out comp); if(comp==key){ for(int k=0;k<3;k++){ int a=all[sub][i+k]; list.Add(a); Vector3 n=v[a]; if(!found){ kb=new Bounds(n,Vector3.zero); found=true; } else kb.Encapsulate(n);} } }
                    mesh.SetTriangles(list.ToArray(),sub,false);
                }
                // The bounds cover only the kept triangles, not every copied vertex.
                if(!found) throw new Exception("Empty visual mesh part."); mesh.bounds=kb;
                if(key>=1 && key<=4) WidenWheel(mesh,pivots[key],points,parents,bounds,wagon.transform,filter.transform);
                if(key==5){ mesh.RecalculateNormals(); mesh.RecalculateTangents(); }
            }
            }
            catch { foreach(var m in meshes) if(m!=null) UnityEngine.Object.Destroy(m); throw; }
            // Each wheel child is placed at its pivot, so its local rotation turns the wheel about
            // its own centre.
            Transform[] wheels=new Transform[4]; for(int i=1;i<=4;i++){ GameObject child=new GameObject("VisualWheel"+i); child.transform.SetParent(filter.transform,false); child.transform.localPosition=pivots[i]; child.AddComponent<MeshFilter>().sharedMesh=meshes[i]; child.AddComponent<MeshRenderer>().sharedMaterials=filter.GetComponent<MeshRenderer>().sharedMaterials; wheels[i-1]=child.transform; }
            Transform[] parts=new Transform[2]; for(int key=5;key<=6;key++){ GameObject child=new GameObject(key==5?"VisualShafts":"VisualFrontAxle"); child.transform.SetParent(filter.transform,false); child.AddComponent<MeshFilter>().sharedMesh=meshes[key]; child.AddComponent<MeshRenderer>().sharedMaterials=filter.GetComponent<MeshRenderer>().sharedMaterials; parts[key-5]=child.transform;}
            // The spin axis is the wagon's right vector expressed in filter space.
            filter.sharedMesh=meshes[0]; VisualWheelRotation visual=wagon.AddComponent<VisualWheelRotation>(); visual.Wheels=wheels; visual.Shafts=parts[0]; visual.FrontAxle=parts[1]; visual.LocalAxis=filter.transform.InverseTransformDirection(wagon.transform.right).normalized;
            HaldorWagonPlugin.Log.LogDebug("Separated four visual wheels: 2.2x rim width, 1.5x spoke section, native materials; hubs, axles and wheel centers unchanged.");
        }
    }
    /// <summary>
    /// Spins the wheel children according to how far each one has moved.
    /// </summary>
    public sealed class VisualWheelRotation : MonoBehaviour
    {
        public Transform[] Wheels; public Transform Shafts, FrontAxle; public Vector3 LocalAxis=Vector3.right;
        private Vector3[] previous; private float[] angles; private Quaternion[] baseRotations; private Vector3 previousForward;
        /// <summary>
        /// Re-enabling forces a fresh baseline, while accumulated angles and base rotations are
        /// kept.
        /// </summary>
        private void OnEnable(){ previous=null; }
        private void LateUpdate()
        {
            if(Wheels==null||Wheels.Length!=4)return;
            // The first frame only records positions, so no spin comes from an unknown previous
            // position.
            if(previous==null){
                previous=new Vector3[4]; if(angles==null) angles=new float[4]; previousForward=transform.forward;
                if(baseRotations==null) baseRotations=Wheels.Select(w=>w.localRotation).ToArray();
                for(int i=0;i<4;i++) previous[i]=Wheels[i].position; return;
            }
            // Averages last and current forward to smooth turning. The wheel radius is taken from
            // the wagon's z scale, clamped to at least 0.01.
            Vector3 roll=(previousForward+transform.forward).normalized; float radius=Mathf.Max(.01f,Mathf.Abs(transform.lossyScale.z));
            for(int i=0;i<4;i++){
                // Jumps over 10 m, such as teleports, are skipped after the baseline is updated.
                Vector3 position=Wheels[i].position, delta=position-previous[i]; previous[i]=position; if(delta.sqrMagnitude>100f) continue;
                // With an articulated chassis, travel is measured along the wheel parent's forward
                // instead.
                float along=Vector3.Dot(delta,GetComponent<ArticulatedChassis>()!=null?Wheels[i].parent.forward:roll);
                // Arc length over radius gives the angle: 0.1 m at radius 1 adds about 5.7°,
                // wrapped into 0–360.
                angles[i]=Mathf.Repeat(angles[i]+(along/radius)*Mathf.Rad2Deg,360f); Wheels[i].localRotation=baseRotations[i]*Quaternion.AngleAxis(angles[i],LocalAxis);
            }
            previousForward=transform.forward;
        }
    }
    /// <summary>
    /// Clones the front platform triangles into a raised seat board with a solid collider.
    /// </summary>
    internal static class WagonBench
    {
        internal static void Build(GameObject wagon)
        {
            MeshFilter[] filters=wagon.transform.Find("HaldorWagonVisual").GetComponentsInChildren<MeshFilter>(true);
            for(int f=0;f<filters.Length;f++){
            // Uses the first readable body mesh produced by WheelMeshBuilder.
            MeshFilter filter=filters[f]; if(filter.sharedMesh==null || !filter.sharedMesh.isReadable || filter.sharedMesh.name!="LoxWagon_Body")continue;
            Mesh source=filter.sharedMesh; Vector3[] points=source.vertices.Select(p=>wagon.transform.InverseTransformPoint(filter.transform.TransformPoint(p))).ToArray();
            var buckets=new List<int>[source.subMeshCount]; int moved=0;
            // A triangle is selected only if all three corners fall inside the front platform box.
            for(int sub=0;sub<buckets.Length;sub++){ buckets[sub]=new List<int>(); int[] triangles=source.GetTriangles(sub); for(int i=0;i<triangles.Length;i+=3){ bool front=true; for(int k=0;k<3;k++){ Vector3 p=points[triangles[i+k]]; front&=p.y>=1.95f && p.y<=2.14f && p.z>=-3.03f && p.z<=-2.12f && Mathf.Abs(p.x)<=1.31f; } if(!front)continue; buckets[sub].AddRange(new[]{triangles[i],triangles[i+1],triangles[i+2]}); ++moved; } }
            // Fewer than 8 or more than 80 triangles means the mesh is not the expected one.
            if(moved<8 || moved>80)throw new Exception("Unexpected front platform selection: "+moved);
            Mesh mesh=UnityEngine.Object.Instantiate(source); mesh.name="LoxWagon_RaisedBench"; int[] verts=buckets.SelectMany(a=>a).Distinct().ToArray(); Vector3[] n=source.vertices; Bounds bounds=default; bool first=true;
            // Raises selected vertices by 0.51 and remaps z: -3.0167 becomes -2.78, and the
            // midpoint -2.5746 becomes about -2.458. Unselected vertices stay in the copy but are
            // not referenced.
            foreach(int vi in verts){ Vector3 q=points[vi]; q.y += .51f; q.z=Mathf.Lerp(-2.78f,-2.135f,Mathf.InverseLerp(-3.016679f,-2.132553f,q.z)); n[vi]=filter.transform.InverseTransformPoint(wagon.transform.TransformPoint(q)); if(first){bounds=new Bounds(n[vi],Vector3.zero);first=false;}else bounds.Encapsulate(n[vi]);}
            mesh.vertices=n; for(int i=0;i<buckets.Length;i++)mesh.SetTriangles(buckets[i].ToArray(),i,false); mesh.bounds=bounds; mesh.RecalculateNormals(); mesh.RecalculateTangents();
            GameObject bench=new GameObject("RaisedFrontBench"); bench.transform.SetParent(filter.transform,false); bench.layer=filter.gameObject.layer; bench.AddComponent<MeshFilter>().sharedMesh=mesh; bench.AddComponent<MeshRenderer>().sharedMaterials=filter.GetComponent<MeshRenderer>().sharedMaterials;
            // The collider matches the moved board's bounds in filter space. The body mesh itself
            // is not altered.
            BoxCollider col=bench.AddComponent<BoxCollider>(); col.center=bounds.center; col.size=bounds.size; col.isTrigger=false;
            HaldorWagonPlugin.Log.LogDebug("Front bench sitting board raised 0.51m; seat anchors and foot platform retained; triangles="+moved);
            return;
            }
            throw new Exception("Readable merchant body not found for raised bench");
        }
    }
    /// <summary>
    /// Lifts and damps the wagon and its linked bodies when they sit below the water level.
    /// </summary>
    public sealed class WagonBuoyancy : MonoBehaviour
    {
        private ArticulatedChassis chassis; private Rigidbody root; private Rigidbody[] parts;
        /// <summary>
        /// Hull points are sampled 0.5 below the waterline, so full support comes at the waterline.
        /// </summary>
        private const float HullWaterline = 2.15f, FullSupportDepth = .5f, SampleHeight = HullWaterline - FullSupportDepth;
        private static readonly Vector3[] HullPoints = { new Vector3(-.9f,SampleHeight,-1.65f), new Vector3(.9f,SampleHeight,-1.65f), new Vector3(-.9f,SampleHeight,2.35f), new Vector3(.9f,SampleHeight,2.35f) };
        private void Start(){
            chassis=GetComponent<ArticulatedChassis>(); root=GetComponent<Rigidbody>();
            // Disables itself when the chassis, the root body or the four wheels are missing.
            if(chassis==null || root==null || chassis.Wheels==null || chassis.Wheels.Length!=4){enabled=false;return;}
            parts=new Rigidbody[]{chassis.Turntable,chassis.Carrier,chassis.Wheels[0],chassis.Wheels[1],chassis.Wheels[2],chassis.Wheels[3]};
        }
        internal static float Immersion(float level,float height){
            if(float.IsNaN(level) || float.IsInfinity(level) || level <= -9999f) return 0f;
            // Returns 0 for no-water levels. Otherwise it gives depth in units of
            // FullSupportDepth, capped at 2: level 2.0 at height 1.65 gives 0.7.
            return Mathf.Clamp((level-height)/FullSupportDepth,0f,2f);
        }
        private static float Sample(Vector3 p){
            return Immersion(Floating.GetLiquidLevel(p,1f,LiquidType.Water),p.y);
        }
        private static void WaterDrag(Rigidbody rb,float wet){
            // Damping scales with wetness clamped to 1. Dry or kinematic bodies are left alone.
            wet=Mathf.Clamp01(wet); if(wet<=0f || rb.isKinematic) return;
            // Vertical motion is damped harder than horizontal motion.
            Vector3 v=rb.linearVelocity; rb.AddForce(new Vector3(-v.x*.65f,-v.y*2.0f,-v.z*.65f)*wet,ForceMode.Acceleration);
            rb.AddTorque((-rb.angularVelocity*.8f)*wet,ForceMode.Acceleration);
        }
        private void FixedUpdate()
        {
            // Runs only when the config allows it and the chassis physics is active.
            if(!HaldorWagonPlugin.FloatOnWater.Value || chassis==null || !chassis.PhysicsReady || root.isKinematic) return;
            float gravity=Mathf.Max(0f,-Physics.gravity.y), hullWet=0f;
            foreach(Vector3 point in HullPoints)
            {
                Vector3 p=transform.TransformPoint(point); float depth=Sample(p); hullWet+=depth*.25f;
                // Each of the four points supplies a quarter of the weight per unit depth, so all
                // four at depth 1 exactly cancel gravity.
                if(depth>0f)root.AddForceAtPosition(Vector3.up*(gravity*root.mass*depth*.25f),p,ForceMode.Force);
            }
            WaterDrag(root,hullWet);
            for(int i=0;i<parts.Length;i++)
            {
                Rigidbody rb=parts[i]; if(rb==null || rb.isKinematic)continue;
                // Turntable and carrier sample 0.4 above their position along the root's up, and
                // wheels sample 0.65 above.
                float depth=Sample(rb.position+transform.up*(SampleHeight-(i<2?1.25f:1f)));
                // Acceleration equal to gravity times depth makes depth 1 weightless regardless of
                // mass.
                if(depth>0f)rb.AddForce(Vector3.up*(gravity*depth),ForceMode.Acceleration);
                WaterDrag(rb,depth);
            }
        }
    }
}
