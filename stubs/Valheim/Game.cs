// Stand-in for Valheim's game classes (assembly_valheim, global namespace): characters and the
// player, the cart (Vagon), containers and inventories, items, pieces, the HUD and GUIs.
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour {}
public partial class Humanoid : Character {}
public partial class Player : Humanoid { public void PlacePiece(Piece piece) {} public static GameObject FindHoverObject(out GameObject hover) { hover = null; return null; } }
public partial class Container : MonoBehaviour { public bool Interact(Humanoid character, bool hold, bool alt) => false; public bool CheckAccess(long playerID) => false; public void SetInUse(bool inUse) {} public bool IsInUse() => false; public void StackAll() {} public bool TakeAll(Humanoid character) => false; }
public partial class CraftingStation : MonoBehaviour {}
public partial class Heightmap : MonoBehaviour { public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 } }
public interface Hoverable {}
public interface Interactable {}
public partial class Hud : MonoBehaviour { public void SetupPieceInfo(Piece piece) {} }
public partial class ImpactEffect : MonoBehaviour {}
public partial class InventoryGui : MonoBehaviour {}
public partial class ItemDrop : MonoBehaviour { public partial class ItemData {} }
public partial class MapTable : MonoBehaviour {}
public partial class ObjectDB : MonoBehaviour { public void Awake() {} public void CopyOtherDB(ObjectDB other) {} }
public partial class Piece : MonoBehaviour {}
public partial class PieceTable : MonoBehaviour {}
public partial class SE_Rested {}
public partial class Switch : MonoBehaviour {}
public partial class Vagon : MonoBehaviour { public void SetMass(float mass) {} public bool Interact(Humanoid character, bool hold, bool alt) => false; public void Detach() {} }
public partial class WearNTear : MonoBehaviour {}
public partial class ZoneSystem : MonoBehaviour { public partial class ZoneLocation {} }
