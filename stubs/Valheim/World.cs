// Stand-in for Valheim's world objects (assembly_valheim, global namespace): the cart (Vagon), containers and the inventory GUI, crafting station, map table, wear, biomes, zones.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>The hand- (or lox-) drawn cart: a hitch joint to the puller, mass from its cargo, cargo visuals by fill level and a rope.</summary>
public partial class Vagon : MonoBehaviour, Hoverable, Interactable
{
    [Serializable] public class LoadData { public GameObject m_gameobject; public float m_minPercentage; }

    public string m_name = "$tool_cart";
    public Transform m_attachPoint, m_lineAttachPoints0, m_lineAttachPoints1;
    public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f), m_lineAttachOffset = new Vector3(0f, 1f, 0f);
    public Container m_container;
    public Collider m_slipperyCollider;
    public Rigidbody[] m_wheels = new Rigidbody[0];
    public List<LoadData> m_loadVis = new List<LoadData>();
    public float m_breakForce = 10000f, m_spring = 5000f, m_springDamping = 1000f, m_baseMass = 20f, m_itemWeightMassFactor = 1f;
    public float m_playerExtraPullMass, m_detachDistance = 2f;

    static List<Vagon> m_instances = new List<Vagon>();
    ZNetView m_nview;
    Rigidbody m_body;
    LineRenderer m_lineRenderer;
    ConfigurableJoint m_attachJoin;
    GameObject m_attachedObject;
    Humanoid m_useRequester;
    float m_wheelVolume; // loudness of the wheel loop, 0..1

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_lineRenderer = GetComponent<LineRenderer>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_instances.Add(this);
        m_nview.Register("RequestOwn", RPC_RequestOwn);
    }
    void OnDestroy() => m_instances.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_useRequester = character;
        if (!m_nview.IsOwner()) m_nview.InvokeRPC("RequestOwn");
        return true;
    }
    void RPC_RequestOwn(long sender)
    {
        if (!InUse()) m_nview.GetZDO().SetOwner(sender);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool InUse() => (m_container != null && m_container.IsInUse()) || IsAttached();

    [MethodImpl(MethodImplOptions.NoInlining)] void Update()
    {
        if (!m_nview.IsValid()) return;
        if (m_useRequester != null && m_nview.IsOwner())
        {
            if (IsAttached()) Detach();
            else if (CanAttach(m_useRequester.gameObject)) AttachTo(m_useRequester.gameObject);
            else m_useRequester.Message(MessageHud.MessageType.Center, "$msg_cart_incorrectposition");
            m_useRequester = null;
        }
        if (m_attachJoin != null && (!m_nview.IsOwner() || m_attachJoin.connectedBody == null || !CanAttach(m_attachJoin.connectedBody.gameObject))) Detach();
        UpdateAudio(Time.deltaTime);
    }

    void FixedUpdate()
    {
        if (!m_nview.IsValid() || m_container == null || m_container.GetInventory() == null) return;
        Inventory inventory = m_container.GetInventory();
        float used = inventory.SlotsUsedPercentage();
        foreach (LoadData load in m_loadVis)
            if (load.m_gameobject != null) load.m_gameobject.SetActive(used >= load.m_minPercentage);
        if (m_nview.IsOwner()) SetMass(m_baseMass + inventory.GetTotalWeight() * m_itemWeightMassFactor);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetMass(float mass) { if (m_body != null) m_body.mass = mass; }

    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateAudio(float dt)
    {
        float speed = 0f; int n = 0;
        foreach (Rigidbody wheel in m_wheels) if (wheel != null) { speed += wheel.angularVelocity.magnitude; n++; }
        m_wheelVolume = Mathf.MoveTowards(m_wheelVolume, n == 0 ? 0f : Mathf.Clamp01(speed / n / 10f), dt * 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] void LateUpdate()
    {
        if (m_lineRenderer == null) return;
        bool rope = m_attachJoin != null && m_attachedObject != null && m_lineAttachPoints0 != null && m_lineAttachPoints1 != null;
        m_lineRenderer.enabled = rope;
        if (!rope) return;
        m_lineRenderer.positionCount = 3;
        m_lineRenderer.SetPosition(0, m_lineAttachPoints0.position);
        m_lineRenderer.SetPosition(1, m_attachedObject.transform.position + m_lineAttachOffset);
        m_lineRenderer.SetPosition(2, m_lineAttachPoints1.position);
    }

    public bool IsAttached() => m_attachJoin != null || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_attachJointHash));

    [MethodImpl(MethodImplOptions.NoInlining)] bool CanAttach(GameObject go)
    {
        if (go == null || transform.up.y < 0.1f) return false;
        return Vector3.Distance(go.transform.position + m_attachOffset, m_attachPoint.position) < m_detachDistance;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] void AttachTo(GameObject go)
    {
        DetachAll();
        m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
        m_attachJoin.autoConfigureConnectedAnchor = false;
        m_attachJoin.anchor = m_attachJoin.transform.InverseTransformPoint(m_attachPoint.position);
        m_attachJoin.connectedAnchor = m_attachOffset;
        m_attachJoin.breakForce = m_breakForce;
        m_attachJoin.xMotion = m_attachJoin.yMotion = m_attachJoin.zMotion = ConfigurableJointMotion.Limited;
        m_attachJoin.linearLimit = new SoftJointLimit { limit = 0.001f };
        m_attachJoin.linearLimitSpring = new SoftJointLimitSpring { spring = m_spring, damper = m_springDamping };
        m_attachJoin.connectedBody = go.GetComponent<Rigidbody>();
        m_attachedObject = go;
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void Detach()
    {
        if (m_attachJoin != null) Destroy(m_attachJoin);
        m_attachJoin = null;
        m_attachedObject = null;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_attachJointHash, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)] static void DetachAll()
    {
        foreach (Vagon cart in m_instances.ToArray()) cart.Detach();
    }
}

