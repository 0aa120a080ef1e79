// Stand-in for Valheim's screen side (assembly_valheim, global namespace): Hud (the build HUD's piece info with its
// requirement slots), MessageHud (centre messages, printed to the console), Localization ($tokens to English) and Utils.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    /// <summary>The text of a HUD element (the stand-in's UI text).</summary>
    public partial class SlotText : MonoBehaviour { public string m_text = ""; }

    public static Hud instance;
    GameObject[] m_requirementItems;
    string m_buildSelection = "", m_pieceDescription = "";

    void Awake()
    {
        instance = this;
        Transform list = new GameObject("PieceRequirements").transform;
        list.SetParent(transform, false);
        m_requirementItems = new GameObject[4];
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            var slot = new GameObject("req" + i);
            slot.transform.SetParent(list, false);
            slot.AddComponent<RectTransform>().anchoredPosition = new Vector2(0f, -40f * i);
            slot.AddComponent<SlotText>();
            slot.SetActive(false);
            m_requirementItems[i] = slot;
        }
    }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Shows a piece's name, description and one requirement per slot (materials, then the crafting station), as far as the slots go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetupPieceInfo(Piece piece)
    {
        Localization loc = Localization.instance;
        var lines = new List<string>();
        Inventory have = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
        if (piece != null)
        {
            foreach (Piece.Requirement r in piece.m_resources.Where(r => r.m_resItem != null))
            {
                string name = r.m_resItem.m_itemData.m_shared.m_name;
                lines.Add(loc.Localize(name) + " " + (have != null ? have.CountItems(name) + "/" : "") + r.m_amount);
            }
            if (piece.m_craftingStation != null) lines.Add(loc.Localize(piece.m_craftingStation.m_name));
        }
        m_buildSelection = piece != null ? loc.Localize(piece.m_name) : "";
        m_pieceDescription = piece != null ? loc.Localize(piece.m_description) : "";
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            GameObject slot = m_requirementItems[i];
            if (slot == null) continue;
            slot.SetActive(i < lines.Count);
            if (i < lines.Count) slot.GetComponent<SlotText>().m_text = lines[i];
        }
    }

    /// <summary>What the piece info shows: name, description, then each shown requirement slot.</summary>
    public string GetPieceInfoText() =>
        string.Join("\n", new[] { m_buildSelection, m_pieceDescription }.Concat(m_requirementItems.Where(s => s != null && s.activeSelf).Select(s => "  " + s.GetComponent<SlotText>().m_text)).Where(s => s.Length > 0));
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Type and icon are ignored here and every message goes to the console; the game shows centre
    /// and top-left messages in different places, the top-left ones with their icon.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => Print(text, amount);
    /// <summary>Writes a message as the player sees it.</summary>
    public static void Print(string text, int amount = 0) =>
        Console.WriteLine("[Message] " + Localization.instance.Localize(text) + (amount > 0 ? " x" + amount : ""));
}

/// <summary>Replaces $tokens with English words; unknown tokens stay as they are.</summary>
public partial class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    /// <summary>
    /// Only this small English table is known here; the game loads its full translation set for the
    /// chosen language.
    /// </summary>
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift",
        ["msg_cantsleep"] = "You can only sleep at night", ["msg_bednofire"] = "You need a fire nearby to rest",
        ["msg_inuse"] = "Someone else is using this", ["msg_blocked"] = "Blocked", ["msg_bedneedroof"] = "The bed needs a roof",
        ["msg_bedtooexposed"] = "The bed is too exposed", ["msg_bedenemiesnearby"] = "Enemies are nearby", ["msg_bedwet"] = "You are wet",
        ["msg_missingrequirement"] = "Missing requirement", ["msg_goodmorning"] = "Good morning", ["msg_stackall"] = "Stacked",
        ["msg_cantopen"] = "You can't open this", ["msg_cart_incorrectposition"] = "The cart is in the wrong position",
        ["msg_needfire"] = "Needs a fire", ["msg_stationneedroof"] = "Needs a roof", ["msg_stationtooexposed"] = "Too exposed",
        ["msg_mapnodata"] = "The map table holds no map yet", ["msg_mapsynced"] = "Map learnt from the table", ["msg_mapnochange"] = "Nothing new on the table",
        ["msg_mapsaved"] = "Map recorded on the table", ["msg_stackall_hover"] = "Place stacks",
        ["hud_tamed"] = "Tame", ["piece_use"] = "Use", ["piece_noaccess"] = "No access", ["piece_container_empty"] = "Empty", ["piece_container_open"] = "Open",
        ["piece_cartographytable_read"] = "Read map", ["piece_cartographytable_write"] = "Record discoveries",
        ["item_finewood"] = "Fine wood", ["item_roundlog"] = "Core wood", ["item_wood"] = "Wood", ["item_ironnails"] = "Iron nails",
        ["item_barrelrings"] = "Barrel hoops", ["item_loxpelt"] = "Lox pelt", ["item_linenthread"] = "Linen thread", ["item_hammer"] = "Hammer",
        ["item_lantern"] = "Lantern", ["item_shield_wood"] = "Wood shield", ["enemy_lox"] = "Lox", ["tool_cart"] = "Cart",
        ["piece_workbench"] = "Workbench", ["piece_chestwood"] = "Wood chest", ["piece_cartographytable"] = "Cartography table",
        ["piece_maptable"] = "Map table", ["piece_hildir_maptable"] = "Hildir's map table", ["piece_firepit"] = "Campfire",
        ["piece_rug_lox"] = "Lox rug", ["piece_rug_wolf"] = "Wolf rug", ["piece_table"] = "Table", ["piece_batteringram"] = "Battering ram",
        ["piece_cauldron_ext1"] = "Spice rack", ["piece_vegvisir"] = "Vegvisir", ["piece_woodfloor"] = "Wood floor", ["piece_woodfloor1x1"] = "Wood floor 1x1",
        ["piece_woodpolelog"] = "Core wood pole", ["piece_banner01"] = "Red banner", ["piece_banner02"] = "Blue banner",
    };

    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text ?? "" : s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
}

public static partial class Utils
{
    /// <summary>An object's prefab name: its name without "(Clone)" or any other bracketed suffix.</summary>
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
}
