// Stand-in for Valheim's executable: the game folder, BepInEx's start, the world's boot, and the
// local player's actions as console commands (the game's input and screens, printed as text).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;

namespace ValheimHost
{
    /// <summary>
    /// Drives a game session from text: the constructor keeps the game folder and an output writer,
    /// Boot sends BepInEx and Unity log lines to that writer, starts the plug-in chainloader on the
    /// folder, boots the world and runs the engine for half a second, and Execute then plays one
    /// command line at a time. Execute splits the line on whitespace, echoes it, and picks a helper
    /// by its first word, case-insensitively; most helpers act on Player.m_localPlayer and then run
    /// the engine briefly so that the effects land before anything is printed. A missing or
    /// unparsable argument prints "Bad command" rather than throwing. Several helpers share one way
    /// of finding things: a named part lies inside the nearest wagon, a "lox" is a tamed creature
    /// and a "wildlox" a wild one. The "quit" command destroys the plug-in objects and reports the
    /// hammer pieces, prefabs, locations and Harmony patches left behind, and it is the only
    /// command that makes Execute return false.
    /// </summary>
    public sealed class GameHost
    {
        readonly string gameDir;
        readonly TextWriter output;

        public GameHost(string gameDir, TextWriter output) { this.gameDir = gameDir; this.output = output; }

        static Player Me => Player.m_localPlayer;
        void Say(string text) => output.WriteLine(text);
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static string Plain(string text) => Regex.Replace(Localization.instance.Localize(text ?? ""), "<[^>]+>", "");

        public void Boot()
        {
            BepInEx.Logging.Logger.LogEvent += (level, source, text) => output.WriteLine("[" + level + ":" + source + "] " + text);
            UnityEngine.Debug.Sink = (level, text) => output.WriteLine("[" + level + ":Unity] " + text);
            Chainloader.Start(gameDir);
            WorldStart.Boot();
            Engine.Run(0.5f);
            Say("World ready. The player stands at " + Me.transform.position + ".");
        }