/// <summary>A chest: an inventory kept in its ZDO ("items"), opened in the inventory GUI by whoever gets its ownership.</summary>
public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    /// <summary>
    /// Never read in this stub; in the game, a container with this set also refuses access where a
    /// nearby ward does not permit the player.
    /// </summary>
    public bool m_checkGuardStone;
    public GameObject m_open, m_closed;
    public EffectList m_openEffects = new EffectList(), m_closeEffects = new EffectList();
    public Action m_onTakeAllSuccess;

    ZNetView m_nview;
    Inventory m_inventory;
    bool m_inUse, m_loading;
    string m_lastData;

    void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenRespond", RPC_OpenRespond);
        m_nview.Register<long>("RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("StackResponse", RPC_StackResponse);
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
        InvokeRepeating(nameof(CheckForChanges), 0f, 1f);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();
    [MethodImpl(MethodImplOptions.NoInlining)] public bool IsInUse() => m_inUse;
    public string GetHoverName() => m_name;
    [MethodImpl(MethodImplOptions.NoInlining)] public string GetHoverText()
    {
        if (!CheckAccess(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        return Localization.instance.Localize(m_name + (m_inventory.GetAllItems().Count == 0 ? " ( $piece_container_empty )" : "") +
            "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $msg_stackall_hover");
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckAccess(long playerID) =>
        m_privacy == PrivacySetting.Public || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong("creator") == playerID);

    [MethodImpl(MethodImplOptions.NoInlining)] public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID())) { character.Message(MessageHud.MessageType.Center, "$msg_cantopen"); return true; }
        if (alt) { StackAll(); return true; }
        m_nview.InvokeRPC("RequestOpen", player.GetPlayerID());
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void StackAll()
    {
        if (Player.m_localPlayer != null) m_nview.InvokeRPC("RequestStack", Player.m_localPlayer.GetPlayerID());
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public bool TakeAll(Humanoid character)
    {
        if (!(character is Player player)) return false;
        m_nview.InvokeRPC("RequestTakeAll", player.GetPlayerID());
        return true;
    }

    // The owner grants a request when nobody else has the chest open and the player may open it; the requester then owns it.
    bool Grant(long uid, long playerID)
    {
        ZDO zdo = m_nview.GetZDO();
        if ((zdo.GetInt("InUse") == 1 && zdo.GetOwner() != uid) || !CheckAccess(playerID)) return false;
        zdo.SetOwner(uid);
        return true;
    }
    void RPC_RequestOpen(long uid, long playerID) => m_nview.InvokeRPC(uid, "OpenRespond", Grant(uid, playerID));
    void RPC_RequestStack(long uid, long playerID) => m_nview.InvokeRPC(uid, "StackResponse", Grant(uid, playerID));
    void RPC_RequestTakeAll(long uid, long playerID) => m_nview.InvokeRPC(uid, "TakeAllRespons", Grant(uid, playerID));
    // The requester's side of an answer: a refusal tells the local player the chest is in use.
    static bool Granted(bool granted)
    {
        if (Player.m_localPlayer == null) return false;
        if (!granted) Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inuse");
        return granted;
    }
    void RPC_OpenRespond(long uid, bool granted) { if (Granted(granted)) InventoryGui.instance.Show(this, 1); }
    void RPC_StackResponse(long uid, bool granted) { if (Granted(granted)) m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true); }
    void RPC_TakeAllRespons(long uid, bool granted)
    {
        if (!Granted(granted)) return;
        Player.m_localPlayer.GetInventory().MoveAll(m_inventory);
        m_onTakeAllSuccess?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void SetInUse(bool inUse)
    {
        if (!m_nview.IsOwner() || m_inUse == inUse) return;
        m_inUse = inUse;
        m_nview.GetZDO().Set("InUse", inUse ? 1 : 0);
        UpdateUseVisual();
        (inUse ? m_openEffects : m_closeEffects).Create(transform.position, transform.rotation);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateUseVisual()
    {
        bool open = m_nview.IsOwner() ? m_inUse : m_nview.GetZDO().GetInt("InUse") == 1;
        if (m_open != null) m_open.SetActive(open);
        if (m_closed != null) m_closed.SetActive(!open);
    }
    void CheckForChanges()
    {
        if (!m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetString("items") != m_lastData) Load();
        UpdateUseVisual();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnContainerChanged()
    {
        if (m_loading || !IsOwner()) return;
        Save();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_lastData = Convert.ToBase64String(pkg.GetArray());
        m_nview.GetZDO().Set("items", m_lastData);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void Load()
    {
        string data = m_nview.GetZDO().GetString("items");
        m_lastData = data;
        if (data == "") return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(Convert.FromBase64String(data))); }
        finally { m_loading = false; }
    }
}

/// <summary>The inventory window: the player's own grid, an open container (kept open only by its owner, within reach) or a crafting station.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public float m_autoCloseDistance = 4f;
    Container m_currentContainer;
    CraftingStation m_currentStation;
    bool m_visible, m_containerShown;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The container whose grid is on screen (the owner's view), or null.</summary>
    public Container GetOpenContainer() => m_visible && m_containerShown && m_currentContainer != null ? m_currentContainer : null;

    public void Show(Container container, int activeGroup = 1)
    {
        if (m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_currentContainer = container;
        if (container != null) m_currentStation = null;
        m_visible = true;
    }
    public void ShowCrafting(CraftingStation station)
    {
        Show(null, 0); m_currentStation = station;
        Console.WriteLine("[Crafting] " + Localization.instance.Localize(station.m_name) + " open");
    }
    public void Hide()
    {
        if (!m_visible) return;
        CloseContainer();
        m_currentStation = null;
        m_visible = false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        if (m_currentContainer != null && m_containerShown) Console.WriteLine("[Inventory] " + Localization.instance.Localize(m_currentContainer.m_name) + " closed");
        m_currentContainer = null;
        m_containerShown = false;
    }

    void Update()
    {
        if (!m_visible) return;
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) { Hide(); return; }
        UpdateContainer(player);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) { m_containerShown = false; return; }
        if (m_currentContainer.IsOwner())
        {
            m_currentContainer.SetInUse(true);
            if (!m_containerShown) Console.WriteLine("[Inventory] " + Describe(m_currentContainer));
            m_containerShown = true;
            if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) CloseContainer();
        }
        else m_containerShown = false;
    }

    // What the window shows: the container's name, its grid and what lies in it.
    static string Describe(Container c) => Localization.instance.Localize(c.m_name) + " (" + c.GetInventory().GetWidth() + " x " + c.GetInventory().GetHeight() + ") open: " +
        (c.GetInventory().NrOfItems() == 0 ? "empty" : string.Join(", ", c.GetInventory().GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack)));

    /// <summary>Drags up to <paramref name="amount"/> of the named item from the player's grid into the open container; returns how many moved.
    /// Item "all" presses the window's Place stacks button instead.</summary>
    public int Put(string item, int amount) => GetOpenContainer() == null ? 0 : item == "all" ? Press(OnStackAll) : Move(Player.m_localPlayer.GetInventory(), m_currentContainer.GetInventory(), item, amount);
    /// <summary>Drags up to <paramref name="amount"/> of the named item from the open container into the player's grid.
    /// Item "all" presses the window's Take all button instead.</summary>
    public int Grab(string item, int amount) => GetOpenContainer() == null ? 0 : item == "all" ? Press(OnTakeAll) : Move(m_currentContainer.GetInventory(), Player.m_localPlayer.GetInventory(), item, amount);
    // The window's buttons: they ask the container, which decides.
    void OnStackAll() => m_currentContainer.StackAll();
    void OnTakeAll() => m_currentContainer.TakeAll(Player.m_localPlayer);
    static int Press(Action button)
    {
        Inventory mine = Player.m_localPlayer.GetInventory();
        int before = mine.GetAllItems().Sum(i => i.m_stack);
        button();
        return Math.Abs(mine.GetAllItems().Sum(i => i.m_stack) - before);
    }
    static int Move(Inventory from, Inventory to, string item, int amount)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData stack in from.GetAllItems().Where(i => Named(i, item)).ToList())
        {
            if (moved >= amount) break;
            int before = stack.m_stack, n = Mathf.Min(amount - moved, before);
            if (!to.MoveItemToThis(from, stack, n)) break;
            moved += before - stack.m_stack; // a stack that moved whole is left at 0
        }
        return moved;
    }
    // An item is named by its prefab ("Wood"), its token ("$item_wood") or its English name.
    static bool Named(ItemDrop.ItemData i, string name) =>
        (i.m_dropPrefab != null && string.Equals(Utils.GetPrefabName(i.m_dropPrefab), name, StringComparison.OrdinalIgnoreCase)) ||
        string.Equals(i.m_shared.m_name, name, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Localization.instance.Localize(i.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A workbench and the like: usable under a roof (and by a fire when required); opens the crafting view.</summary>
public partial class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_discoverRange = 4f, m_rangeBuild = 10f, m_extraRangePerLevel = 4f, m_useDistance = 2f, m_hoverOffset;
    public bool m_craftRequireRoof = true, m_craftRequireFire, m_showBasicRecipies, m_hasCraftTab, m_canRepair = true, m_upgrader;
    public int m_useAnimation, m_craftingSkill;
    public Transform m_roofCheckPoint, m_connectionPoint;
    public Collider m_effectAreaCollider;
    public EffectList m_craftItemEffects = new EffectList(), m_craftItemDoneEffects = new EffectList(),
        m_repairItemDoneEffects = new EffectList(), m_craftItemDoneFailEffects = new EffectList();
    bool m_haveFire;

    [MethodImpl(MethodImplOptions.NoInlining)] void Start() { if (m_craftRequireFire) InvokeRepeating(nameof(CheckFire), 0f, 1f); }
    void CheckFire() => m_haveFire = EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Burning, 0.25f) != null;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || !CheckUsable(player, true)) return false;
        InventoryGui.instance.ShowCrafting(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public bool CheckUsable(Player player, bool showMessage)
    {
        if (m_craftRequireRoof)
        {
            Cover.GetCoverForPoint(m_roofCheckPoint != null ? m_roofCheckPoint.position : transform.position, out float cover, out bool underRoof);
            if (!underRoof) { if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationneedroof"); return false; }
            if (cover < 0.7f) { if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_stationtooexposed"); return false; }
        }
        if (m_craftRequireFire && !m_haveFire) { if (showMessage) player.Message(MessageHud.MessageType.Center, "$msg_needfire"); return false; }
        return true;
    }
}

/// <summary>The cartography table: its read switch merges the table's map into the player's, its write switch records the player's map on it.</summary>
public partial class MapTable : MonoBehaviour
{
    public string m_name = "$piece_cartographytable";
    public Switch m_readSwitch, m_writeSwitch;
    public EffectList m_writeEffects = new EffectList();
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)] void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<ZPackage>("MapData", RPC_MapData);
        m_readSwitch.m_onUse = OnRead;
        m_readSwitch.m_onHover = () => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cartographytable_read");
        m_writeSwitch.m_onUse = OnWrite;
        m_writeSwitch.m_onHover = () => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_cartographytable_write");
    }
    bool OnRead(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || Minimap.instance == null) return false;
        byte[] data = m_nview.GetZDO().GetByteArray("data");
        bool added = data != null && Minimap.instance.AddSharedMapData(data);
        user.Message(MessageHud.MessageType.Center, data == null ? "$msg_mapnodata" : added ? "$msg_mapsynced" : "$msg_mapnochange");
        return true;
    }
    bool OnWrite(Switch caller, Humanoid user, ItemDrop.ItemData item)
    {
        if (item != null || Minimap.instance == null) return false;
        byte[] merged = Minimap.instance.GetSharedMapData(m_nview.GetZDO().GetByteArray("data"));
        m_nview.InvokeRPC("MapData", new ZPackage(merged));
        m_writeEffects.Create(user.transform.position, user.transform.rotation);
        user.Message(MessageHud.MessageType.Center, "$msg_mapsaved");
        return true;
    }
    void RPC_MapData(long sender, ZPackage data) => m_nview.GetZDO().Set("data", data.GetArray());
}

