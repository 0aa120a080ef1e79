// Stand-in for Valheim's characters (assembly_valheim, global namespace): Character (ground contact, walking,
// taming), Humanoid (inventory) and Player (the local player: hover, interaction, attaching, sleeping,
// placement with requirements, messages, cover and comfort). Written from what LoxWagon calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something that shows a text when the player looks at it.</summary>
public partial interface Hoverable { string GetHoverText(); }
/// <summary>Something the player can use.</summary>
public partial interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }

public partial class Character : MonoBehaviour
{
    /// <summary>
    /// Only the game's first nine factions are listed here. Their numeric values match the game's,
    /// but the game's later factions do not exist in this stub.
    /// </summary>
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }
    static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 100f;
    public float m_runSpeed = 4f;
    public Transform m_eye;
    protected ZNetView m_nview;
    protected Vector3 m_lookDir = Vector3.forward;
    bool m_tamed, m_groundContact;
    float m_fallSpeed;
    Rigidbody m_body;
    Vector3 m_moveDir;
    Rigidbody m_lastGroundBody;
    Collider m_lastGroundCollider;
    Vector3 m_lastGroundNormal = Vector3.up;
    float m_groundForceTimer;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_eye == null) m_eye = transform.Find("EyePos");
        m_lookDir = transform.forward;
    }
    protected virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public bool IsDead() => m_health <= 0f;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("tamed", m_tamed) : m_tamed;
    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed);
    }
    public float GetRadius() { var c = GetComponent<CapsuleCollider>(); return c != null ? c.radius : 0.5f; }
    public bool IsOnGround() => m_groundContact;
    /// <summary>Nothing in the stand-in makes a character dodge.</summary>
    public bool InDodge() => false;
    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + transform.up * 1.6f;
    public Vector3 GetCenterPoint() { var c = GetComponent<Collider>(); return c != null ? c.bounds.center : transform.position + Vector3.up; }
    public void SetLookDir(Vector3 dir)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        m_lookDir = dir.normalized;
        Vector3 flat = Vector3.ProjectOnPlane(dir, Vector3.up);
        if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat.normalized);
    }
    /// <summary>Walking direction (world space); zero stands still.</summary>
    public virtual void SetMoveDir(Vector3 dir) => m_moveDir = Vector3.ProjectOnPlane(dir, Vector3.up);
    public virtual bool IsAttached() => false;
    /// <summary>Only a player has a screen to show messages on.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // Walking: the owner moves its own body; it keeps contact with the ground below and rides along with a moving ground body.
    protected virtual void FixedUpdate()
    {
        // The stub moves the transform directly, with its own gravity (9.81 per second, capped at
        // 50) and a downward raycast for the ground. The game's Character moves through its
        // Rigidbody and the physics engine instead.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsAttached() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        Vector3 targetVel = Vector3.ClampMagnitude(m_moveDir, 1f) * m_runSpeed;
        Vector3 vel = targetVel;
        ApplyGroundForce(ref vel, targetVel);
        if (m_groundContact) m_fallSpeed = 0f; else { m_fallSpeed = Mathf.Min(m_fallSpeed + 9.81f * dt, 50f); vel.y = -m_fallSpeed; }
        transform.position += vel * dt;
        ProbeGround(m_groundContact ? 0.35f : m_fallSpeed * dt + 0.05f);
        if (m_body != null) m_body.linearVelocity = vel;
    }

    void ProbeGround(float below)
    {
        RaycastHit[] hits = Physics.RaycastAll(transform.position + Vector3.up * 0.6f, Vector3.down, 0.6f + below, ~0, QueryTriggerInteraction.Ignore);
        m_groundContact = NearestHit(hits, hits.Length, out RaycastHit best);
        if (!m_groundContact) return;
        Rigidbody body = best.collider.attachedRigidbody;
        if (body != m_lastGroundBody) m_groundForceTimer = 0.2f;
        m_lastGroundBody = body; m_lastGroundCollider = best.collider; m_lastGroundNormal = best.normal;
        transform.position = new Vector3(transform.position.x, best.point.y, transform.position.z);
    }

    /// <summary>The nearest of the first <paramref name="count"/> hits that is not part of this character and passes the filter.</summary>
    protected bool NearestHit(RaycastHit[] hits, int count, out RaycastHit best, System.Func<Collider, bool> filter = null)
    {
        best = default; bool found = false;
        for (int i = 0; i < count; i++)
        {
            Collider c = hits[i].collider;
            if (c != null && !c.transform.IsChildOf(transform) && (filter == null || filter(c)) && (!found || hits[i].distance < best.distance)) { best = hits[i]; found = true; }
        }
        return found;
    }

    // Standing on a moving body (a wagon) carries the character along with it. (Patched methods are kept out of line so patches take.)
    [MethodImpl(MethodImplOptions.NoInlining)] void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        if (m_groundForceTimer > 0f) m_groundForceTimer -= Time.fixedDeltaTime;
        if (!m_groundContact || m_lastGroundBody == null || m_lastGroundCollider == null) return;
        Vector3 carry = m_lastGroundBody.GetPointVelocity(transform.position);
        vel += new Vector3(carry.x, 0f, carry.z);
    }
}

