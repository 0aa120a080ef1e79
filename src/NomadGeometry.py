# Writes NomadGeometry.bin (embedded as LoxWagon.NomadGeometry) in the format that
# NomadResource.ReadLayout (QA_NomadNative.cs, version 4) reads, followed by the mesh
# list that ExpeditionStructure.Build reads. Positions are wagon-local metres:
# cabin floor y 2.38, front z -1.94, rear z 3.42, roof profile ExpeditionStructure.Roof.
# Run: python3 src/NomadGeometry.py
import os, struct

out = bytearray()
def i32(v): out.extend(struct.pack('<i', v))
def f32(*v): out.extend(struct.pack('<%df' % len(v), *v))
def boolean(v): out.extend(b'\1' if v else b'\0')
def string(s):  # BinaryWriter.Write(string): 7-bit length, then UTF-8
    b = s.encode('utf-8'); n = len(b)
    while n >= 0x80: out.append(n & 0x7F | 0x80); n >>= 7
    out.append(n); out.extend(b)

def sub(a, b): return [a[0] - b[0], a[1] - b[1], a[2] - b[2]]
def cross(a, b): return [a[1]*b[2] - a[2]*b[1], a[2]*b[0] - a[0]*b[2], a[0]*b[1] - a[1]*b[0]]
def dot(a, b): return a[0]*b[0] + a[1]*b[1] + a[2]*b[2]
def mean(ps): return [sum(p[k] for p in ps) / len(ps) for k in range(3)]
def normal(f): return cross(sub(f[1], f[0]), sub(f[2], f[0]))  # Unity's face normal: (b-a)x(c-a)
def outward(f, c): return f if dot(normal(f), sub(mean(f), c)) > 0 else f[::-1]  # wound to face away from c

def prism(poly, z0, z1):  # convex xy polygon extruded along z; faces wound outward
    caps = [[[x, y, z0] for x, y in poly], [[x, y, z1] for x, y in poly]]
    sides = [[[*poly[i], z0], [*poly[i - 1], z0], [*poly[i - 1], z1], [*poly[i], z1]] for i in range(len(poly))]
    c = mean(caps[0] + caps[1])
    return [outward(f, c) for f in caps + sides]
def box(x0, x1, y0, y1, z0, z1): return prism([(x0, y0), (x1, y0), (x1, y1), (x0, y1)], z0, z1)

ROOF_X = [0.0, 0.54, 1.17, 1.48, 1.61]; ROOF_H = [5.10, 5.03, 4.66, 4.12, 3.10]  # ExpeditionStructure.Roof
PROFILE = [(-x, h) for x, h in zip(ROOF_X[:0:-1], ROOF_H[:0:-1])] + list(zip(ROOF_X, ROOF_H))
FLOOR, FRONT, REAR = 2.38, -1.94, 3.42

def roof_strip():  # both sides of the hide over the roof profile
    quads = [[[*PROFILE[i], FRONT], [*PROFILE[i + 1], FRONT], [*PROFILE[i + 1], REAR], [*PROFILE[i], REAR]] for i in range(len(PROFILE) - 1)]
    quads = [outward(q, [0, FLOOR, mean(q)[2]]) for q in quads]
    return quads + [q[::-1] for q in quads]
def front_hide(z=-1.97):
    face = [[x, y, z] for x, y in [(-1.61, 2.90)] + PROFILE + [(1.61, 2.90)]]
    return [face, face[::-1]]

# --- layout ---------------------------------------------------------------
SLOTS = [1, 3, 5, 7, 9, 11, 13, 15, 17, 19, 22, 24]  # NomadCargoProgression.Slots
STAGES = [("cargo0", "Crate by the port wall", "floor"), ("cargo1", "Water barrel", "floor"),
          ("cargo2", "Starboard crate", "floor"), ("cargo3", "Shield on the starboard side", "starboardWall"),
          ("cargo4", "Second barrel", "floor"), ("cargo5", "Provisions crate", "floor"),
          ("cargo6", "Firewood", "floor"), ("cargo7", "Shield on the port side", "portWall"),
          ("cargo8", "Timber on the starboard crate", "cargo2"), ("cargo9", "Crate stacked on the first", "cargo0"),
          ("cargo10", "Bedroll on the provisions crate", "cargo5"), ("cargo11", "Rope coil on the second barrel", "cargo4")]