/// <summary>A use spot whose behaviour is a callback (the map table's read and write points).</summary>
public partial class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public string m_name = "", m_hoverText = "";
    public float m_holdRepeatInterval = -1f, m_hoverOffset;
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    float m_lastUseTime = -1000f;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold && (m_holdRepeatInterval <= 0f || Time.time - m_lastUseTime < m_holdRepeatInterval)) return false;
        m_lastUseTime = Time.time;
        return m_onUse != null && m_onUse(this, character, null);
    }
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
}

/// <summary>A piece's wear: health in the ZDO, new/worn/broken visuals, and snow in cold biomes.</summary>
public partial class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet;
    public Renderer m_snow, m_snowWorn, m_snowBroken;
    public List<Renderer> m_nonSolidRenderers = new List<Renderer>();
    public float m_health = 100f;
    public EffectList m_hitEffect = new EffectList(), m_destroyedEffect = new EffectList();
    ZNetView m_nview;
    List<Renderer> m_renderers;
    Heightmap.Biome m_biome;
    Heightmap m_heightmap;
    float m_updateTimer;

    void Awake() => m_nview = GetComponent<ZNetView>();
    void Start()
    {
        m_renderers = GetComponentsInChildren<Renderer>(true).Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToList();
        if (MaterialMan.instance != null) MaterialMan.instance.RegisterRenderers(gameObject, false);
        UpdateBiome();
        UpdateVisual();
    }
    void Update()
    {
        if ((m_updateTimer -= Time.deltaTime) > 0f) return;
        m_updateTimer = 1f;
        UpdateBiome();
        UpdateVisual();
    }
    // A piece stays where it was built: its heightmap and biome are looked up once, when not known yet.
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateBiome()
    {
        if (m_heightmap == null) m_heightmap = Heightmap.FindHeightmap(transform.position);
        if (m_biome == Heightmap.Biome.None) m_biome = Heightmap.FindBiome(transform.position);
    }
    public float GetHealthPercentage() => m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(m_nview.GetZDO().GetFloat("health", m_health) / m_health) : 1f;

    /// <summary>Takes damage (owner only); at no health the piece is destroyed.</summary>
    public void ApplyDamage(float damage)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || damage <= 0f) return;
        float health = m_nview.GetZDO().GetFloat("health", m_health) - damage;
        m_nview.GetZDO().Set("health", health);
        m_hitEffect.Create(transform.position, transform.rotation);
        if (health > 0f) { UpdateVisual(); return; }
        m_destroyedEffect.Create(transform.position, transform.rotation);
        m_nview.Destroy();
    }
    void UpdateVisual()
    {
        float health = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(health > 0.75f);
        if (m_worn != null) m_worn.SetActive(health > 0.25f && health <= 0.75f);
        if (m_broken != null) m_broken.SetActive(health <= 0.25f);
        UpdateSnowVisual();
    }
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateSnowVisual()
    {
        bool cold = m_biome == Heightmap.Biome.Mountain || m_biome == Heightmap.Biome.DeepNorth;
        float health = GetHealthPercentage();
        if (m_snow != null) m_snow.gameObject.SetActive(cold && health > 0.75f);
        if (m_snowWorn != null) m_snowWorn.gameObject.SetActive(cold && health > 0.25f && health <= 0.75f);
        if (m_snowBroken != null) m_snowBroken.gameObject.SetActive(cold && health <= 0.25f);
    }
}

