/*
 * Sends hover text and interaction on a wagon part to a parent WagonRecovery while the wagon is
 * overturned, else to the Container if set, else to the Vagon. WagonInventoryRange checks distance
 * before cargo is shown or opened.
 */
using UnityEngine;

namespace HaldorWagonMod;

public sealed class WagonHotspot : MonoBehaviour, Hoverable, Interactable
{
    public Container Storage;
    public Vagon Cart;

    public string GetHoverName()
    {
        if (Storage != null)
        {
            return Storage.GetHoverName();
        }

        return Cart != null ? Cart.m_name : "Wagon";
    }

    public string GetHoverText()
    {
        WagonRecovery recovery = GetComponentInParent<WagonRecovery>();
        if (recovery != null && recovery.IsOverturned)
        {
            return recovery.GetHoverText();
        }

        if (Storage == null)
        {
            return Cart.GetHoverText();
        }

        if (!WagonInventoryRange.CanAccess(Storage, Player.m_localPlayer))
        {
            return GetHoverName() + "\nMove closer to open cargo";
        }

        return Storage.GetHoverText();
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        WagonRecovery recovery = GetComponentInParent<WagonRecovery>();
        // While overturned, only the alt press goes to recovery; a plain press falls through to
        // the cargo or cart.
        if (recovery != null && recovery.IsOverturned && alt)
        {
            return recovery.Interact(user, hold, alt);
        }

        if (Storage != null && !WagonInventoryRange.CanAccess(Storage, user))
        {
            user.Message(MessageHud.MessageType.Center, "Move closer to open cargo.");
            // Returning true counts the press as handled, so nothing opens out of range.
            return true;
        }

        if (Storage == null)
        {
            return Cart.Interact(user, hold, alt);
        }

        return Storage.Interact(user, hold, alt);
    }

    /// <summary>
    /// Returning false leaves any item use on the hotspot unhandled.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