public partial class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public float m_maxInteractDistance = 3.5f;
    public float m_maxCarryWeight = 300f;
    /// <summary>How far ahead of the player a piece is placed (stands in for aiming with the mouse).</summary>
    public float m_placeDistance = 6f;
    readonly RaycastHit[] m_raycastHoverHits = new RaycastHit[64];
    GameObject m_hovering;
    Character m_hoveringCreature;
    bool m_attached, m_attachedToBed, m_sleeping;
    Transform m_attachPoint;
    Vector3 m_detachOffset;
    string m_attachAnimation = "";
    readonly List<Collider> m_attachColliders = new List<Collider>();
    PieceTable m_buildPieces;
    GameObject m_placementGhost;
    float m_coverPercentage;
    bool m_underRoof;
    float m_updateCoverTimer = 2f;
    int m_comfortLevel = 1;
    float m_envTimer = 2f;
    readonly SEMan m_seman = new SEMan();

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; if (m_placementGhost) Destroy(m_placementGhost); }
    public void SetLocalPlayer() => m_localPlayer = this;
    public static List<Player> GetAllPlayers() => s_players;
    /// <summary>The player ID a container's privacy checks against.</summary>
    public long GetPlayerID() => GetZDOID().UserID;

    void Update()
    {
        if (this != m_localPlayer) return;
        float dt = Time.deltaTime;
        UpdateHover();
        UpdateCover(dt);
        UpdateEnvironment(dt);
        UpdatePlacementGhost();
    }

    void LateUpdate() { if (m_attached) FollowAttachPoint(); }

    // ---- hover and interaction ----
    public void UpdateHover() => FindHoverObject(out m_hovering, out m_hoveringCreature);
    public GameObject GetHoverObject() => m_hovering;

    /// <summary>Looks from the eye along the look direction; the nearest hit that is not the player itself is what the player looks at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null; hoverCreature = null;
        Vector3 eye = GetEyePoint();
        // The stub casts from the eye against every layer, out to 50 m. The game casts from the
        // game camera against an interaction layer mask.
        int count = Physics.RaycastNonAlloc(eye, m_lookDir, m_raycastHoverHits, 50f, ~0);
        if (!NearestHit(m_raycastHoverHits, count, out RaycastHit first)) return;
        Rigidbody body = first.collider.attachedRigidbody;
        hoverCreature = body != null ? body.GetComponent<Character>() : first.collider.GetComponentInParent<Character>();
        if (Vector3.Distance(eye, first.point) > m_maxInteractDistance) return;
        GameObject own = first.collider.gameObject;
        hover = own.GetComponent<Hoverable>() != null || own.GetComponent<Interactable>() != null || body == null ? own : body.gameObject;
    }

    /// <summary>The text shown for what the player looks at: the first Hoverable up the parent chain.</summary>
    public string GetHoverText()
    {
        Hoverable h = m_hovering != null ? m_hovering.GetComponentInParent<Hoverable>() : null;
        return h != null ? h.GetHoverText() : "";
    }

    /// <summary>
    /// Every call is handed straight to the Interactable. The game's Player also refuses while
    /// attacking or dodging, and rate-limits repeated calls while the key is held.
    /// </summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead()) return false;
        Interactable target = go.GetComponentInParent<Interactable>();
        return target != null && target.Interact(this, hold, alt);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this != m_localPlayer) return;
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
        else MessageHud.Print(msg, amount);
    }

    // ---- attaching (seats, beds) ----
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraRot = null)
    {
        if (m_attached) AttachStop();
        m_attached = true; m_attachPoint = attachPoint; m_detachOffset = detachOffset; m_attachAnimation = attachAnimation; m_attachedToBed = isBed;
        SetMoveDir(Vector3.zero);
        if (colliderRoot != null)
            foreach (Collider own in GetComponentsInChildren<Collider>())
                foreach (Collider other in colliderRoot.GetComponentsInChildren<Collider>())
                    if (!Physics.GetIgnoreCollision(own, other)) { Physics.IgnoreCollision(own, other, true); m_attachColliders.Add(own); m_attachColliders.Add(other); }
        FollowAttachPoint();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        Transform point = m_attachPoint;
        m_attached = false; m_attachPoint = null; m_attachedToBed = false; m_sleeping = false;
        for (int i = 0; i + 1 < m_attachColliders.Count; i += 2)
            if (m_attachColliders[i] != null && m_attachColliders[i + 1] != null) Physics.IgnoreCollision(m_attachColliders[i], m_attachColliders[i + 1], false);
        m_attachColliders.Clear();
        if (point != null) transform.position = point.TransformPoint(m_detachOffset);
        Vector3 facing = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (facing.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(facing.normalized);
    }

    void FollowAttachPoint()
    {
        if (m_attachPoint == null) { AttachStop(); return; }
        transform.position = m_attachPoint.position; transform.rotation = m_attachPoint.rotation;
        var body = GetComponent<Rigidbody>();
        if (body != null) body.linearVelocity = Vector3.zero;
    }

    public override bool IsAttached() => m_attached;
    public Transform GetAttachPoint() => m_attachPoint;
    public bool InBed() => m_attached && m_attachedToBed;
    public bool IsSleeping() => m_sleeping;
    public void SetSleeping(bool sleep) => m_sleeping = sleep && InBed();
    /// <summary>Walking gets the player up from a seat or bed.</summary>
    public override void SetMoveDir(Vector3 dir)
    {
        if (m_attached && dir.sqrMagnitude > 0.01f && !m_sleeping) AttachStop();
        base.SetMoveDir(dir);
    }

    // ---- carrying ----
    public bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public SEMan GetSEMan() => m_seman;

    /// <summary>An enemy (an untamed creature of a hostile faction) within 20 m senses the player.</summary>
    public bool IsSensed() => Character.GetAllCharacters().Any(c => c != null && c != this && !(c is Player) && !c.IsDead() && !c.IsTamed()
        && c.m_faction != Faction.Players && c.m_faction != Faction.AnimalsVeg && Vector3.Distance(c.transform.position, transform.position) < 20f);

    // ---- cover, shelter, comfort, wetness ----
    [MethodImpl(MethodImplOptions.NoInlining)] void UpdateCover(float dt)
    {
        m_updateCoverTimer += dt;
        if (m_updateCoverTimer < 1f) return;
        m_updateCoverTimer = 0f;
        Cover.GetCoverForPoint(GetCenterPoint(), out m_coverPercentage, out m_underRoof, 0.5f);
    }
    public float GetCoverPercentage() => m_coverPercentage;
    public bool IsUnderRoof() => m_underRoof;
    public bool InShelter() => m_coverPercentage >= 0.8f && m_underRoof;
    public int GetComfortLevel() => m_comfortLevel;

    void UpdateEnvironment(float dt)
    {
        m_seman.Update(dt);
        m_envTimer += dt;
        if (m_envTimer < 1f) return;
        m_envTimer = 0f;
        m_comfortLevel = SE_Rested.CalculateComfortLevel(InShelter(), transform.position);
        if (Floating.GetLiquidLevel(GetCenterPoint(), 1f, LiquidType.Water) > transform.position.y + 0.5f) m_seman.AddStatusEffect("Wet", 120f);
    }

    // ---- building ----
    /// <summary>Takes up a build tool's piece table (null puts it away and removes the placement ghost).</summary>
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        if (buildPieces == null && m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
    }
    public void SetSelectedPiece(Piece piece)
    {
        if (m_buildPieces == null || !m_buildPieces.SetSelected(piece)) return;
        SetupPlacementGhost();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] void SetupPlacementGhost()
    {
        if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
        Piece selected = m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;
        if (selected == null) return;
        GameObject prefab = selected.gameObject;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate<GameObject>(prefab);
        ZNetView.m_forceDisableInit = false;
        m_placementGhost.name = prefab.name;
        foreach (Collider c in m_placementGhost.GetComponentsInChildren<Collider>(true)) c.enabled = false;
        foreach (Rigidbody b in m_placementGhost.GetComponentsInChildren<Rigidbody>(true)) b.isKinematic = true;
        UpdatePlacementGhost();
    }

    void UpdatePlacementGhost()
    {
        if (m_placementGhost == null) return;
        PlacementPose(out Vector3 position, out Quaternion rotation);
        m_placementGhost.transform.SetPositionAndRotation(position, rotation);
    }

    // The ground m_placeDistance ahead of the player, the piece turned the way the player faces.
    void PlacementPose(out Vector3 position, out Quaternion rotation)
    {
        Vector3 ahead = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (ahead.sqrMagnitude < 1e-4f) ahead = Vector3.forward;
        ahead.Normalize();
        position = transform.position + ahead * m_placeDistance;
        rotation = Quaternion.LookRotation(ahead);
        RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * 10f, Vector3.down, 30f, ~0, QueryTriggerInteraction.Ignore);
        if (NearestHit(hits, hits.Length, out RaycastHit ground, c => c.attachedRigidbody == null)) position.y = ground.point.y;
    }

    /// <summary>Places the piece where its ghost stands (or ahead of the player) if the inventory holds its requirements, and uses them up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public bool PlacePiece(Piece piece)
    {
        if (piece == null) return false;
        if (!HaveRequirements(piece))
        {
            string missing = string.Join(", ", piece.m_resources.Where(r => r.m_resItem != null && m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)
                .Select(r => r.m_resItem.m_itemData.m_shared.m_name + " " + m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) + "/" + r.m_amount));
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement: " + missing);
            return false;
        }
        Vector3 position; Quaternion rotation;
        if (m_placementGhost != null) { position = m_placementGhost.transform.position; rotation = m_placementGhost.transform.rotation; }
        else PlacementPose(out position, out rotation);
        GameObject prefab = piece.gameObject;
        GameObject placed = UnityEngine.Object.Instantiate<GameObject>(prefab, position, rotation);
        ConsumeResources(piece.m_resources);
        return placed != null;
    }

    /// <summary>
    /// The stub only compares inventory counts. The game's HaveRequirements also takes a
    /// requirement mode and checks that the piece's crafting station is in range, so
    /// m_craftingStation has no effect here.
    /// </summary>
    public bool HaveRequirements(Piece piece) =>
        piece.m_resources == null || piece.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        if (requirements == null) return;
        foreach (Piece.Requirement r in requirements)
            if (r.m_resItem != null && r.m_amount > 0) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
    }
}
