/*
 * Stores the wagon's cover flag and chosen banner prefab name in its ZDO and mirrors them onto
 * child objects. A player calls Change, which sends an RPC; only the ZDO owner applies it, and
 * only after a rate limit and checks that the sender owns a living player within reach of the
 * matching control. Update calls Apply every frame, and Apply toggles objects only when a value
 * changes. BuildBanners creates one hidden visual per banner prefab plus a selector hotspot.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HaldorWagonMod {
    /// <summary>Owner-settable native banner/ash-cover state with observable server ZDO persistence.</summary>
    public sealed class NomadCustomization : MonoBehaviour {
        /// <summary>
        /// BannerIds, BannerNames and Banners are parallel arrays indexed together.
        /// </summary>
        public GameObject Cover; public GameObject Extension; public GameObject[] Banners; public string[] BannerIds; public string[] BannerNames;
        public Transform BannerControl; public Transform CoverControl;
        private ZNetView net; private float nextChange; private const string Rpc = "lw_nomad_customize";
        private bool? lastCover; private string lastBanner;
        private static readonly int CoverKey = StringExtensionMethods.GetStableHashCode("lw_nomad_cover");
        private static readonly int BannerKey = StringExtensionMethods.GetStableHashCode("lw_nomad_banner");
        /// <summary>
        /// Without a valid view, or with the key unset, the cover counts as on.
        /// </summary>
        public bool CoverOn { get { return net == null || !net.IsValid() || net.GetZDO().GetBool(CoverKey, true); } }
        public string BannerId { get { return (net != null && net.IsValid()) ? net.GetZDO().GetString(BannerKey, "") : ""; } }
        /// <summary>
        /// Any id not in the list, including the empty "no banner" id, reads as "None".
        /// </summary>
        public string BannerName { get { int i = BannerIds == null ? -1 : Array.IndexOf(BannerIds, BannerId); return i < 0 ? "None" : BannerNames[i]; } }
        private void Awake() { net = GetComponent<ZNetView>(); if (net != null && net.IsValid()) net.Register<ZDOID, int>(Rpc, OnChange); Apply(); }
        /// <summary>
        /// Kind 1 cycles the banner, kind 0 toggles the cover.
        /// </summary>
        public void Change(Player player, bool banner) { if (player != null && net != null && net.IsValid()) net.InvokeRPC(Rpc, player.GetZDOID(), banner ? 1 : 0); }
        private void OnChange(long sender, ZDOID id, int kind) {
            // Only the owner writes the ZDO; requests within 0.25 s of the last change, or with an
            // unknown kind, are dropped.
            if (net == null || !net.IsValid() || !net.IsOwner() || Time.time < nextChange || (kind != 0 && kind != 1)) return;
            GameObject instance = ZNetScene.instance.FindInstance(id);
            Player player = instance != null ? instance.GetComponent<Player>() : null;
            ZNetView playerNet = instance != null ? instance.GetComponent<ZNetView>() : null;
            Transform control = kind == 1 ? BannerControl : CoverControl;
            // The player's ZDO owner must be the RPC sender, so a client can act only through its
            // own character.
            if (player == null || player.IsDead() || playerNet == null || !playerNet.IsValid() || playerNet.GetZDO().GetOwner() != sender || !WagonInteraction.Within(control, player, 0.25f)) return;
            nextChange = Time.time + .25f;
            // Cycling with ids [A, B]: "" gives index −1, next 0, so A; A becomes B; B gives next
            // 2, past the end, so "".
            if (kind == 0) net.GetZDO().Set(CoverKey, !CoverOn);
            else if (BannerIds != null) { int next = Array.IndexOf(BannerIds, BannerId) + 1; net.GetZDO().Set(BannerKey, next < BannerIds.Length ? BannerIds[next] : ""); }
            Apply();
        }
        private void Update() { Apply(); }
        private void Apply() {
            // lastCover starts null, so the first Apply always sets the cover.
            if (Cover != null && lastCover != CoverOn) { lastCover = CoverOn; Cover.SetActive(CoverOn); }
            // lastBanner starts null, so the first Apply always sets the banner, even when the id
            // is empty.
            string id = BannerId; if (lastBanner == id) return; lastBanner = id;
            int select = BannerIds == null ? -1 : Array.IndexOf(BannerIds, id);
            if (Extension != null) Extension.SetActive(select >= 0);
            if (Banners != null) for (int i = 0; i < Banners.Length; i++) if (Banners[i] != null) Banners[i].SetActive(i == select);
        }
        internal void BuildBanners(GameObject wagon, ExpeditionGeometry g, Transform extension, Vector3 anchor, Vector3 top, Vector3 size) {
            Extension = extension.gameObject;
            List<string> ids = new List<string>(); List<string> names = new List<string>(); List<GameObject> visuals = new List<GameObject>();
            // Sorting by prefab name fixes the order in which banners cycle.
            IEnumerable<GameObject> candidates = (ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : new List<GameObject>()).Where(x => x.name.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(x => x.name);
            foreach (GameObject banner in candidates) {
                // Banners that fail to build are skipped before anything is added, so the three
                // lists stay aligned.
                string reason; GameObject visual = NomadBanner.Build(extension, banner, top, size, out reason); if (visual == null) { HaldorWagonPlugin.Log.LogWarning("Nomad banner unavailable: " + banner.name + ": " + reason); continue; }
                visual.SetActive(false); visuals.Add(visual); ids.Add(banner.name); Piece piece = banner.GetComponent<Piece>(); names.Add(piece != null ? piece.m_name : banner.name);
            }
            // The extension stays hidden until a banner is selected.
            Banners = visuals.ToArray(); BannerIds = ids.ToArray(); BannerNames = names.ToArray(); Extension.SetActive(false);
            if (Banners.Length == 0) HaldorWagonPlugin.Log.LogWarning("Nomad: no native banner cloth donors were found; selector remains None.");
            ExpeditionUse selector = ExpeditionUse.Make(wagon, "BannerSelector", anchor, new Vector3(.34f, .36f, .4f), ExpeditionUse.Action.Banner);
            BannerControl = selector.transform;
        }
    }
}
