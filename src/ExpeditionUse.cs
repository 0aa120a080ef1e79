/*
 * Provides the hoverable, usable trigger volumes on the wagon; each one's Kind selects its hover
 * text and its action. Make builds one as a child object with a trigger box. Hover and Interact
 * both require the player to be in range first, and both defer to WagonRecovery on an overturned
 * wagon (Interact only with alt). Each Kind then goes to its own component, and the bed goes
 * through ExpeditionCamp.RequestBed.
 */
using System;
using UnityEngine;

namespace HaldorWagonMod
{
  public sealed class ExpeditionUse : MonoBehaviour, Hoverable, Interactable
  {
    public enum Action { Storage, Bed, Lantern, Board, Workbench, Banner, Cover }
    public Action Kind;
    public Transform Anchor;

    /// <summary>
    /// Places a child at a local position with a trigger box of the given size; Anchor is left
    /// unset, and Board and Bed rely on it being set.
    /// </summary>
    internal static ExpeditionUse Make(GameObject wagon, string name, Vector3 position, Vector3 size, Action action)
    {
      var o = ExpeditionGeometry.New(wagon.transform, name);
      o.transform.localPosition = position;
      var c = o.AddComponent<BoxCollider>(); c.isTrigger = true; c.size = size;
      var u = o.AddComponent<ExpeditionUse>(); u.Kind = action;
      return u;
    }

    public string GetHoverName()
    {
      // Every enum value has its own name, so "Nomad Wagon" appears only for values outside the
      // enum.
      return Kind == Action.Banner ? "Banner" : Kind == Action.Cover ? "Fur Coverings" : Kind == Action.Storage ? "Chest" : Kind == Action.Workbench ? "Workbench" :
        Kind == Action.Bed ? "Bed" : Kind == Action.Lantern ? "Lantern" : Kind == Action.Board ? "Steps" : "Nomad Wagon";
    }
    public float GetHoverOffset() { return 0; }
    public string GetHoverText()
    {
      // Empty text hides the prompt when the player is out of range.
      if (!WagonInteraction.Within(this, Player.m_localPlayer)) return "";
      var recovery = GetComponentInParent<WagonRecovery>();
      // On an overturned wagon, every use point shows the recovery text instead of its own.
      if (recovery != null && recovery.IsOverturned) return recovery.GetHoverText();
      var ownerStorage = NomadStorage.Resolve(this);
      if (Kind == Action.Storage)
      {
        if (ownerStorage == null) return GetHoverName();
        // Storage that is in range but not accessible shows no prompt.
        if (!WagonInventoryRange.CanAccess(ownerStorage, Player.m_localPlayer)) return "";
        return NomadChest.Hover(ownerStorage);
      }
      if (Kind == Action.Workbench) { var station = GetComponent<CraftingStation>(); return station == null ? "Workbench" : station.GetHoverText(); }
      var customization = GetComponentInParent<NomadCustomization>();
      if (Kind == Action.Banner || Kind == Action.Cover)
      {
        // Localize expands tokens such as $KEY_Use; without a Localization instance, the raw text
        // is returned.
        var text = Kind == Action.Banner ? "Banner: " + (customization != null ? customization.BannerName : "None") + "\n[<color=yellow><b>$KEY_Use</b></color>] Cycle Banner" :
          "Fur Coverings\n[<color=yellow><b>$KEY_Use</b></color>] " + (customization == null || customization.CoverOn ? "Remove Coverings" : "Restore Coverings");
        return Localization.instance == null ? text : Localization.instance.Localize(text);
      }
      var lantern = GetComponentInParent<ExpeditionLantern>();
      // The last branch covers Lantern and any other kind; with no lantern found it shows "Turn
      // Off".
      string verb = Kind == Action.Bed ? "Sleep" : Kind == Action.Board ? "Climb Aboard" :
        lantern == null || lantern.IsOn ? "Turn Off" : "Turn On";
      var hover = GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + verb;
      // The bed has two modes: Use sleeps, while alternate place + Use lies down (sleep false in
      // RequestBed).
      if (Kind == Action.Bed) hover += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Lie Down";
      return Localization.instance == null ? hover : Localization.instance.Localize(hover);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      var player = user as Player;
      // Held input is ignored, so one press triggers one action.
      if (hold || player == null || player.IsDead()) return false;
      if (!WagonInteraction.Within(this, player)) return false;
      var recovery = GetComponentInParent<WagonRecovery>();
      // Only alt reaches recovery; a plain Use on an overturned wagon falls through to the normal
      // action.
      if (recovery != null && recovery.IsOverturned && alt) return recovery.Interact(user, hold, true);
      if (Kind == Action.Storage)
      {
        var inventory = NomadStorage.Resolve(this);
        return inventory != null && WagonInventoryRange.CanAccess(inventory, user) && NomadChest.Open(inventory, user, alt);
      }
      if (Kind == Action.Workbench) { var station = GetComponent<CraftingStation>(); return station != null && station.Interact(user, false, alt); }
      if (Kind == Action.Banner || Kind == Action.Cover)
      {
        var customization = GetComponentInParent<NomadCustomization>();
        if (customization == null) return false;
        // The flag is true for the banner and false for the fur coverings.
        customization.Change(player, Kind == Action.Banner);
        return true;
      }
      var camp = GetComponentInParent<ExpeditionCamp>();
      if (Kind == Action.Board)
      {
        if (Anchor == null || camp == null || player.IsAttached() || player.IsEncumbered()) return false;
        if (!camp.CanRideInside()) { player.Message(MessageHud.MessageType.Center, "The wagon must be upright to climb aboard."); return false; }
        // Moves the player onto the anchor and syncs physics transforms so colliders see the new
        // position at once.
        player.transform.position = Anchor.position; player.transform.rotation = Anchor.rotation;
        player.SetLookDir(Anchor.forward); Physics.SyncTransforms();
        var playerBody = player.GetComponent<Rigidbody>();
        var wagonBody = camp.GetComponent<Rigidbody>();
        // Gives the player the wagon's velocity at the anchor point, so a moving wagon does not
        // slide out from under them.
        if (playerBody != null && wagonBody != null) playerBody.linearVelocity = wagonBody.GetPointVelocity(Anchor.position);
      }
      else if (Kind == Action.Bed)
      {
        if (camp == null) return false;
        // This reports success even when the request is refused or throttled; the outcome arrives
        // later through the reply RPC.
        camp.RequestBed(player, !alt);
      }
      else
      {
        // Any other Kind, including Lantern, toggles the nearest parent lantern and fails if there
        // is none.
        var lantern = GetComponentInParent<ExpeditionLantern>(); if (lantern == null) return false;
        lantern.Toggle(player);
      }
      return true;
    }
  }
}