CHEST = ((-1.10, 2.68, 2.60), (1.00, 0.60, 0.60), (0, 90, 0))
# id, kind, stage, center, size, angles
DONORS = [("NomadChest", "chest", -1) + CHEST,
          ("NomadCartographyTable", "cartography", -1, (1.00, 2.83, -1.35), (0.90, 0.90, 1.00), (0, 0, 0)),
          ("CargoCrate0", "crate", 0, (-1.05, 2.63, 1.55), (0.60, 0.50, 0.60), (0, 0, 0)),
          ("CargoBarrel1", "barrel", 1, (-1.05, 2.76, 0.85), (0.50, 0.76, 0.50), (0, 0, 0)),
          ("CargoCrate2", "crate", 2, (1.05, 2.63, 2.05), (0.60, 0.50, 0.60), (0, 0, 0)),
          ("HangingShieldStarboard", "shield", 3, (1.68, 2.80, -0.59), (0.60, 0.60, 0.08), (0, 90, 0)),
          ("CargoBarrel4", "barrel", 4, (1.05, 2.76, 2.75), (0.50, 0.76, 0.50), (0, 0, 0)),
          ("CargoCrate5", "crate", 5, (-1.05, 2.63, 0.15), (0.60, 0.50, 0.60), (0, 0, 0)),
          ("Firewood6", "item:Wood", 6, (-1.05, 2.49, -0.50), (0.50, 0.22, 0.55), (0, 0, 0)),
          ("HangingShieldPort", "shield", 7, (-1.68, 2.80, 0.30), (0.60, 0.60, 0.08), (0, -90, 0)),
          ("TimberBundle8", "item:Wood", 8, (1.05, 2.99, 2.05), (0.45, 0.22, 0.55), (0, 0, 0)),
          ("CargoCrate9", "crate", 9, (-1.05, 3.105, 1.55), (0.50, 0.45, 0.50), (0, 0, 0))]
ROLL_CENTER, ROLL_SIZE, BEAM = (0, 4.28, 3.34), (1.90, 0.30, 0.30), (0, 4.65, 3.34)
COLLIDERS = [("CabinFloor", (0, 2.33, 0.74), (3.22, 0.10, 5.36)),
             ("CabinWallPort", (-1.57, 2.74, 0.74), (0.08, 0.72, 5.36)),
             ("CabinWallStarboard", (1.57, 2.74, 0.74), (0.08, 0.72, 5.36)),
             ("TravelBedContact", (1.00, 2.54, 0.50), (0.86, 0.32, 2.06)),
             ("WorkbenchContact", (-0.95, 2.83, -1.40), (0.96, 0.90, 0.96))]

f32(1.00, 2.64, 0.50); f32(0.90, 0.52, 2.10); f32(1.00, 3.04, 0.50); f32(0, 0, 0)  # bed: center, size, sleep anchor, angles
f32(-0.95, 3.24, -1.40); f32(1.00, 1.72, 1.00)                                      # workbench: center (base + 0.86), size
f32(-0.95, 4.30, -1.40); f32(-0.95, 3.90, -1.87); f32(-0.95, 2.38, -0.55)           # roof check, upgrade connection, use point
i32(len(STAGES))
for (sid, label, support), slots in zip(STAGES, SLOTS): string(sid); string(label); string(support); i32(slots)
i32(len(DONORS))
for d in DONORS: string(d[0]); string(d[1]); string(""); i32(d[2]); f32(*d[3]); f32(*d[4]); f32(*d[5])
i32(2)  # lanterns: rear (swinging, hung from its arm) then interior (standing on the front shelf)
string("rear"); boolean(True); f32(1.09, 4.13, 3.65); f32(1.09, 4.65, 3.65); f32(0.24, 0.40, 0.24); f32(0, 0, 0)
string("interior"); boolean(False); f32(0.00, 3.14, -1.82); f32(0.00, 3.14, -1.82); f32(0.22, 0.40, 0.22); f32(0, 0, 0)
ropes = [-1.60, -0.20, 1.20, 2.60]; i32(len(ropes)); f32(*ropes)                   # cover rope z positions
f32(0.00, 2.40, 2.90)                                                               # boarding anchor (faces forward)
f32(1.72, 3.20, 0.45); f32(1.70, 3.02, 0.45); f32(0.70, 1.10, 0.05)                 # banner selector, cloth top, cloth size
f32(*BEAM); f32(*ROLL_CENTER); f32(*ROLL_SIZE); f32(*BEAM); f32(*BEAM)              # roll anchor, center, size, pivot, beam attachment
f32(-0.70, 4.65, 3.34); f32(0.70, 4.65, 3.34)                                       # roll supports
i32(3)
for z, stage in [(-0.30, 1), (0.40, 4), (1.10, 7)]: f32(-1.00, 4.60, z); i32(stage)  # herb anchors under the port rail
for v in CHEST: f32(*v)
i32(len(COLLIDERS))
for name, c, s in COLLIDERS: string(name); f32(*c); f32(*s); f32(0, 0, 0)
hulls = [("CoverContactRoof%d" % i, prism([PROFILE[i], PROFILE[i + 1], (PROFILE[i + 1][0], PROFILE[i + 1][1] - 0.06),
          (PROFILE[i][0], PROFILE[i][1] - 0.06)], FRONT, REAR)) for i in range(len(PROFILE) - 1)]
hulls += [("CoverContactFront", prism([(-1.61, 2.90)] + PROFILE + [(1.61, 2.90)], -2.00, -1.94)),
          ("FrontBoardHull", box(-1.61, 1.61, FLOOR, 2.90, -2.00, -1.94))]