/// <summary>Hard knocks hurt what they hit (and the object itself when so set).</summary>
public partial class ImpactEffect : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public float m_minVelocity = 2f, m_maxVelocity = 10f, m_damage = 100f;
    public bool m_damageToSelf;

    [MethodImpl(MethodImplOptions.NoInlining)] void OnCollisionEnter(Collision info)
    {
        ZNetView view = GetComponentInParent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner() || info == null || info.collider == null) return;
        float speed = info.relativeVelocity.magnitude;
        if (speed < m_minVelocity) return;
        float damage = m_damage * Mathf.Clamp01((speed - m_minVelocity) / (m_maxVelocity - m_minVelocity));
        m_hitEffect.Create(info.collider.ClosestPoint(transform.position), Quaternion.identity);
        WearNTear other = info.collider.GetComponentInParent<WearNTear>();
        if (other != null) other.ApplyDamage(damage);
        WearNTear self = m_damageToSelf ? GetComponentInParent<WearNTear>() : null;
        if (self != null && self != other) self.ApplyDamage(damage);
    }
}

/// <summary>Keeps, per object, the renderers whose material values it drives.</summary>
public partial class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    readonly Dictionary<GameObject, Renderer[]> m_renderers = new Dictionary<GameObject, Renderer[]>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    [MethodImpl(MethodImplOptions.NoInlining)] internal void RegisterRenderers(GameObject gameObject, bool refresh)
    {
        foreach (GameObject gone in m_renderers.Keys.Where(k => k == null).ToList()) m_renderers.Remove(gone);
        if (refresh || !m_renderers.ContainsKey(gameObject)) m_renderers[gameObject] = gameObject.GetComponentsInChildren<Renderer>(true);
    }
}

