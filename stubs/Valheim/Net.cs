// Stand-in for Valheim's network layer (assembly_valheim): ZDOs, ZNetView, ZNetScene, ZPackage,
// peers, RPCs and the world save. Written from what LoxWagon calls.
using System.Collections.Generic;
using UnityEngine;

public partial struct ZDOID {}
public partial class ZDO {}
public partial class ZPackage {}
public partial class ZNetView : MonoBehaviour {}
public partial class ZSyncTransform : MonoBehaviour {}
public partial class ZNetScene : MonoBehaviour { public void Awake() {} public GameObject CreateObject(ZDO zdo) => null; }