i32(len(hulls))
for name, faces in hulls:
    verts = []
    for f in faces:
        for p in f:
            if p not in verts: verts.append(p)
    tris = [verts.index(p) for f in faces for k in range(1, len(f) - 1) for p in (f[0], f[k], f[k + 1])]
    string(name); i32(len(verts))
    for p in verts: f32(*p)
    i32(len(tris))
    for t in tris: i32(t)
payload = bytes(out)  # the layout is length-prefixed after the signature and version
out[:] = struct.pack('<iii', 0x4E4F4D41, 4, len(payload)) + payload

# --- meshes: name, kind (NomadMaterials.Get), assembly, stage, donor index, faces --------
def donor_box(i):  # fitted fallback shown only if donor i could not be copied
    name, _, stage, c, s, a = DONORS[i]
    sx, sy, sz = (s[2], s[1], s[0]) if abs(a[1]) == 90 else s
    return (name + "Fallback", "woodPlank", "", stage, i,
            box(c[0] - sx / 2, c[0] + sx / 2, c[1] - sy / 2, c[1] + sy / 2, c[2] - sz / 2, c[2] + sz / 2))
MESHES = [("CabinFloorPlanks", "floorWood0", "", -1, -1, box(-1.61, 1.61, 2.28, FLOOR, FRONT, REAR)),
          ("PortWall", "woodPlank", "", -1, -1, box(-1.61, -1.53, FLOOR, 3.10, FRONT, REAR)),
          ("StarboardWall", "woodPlank", "", -1, -1, box(1.53, 1.61, FLOOR, 3.10, FRONT, REAR)),
          ("FrontBoard", "woodPlank", "", -1, -1, box(-1.61, 1.61, FLOOR, 2.90, -2.00, FRONT)),
          ("LanternShelf", "woodPlank", "", -1, -1, box(-0.30, 0.30, 2.90, 2.94, -1.98, -1.70)),
          ("RearRollBeam", "woodLog", "", -1, -1, box(-1.15, 1.15, 4.60, 4.70, 3.29, 3.39)),
          ("RearLanternArm", "woodLog", "", -1, -1, box(1.05, 1.13, 4.60, 4.70, 3.30, 3.75)),
          ("HerbRail", "woodLog", "", -1, -1, box(-1.04, -0.96, 4.62, 4.70, -0.50, 1.30)),
          ("WorkbenchTable", "workbenchWood", "", -1, -1, box(-1.45, -0.45, FLOOR, 3.28, -1.90, -0.90)),
          ("WorkbenchRack", "workbenchWood", "", -1, -1, box(-1.45, -0.45, 3.28, 4.00, -1.90, -1.84)),
          ("TravelBedFrame", "fineWood", "", -1, -1, box(0.55, 1.45, FLOOR, 2.70, -0.55, 1.55)),
          ("TravelBedFur", "bedFur", "", -1, -1, box(0.57, 1.43, 2.70, 2.90, -0.50, 1.50)),
          ("RearStep", "woodPlank", "", -1, -1, box(-0.80, 0.80, 1.70, 1.80, REAR, 4.10)),
          ("NomadExposed_hideBacking_cover", "loxFur", "cover", -1, -1, roof_strip()),
          ("NomadExposed_frontHide", "loxFur", "cover", -1, -1, front_hide()),
          ("RearHideRoll", "rollLoxFur", "roll", -1, -1, box(-0.95, 0.95, 4.13, 4.43, 3.19, 3.49)),
          ("RollSling0", "rope", "sling0", -1, -1, box(-0.72, -0.68, 4.43, 4.60, 3.32, 3.36)),
          ("RollSling1", "rope", "sling1", -1, -1, box(0.68, 0.72, 4.43, 4.60, 3.32, 3.36)),
          ("BannerBracket", "woodLog", "banner", -1, -1, box(1.66, 1.74, 3.02, 3.08, 0.05, 0.85)),
          ("BedrollBundle", "leather", "", 10, -1, box(-1.30, -0.80, 2.88, 3.08, 0.00, 0.30)),
          ("RopeCoil", "rope", "", 11, -1, box(0.90, 1.20, 3.14, 3.24, 2.60, 2.90))]
MESHES += [donor_box(i) for i in range(len(DONORS))]
i32(len(MESHES))
for name, kind, assembly, stage, donor, faces in MESHES:
    verts, tris = [], []
    for f in faces:
        n = normal(f); l = dot(n, n) ** 0.5; n = [c / l for c in n]
        axis = max(range(3), key=lambda k: abs(n[k])); u, v = [k for k in range(3) if k != axis]
        base = len(verts) // 8
        for p in f: verts += p + n + [p[u], p[v]]  # position, normal, uv in metres
        tris += [base + k for j in range(1, len(f) - 1) for k in (0, j, j + 1)]
    string(name); string(kind); string(assembly); i32(stage); i32(donor); i32(len(verts) // 8); i32(len(tris))
    f32(*verts)
    for t in tris: i32(t)

path = os.path.join(os.path.dirname(os.path.abspath(__file__)), "NomadGeometry.bin")
with open(path, "wb") as f: f.write(out)
print("wrote %s: %d bytes (layout %d), %d meshes" % (path, len(out), len(payload), len(MESHES)))
