// Stand-in for Valheim's world objects (assembly_valheim, global namespace): the cart (Vagon), containers and the inventory GUI, crafting station, map table, wear, biomes, zones.
using System.Collections.Generic;
using UnityEngine;

public partial class Container : MonoBehaviour { public bool Interact(Humanoid character, bool hold, bool alt) => false; public bool CheckAccess(long playerID) => false; public void SetInUse(bool inUse) {} public bool IsInUse() => false; public void StackAll() {} public bool TakeAll(Humanoid character) => false; }
public partial class CraftingStation : MonoBehaviour {}
public partial class Heightmap : MonoBehaviour { public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 } }
public partial class ImpactEffect : MonoBehaviour {}
public partial class InventoryGui : MonoBehaviour {}
public partial class MapTable : MonoBehaviour {}
public partial class Switch : MonoBehaviour {}
public partial class Vagon : MonoBehaviour { public void SetMass(float mass) {} public bool Interact(Humanoid character, bool hold, bool alt) => false; public void Detach() {} }
public partial class WearNTear : MonoBehaviour {}
public partial class ZoneSystem : MonoBehaviour { public partial class ZoneLocation {} }
