/*
 * Ties cart cargo visuals to the cart's inventory. Prepare hides the cart's own load visuals,
 * empties their list and points the cart at the given container. Resolve finds a container from
 * any component on or below a cart. NomadCargoVisuals polls that container every quarter second
 * and, only when the item count changes, toggles stage and herb objects through
 * NomadCargoProgression.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HaldorWagonMod
{
    internal static class NomadStorage
    {
        /// <summary>
        /// Throws when either argument is missing. Load visuals are hidden by disabling their
        /// renderers, including inactive ones, rather than destroyed.
        /// </summary>
        internal static void Prepare(Vagon cart, Container inventory)
        {
            if (cart == null || inventory == null) throw new InvalidOperationException("Nomad requires the original Cart inventory");
            foreach (Vagon.LoadData load in cart.m_loadVis) if (load.m_gameobject != null) foreach (Renderer visual in load.m_gameobject.GetComponentsInChildren<Renderer>(true)) visual.enabled = false;
            cart.m_loadVis = new List<Vagon.LoadData>();
            cart.m_container = inventory;
        }

        internal static Container Resolve(Component origin)
        {
            if (origin == null) return null;
            Vagon cart = origin.GetComponent<Vagon>() ?? origin.GetComponentInParent<Vagon>(true);
            // Prefers the cart's m_container, then any child Container. Without a cart, it falls
            // back to the nearest parent Container.
            return cart == null ? origin.GetComponentInParent<Container>(true) : cart.m_container != null ? cart.m_container : cart.GetComponentInChildren<Container>(true);
        }
    }

    public sealed class NomadCargoVisuals : MonoBehaviour
    {
        public GameObject[] Stages;
        public GameObject[] Herbs;
        public int[] HerbStages;
        private Container container;
        private ZNetView net;
        private float nextCheck;
        /// <summary>
        /// -1 never matches a real count, so the first refresh always applies visibility.
        /// </summary>
        private int last = -1;
        private void Awake() { ResolveStorage(); net = GetComponent<ZNetView>(); }
        private void ResolveStorage() { container = NomadStorage.Resolve(this); }
        /// <summary>
        /// Re-enabling forces visibility to be reapplied on the next Update.
        /// </summary>
        private void OnEnable() { last = -1; nextCheck = 0f; }

        private void Update()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + .25f;
            Refresh();
        }

        internal void Refresh()
        {
            if (net == null) net = GetComponent<ZNetView>();
            if (net == null || !net.IsValid() || Stages == null) return;
            if (container == null) ResolveStorage();
            if (container == null) return;
            Inventory inventory = container.GetInventory();
            if (inventory == null) return;
            // Counts item entries, treating each as one occupied slot.
            int occupied = inventory.GetAllItems().Count;
            if (occupied == last) return; last = occupied;
            for (int i = 0; i < Stages.Length; ++i) if (Stages[i] != null) Stages[i].SetActive(NomadCargoProgression.Visible(i, occupied));
            // HerbStages is read in parallel with Herbs, so each herb uses the threshold of its
            // stage.
            if (Herbs != null && HerbStages != null) for (int i = 0; i < Herbs.Length; ++i) if (Herbs[i] != null) Herbs[i].SetActive(NomadCargoProgression.Visible(HerbStages[i], occupied));
            HaldorWagonPlugin.Log.LogDebug("Nomad cargo visibility: " + occupied + " occupied slots, storage=" + container.name);
        }
    }
}