        /// <summary>Runs one command line; false when the game has ended.</summary>
        public bool Execute(string line)
        {
            string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return true;
            Say("> " + line.Trim());
            try
            {
                switch (a[0].ToLowerInvariant())
                {
                    case "give": Give(a[1], a.Length > 2 ? int.Parse(a[2]) : 1); break;
                    case "place": Place(a[1]); break;
                    case "pieces": Pieces(); break;
                    case "aim": Aim(a[1], a.Length > 2 ? F(a[2]) : 1.5f); break;
                    case "use": Me.Interact(Me.GetHoverObject(), false, a.Length > 1 && a[1] == "alt"); Engine.Run(0.1f); break;
                    case "me": Status(); break;
                    case "inv": Inventory(Me.GetInventory()); break;
                    case "put": Say("Moved " + InventoryGui.instance.Put(a[1], a.Length > 2 ? int.Parse(a[2]) : 1) + " " + a[1]); Engine.Run(0.1f); break;
                    case "grab": Say("Moved " + InventoryGui.instance.Grab(a[1], a.Length > 2 ? int.Parse(a[2]) : 1) + " " + a[1]); Engine.Run(0.1f); break;
                    case "close": InventoryGui.instance.Hide(); Engine.Run(0.1f); break;
                    case "wait": Engine.Run(F(a[1])); break;
                    case "go": Go(new Vector3(F(a[1]), 0, F(a[2]))); break;
                    case "tip": Say(WorldControls.TipNearest(Me.transform.position, a.Length > 1 ? F(a[1]) : 100f) != null ? "The wagon tips over." : "No wagon nearby."); Engine.Run(0.1f); break;
                    case "biome": Say(WorldControls.SetBiome(a[1]) ? "Biome: " + a[1] : "Unknown biome " + a[1]); Engine.Run(0.5f); break;
                    case "water": WorldControls.SetWaterLevel(F(a[1])); Engine.Run(0.1f); break;
                    case "night": EnvMan.instance.SetDayFraction(0.9f); Say("It is night."); break;
                    case "day": EnvMan.instance.SetDayFraction(0.5f); Say("It is day."); break;
                    case "fire": WorldStart.Spawn("fire_pit", Me.transform.position + Me.transform.right * 2f, Quaternion.identity); Engine.Run(0.1f); Say("A campfire burns beside you."); break;
                    case "join": Join(); break;
                    case "save": Say("World saved and loaded: " + ZNetScene.SaveAndReload() + " objects"); Engine.Run(0.5f); break;
                    case "show": Show(a[1]); break;
                    case "quit": Quit(); return false;
                    default: Say("Unknown command " + a[0]); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException) { Say("Bad command: " + line.Trim()); }
            return true;
        }

        void Give(string name, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) { Say("No item " + name); return; }
            Me.GetInventory().AddItem(prefab, amount);
            Say("You have " + Me.GetInventory().CountItems(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + " " + name);
        }

        static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        void Pieces()
        {
            foreach (GameObject prefab in Hammer.m_pieces)
            {
                Hud.instance.SetupPieceInfo(prefab.GetComponent<Piece>());
                Say("- " + prefab.name + ": " + Plain(Hud.instance.GetPieceInfoText()).Replace("\n", "\n    "));
            }
        }

        void Place(string which)
        {
            string name = which == "cargo" ? "valdelin_LoxWagon" : which == "nomad" ? "valdelin_ExpeditionWagon" : which;
            GameObject prefab = Hammer.m_pieces.FirstOrDefault(p => p != null && p.name == name);
            if (prefab == null) { Say("The hammer has no " + which); return; }
            Me.SetPlaceMode(Hammer);
            Me.SetSelectedPiece(prefab.GetComponent<Piece>());
            Engine.Frame();
            bool placed = Me.PlacePiece(prefab.GetComponent<Piece>());
            Me.SetPlaceMode(null);
            Engine.Run(0.5f);
            if (placed) Say("Placed " + Plain(prefab.GetComponent<Piece>().m_name) + " at " + NearestWagon(!name.StartsWith("valdelin_"))?.transform.position);
        }

        // The nearest LoxWagon, or (vanilla) the nearest plain cart.
        static GameObject NearestWagon(bool vanilla = false) => UnityEngine.Object.FindObjectsOfType<Vagon>()
            .Where(v => v.name.StartsWith("valdelin_") != vanilla && v.GetComponent<ZNetView>().IsValid())
            .OrderBy(v => Vector3.Distance(v.transform.position, Me.transform.position)).Select(v => v.gameObject).FirstOrDefault();

        // A tamed or a wild lox as the world holds it now (loading a save rebuilds them).
        static Character Lox(bool tamed) => Character.GetAllCharacters().FirstOrDefault(c => c && !(c is Player) && c.IsTamed() == tamed);

        static Transform FindPart(string name)
        {
            if (name == "lox" || name == "wildlox") return Lox(name == "lox")?.transform;
            GameObject wagon = NearestWagon(name == "cart");
            if (wagon == null) return null;
            if (name == "wagon" || name == "cart") return wagon.transform;
            return wagon.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name);
        }

        void Aim(string name, float metres)
        {
            Transform part = FindPart(name);
            if (part == null) { Say("Nothing named " + name + " nearby."); return; }
            Collider shape = part.GetComponent<Collider>();
            Vector3 target = shape != null && shape.enabled ? shape.bounds.center : part.position;
            if (!Me.IsAttached())
            {
                Vector3 away = Vector3.ProjectOnPlane(Me.transform.position - target, Vector3.up);
                if (away.magnitude < 0.1f) away = part.root.right;
                // METRES from a wagon part's centre; from a creature's body surface, which reaches far from its centre.
                bool creature = part.GetComponent<Character>() != null && shape != null && shape.enabled;
                Vector3 stand = (creature ? shape.ClosestPoint(target + away.normalized * 100f) : target) + away.normalized * metres;
                stand.y = Floor(new Vector3(stand.x, target.y + 0.5f, stand.z));
                Me.transform.position = stand;
                Me.transform.rotation = Quaternion.LookRotation(-away.normalized);
                Physics.SyncTransforms();
            }
            Me.SetLookDir(target - Me.GetEyePoint());
            Me.SetLookDir(target - Me.GetEyePoint()); // turning to face it moves the eye: look again from there
            Me.UpdateHover();
            GameObject hover = Me.GetHoverObject();
            Say(hover == null ? "You aim at nothing." : "You aim at " + hover.name + ": " + Plain(Me.GetHoverText()).Replace("\n", " | "));
        }