/// <summary>A list of effect prefabs spawned together (sounds, particles).</summary>
[Serializable]
public partial class EffectList
{
    [Serializable] public class EffectData { public GameObject m_prefab; public bool m_enabled = true, m_attach; }
    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>
    /// The variant argument is ignored here, so every enabled effect is spawned; the game's list
    /// can limit effects to a chosen variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            GameObject go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            if (scale != 1f) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>The terrain's biome. The stand-in world has one biome, set by the host's <c>biome</c> command.</summary>
public partial class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
    public static Biome s_worldBiome = Biome.Meadows;
    public static Biome FindBiome(Vector3 point) => s_worldBiome;
    /// <summary>The terrain piece straight below (or above) the point, if it has a Heightmap.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 1000f, Vector3.down, 2000f, ~0, QueryTriggerInteraction.Ignore))
        {
            Heightmap map = hit.collider.GetComponentInParent<Heightmap>();
            if (map != null) return map;
        }
        return null;
    }
}

/// <summary>How sheltered a point is: rays cast around it, and one straight up for the roof.</summary>
public static partial class Cover
{
    const float RayLength = 30f;
    static Vector3[] s_rays;
    public static void GetCoverForPoint(Vector3 p, out float coverPercentage, out bool underRoof, float minDistance = 0.5f)
    {
        if (s_rays == null)
        {
            var rays = new List<Vector3>();
            for (int e = 0; e < 4; e++) for (int a = 0; a < 8; a++)
                rays.Add(Quaternion.Euler(-e * 20f, a * 45f, 0f) * Vector3.forward);
            s_rays = rays.ToArray();
        }
        int blocked = s_rays.Count(d => Blocked(p, d, minDistance));
        underRoof = Blocked(p, Vector3.up, minDistance);
        coverPercentage = (blocked + (underRoof ? 1 : 0)) / (float)(s_rays.Length + 1);
    }
    // Characters give no cover; everything else solid does.
    static bool Blocked(Vector3 p, Vector3 dir, float minDistance) =>
        Physics.RaycastAll(p + dir * minDistance, dir, RayLength, ~0, QueryTriggerInteraction.Ignore).Any(h => h.collider.GetComponentInParent<Character>() == null);
}

