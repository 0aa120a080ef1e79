/*
 * Builds two lox-drawn wagon prefabs by cloning the vanilla Cart and dressing it with the trader
 * wagon's meshes, then registers them as network prefabs and as Hammer build pieces. Harmony
 * patches route the Cart's interaction, attachment, detach, hover text and mass events to
 * LoxWagonController and WagonRecovery whenever the Vagon carries that controller. Prefabs are
 * stored inactive, so the three transpilers insert an activation call right after the game
 * instantiates a wagon. Awake binds config and applies the patches, the ZNetScene.Awake postfix
 * builds, caches and registers the prefabs, and OnDestroy removes table entries, prefabs, shared
 * assets and patches.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace HaldorWagonMod;

[BepInPlugin("valdelin.loxwagon", "LoxWagon", "0.11.2")]
public sealed class HaldorWagonPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Clones are named by Unity as this name followed by "(Clone)", which IsWagonInstance relies
    /// on.
    /// </summary>
    internal const string PrefabName = "valdelin_LoxWagon";
    internal const string ExpeditionPrefabName = "valdelin_ExpeditionWagon";
    /// <summary>
    /// Assigned in Awake and used by every static patch, so no patch may log before Awake has run.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;
    /// <summary>
    /// Read when a prefab is built (attach offset and detach distance) and again on every interact,
    /// attach check and hover text.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool> AllowHumanPulling = null!;
    /// <summary>
    /// Clamped to 0..1 and used as the Vagon's item weight mass factor.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<float> CargoMassScale = null!;
    /// <summary>
    /// When false, the wagon gets no WagonBuoyancy, and its Floating components are still removed.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<bool> FloatOnWater = null!;
    /// <summary>
    /// Clamped to 30..200; the Nomad Wagon adds 35, so the default 65 gives 65 for the Cargo Wagon
    /// and 100 for the Nomad Wagon.
    /// </summary>
    internal static BepInEx.Configuration.ConfigEntry<float> BaseChassisMass = null!;
    private Harmony? _harmony;
    /// <summary>
    /// Stays null until the first ZNetScene.Awake, and again if construction returned null, so that
    /// the next Awake tries again.
    /// </summary>
    private static GameObject? _prefab;
    private static GameObject? _expeditionPrefab;
    /// <summary>
    /// Set only after the BeastsOfBurden types were found, so a scene loaded before that plugin is
    /// present keeps retrying.
    /// </summary>
    private static bool _beastsPatched;
    /// <summary>
    /// Every table and prefab registered so far, kept so that OnDestroy can take the wagons back
    /// out of the Hammer tables.
    /// </summary>
    private static readonly HashSet<PieceTable> RegisteredTables = new();
    private static readonly HashSet<GameObject> RegisteredPrefabs = new();

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class RegisterNetworkPrefab
    {
        /// <summary>
        /// Runs after each ZNetScene.Awake; the cached prefabs are built only once and then
        /// re-registered with every new scene instance.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // An exception from the cargo build jumps to the outer catch and skips all
                // registration, while a Nomad failure is caught on its own so that the Cargo Wagon
                // still registers.
                if (_prefab == null) _prefab = CreatePrefab(__instance);
                if (_expeditionPrefab == null)
                {
                    try { _expeditionPrefab = CreatePrefab(__instance, expedition: true); }
                    catch (Exception expeditionError) { Log.LogError("Nomad Wagon prefab construction failed: " + expeditionError); }
                }

                // The scene's private name-hash lookup; assigning through the indexer replaces an
                // existing entry instead of throwing on a duplicate key.
                var namedPrefabs = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(__instance);
                foreach (var candidate in new[] { _prefab, _expeditionPrefab })
                {
                    if (candidate == null) continue;
                    // The Contains check keeps repeated Awakes from adding the same prefab to the
                    // list twice.
                    if (!__instance.m_prefabs.Contains(candidate)) __instance.m_prefabs.Add(candidate);
                    namedPrefabs[candidate.name.GetStableHashCode()] = candidate;
                    Log.LogDebug("Network prefab registered: " + candidate.GetComponent<Piece>().m_name + " (" + candidate.name + ")");
                }
                // PatchBeasts returns at once after its first success, and RegisterBuildPiece
                // returns if ObjectDB.instance is still null.
                PatchBeasts();
                RegisterBuildPiece(ObjectDB.instance);
            }
            catch (Exception error) { Log.LogError("Network prefab registration failed: " + error); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class ActivatePlacedWagon
    {
        /// <summary>
        /// Wraps every 3-argument Instantiate&lt;GameObject&gt; call in Player.PlacePiece so that a
        /// placed wagon becomes active.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return InsertActivation(instructions, "Player.PlacePiece"); }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
    private static class ActivateLoadedWagon
    {
        /// <summary>
        /// Same activation for wagons the scene spawns from saved or received object data.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) { return InsertActivation(instructions, "ZNetScene.CreateObject"); }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    private static class ActivatePreviewInsideNativeGuard
    {
        /// <summary>
        /// Wraps the single-argument Instantiate&lt;GameObject&gt; call that creates the placement
        /// ghost with ActivatePreview.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var patched = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                // The instantiated object stays on the evaluation stack, and the inserted static
                // call takes it and returns it, so the stack shape is unchanged.
                if (instruction.opcode != OpCodes.Call || instruction.operand is not MethodInfo method || method.Name != "Instantiate" || !method.IsGenericMethod || method.GetGenericArguments()[0] != typeof(GameObject) || method.GetParameters().Length != 1) continue;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HaldorWagonPlugin), nameof(ActivatePreview)));
                patched++;
            }
            // Any count other than exactly one call fails this patch instead of leaving a wrong
            // number of ghost sites patched.
            if (patched != 1) throw new Exception("Cannot initialize wagon preview inside native network guard");
        }
    }

    /// <summary>
    /// Turns an inactive wagon clone into a placement ghost. The chassis, controller, Nomad
    /// crafting stations and effect areas are disabled before SetActive, so their OnEnable, Start
    /// and Update never run on the ghost. It requires ZNetView.m_forceDisableInit to be set while
    /// it runs and throws if the ghost still gets a valid ZNetView. Any object that is not a wagon
    /// is returned untouched.
    /// </summary>
    private static GameObject ActivatePreview(GameObject instance)
    {
        if (instance == null || !IsWagonInstance(instance)) return instance;
        if (!ZNetView.m_forceDisableInit) throw new InvalidOperationException("Wagon preview network guard is not active");
        var chassis = instance.GetComponent<ArticulatedChassis>();
        if (chassis != null)
        {
            chassis.Preview = true;
            chassis.enabled = false;
        }
        var controller = instance.GetComponent<LoxWagonController>();
        if (controller != null) controller.enabled = false;
        foreach (var workbench in instance.GetComponentsInChildren<NomadWorkbench>(true))
        {
            if (workbench.TryGetComponent(out CraftingStation station)) station.enabled = false;
            foreach (var area in workbench.GetComponentsInChildren<EffectArea>(true)) area.enabled = false;
        }
        instance.SetActive(true);
        var view = instance.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) throw new InvalidOperationException("Wagon preview unexpectedly acquired a ZDO");
        Log.LogDebug("Wagon placement preview initialized without a network identity");
        return instance;
    }

    /// <summary>
    /// Shared by the PlacePiece and CreateObject transpilers; a missing call site is only logged,
    /// so the method runs unpatched and wagons of that path stay inactive.
    /// </summary>
    private static IEnumerable<CodeInstruction> InsertActivation(IEnumerable<CodeInstruction> instructions, string target)
    {
        var found = false;
        foreach (var instruction in instructions)
        {
            yield return instruction;
            if (instruction.opcode != OpCodes.Call || instruction.operand is not MethodInfo method || method.Name != "Instantiate" || !method.IsGenericMethod || method.GetGenericArguments()[0] != typeof(GameObject) || method.GetParameters().Length != 3) continue;
            found = true;
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(HaldorWagonPlugin), nameof(ActivateInstance)));
        }
        if (!found) Log.LogError("Could not patch wagon activation in " + target);
    }

    /// <summary>
    /// "valdelin_LoxWagon(Clone)" matches and "valdelin_LoxWagonX(Clone)" does not; the bare prefab
    /// name has no "(" either, so the stored prefab itself is never activated.
    /// </summary>
    private static bool IsWagonInstance(GameObject instance)
    {
        return instance != null && (instance.name.StartsWith(PrefabName + "(", StringComparison.Ordinal) || instance.name.StartsWith(ExpeditionPrefabName + "(", StringComparison.Ordinal));
    }

    /// <summary>
    /// Returns its argument unchanged so it can sit inline after Instantiate; null and objects that
    /// are not wagons pass straight through.
    /// </summary>
    private static GameObject ActivateInstance(GameObject instance)
    {
        if (instance != null && IsWagonInstance(instance))
        {
            instance.SetActive(true);
            Log.LogDebug("Activated wagon instance; network view valid: " + (instance.GetComponent<ZNetView>() != null && instance.GetComponent<ZNetView>().IsValid()));
        }
        return instance;
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class RegisterHammerPiece
    {
        /// <summary>
        /// Registered on both Awake and CopyOtherDB; RegisterBuildPiece removes its earlier entry
        /// first, so repeated calls leave one wagon entry per prefab name.
        /// </summary>
        private static void Postfix(ObjectDB __instance) { RegisterBuildPiece(__instance); }
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class RegisterHammerPieceAfterCopy
    {
        private static void Postfix(ObjectDB __instance) { RegisterBuildPiece(__instance); }
    }

    private static void RegisterBuildPiece(ObjectDB db)
    {
        // Each call returns early when its prefab is null, so a failed Nomad build still leaves
        // the Cargo recipe in place.
        RegisterBuildPiece(db, _prefab, false);
        RegisterBuildPiece(db, _expeditionPrefab, true);
    }

    /// <summary>
    /// Builds the recipe for one wagon and puts the prefab into the Hammer's build table. Every
    /// check returns without touching the piece or the table, so an incomplete ObjectDB (no Hammer
    /// yet, a missing ingredient) changes nothing and a later call can try again.
    /// </summary>
    private static void RegisterBuildPiece(ObjectDB db, GameObject? prefab, bool expedition)
    {
        if (db == null || prefab == null) return;
        var hammerPrefab = db.GetItemPrefab("Hammer");
        if (hammerPrefab == null) return;
        var hammer = hammerPrefab.GetComponent<ItemDrop>();
        if (hammer == null || hammer.m_itemData.m_shared.m_buildPieces == null) return;

        var table = hammer.m_itemData.m_shared.m_buildPieces;
        var piece = prefab.GetComponent<Piece>();
        if (piece == null)
        {
            Log.LogError("Wagon registration rejected: missing Piece");
            return;
        }

        // Cargo Wagon costs come first and Nomad Wagon costs second, for example FineWood 80 for
        // cargo and 120 for Nomad.
        var materials = new[]
        {
            new KeyValuePair<string, int>("FineWood", expedition ? 120 : 80),
            new KeyValuePair<string, int>("RoundLog", expedition ? 80 : 30),
            new KeyValuePair<string, int>("IronNails", expedition ? 160 : 80),
            new KeyValuePair<string, int>("BarrelRings", expedition ? 8 : 4),
            new KeyValuePair<string, int>("LoxPelt", expedition ? 24 : 16),
            new KeyValuePair<string, int>("LinenThread", expedition ? 24 : 8)
        };
        var resources = new List<Piece.Requirement>();
        foreach (var material in materials)
        {
            var item = db.GetItemPrefab(material.Key);
            // A single missing ingredient abandons the whole recipe, leaving the piece's old
            // resources as they were.
            if (item == null)
            {
                Log.LogWarning("Missing recipe item " + material.Key);
                return;
            }
            var itemDrop = item.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
            {
                Log.LogError("Invalid recipe ItemDrop " + material.Key);
                return;
            }
            // m_recover marks each ingredient for return when the piece is deconstructed.
            resources.Add(new Piece.Requirement { m_resItem = itemDrop, m_amount = material.Value, m_recover = true });
        }

        // The wagon can be built without a crafting station nearby.
        piece.m_craftingStation = null;
        piece.m_resources = resources.ToArray();

        // Removes this prefab or any entry with the same name before adding it again, so repeated
        // registrations never stack up duplicates.
        table.m_pieces.RemoveAll(p => p == null && RegisteredPrefabs.Contains(p) || p == prefab || p != null && p.name == prefab.name);
        table.m_pieces.Add(prefab);
        RegisteredTables.Add(table);
        RegisteredPrefabs.Add(prefab);
        AccessTools.Field(typeof(ObjectDB), "m_buildPieces").SetValue(db, null);
        Log.LogDebug("Hammer recipe registered: " + piece.m_name + " (" + prefab.name + ")");
    }

    /// <summary>
    /// Binds the config, writes it, and applies every Harmony patch class in this assembly.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        // Drop orphaned keys from earlier versions so they are not written
        // back to the config file.
        var orphans = AccessTools.Property(typeof(BepInEx.Configuration.ConfigFile), "OrphanedEntries")?.GetValue(Config) as System.Collections.IDictionary;
        // OrphanedEntries is read through reflection; if the property does not exist, the
        // null-conditional skips the cleanup.
        if (orphans != null)
        {
            orphans.Remove(new BepInEx.Configuration.ConfigDefinition("Diagnostics", "HumanPullTest"));
            orphans.Remove(new BepInEx.Configuration.ConfigDefinition("Diagnostics", "ArticulatedChassisTest"));
            orphans.Remove(new BepInEx.Configuration.ConfigDefinition("Wagon", "EnableNomadWagon"));
        }
        AllowHumanPulling = Config.Bind("Wagon", "AllowHumanPulling", false, "Use player pulling at the hitch instead of lox hitching. Default false. Restart required.");
        BaseChassisMass = Config.Bind("Wagon", "BaseChassisMass", 65f, "Empty Cargo Wagon mass. The furnished Nomad adds 35 to this mass. Distributed across the articulated assembly. Restart required.");
        CargoMassScale = Config.Bind("Wagon", "CargoMassScale", 0.3f, "Mass added per unit of inventory weight (direct multiplier). Does not change empty mass. Restart required.");
        FloatOnWater = Config.Bind("Wagon", "FloatOnWater", true, "Let the wagon float at the lower cargo bed with wheels and axles submerged. Default true. Restart required.");
        // Writing the file here puts every bound key and its current value on disk.
        Config.Save();
        Logger.LogDebug("Active wagon config: BaseChassisMass=" + BaseChassisMass.Value + " CargoMassScale=" + CargoMassScale.Value + " FloatOnWater=" + FloatOnWater.Value + " (existing config values are retained; Cargo and Nomad recipes are always registered)");
        _harmony = new Harmony("valdelin.loxwagon");
        // Any transpiler exception, such as the preview one, surfaces from this call.
        _harmony.PatchAll(typeof(HaldorWagonPlugin).Assembly);
        Logger.LogInfo("LoxWagon " + Info.Metadata.Version + " loading (singleplayer test release; multiplayer unverified)");
    }

    /// <summary>
    /// Undoes registration: tracked Hammer tables lose every registered prefab, both prefabs are
    /// destroyed, shared assets are released and both Harmony ids are unpatched.
    /// </summary>
    private void OnDestroy()
    {
        foreach (var table in RegisteredTables)
            if (table != null) table.m_pieces.RemoveAll(p => RegisteredPrefabs.Contains(p));
        if (_prefab != null) Destroy(_prefab);
        if (_expeditionPrefab != null) Destroy(_expeditionPrefab);
        NomadCartography.ReleaseAssets();
        NomadSnowFur.Release();
        NomadSnowSurface.Release();
        _harmony?.UnpatchSelf();
        // The BeastsOfBurden guards live under their own Harmony id, so UnpatchSelf on the main
        // instance does not remove them.
        new Harmony("valdelin.loxwagon.beasts").UnpatchSelf();
        // Lets a later PatchBeasts apply the guards again.
        _beastsPatched = false;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
    private static class IncludeWagonTriggers
    {
        /// <summary>
        /// Rewrites what the player hovers over on a wagon. Switches, use points, hotspots and
        /// seats are kept as they are. An overturned wagon sends hover to its RecoveryAccess child.
        /// Other wagon children hover nothing, and the root collider is redirected to the left
        /// cargo access trigger.
        /// </summary>
        private static void Postfix(ref GameObject? hover)
        {
            if (hover == null || NomadCartography.IsSwitch(hover) || hover.GetComponent<ExpeditionUse>() != null || hover.GetComponent<WagonHotspot>() != null || hover.GetComponent<WagonSeat>() != null) return;
            var controller = hover.GetComponentInParent<LoxWagonController>();
            if (controller == null) return;
            var recovery = controller.GetComponent<WagonRecovery>();
            if (recovery != null && recovery.IsOverturned) hover = controller.transform.Find("RecoveryAccess").gameObject;
            else if (hover != controller.gameObject) hover = null;
            else {
                // MakeHotspot builds this name from side -1f, which becomes "CargoAccess-1".
                var access = controller.transform.Find("CargoAccess-1");
                hover = access != null ? access.gameObject : null;
            }
        }

        /// <summary>
        /// Replaces each 5-argument RaycastNonAlloc call with RaycastWithWagonTriggers, whose
        /// signature is identical, so the arguments already on the stack line up.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(Physics), nameof(Physics.RaycastNonAlloc), new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit[]), typeof(float), typeof(int) });
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(original))
                    instruction.operand = AccessTools.Method(typeof(HaldorWagonPlugin), nameof(RaycastWithWagonTriggers));
                yield return instruction;
            }
        }
    }

    /// <summary>
    /// Behaves like RaycastNonAlloc but also returns the wagon's trigger colliders, which that ray
    /// skips. The normal hits are merged with trigger hits of switches, hotspots, seats and use
    /// points found by a second, trigger-including ray, sorted nearest first and cut to the buffer
    /// length. For example, 3 normal hits plus 2 wagon triggers in a 10-slot buffer return 5; slots
    /// past the returned count keep old data.
    /// </summary>
    private static int RaycastWithWagonTriggers(Vector3 origin, Vector3 direction, RaycastHit[] hits, float distance, int mask)
    {
        var count = Physics.RaycastNonAlloc(origin, direction, hits, distance, mask);
        var found = hits.Take(count).ToList();
        foreach (var hit in Physics.RaycastAll(origin, direction, distance, mask, QueryTriggerInteraction.Collide))
        {
            // A collider already present among the normal hits is not added again.
            if (hit.collider != null && hit.collider.isTrigger && (NomadCartography.IsSwitch(hit.collider.gameObject) || hit.collider.GetComponent<WagonHotspot>() != null || hit.collider.GetComponent<WagonSeat>() != null || hit.collider.GetComponent<ExpeditionUse>() != null) && !found.Any(h => h.collider == hit.collider)) found.Add(hit);
        }
        var ordered = found.OrderBy(h => h.distance).Take(hits.Length).ToArray();
        System.Array.Copy(ordered, hits, ordered.Length);
        return ordered.Length;
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.SetMass))]
    private static class ReportWagonMass
    {
        /// <summary>
        /// The first argument is the mass passed to SetMass. A disabled controller, as on a
        /// placement ghost, is not told about it.
        /// </summary>
        private static void Postfix(Vagon __instance, float __0)
        {
            var controller = __instance.GetComponent<LoxWagonController>();
            if (controller != null && controller.enabled) controller.ReportMass(__0);
            var visuals = __instance.GetComponent<NomadCargoVisuals>();
            if (visuals != null) visuals.Refresh();
        }
    }

    [HarmonyPatch(typeof(Vagon), "UpdateAudio")]
    private static class CleanWheelAudioReferences
    {
        /// <summary>
        /// Only wagons are touched. A null wheel array becomes empty and destroyed wheel entries
        /// are filtered out before the audio update reads them.
        /// </summary>
        private static void Prefix(Vagon __instance)
        {
            if (__instance.GetComponent<LoxWagonController>() == null) return;
            if (__instance.m_wheels == null) { __instance.m_wheels = new Rigidbody[0]; return; }
            if (__instance.m_wheels.Any(w => w == null))
                __instance.m_wheels = __instance.m_wheels.Where(w => w != null).ToArray();
        }
    }

    [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))]
    private static class EnsureRecipeDisplaySlots
    {
        private static readonly FieldInfo Slots = AccessTools.Field(typeof(Hud), "m_requirementItems");

        /// <summary>
        /// Grows the HUD requirement slots when a wagon recipe needs more than exist. count is
        /// resources plus one for a crafting station, so 6 resources and no station need 6. With 4
        /// slots, the last one is cloned twice, each copy one step further on: at step 1 and step 2
        /// from it. The step is the offset between the last two slots, or 40 units downward if
        /// there is only one.
        /// </summary>
        private static void Prefix(Hud __instance, Piece piece)
        {
            if (piece == null || piece.GetComponent<LoxWagonController>() == null) return;
            var current = (GameObject[])Slots.GetValue(__instance);
            var count = piece.m_resources.Length + (piece.m_craftingStation != null ? 1 : 0);
            // With no slot there is no template to clone, and with enough slots there is nothing
            // to do.
            if (current == null || current.Length == 0 || current.Length >= count) return;
            var slots = new List<GameObject>(current);
            var template = current[current.Length - 1];
            var first = template.GetComponent<RectTransform>();
            Vector2 step = new Vector2(0f, -40f);
            if (current.Length > 1 && first != null)
            {
                var previous = current[current.Length - 2].GetComponent<RectTransform>();
                if (previous != null) step = first.anchoredPosition - previous.anchoredPosition;
            }
            while (slots.Count < count)
            {
                GameObject duplicate = Instantiate(template, template.transform.parent, false);
                duplicate.name = "LoxWagonRequirement" + slots.Count;
                var rect = duplicate.GetComponent<RectTransform>();
                if (first != null && rect != null) rect.anchoredPosition = first.anchoredPosition + step * (slots.Count - current.Length + 1);
                // New slots start inactive, like unused requirement slots.
                duplicate.SetActive(false);
                slots.Add(duplicate);
            }
            Slots.SetValue(__instance, slots.ToArray());
            Log.LogDebug("Expanded recipe display slots to " + count);
        }
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.Interact))]
    private static class BlockHandPull
    {
        /// <summary>
        /// Routes Vagon.Interact for wagons. On an overturned wagon, a call with the third argument
        /// true goes to WagonRecovery. In human-pull mode only players may pull, the vanilla attach
        /// runs with the hitch offset and distance reset, and a trace starts on the initial press
        /// but not while held. Otherwise LoxWagonController handles the interaction and vanilla is
        /// skipped.
        /// </summary>
        private static bool Prefix(Vagon __instance, Humanoid character, bool hold, bool __2, ref bool __result)
        {
            var controller = __instance.GetComponent<LoxWagonController>();
            if (controller == null) return true;
            var recovery = __instance.GetComponent<WagonRecovery>();
            if (recovery != null && recovery.IsOverturned && __2) { __result = recovery.Interact(character, hold, __2); return false; }
            if (AllowHumanPulling.Value)
            {
                if (!(character is Player)) { __result = false; return false; }
                __instance.m_attachOffset = new Vector3(0f, 0.8f, 0f);
                __instance.m_detachDistance = 2f;
                if (!hold) controller.BeginHumanTrace(character);
                return true;
            }
            __result = controller.Interact(character, hold);
            return false;
        }
    }

    [HarmonyPatch(typeof(Vagon), "CanAttach")]
    private static class LoxAttachmentCheck
    {
        /// <summary>
        /// In human-pull mode, vanilla's result is kept only for players. In lox mode it is fully
        /// replaced: a tamed, living "Lox" with a Rigidbody, a wagon with up.y of at least 0.1
        /// (tipped less than about 84 degrees), and the lox's offset point closer to the hitch than
        /// the detach distance.
        /// </summary>
        private static void Postfix(Vagon __instance, GameObject go, ref bool __result)
        {
            if (__instance.GetComponent<LoxWagonController>() == null) return;
            var character = go != null ? go.GetComponent<Character>() : null;
            if (AllowHumanPulling.Value)
            {
                __result = __result && character is Player;
                if (!__result) __instance.GetComponent<LoxWagonController>().LogCheckFailure(go);
                return;
            }
            __result = character != null && character.IsTamed() && !character.IsDead() && Utils.GetPrefabName(go) == "Lox" && go.GetComponent<Rigidbody>() != null && __instance.transform.up.y >= 0.1f && Vector3.Distance(go.transform.TransformPoint(__instance.m_attachOffset), __instance.m_attachPoint.position) < __instance.m_detachDistance;
            if (!__result) __instance.GetComponent<LoxWagonController>().LogCheckFailure(go);
        }
    }

    [HarmonyPatch(typeof(Vagon), nameof(Vagon.Detach))]
    private static class TraceDetach
    {
        /// <summary>
        /// Vanilla Detach runs only when the controller's BeforeDetach allows it; carts without the
        /// controller are unaffected.
        /// </summary>
        private static bool Prefix(Vagon __instance)
        {
            var controller = __instance.GetComponent<LoxWagonController>();
            return controller == null || controller.BeforeDetach();
        }
    }

    [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    private static class NoWagonImpactDamage
    {
        /// <summary>
        /// Skips impact effects when either the struck object or the collider that hit it belongs
        /// to a wagon, covering other objects hitting the wagon as well as the wagon's own, already
        /// removed, ImpactEffects.
        /// </summary>
        private static bool Prefix(ImpactEffect __instance, Collision info) { return __instance.GetComponentInParent<LoxWagonController>() == null && (info == null || info.collider == null || info.collider.GetComponentInParent<LoxWagonController>() == null); }
    }

    [HarmonyPatch(typeof(Vagon), "GetHoverText")]
    private static class HitchHoverText
    {
        /// <summary>
        /// Replaces the Cart hover prompt for wagons: the recovery prompt while overturned,
        /// otherwise an attach or detach line worded for the current pulling mode.
        /// </summary>
        private static bool Prefix(Vagon __instance, ref string __result)
        {
            if (__instance.GetComponent<LoxWagonController>() == null) return true;
            var recovery = __instance.GetComponent<WagonRecovery>();
            if (recovery != null && recovery.IsOverturned) { __result = recovery.GetHoverText(); return false; }
            __result = Localization.instance.Localize(__instance.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (__instance.IsAttached() ? (AllowHumanPulling.Value ? "Detach player" : "Detach Lox") : (AllowHumanPulling.Value ? "Pull wagon" : "Attach Lox")));
            return false;
        }
    }

    /// <summary>
    /// Finds the BeastsOfBurden plugin's nested patch classes by name in any loaded assembly and
    /// puts a prefix on each of their Prefix methods. For a wagon the guard makes that Prefix do
    /// nothing, and the game method it guards runs normally. The guard is chosen by the Prefix's
    /// return type, with InUse getting its own variant because the Vagon is its second argument.
    /// </summary>
    private static void PatchBeasts()
    {
        if (_beastsPatched) return;
        var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("BeastsOfBurden.BeastsOfBurden+Vagon_Update_Patch", false)).FirstOrDefault(candidate => candidate != null);
        if (type == null) return;
        foreach (var name in new[] { "Vagon_Update_Patch", "Vagon_CanAttach_Patch", "LateUpdate_Vagon_Patch", "InUse_Vagon_Patch" })
        {
            var nested = type.Assembly.GetType("BeastsOfBurden.BeastsOfBurden+" + name, false);
            var original = nested != null ? AccessTools.Method(nested, "Prefix") : null;
            // A class or Prefix method that is not found is skipped, so the other guards still
            // apply.
            if (original == null) continue;
            var guard = original.ReturnType == typeof(bool)
                ? AccessTools.Method(typeof(HaldorWagonPlugin), name == "InUse_Vagon_Patch" ? nameof(SkipBeastsInUse) : nameof(SkipBeastsBoolPatch))
                : AccessTools.Method(typeof(HaldorWagonPlugin), nameof(SkipBeastsPatch));
            new Harmony("valdelin.loxwagon.beasts").Patch(original, prefix: new HarmonyMethod(guard));
        }
        _beastsPatched = true;
    }

    private static bool SkipBeastsPatch(Vagon __0)
    {
        // For a void Prefix, returning false skips it for wagons.
        return __0 == null || __0.GetComponent<LoxWagonController>() == null;
    }
    /// <summary>
    /// Setting the result to true makes the skipped bool Prefix look as if it let the game method
    /// continue.
    /// </summary>
    private static bool SkipBeastsBoolPatch(Vagon __0, ref bool __result)
    {
        if (__0 == null || __0.GetComponent<LoxWagonController>() == null) return true;
        __result = true;
        return false;
    }
    /// <summary>
    /// Same as the bool guard, but the Vagon arrives as the Prefix's second argument.
    /// </summary>
    private static bool SkipBeastsInUse(Vagon __1, ref bool __result)
    {
        if (__1 == null || __1.GetComponent<LoxWagonController>() == null) return true;
        __result = true;
        return false;
    }

    /// <summary>
    /// Builds one wagon prefab from the vanilla Cart. Returns null when a required prefab or
    /// component is missing or the chassis fails, and rethrows a failure in the Nomad structure
    /// after destroying the clone. Order matters: the merchant meshes must exist before the body
    /// collider measures them, and the chassis must exist before the shaft hotspots reparent to its
    /// carrier.
    /// </summary>
    private static GameObject CreatePrefab(ZNetScene scene, bool expedition = false)
    {
        var cart = scene.m_prefabs.FirstOrDefault(p => p != null && p.name == "Cart");
        var merchant = scene.m_prefabs.FirstOrDefault(p => p != null && p.name == "trader_wagon_destructable");
        if (cart == null || merchant == null)
        {
            Log.LogError("Missing vanilla Cart or trader_wagon_destructable prefab");
            return null;
        }

        // The Cart is cloned while inactive so the copy's components do not wake up or register on
        // the network; finally restores the Cart's own state even if Instantiate throws.
        var wasActive = cart.activeSelf;
        cart.SetActive(false);
        GameObject wagon;
        try { wagon = UnityEngine.Object.Instantiate(cart); }
        finally { cart.SetActive(wasActive); }
        wagon.name = expedition ? ExpeditionPrefabName : PrefabName;
        wagon.SetActive(false);
        var piece = wagon.GetComponent<Piece>();
        var vagon = wagon.GetComponent<Vagon>();
        var container = wagon.GetComponentInChildren<Container>(true);
        if (piece == null || vagon == null || container == null)
        {
            Log.LogError("Cart prefab lacks Piece, Vagon, or Container");
            UnityEngine.Object.Destroy(wagon);
            return null;
        }
        var wear = wagon.GetComponent<WearNTear>();
        if (wear == null)
        {
            Log.LogError("Cart prefab lacks wagon durability");
            UnityEngine.Object.Destroy(wagon);
            return null;
        }
        // The Nomad Wagon gets three times the Cargo Wagon's health.
        wear.m_health = expedition ? 3600f : 1200f;

        piece.m_name = expedition ? "Nomad Wagon" : "Cargo Wagon";
        piece.m_description = expedition ? "A covered traveling wagon drawn by a tamed lox, built for long journeys." : "A sturdy cargo wagon drawn by a tamed lox.";
        vagon.m_name = "Wagon";
        vagon.m_container = container;
        vagon.m_playerExtraPullMass = 0f;
        // Human pulling uses a short 2 m reach and a lower offset; lox pulling uses 8 m and a
        // higher offset.
        vagon.m_detachDistance = AllowHumanPulling.Value ? 2f : 8f;
        vagon.m_attachOffset = AllowHumanPulling.Value ? new Vector3(0f, 0.8f, 0f) : new Vector3(0f, 1.25f, 0f);
        // Single mass field: base chassis (articulated by the chassis itself)
        // plus the vanilla per-weight contribution.
        vagon.m_baseMass = Mathf.Clamp(BaseChassisMass.Value, 30, 200) + (expedition ? 35f : 0f);
        vagon.m_itemWeightMassFactor = Mathf.Clamp(CargoMassScale.Value, 0f, 1f);
        container.m_name = expedition ? "Wagon Inventory" : piece.m_name;
        // 8 x 4 gives the Cargo Wagon 32 slots, and 6 x 4 gives the Nomad Wagon 24.
        container.m_width = expedition ? 6 : 8;
        container.m_height = 4;

        if (expedition) NomadStorage.Prepare(vagon, container);
        // Hides the Cart's own renderers; the trader wagon meshes copied next replace them.
        foreach (var renderer in wagon.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
        CopyVisualMeshes(merchant.transform, wagon.transform);
        AddBodyColliderAndInteractionPoints(wagon, vagon, container);
        // Visual wheels, bench and cargo are optional, so their failures are only logged.
        try { WheelMeshBuilder.Build(wagon); }
        catch (Exception wheelError) { Log.LogWarning("Visual wheels unavailable: " + wheelError.Message); }
        if (!expedition) WagonThumbnail.Apply(wagon, false);
        // The chassis is required, so its failure destroys the clone and returns null.
        try { ArticulatedChassis.Build(wagon, scene.m_prefabs.FirstOrDefault(p => p != null && p.name == "BatteringRam")); }
        catch (Exception chassisError)
        {
            Log.LogError("Articulated chassis failed: " + chassisError);
            UnityEngine.Object.DestroyImmediate(wagon);
            return null;
        }
        AddShaftHotspots(wagon, vagon);
        try { WagonBench.Build(wagon); }
        catch (Exception benchError) { Log.LogWarning("Raised bench unavailable: " + benchError.Message); }
        WagonSeat.Build(wagon);
        if (expedition)
        {
            try
            {
                // The Nomad Wagon drops this rear seat before ExpeditionStructure builds its own
                // structure.
                var exposedSeat = wagon.transform.Find("RearSeat");
                if (exposedSeat != null) UnityEngine.Object.DestroyImmediate(exposedSeat.gameObject);
                ExpeditionStructure.Build(wagon, cart, container);
                WagonThumbnail.Apply(wagon, true);
            }
            catch { UnityEngine.Object.DestroyImmediate(wagon); throw; }
        }
        else
        {
            try { WagonCargo.Build(wagon, cart); }
            catch (Exception cargoError) { Log.LogWarning("Visible cargo unavailable: " + cargoError.Message); }
        }

        // The vanilla floating behaviour is replaced by the wagon's own buoyancy.
        foreach (var floating in wagon.GetComponentsInChildren<Floating>(true)) UnityEngine.Object.DestroyImmediate(floating);
        // The wagon takes no impact damage.
        foreach (var impact in wagon.GetComponentsInChildren<ImpactEffect>(true)) UnityEngine.Object.DestroyImmediate(impact);
        wagon.AddComponent<LoxWagonController>();
        wagon.AddComponent<WagonRecovery>();
        wagon.AddComponent<WagonInventoryAccess>();
        // Recompute wear now that every visual child exists.
        WagonWear.Refresh(wear);
        if (FloatOnWater.Value) wagon.AddComponent<WagonBuoyancy>();
        // FindHoverObject redirects hover on an overturned wagon to this child.
        var recoveryDescendant = new GameObject("RecoveryAccess");
        recoveryDescendant.transform.SetParent(wagon.transform, false);
        recoveryDescendant.AddComponent<WagonRecoveryHandle>();
        // Keeps the stored prefab alive when scenes unload, since it is cached for the whole
        // session.
        UnityEngine.Object.DontDestroyOnLoad(wagon);
        Log.LogDebug("Built wagon with articulated four-wheel chassis");
        return wagon;
    }

    /// <summary>
    /// Copies every mesh of the trader wagon under one new "HaldorWagonVisual" child, sharing its
    /// meshes and materials.
    /// </summary>
    private static void CopyVisualMeshes(Transform source, Transform target)
    {
        var visual = new GameObject("HaldorWagonVisual").transform;
        visual.SetParent(target, false);
        var copied = 0;
        foreach (var renderer in source.GetComponentsInChildren<MeshRenderer>(true))
        {
            var sourceMesh = renderer.GetComponent<MeshFilter>();
            if (sourceMesh == null || sourceMesh.sharedMesh == null) continue;
            GameObject child = new("visual_" + copied++);
            child.transform.SetParent(visual, false);
            // Flatten the source hierarchy into one local transform per mesh.
            Matrix4x4 m = source.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            child.transform.localPosition = m.GetColumn(3);
            child.transform.localRotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
            child.transform.localScale = new Vector3(m.GetColumn(0).magnitude, m.GetColumn(1).magnitude, m.GetColumn(2).magnitude);
            child.AddComponent<MeshFilter>().sharedMesh = sourceMesh.sharedMesh;
            child.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
        }
        Log.LogDebug("Copied " + copied + " merchant wagon mesh parts");
    }

    /// <summary>
    /// Measures the copied meshes in wagon space, then adds a body collider, two side cargo
    /// triggers, the hitch anchor and hotspot, and two rope anchors. Without the visual child or
    /// its meshes it adds nothing.
    /// </summary>
    private static void AddBodyColliderAndInteractionPoints(GameObject wagon, Vagon cart, Container storage)
    {
        var visual = wagon.transform.Find("HaldorWagonVisual");
        if (visual == null) return;
        var meshes = visual.GetComponentsInChildren<MeshFilter>(true);
        if (meshes.Length == 0) return;

        var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        foreach (var mesh in meshes)
        {
            var bounds = mesh.sharedMesh.bounds;
            // The eight corners of each mesh's bounds are moved into wagon space, giving an
            // axis-aligned box that stays correct for rotated parts.
            foreach (var x in new[] { bounds.min.x, bounds.max.x })
            foreach (var y in new[] { bounds.min.y, bounds.max.y })
            foreach (var z in new[] { bounds.min.z, bounds.max.z })
            {
                var p = wagon.transform.InverseTransformPoint(mesh.transform.TransformPoint(new Vector3(x, y, z)));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }

        var center = (min + max) * 0.5f;
        var size = max - min;
        Log.LogDebug("Merchant visual bounds center=" + center + " size=" + size + " cart attach=" + cart.m_attachPoint.localPosition);
        // This is a compound interaction/collision volume. Keep the floor
        // low enough for the wide trader-wagon wheels to touch the terrain.
        var collider = wagon.AddComponent<BoxCollider>();
        // For visual bounds of size (3, 4, 8): centre height min.y + 0.85, since 0.35 x 4 = 1.4 is
        // capped, and size (2.16, 1.5, 4.8).
        collider.center = new Vector3(center.x, min.y + Mathf.Min(0.85f, size.y * 0.35f), center.z);
        collider.size = new Vector3(Mathf.Max(1.4f, size.x * 0.72f), Mathf.Min(1.5f, size.y * 0.42f), Mathf.Max(2f, size.z * 0.6f));

        // One cargo access target just outside each side of the body collider.
        var sideOffset = collider.size.x * 0.5f + 0.1f;
        foreach (var side in new[] { -1f, 1f })
            MakeHotspot(wagon, "CargoAccess" + side, new Vector3(center.x + side * sideOffset, min.y + 1.1f, center.z), new Vector3(0.3f, 1.6f, collider.size.z), storage, null);

        // Hitch anchor just beyond the body bounds on the cart's attach side.
        var hitchZ = cart.m_attachPoint.localPosition.z >= center.z ? min.z - 0.35f : max.z + 0.35f;
        var hitch = new GameObject("LoxHitchAnchor");
        hitch.transform.SetParent(wagon.transform, false);
        hitch.transform.localPosition = new Vector3(center.x, min.y + 0.9f, hitchZ);
        // From here on, the Cart's own attach checks measure from this anchor.
        cart.m_attachPoint = hitch.transform;
        // One rope anchor on each side.
        foreach (int side in new[] { -1, 1 })
        {
            var ropeAnchor = new GameObject("WagonRopeAnchor" + side).transform;
            ropeAnchor.SetParent(wagon.transform, false);
            // Fixed positions in wagon space, 1.65 to each side, matching the outer x of the shaft
            // hitches.
            ropeAnchor.localPosition = new Vector3(side * 1.65f, 1.6571805f, -6.484933f);
            if (side < 0) cart.m_lineAttachPoints0 = ropeAnchor;
            else cart.m_lineAttachPoints1 = ropeAnchor;
        }
        Log.LogDebug("Corrected wagon hitch local=" + hitch.transform.localPosition);
        MakeHotspot(wagon, "LoxHitch", new Vector3(center.x, min.y + 1.1f, hitchZ), new Vector3(Mathf.Min(2.4f, size.x * 0.7f), 1.3f, 0.7f), null, cart);
    }

    /// <summary>
    /// Places 12 hitch triggers along each shaft, 24 in all, then moves them onto the articulated
    /// carrier so they follow its motion.
    /// </summary>
    private static void AddShaftHotspots(GameObject wagon, Vagon cart)
    {
        var chassis = wagon.GetComponent<ArticulatedChassis>();
        // A row of hitch triggers along each shaft of the yoke.
        for (int side = -1; side <= 1; side += 2)
            for (int i = 0; i < 12; i++)
            {
                // The triggers sit at the midpoints of 12 equal segments from z -2.62 to -6.45;
                // the first is at about -2.78.
                var z = Mathf.Lerp(-2.62f, -6.45f, (i + 0.5f) / 12f);
                var swell = Mathf.InverseLerp(-2.55f, -4.15f, z);
                // A smoothstep of the shaft's position between z -2.55 and -4.15. InverseLerp
                // clamps, so x rises from 0.517 to 1.65 and then stays there. For the first
                // trigger, swell is about 0.056 and x about 0.58.
                swell = swell * swell * (3f - 2f * swell);
                var x = side * (0.517f + 1.1329999f * swell);
                // Height rises in a straight line from 1.22 at the front trigger to 1.66 at the
                // rear.
                var y = Mathf.Lerp(1.22f, 1.66f, Mathf.InverseLerp(-2.62f, -6.45f, z));
                var name = "ShaftHitch_" + side + "_" + i;
                MakeHotspot(wagon, name, new Vector3(x, y, z), new Vector3(0.52f, 0.72f, 0.48f), null, cart);
                // Reparent the trigger to the articulated carrier, keeping
                // its world position.
                var hotspot = wagon.transform.Find(name);
                // Keeps the world position, so the layout computed in wagon space still applies
                // after reparenting.
                hotspot.SetParent(chassis.Carrier.transform, true);
            }
    }

    /// <summary>
    /// Creates a trigger box directly under the wagon with a WagonHotspot. Storage is set for cargo
    /// access and Cart for hitch points, and the other is null. The hotspot shares the wagon's
    /// layer, so a ray mask that reaches the wagon also reaches it.
    /// </summary>
    private static void MakeHotspot(GameObject wagon, string name, Vector3 center, Vector3 size, Container storage, Vagon cart)
    {
        var hotspot = new GameObject(name);
        hotspot.transform.SetParent(wagon.transform, false);
        hotspot.transform.localPosition = center;
        hotspot.layer = wagon.layer;
        var trigger = hotspot.AddComponent<BoxCollider>();
        trigger.size = size;
        trigger.isTrigger = true;
        var interaction = hotspot.AddComponent<WagonHotspot>();
        interaction.Storage = storage;
        interaction.Cart = cart;
    }
}