        // The first solid surface below a point, as a player would stand on it.
        static float Floor(Vector3 from)
        {
            float best = float.MaxValue, y = 0;
            foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 100f, ~0, QueryTriggerInteraction.Ignore))
                if (hit.collider.GetComponentInParent<Player>() == null && hit.distance < best) { best = hit.distance; y = hit.point.y; }
            return y;
        }

        void Go(Vector3 to)
        {
            if (Me.IsAttached()) Me.AttachStop();
            for (float t = 0; t < 60f; t += 0.02f)
            {
                Vector3 d = Vector3.ProjectOnPlane(to - Me.transform.position, Vector3.up);
                if (d.magnitude < 0.3f) break;
                Me.SetMoveDir(d.normalized);
                Engine.Frame();
            }
            Me.SetMoveDir(Vector3.zero);
            Engine.Frame();
            Say("You stand at " + Me.transform.position);
        }

        void Status()
        {
            Say("Position " + Me.transform.position + (Me.IsAttached() ? ", attached to " + Me.GetAttachPoint()?.name : ", standing") +
                (Me.InBed() ? ", in bed" : "") + (Me.IsSleeping() ? ", sleeping" : ""));
            Say("Cover " + Mathf.RoundToInt(Me.GetCoverPercentage() * 100) + "%, " + (Me.IsUnderRoof() ? "under a roof" : "no roof") +
                ", comfort " + Me.GetComfortLevel() + (Me.IsEncumbered() ? ", encumbered" : ""));
        }

        void Inventory(Inventory inv)
        {
            Say(inv.GetName() + ": " + (inv.NrOfItems() == 0 ? "empty" : string.Join(", ", inv.GetAllItems().Select(i => Plain(i.m_shared.m_name) + " x" + i.m_stack))) +
                " (weight " + inv.GetTotalWeight() + ")");
        }

        void Join()
        {
            long peer = ZNet.instance.AddRemotePeer();
            Lox(true).GetComponent<ZNetView>().GetZDO().SetOwner(peer);
            Engine.Run(0.5f);
            Say("Peer " + peer + " joined and owns the tamed lox.");
        }

        void Show(string name)
        {
            Transform part = FindPart(name);
            if (part == null) { Say("Nothing named " + name + " nearby."); return; }
            void Walk(Transform t, int depth)
            {
                if (!t.gameObject.activeInHierarchy) return;
                Renderer r = t.GetComponent<Renderer>();
                Say(new string(' ', depth * 2) + t.name + (r != null && r.enabled ? " [" + string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m => m.name)) + "]" : "") +
                    (r is LineRenderer line && r.enabled ? " " + string.Join(" ", Enumerable.Range(0, line.positionCount).Select(i => line.GetPosition(i).ToString("F2"))) : "") +
                    (t.GetComponent<Light>() is Light light ? (light.enabled ? " (light on)" : " (light off)") : ""));
                foreach (Transform child in t) Walk(child, depth + 1);
            }
            Walk(part, 0);
        }

        void Quit()
        {
            foreach (var info in Chainloader.PluginInfos.Values) if (info.Instance) UnityEngine.Object.Destroy(info.Instance.gameObject);
            Engine.Run(0.1f);
            // What the unloaded plug-ins left in the game: hammer pieces, destroyed network prefabs, loaded locations, Harmony patches.
            Say("Hammer pieces: " + string.Join(", ", Hammer.m_pieces.Where(p => p != null).Select(p => p.name)));
            Say("Network prefabs destroyed: " + ZNetScene.instance.m_prefabs.Count(p => p == null && !ReferenceEquals(p, null)));
            Say("Loaded locations: " + string.Join(", ", ZoneSystem.instance.m_locations.Where(l => l.m_prefab.IsLoaded).Select(l => l.m_name).DefaultIfEmpty("none")));
            Say("Harmony patches: " + string.Join(", ", HarmonyLib.Harmony.GetAllPatchedMethods().SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners)
                .GroupBy(o => o).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => g.Key + " x" + g.Count()).DefaultIfEmpty("none")));
            Say("Game exited.");
        }
    }
}
