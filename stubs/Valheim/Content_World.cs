// Stand-in for Valheim's world start (assembly_valheim): wakes the game's singletons with the placeholder content,
// lays flat ground and spawns the local player, a tamed lox and a wild lox through network instantiation.
using System;
using System.Linq;
using UnityEngine;

public static partial class WorldStart
{
    /// <summary>The object that carries the game's singletons.</summary>
    public static GameObject Main { get; private set; }
    public static GameObject Ground { get; private set; }

    /// <summary>Adds a component to a fresh inactive object, lets <paramref name="setup"/> fill it, then wakes it.</summary>
    static T Wake<T>(string name, Action<T> setup = null) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        T c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.transform.SetParent(Main.transform, false);
        go.SetActive(true);
        return c;
    }

    public static void Boot()
    {
        Content.Build();
        Main = new GameObject("_GameMain");
        UnityEngine.Object.DontDestroyOnLoad(Main);
        _ = ZNet.instance;
        // Hildir's camp is a location loaded on demand; zones and the item database exist before ZNetScene wakes,
        // because the mod builds and registers its wagons in ZNetScene.Awake.
        Wake<ZoneSystem>("_ZoneSystem", z => z.m_locations.Add(new ZoneSystem.ZoneLocation { m_name = "Hildir_camp", m_prefabName = "Hildir_camp", m_prefab = new SoftReference<GameObject>(Content.BuildHildirCamp) }));
        Wake<ObjectDB>("_ObjectDB", db => db.m_items = Content.Items.ToList());
        Wake<ZNetScene>("_ZNetScene", scene => scene.m_prefabs = Content.NetworkPrefabs.ToList());
        Wake<Game>("_Game");
        Wake<MaterialMan>("_MaterialMan");
        Wake<EnvMan>("_EnvMan");
        Wake<Hud>("_Hud");
        Wake<InventoryGui>("_InventoryGui");
        Wake<MessageHud>("_MessageHud");
        Wake<Minimap>("_Minimap");

        Ground = new GameObject("Terrain") { layer = Content.LayerTerrain };
        var box = Ground.AddComponent<BoxCollider>(); box.center = new Vector3(0, -.5f, 0); box.size = new Vector3(4000, 1, 4000);
        Ground.AddComponent<Heightmap>();

        Spawn("Player", Vector3.zero, Quaternion.identity).GetComponent<Player>().SetLocalPlayer();
        Spawn("Lox", new Vector3(4, 0, 0), Quaternion.Euler(0, -90, 0)).GetComponent<Tameable>().Tame();
        Spawn("Lox", new Vector3(-30, 0, 0), Quaternion.Euler(0, 90, 0));
    }

    /// <summary>Creates a ZDO for the named network prefab at the pose and lets ZNetScene.CreateObject instantiate it,
    /// as the game does for objects that arrive from the network or a save.</summary>
    public static GameObject Spawn(string prefabName, Vector3 pos, Quaternion rot)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (prefab == null) throw new ArgumentException("No network prefab named " + prefabName);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(pos, prefabName.GetStableHashCode());
        zdo.SetRotation(rot);
        zdo.m_persistent = prefab.GetComponent<ZNetView>().m_persistent;
        return ZNetScene.instance.CreateObject(zdo);
    }
}
