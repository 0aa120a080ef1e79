/*
 * Turns a wagon into a camp: it keeps a shared set of enabled camps, tests whether a point lies
 * inside the cabin, and runs a bed request over the network. The client checks BedError locally
 * and sends a request to the wagon's owner. The owner re-checks range, occupancy and a short
 * reservation, then replies, and the client checks once more before attaching to the bed anchor.
 * Two Harmony patches read the Active set: one raises rest comfort inside any cabin, and the other
 * reports full roof cover for players inside a covered cabin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod
{
  public sealed class ExpeditionCamp : MonoBehaviour
  {
    private const string BedRequest = "lw_expedition_bed", BedReply = "lw_expedition_bed_reply";
    /// <summary>
    /// Shared by every instance and kept in step with OnEnable, OnDisable and OnDestroy, so
    /// disabled camps are skipped by Shelters and both patches.
    /// </summary>
    internal static readonly HashSet<ExpeditionCamp> Active = new HashSet<ExpeditionCamp>();
    /// <summary>
    /// nextRequest limits requests to one per second, and pendingReplyUntil opens a 5-second window
    /// for accepting a reply. reservedUntil is only written on the owner.
    /// </summary>
    private ZNetView net; private float reservedUntil, nextRequest, pendingReplyUntil;
    private ZDOID reservedFor;
    private bool requestedSleep;
    private ExpeditionUse bed;

    private void OnEnable() { Active.Add(this); }
    private void OnDisable() { Active.Remove(this); }
    private void OnDestroy() { Active.Remove(this); }

    private void Awake()
    {
      net = GetComponent<ZNetView>();
      if (net == null || !net.IsValid()) return;
      // Takes the first Bed-kind use point, including inactive children; with none, RequestBed and
      // OnBedRequest do nothing.
      bed = GetComponentsInChildren<ExpeditionUse>(true).FirstOrDefault(x => x.Kind == ExpeditionUse.Action.Bed);
      // RPCs are registered only if the view is valid during Awake; otherwise requests and replies
      // never reach this camp.
      net.Register<ZDOID, bool>(BedRequest, OnBedRequest);
      net.Register<bool>(BedReply, OnBedReply);
    }

    internal bool Contains(Vector3 point)
    {
      // A wagon whose local up has y below .5 (tilted past about 60 degrees) has no interior at
      // all.
      if (!isActiveAndEnabled || net == null || !net.IsValid() || transform.up.y < .5f)
        return false;
      var p = transform.InverseTransformPoint(point);
      // The cabin is a local-space box: half-width 1.48, z from Front to 3.24, and y from 2.18 up
      // to 0.08 below the roof height at that x. For example, local (0, 2.5, 1) counts only if
      // Front is at most 1 and Roof(0) exceeds 2.58.
      return Mathf.Abs(p.x) <= 1.48f && p.z >= ExpeditionStructure.Front && p.z <= 3.24f && p.y >= 2.18f && p.y < ExpeditionStructure.Roof(p.x) - .08f;
    }

    /// <summary>
    /// With no customization component, the cover counts as on.
    /// </summary>
    internal bool HasCover { get { var c = GetComponent<NomadCustomization>(); return c == null || c.CoverOn; } }

    internal static bool Shelters(Player player)
    {
      return player != null && Active.Any(c => c != null && c.HasCover && c.Contains(player.transform.position));
    }

    internal bool Parked()
    {
      var wagon = GetComponent<Vagon>(); var loxController = GetComponent<LoxWagonController>();
      var body = GetComponent<Rigidbody>();
      // Both squared speeds below .09 means linear and angular speed under 0.3, on top of being
      // unhitched, with no hitch target, and nearly level (up.y over .8).
      return wagon != null && !wagon.IsAttached() && loxController != null &&
        loxController.HitchTarget == ZDOID.None && transform.up.y > .8f && body != null &&
        body.linearVelocity.sqrMagnitude < .09f && body.angularVelocity.sqrMagnitude < .09f;
    }

    internal bool CanRideInside() { return transform.up.y > .65f && GetComponent<Rigidbody>() != null; }

    internal void RequestBed(Player player, bool sleep)
    {
      if (net == null || !net.IsValid() || bed == null || Time.time < nextRequest) return;
      var reason = BedError(player, sleep);
      if (reason != null) { player.Message(MessageHud.MessageType.Center, reason); return; }
      // These are set only after local checks pass; requestedSleep keeps the mode so OnBedReply
      // re-checks the same case.
      nextRequest = Time.time + 1; pendingReplyUntil = Time.time + 5; requestedSleep = sleep;
      net.InvokeRPC(BedRequest, player.GetZDOID(), sleep);
    }

    private string BedError(Player p, bool sleep)
    {
      if (p == null || p.IsDead() || p.IsAttached() || p.IsEncumbered()) return "$msg_blocked";
      if (!CanRideInside()) return "The wagon must be upright to use the bed.";
      // Lying down (sleep false) skips this and every sleep-only check below the Contains test.
      if (sleep && !Parked()) return "Stop and unhitch the wagon before sleeping. Use alternate place + Use to lie down while hitched.";
      if (!WagonInteraction.Within(bed, p, .25f)) return "Move closer to the bed.";
      if (!Contains(bed.Anchor.position)) return "$msg_bedneedroof";
      if (!sleep) return null;
      // With the fur cover on, the cabin counts as fully roofed; otherwise the game's cover test
      // needs a roof and at least 80% cover.
      if (!HasCover)
      {
        float percentage;
        bool underRoof;
        Cover.GetCoverForPoint(bed.Anchor.position, out percentage, out underRoof, .5f);
        if (!underRoof) return "$msg_bedneedroof";
        if (percentage < .8f) return "$msg_bedtooexposed";
      }
      if (!EnvMan.CanSleep()) return "$msg_cantsleep";
      if (p.IsSensed()) return "$msg_bedenemiesnearby";
      if (!EffectArea.IsPointInsideArea(bed.Anchor.position, EffectArea.Type.Heat)) return "$msg_bednofire";
      if (p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) return "$msg_bedwet";
      return null;
    }

    private void OnBedRequest(long sender, ZDOID playerId, bool sleep)
    {
      // Only the owner of the wagon's view decides; other peers ignore the request.
      if (!net.IsValid() || !net.IsOwner() || bed == null) return;
      var obj = ZNetScene.instance.FindInstance(playerId);
      var p = obj != null ? obj.GetComponent<Player>() : null;
      var playerView = obj != null ? obj.GetComponent<ZNetView>() : null;
      // The sender must own the player's ZDO, so a peer cannot ask on another player's behalf.
      // Returning here sends no reply, and the client's window simply lapses.
      if (p == null || p.IsDead() || playerView == null || !playerView.IsValid() || playerView.GetZDO().GetOwner() != sender ||
        !WagonInteraction.Within(bed, p, .25f)) return;
      // The bed counts as occupied while any attached player is within 0.5 of the anchor.
      bool occupied = Player.GetAllPlayers().Any(x => x != null && x.IsAttached() && Vector3.Distance(x.transform.position, bed.Anchor.position) < .5f);
      // A reservation lasts 3 seconds and blocks other players, but the same player may renew it.
      bool allowed = BedError(p, sleep) == null && !occupied && (Time.time >= reservedUntil || reservedFor == playerId);
      if (allowed) { reservedFor = playerId; reservedUntil = Time.time + 3; }
      net.InvokeRPC(sender, BedReply, allowed);
    }

    private void OnBedReply(long sender, bool allowed)
    {
      // Replies from anyone but the current owner, or after the 5-second window, are dropped.
      if (!net.IsValid() || sender != net.GetZDO().GetOwner() || pendingReplyUntil < Time.time) return;
      pendingReplyUntil = -1; var player = Player.m_localPlayer;
      if (player == null) return;
      // State may have changed while waiting, so a fresh local reason takes precedence over the
      // generic occupied message.
      var reason = BedError(player, requestedSleep);
      if (!allowed || reason != null)
        player.Message(MessageHud.MessageType.Center, reason ?? "Bed is occupied.");
      else
      {
        player.AttachStart(bed.Anchor, gameObject, true, requestedSleep, false, "attach_bed",
          new Vector3(-.9f, -.65f, -.12f));
        HaldorWagonPlugin.Log.LogDebug("Expedition bed used; sleep=" + requestedSleep + " wagon=" + net.GetZDO().m_uid); }
    }

    private void Update()
    {
      var player = Player.m_localPlayer;
      // Detaches the local player from this bed when the wagon tilts below the ride threshold,
      // unless they are asleep.
      if (player != null && bed != null && player.IsAttached() && player.GetAttachPoint() == bed.Anchor && !CanRideInside() && !player.IsSleeping())
        player.AttachStop();
    }

    [HarmonyPatch(typeof(SE_Rested), "CalculateComfortLevel", new[] { typeof(bool), typeof(Vector3) })]
    private static class CabinComfort
    {
      // __1 is the position argument; inside any active cabin, whether covered or not, comfort is
      // raised to at least 5.
      private static void Postfix(Vector3 __1, ref int __result)
      {
        if (Active.Any(c => c != null && c.Contains(__1))) __result = Mathf.Max(5, __result);
      }
    }

    [HarmonyPatch(typeof(Player), "UpdateCover")]
    private static class ShelterInsideCoveredCabin
    {
      /// <summary>
      /// Players whose cover this patch overrode on an earlier call.
      /// </summary>
      private static readonly HashSet<Player> Supplied = new HashSet<Player>();
      /// <summary>
      /// Returning false skips the game's own cover calculation while the player is sheltered.
      /// </summary>
      private static bool Prefix(Player __instance, ref float ___m_coverPercentage, ref bool ___m_underRoof, ref float ___m_updateCoverTimer)
      {
        Supplied.RemoveWhere(p => p == null);
        if (Shelters(__instance))
        {
          ___m_coverPercentage = 1;
          ___m_underRoof = true;
          ___m_updateCoverTimer = 0;
          Supplied.Add(__instance);
          return false;
        }
        // Only players this patch supplied get the timer set to 2 as they leave; everyone else
        // goes straight to the original method.
        if (Supplied.Remove(__instance)) ___m_updateCoverTimer = 2;
        return true;
      }
    }
  }
}