public enum LiquidType { Water, Tar, All }

/// <summary>Buoyancy against the world's water level, which the host's <c>water</c> command sets (default far below ground).</summary>
public partial class Floating : MonoBehaviour
{
    public static float s_waterLevel = -10000f;
    public float m_waterLevelOffset, m_force = 0.5f;
    Rigidbody m_body;
    /// <summary>
    /// The waveFactor argument is ignored and the level is the same at every point; the game reads
    /// the water under the point, waves included. Tar always reads far below any point here.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water) => type == LiquidType.Tar ? -10000f : s_waterLevel;
    void FixedUpdate()
    {
        if (m_body == null && (m_body = GetComponent<Rigidbody>()) == null) return;
        float depth = GetLiquidLevel(transform.position) - (transform.position.y + m_waterLevelOffset);
        if (depth > 0f) m_body.AddForce(Vector3.up * m_force * Mathf.Clamp01(depth), ForceMode.VelocityChange);
    }
}

/// <summary>An area (heat, fire, base...) given by its collider.</summary>
public partial class EffectArea : MonoBehaviour
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
    public Type m_type = Type.None;
    public string m_statusEffect = "";
    public bool m_playerOnly;
    static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    Collider m_collider;

    void Awake() { m_collider = GetComponent<Collider>(); s_allAreas.Add(this); }
    void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The first enabled area of the given type within <paramref name="radius"/> of the point, or null.</summary>
    public static EffectArea IsPointInsideArea(Vector3 worldPos, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || !area.isActiveAndEnabled || (area.m_type & type) == 0) continue;
            Collider c = area.m_collider != null ? area.m_collider : area.GetComponent<Collider>();
            if (c != null && c.enabled && Vector3.Distance(c.ClosestPoint(worldPos), worldPos) <= radius + 0.001f) return area;
        }
        return null;
    }
}

