using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorWagonMod
{
    // Lays the native lox fur over the full-load canvas. The rug materials may not be
    // loaded yet when the prefab is built; until they are, the wagon retries on a timer
    // and the plain canvas stays as the opaque backing.
    public sealed class WagonTarpTexture : MonoBehaviour
    {
        public Renderer Canvas;
        private int attempts;

        internal static void Add(GameObject root, Renderer canvas)
        {
            // With no graphics device, nothing is built and no retry component is added.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            try { WagonRugSurface.Build(canvas); return; }
            catch (Exception ex) { HaldorWagonPlugin.Log.LogDebug("Canvas fur deferred: " + ex.Message); }
            // The retry component is added only when the immediate build fails.
            root.AddComponent<WagonTarpTexture>().Canvas = canvas;
        }

        /// <summary>
        /// First retry after 0.5 s, then every 4 s until success or until the canvas is gone.
        /// </summary>
        private void Start() { InvokeRepeating(nameof(TryApply), .5f, 4f); }
        private void OnDestroy() { CancelInvoke(); }

        private void TryApply()
        {
            if (Canvas == null || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { CancelInvoke(); return; }
            try
            {
                WagonRugSurface.Build(Canvas);
                CancelInvoke();
                HaldorWagonPlugin.Log.LogDebug("Canvas fur applied after " + (attempts + 1) + " attempt(s)");
            }
            catch (Exception ex)
            {
                // Warns on the first failure and on every 15th, which is about once a minute.
                if (++attempts == 1 || attempts % 15 == 0)
                    HaldorWagonPlugin.Log.LogWarning("Canvas fur waiting for native lox-rug materials (attempt " + attempts + "): " + ex.Message);
            }
        }
    }
}
