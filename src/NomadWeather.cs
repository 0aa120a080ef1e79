/*
 * Keeps every mesh or skinned renderer under the wagon on per-renderer copies of its materials,
 * one "dry" and one "exposed" array, and picks between them each frame. Gather builds the copies
 * and a snow-dusting overlay per surface, and Release restores the original materials and destroys
 * the copies. LateUpdate rebuilds when Refresh has been called, rechecks the biome at most every
 * 0.35 seconds and reads the cover setting. Copies are assigned only when a surface's snow state
 * changes. Snow shader values are then forced to zero through a property block on every renderer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HaldorWagonMod
{
    // Swaps each wagon renderer between dry and snow material copies depending
    // on whether the biome is cold and whether the cover shelters it.
    [DefaultExecutionOrder(10000)]
    public sealed class NomadWeather : MonoBehaviour
    {
        /// <summary>
        /// Original, Dry and Snow are parallel arrays of equal length; Dry and Snow hold null
        /// wherever Original does.
        /// </summary>
        private sealed class Surface
        {
            internal Renderer Renderer;
            internal bool Sheltered;
            internal bool Exempt;
            internal bool Fur;
            /// <summary>
            /// Null until first assigned, so the first LateUpdate after a Gather always sets the
            /// materials.
            /// </summary>
            internal bool? Applied;
            internal Material[] Original;
            internal Material[] Dry;
            internal Material[] Snow;
            internal NomadSnowSurface Dusting;
        }

        private readonly List<Surface> surfaces = new List<Surface>();
        private MaterialPropertyBlock block;
        private NomadCustomization settings;
        /// <summary>
        /// Starts true so the first LateUpdate gathers even before Start runs Refresh.
        /// </summary>
        private bool refresh = true, cold, covered;
        private float nextCheck;

        internal static bool SnowBiome(Heightmap.Biome biome)
        {
            // Biome is a flag set, so any biome value including Mountain or DeepNorth counts as
            // cold.
            return (biome & (Heightmap.Biome.Mountain |
                Heightmap.Biome.DeepNorth)) != 0;
        }

        internal static bool SnowAllowed(bool cold, bool covered,
            bool sheltered)
        {
            // No snow when warm; when cold, only a sheltered surface under a cover stays dry.
            return cold && (!covered || !sheltered);
        }

        internal void Refresh()
        {
            // Zeroing nextCheck makes the next LateUpdate re-read the biome at once, besides
            // regathering.
            refresh = true;
            nextCheck = 0f;
        }

        private void Start()
        {
            block = new MaterialPropertyBlock();
            settings = GetComponent<NomadCustomization>();
            Refresh();
        }

        private static void SnowSwitch(Material material, bool enabled)
        {
            // The keyword is always disabled when snow is off, even on shaders without _AddSnow.
            if (enabled && material.HasProperty("_AddSnow"))
            {
                material.EnableKeyword("_ADDSNOW_ON");
                material.SetFloat("_AddSnow", 1f);
            }
            else
            {
                material.DisableKeyword("_ADDSNOW_ON");
                if (material.HasProperty("_AddSnow"))
                    material.SetFloat("_AddSnow", 0f);
            }
            if (material.HasProperty("_SnowCover"))
                material.SetFloat("_SnowCover", enabled ? 1f : 0f);
            if (material.HasProperty("_SnowLevel"))
                material.SetFloat("_SnowLevel", enabled ? .65f : 0f);
        }

        private void Release()
        {
            var disposable = new HashSet<Material>();
            // Dusting overlays are destroyed first, then originals are put back.
            foreach (var surface in surfaces)
            {
                if (surface.Dusting != null) surface.Dusting.Destroy();
                if (surface.Renderer != null)
                {
                    var current = surface.Renderer.sharedMaterials;
                    for (var i = 0; i < current.Length &&
                        i < surface.Original.Length; i++)
                    {
                        // Only slots still showing one of this surface's copies are restored;
                        // materials swapped in by other code are left as they are.
                        if (current[i] == surface.Dry[i] ||
                            current[i] == surface.Snow[i])
                            current[i] = surface.Original[i];
                    }
                    surface.Renderer.sharedMaterials = current;
                }
                foreach (var material in surface.Dry)
                    if (material != null) disposable.Add(material);
                foreach (var material in surface.Snow)
                    if (material != null) disposable.Add(material);
            }
            // The set holds copies shared between renderers, so each one is destroyed once.
            foreach (var material in disposable) Destroy(material);
            surfaces.Clear();
        }

        private void Gather()
        {
            Release();
            // Renderers with the same original material share one dry/exposed pair, except on rug
            // renderers.
            var pairs = new Dictionary<Material, Material[]>();
            var snowShadow = NomadSnowSurface.FindVolume(transform);
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Renderers carrying NomadSnowDusting are skipped.
                if (!(renderer is MeshRenderer ||
                    renderer is SkinnedMeshRenderer) ||
                    renderer.GetComponent<NomadSnowDusting>() != null) continue;
                var local = transform.InverseTransformPoint(
                    renderer.bounds.center);
                // A NomadSheltered_ or NomadExposed_ name prefix decides directly. Otherwise
                // shelter means the bounds center lies in a local box with |x| < 1.68 and z
                // between -2.22 and 3.29, below the roof height at that x minus 0.04.
                var sheltered = renderer.name.StartsWith("NomadSheltered_",
                    StringComparison.Ordinal) ||
                    renderer.name.StartsWith("NomadExposed_",
                    StringComparison.Ordinal) ?
                    renderer.name.StartsWith("NomadSheltered_",
                        StringComparison.Ordinal) :
                    Mathf.Abs(local.x) < 1.68f &&
                    local.z > -2.22f && local.z < 3.29f &&
                    local.y < ExpeditionStructure.Roof(local.x) - .04f;
                // A renderer counts as fur if any of its materials uses the Custom/Rug shader.
                var fur = Array.Exists(renderer.sharedMaterials,
                    m => m != null && m.shader != null &&
                    m.shader.name == "Custom/Rug");
                var originals = renderer.sharedMaterials;
                var dryMaterials = new Material[originals.Length];
                var snowMaterials = new Material[originals.Length];
                for (var i = 0; i < originals.Length; i++)
                {
                    if (originals[i] == null) continue;
                    if (!fur && pairs.TryGetValue(originals[i], out var shared))
                    {
                        dryMaterials[i] = shared[0];
                        snowMaterials[i] = shared[1];
                        continue;
                    }
                    dryMaterials[i] = new Material(originals[i])
                    {
                        name = originals[i].name + "_NomadSheltered"
                    };
                    snowMaterials[i] = new Material(originals[i])
                    {
                        name = originals[i].name + "_NomadExposed"
                    };
                    // Both copies start with shader snow off. The exposed copy differs only for
                    // rug materials, whose main texture is replaced below.
                    SnowSwitch(dryMaterials[i], false);
                    SnowSwitch(snowMaterials[i], false);
                    if (fur && originals[i].shader.name == "Custom/Rug")
                    {
                        var meshFilter = renderer.GetComponent<MeshFilter>();
                        if (meshFilter != null && meshFilter.sharedMesh != null)
                        {
                            try
                            {
                                snowMaterials[i].mainTexture =
                                    NomadSnowFur.Texture(originals[i],
                                        meshFilter.sharedMesh);
                            }
                            catch (Exception e)
                            {
                                // On failure the exposed rug copy keeps the original texture.
                                HaldorWagonPlugin.Log.LogWarning(
                                    "Nomad pelt snow unavailable: " +
                                    e.Message);
                            }
                        }
                    }
                    // Copies made for fur renderers are never put into the sharing map, so each
                    // rug renderer keeps its own.
                    if (!fur) pairs[originals[i]] = new[] {
                        dryMaterials[i], snowMaterials[i] };
                }
                // Searching includes inactive parents, so an exempt ancestor counts even when
                // disabled.
                var exempt = renderer.GetComponentInParent<NomadSnowExempt>(
                    true) != null;
                surfaces.Add(new Surface{Renderer =
                    renderer, Sheltered = sheltered, Exempt = exempt,
                    Fur = fur, Original = originals, Dry = dryMaterials,
                    Snow = snowMaterials,
                    // Rugs and exempt parts get no dusting.
                    Dusting = fur || exempt ? null :
                        NomadSnowSurface.Build(renderer, transform,
                        snowShadow)});
            }
            WagonWear.Refresh(GetComponent<WearNTear>());
            // Cleared last, so an exception part-way through makes the next LateUpdate gather
            // again.
            refresh = false;
        }

        private void LateUpdate()
        {
            if (refresh) Gather();
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + .35f;
                cold = SnowBiome(Heightmap.FindBiome(transform.position));
            }
            // A missing NomadCustomization counts as covered.
            covered = settings == null || settings.CoverOn;
            foreach (var s in surfaces)
            {
                if (s.Renderer == null) continue;
                var snowing = !s.Exempt && SnowAllowed(cold, covered,
                    s.Sheltered);
                if (s.Dusting != null) s.Dusting.Apply(cold, covered);
                // Comparing a nullable with a bool is true while Applied is null, which forces the
                // first assignment.
                if (s.Applied != snowing)
                {
                    s.Renderer.sharedMaterials = snowing ? s.Snow : s.Dry;
                    s.Applied = snowing;
                }
                // Reading the renderer's block first keeps its other overrides. Only the three
                // snow values are zeroed, and Clear leaves the shared block empty for the next
                // renderer.
                s.Renderer.GetPropertyBlock(block);
                block.SetFloat("_SnowCover", 0f);
                block.SetFloat("_SnowLevel", 0f);
                block.SetFloat("_AddSnow", 0f);
                s.Renderer.SetPropertyBlock(block);
                block.Clear();
            }
        }

        private void OnDestroy()
        {
            // Restores originals and frees copies when the wagon is destroyed.
            Release();
        }
    }
}