/// <summary>A fire that burns its fuel (kept in the ZDO); its heat area (<c>m_enabledObject</c>) is on while it burns.</summary>
public partial class Fireplace : MonoBehaviour
{
    public string m_name = "$piece_firepit";
    public ItemDrop m_fuelItem;
    public float m_startFuel = 3f, m_maxFuel = 10f, m_secPerFuel = 3000f;
    public GameObject m_enabledObject;
    ZNetView m_nview;
    float m_fuel;

    void Awake() { m_nview = GetComponent<ZNetView>(); m_fuel = m_startFuel; }
    float Fuel { get => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel", m_startFuel) : m_fuel; set { m_fuel = Mathf.Clamp(value, 0f, m_maxFuel); if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("fuel", m_fuel); } }
    void Update()
    {
        if (m_nview == null || (m_nview.IsValid() && m_nview.IsOwner())) Fuel -= Time.deltaTime / m_secPerFuel;
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }
    public bool IsBurning() => Fuel > 0f;
}

/// <summary>A rune stone that points at a location (Hildir's map table in her camp is one).</summary>
public partial class Vegvisir : MonoBehaviour
{
    public string m_name = "$piece_vegvisir";
}

/// <summary>The world's locations; their prefabs are loaded on demand.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public partial class ZoneLocation
    {
        public string m_name = "", m_prefabName = "";
        public SoftReference<GameObject> m_prefab = new SoftReference<GameObject>();
    }
    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>A reference to an asset that is only available while loaded (Load/Release count).</summary>
[Serializable]
public partial class SoftReference<T> where T : Object
{
    T m_source;
    Func<T> m_loader;
    int m_loads;
    public SoftReference() { }
    public SoftReference(Func<T> loader) { m_loader = loader; }
    public bool IsLoaded => m_loads > 0;
    public T Asset => m_loads > 0 ? m_source : null;
    public void Load() { if (m_source == null && m_loader != null) m_source = m_loader(); if (m_source != null) m_loads++; }
    /// <summary>Gives one load back; an asset made by the loader is unloaded when none is left.</summary>
    public void Release()
    {
        if (m_loads == 0 || --m_loads > 0 || m_loader == null) return;
        Object.DestroyImmediate(m_source);
        m_source = null;
    }
}
