// Stand-in for Valheim's game-wide state around the player (assembly_valheim, global namespace): Game (sleeping through
// the night), EnvMan (time of day), Minimap (the explored map and the shared map data of map tables), Tameable,
// SEMan/StatusEffect and SE_Rested (comfort). Written from what LoxWagon calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    float m_sleepTimer;

    void Awake()
    {
        instance = this;
        Physics.queriesHitTriggers = false; // the game's physics settings: queries skip triggers unless they ask for them
    }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => UpdateSleeping(Time.deltaTime);

    // When every player lies in bed at night they fall asleep; a few seconds later it is morning and they wake in bed.
    void UpdateSleeping(float dt)
    {
        List<Player> players = Player.GetAllPlayers().Where(p => p != null).ToList();
        if (players.Count == 0 || !players.All(p => p.InBed()) || (m_sleepTimer == 0f && !EnvMan.CanSleep()))
        {
            m_sleepTimer = 0f;
            foreach (Player p in players) if (p.IsSleeping()) p.SetSleeping(false);
            return;
        }
        m_sleepTimer += dt;
        if (m_sleepTimer > 1f) foreach (Player p in players) p.SetSleeping(true);
        if (m_sleepTimer < 4f) return;
        m_sleepTimer = 0f;
        if (EnvMan.instance != null) EnvMan.instance.SkipToMorning();
        foreach (Player p in players) { p.SetSleeping(false); p.Message(MessageHud.MessageType.Center, "$msg_goodmorning"); }
    }
}

/// <summary>Time of day: a fraction of the day (0 midnight, 0.5 noon); night is before 0.25 and after 0.75.</summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1800f;
    float m_dayFraction = 0.5f;
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() => SetDayFraction(m_dayFraction + Time.deltaTime / m_dayLengthSec);
    public void SetDayFraction(float fraction) => m_dayFraction = ((fraction % 1f) + 1f) % 1f;
    public void SkipToMorning() => m_dayFraction = 0.26f;
    public static bool IsNight() => instance != null && (instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f);
    public static bool CanSleep() => IsNight();
}

/// <summary>The explored map: a grid of m_textureSize squared cells of m_pixelSize metres around the world's centre,
/// explored by the local player and learnt from other players through map tables.</summary>
public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 8f;
    public float m_exploreRadius = 50f;
    bool[] m_explored, m_exploredOthers;

    void Awake() { instance = this; m_explored = new bool[m_textureSize * m_textureSize]; m_exploredOthers = new bool[m_explored.Length]; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { if (Player.m_localPlayer != null) Explore(Player.m_localPlayer.transform.position, m_exploreRadius); }

    int Cell(float v) => Mathf.FloorToInt(v / m_pixelSize) + m_textureSize / 2;
    bool Inside(int x, int y) => x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize;

    /// <summary>Marks the cells within radius of p as explored; true if any was new.</summary>
    public bool Explore(Vector3 p, float radius)
    {
        bool changed = false;
        int cx = Cell(p.x), cy = Cell(p.z), r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if (Inside(x, y) && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r && !m_explored[y * m_textureSize + x]) { m_explored[y * m_textureSize + x] = true; changed = true; }
        return changed;
    }

    /// <summary>A map table's data merged with all this player knows: the size, then one bit per cell.</summary>
    public byte[] GetSharedMapData(byte[] oldMapData)
    {
        bool[] old = Unpack(oldMapData);
        var data = new byte[4 + (m_explored.Length + 7) / 8];
        BitConverter.GetBytes(m_textureSize).CopyTo(data, 0);
        for (int i = 0; i < m_explored.Length; i++)
            if (m_explored[i] || m_exploredOthers[i] || (old != null && old[i])) data[4 + i / 8] |= (byte)(1 << (i % 8));
        return data;
    }
    /// <summary>Learns the cells of a map table's data; true if any was new to this player.</summary>
    public bool AddSharedMapData(byte[] dataArray)
    {
        bool[] cells = Unpack(dataArray);
        if (cells == null) return false;
        bool changed = false;
        for (int i = 0; i < cells.Length; i++)
            if (cells[i] && !m_explored[i] && !m_exploredOthers[i]) { m_exploredOthers[i] = true; changed = true; }
        return changed;
    }
    bool[] Unpack(byte[] data)
    {
        if (data == null || data.Length < 4 || BitConverter.ToInt32(data, 0) != m_textureSize || data.Length < 4 + (m_explored.Length + 7) / 8) return null;
        var cells = new bool[m_explored.Length];
        for (int i = 0; i < cells.Length; i++) cells[i] = (data[4 + i / 8] & (1 << (i % 8))) != 0;
        return cells;
    }
}

/// <summary>A creature that can be tamed; the tame state lives on its Character (and so in its ZDO).</summary>
public partial class Tameable : MonoBehaviour, Hoverable
{
    Character m_character;
    Character Owner => m_character != null ? m_character : (m_character = GetComponent<Character>());
    public bool IsTamed() => Owner != null && Owner.IsTamed();
    public void Tame() { if (Owner != null) Owner.SetTamed(true); }
    public string GetHoverText() => Owner == null ? "" : Localization.instance.Localize(Owner.m_name + (IsTamed() ? " ( $hud_tamed )" : ""));
}

/// <summary>A character's status effects, each by name with a time to live (0 lasts until removed).</summary>
public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.m_name.GetStableHashCode() == nameHash);
    public StatusEffect AddStatusEffect(string name, float ttl)
    {
        StatusEffect se = m_statusEffects.FirstOrDefault(s => s.m_name == name);
        if (se == null) m_statusEffects.Add(se = new StatusEffect { m_name = name });
        se.m_ttl = ttl; se.m_time = 0f;
        return se;
    }
    public void Update(float dt)
    {
        foreach (StatusEffect s in m_statusEffects) s.m_time += dt;
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
}

public partial class StatusEffect
{
    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public bool IsDone() => m_ttl > 0f && m_time >= m_ttl;
}

public partial class SE_Rested : StatusEffect
{
    /// <summary>Comfort: 1, one more in shelter, and in shelter the best comfort piece of each group within 10 m.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        if (!inShelter) return 1;
        return 2 + Piece.GetAllPiecesInRadius(position, 10f).Where(p => p.m_comfort > 0)
            .GroupBy(p => p.m_comfortGroup == Piece.ComfortGroup.None ? Utils.GetPrefabName(p.gameObject) : p.m_comfortGroup.ToString())
            .Sum(g => g.Max(p => p.m_comfort));
    }
}
