/*
 * Turns queued prefab names into sprite icons. Request only queues a request; Tick, run once a
 * frame, takes up to four requests in order, looks each prefab up, renders it and passes the
 * result or the fallback to the caller's callback. Render builds a mesh-only copy of the prefab
 * plus a camera and light on layer 31, draws into a temporary render texture, and reads the pixels
 * back into a new texture and sprite. Every bake and every callback runs through SafeRegister.Run,
 * so one failing request does not stop the rest of the queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace CyriBex.Core
{
    /// <summary>
    /// Bakes item icons: a copy of the prefab's visual is rendered alone on the fixed layer 31 by a
    /// camera that sees only that layer, a few requests each frame.
    /// </summary>
    public static class IconBake
    {
        /// <summary>
        /// One queued request; Done is invoked once when the request leaves the queue, with the
        /// baked icon or Fallback.
        /// </summary>
        private sealed class Pending
        {
            internal string Prefab;
            internal int Size;
            internal Sprite Fallback;
            internal Action<Sprite> Done;
        }

        /// <summary>
        /// Caps render work per frame: ten queued requests are drained over three frames (4, 4, 2).
        /// </summary>
        private const int PerFrame = 4;
        /// <summary>
        /// First in, first out: Request appends and Tick removes from the front, so callbacks fire
        /// in request order.
        /// </summary>
        private static readonly List<Pending> _queue = new List<Pending>();

        /// <summary>done gets the baked icon, else the fallback (which may be null).</summary>
        public static void Request(string prefab, int size, Sprite fallback, Action<Sprite> done)
        {
            _queue.Add(new Pending { Prefab = prefab, Size = size, Fallback = fallback, Done = done });
        }

        internal static void Tick()
        {
            for (int n = 0; n < PerFrame && _queue.Count > 0; n++)
            {
                var request = _queue[0];
                _queue.RemoveAt(0);
                Sprite icon = null;
                // Lookup order is RuntimePrefabs, then the ZNetScene prefab, then the ObjectDB
                // item prefab; each instance is null-checked before use.
                var prefab = RuntimePrefabs.Get(request.Prefab) ?? (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(request.Prefab) : null)
                    ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(request.Prefab) : null);
                // An unknown prefab or a render that throws leaves icon null, so the callback
                // below gets the fallback.
                if (prefab != null) SafeRegister.Run("icon bake " + request.Prefab, () => icon = Render(prefab, request.Size));
                // Runs apart from the bake, so a throwing callback is logged under its own label
                // and a failed render still calls back.
                SafeRegister.Run("icon bake " + request.Prefab + " callback", () => request.Done?.Invoke(icon != null ? icon : request.Fallback));
            }
        }

        private static Sprite Render(GameObject prefab, int size)
        {
            // Without a graphics device nothing can be drawn, so null is returned and the caller's
            // fallback is used.
            if (prefab == null || size <= 0 || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
            var visual = CopyVisual(prefab);
            var rig = new GameObject("CyriBex.IconBake");
            rig.layer = 31;
            var previous = RenderTexture.active;
            RenderTexture target = null;
            try
            {
                // Bounds starts as a zero-size box at the copy's origin and grows to cover every
                // renderer, so the origin is always inside it.
                var bounds = new Bounds(visual.transform.position, Vector3.zero);
                foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true)) bounds.Encapsulate(renderer.bounds);
                var camera = rig.AddComponent<Camera>();
                camera.cullingMask = 1 << 31;
                camera.orthographic = true;
                // Orthographic size is half the view height. The larger of the x and y extents
                // plus ten percent keeps the item inside the square frame: extents 0.5 by 0.2 give
                // 0.55. The 0.01 floor keeps an empty copy from giving a zero size.
                camera.orthographicSize = Mathf.Max(0.01f, Mathf.Max(bounds.extents.x, bounds.extents.y) * 1.1f);
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // Backing off by the bounds' half-diagonal plus one unit keeps the camera outside
                // the item; a far plane at twice that distance reaches past the item's far side.
                float distance = bounds.extents.magnitude + 1f;
                camera.nearClipPlane = 0.01f;
                camera.farClipPlane = distance * 2f;
                // The camera sits in front of the centre and looks along +Z at the item.
                rig.transform.position = bounds.center - Vector3.forward * distance;
                var light = rig.AddComponent<Light>();
                light.type = LightType.Directional;
                // The light is limited to layer 31, so it touches only the baked copy.
                light.cullingMask = 1 << 31;
                // Destroyed objects linger until the frame ends: the scene camera must never draw them.
                var main = Camera.main;
                // The main camera's mask is not restored afterwards, so layer 31 stays hidden from
                // it after the first bake.
                if (main != null) main.cullingMask &= ~(1 << 31);
                // The 24-bit depth buffer lets the camera sort overlapping parts of the item.
                target = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                camera.targetTexture = target;
                camera.Render();
                camera.targetTexture = null;
                // ReadPixels reads from the active render texture, so target must be active here;
                // the finally block restores the previous one.
                RenderTexture.active = target;
                var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                // Apply uploads the pixels without mip maps and keeps the texture readable.
                texture.Apply(false, false);
                LedgerTrack.Object(texture, "icon bake " + prefab.name + " texture");
                // Pivot in the centre at 100 pixels per unit; both the texture and the sprite are
                // registered with LedgerTrack under the prefab's name.
                return LedgerTrack.Object(Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f),
                    "icon bake " + prefab.name);
            }
            finally
            {
                // Runs on success and on a throw: it restores the active render texture, returns
                // the temporary one, and destroys the rig and the copy.
                RenderTexture.active = previous;
                if (target != null) RenderTexture.ReleaseTemporary(target);
                Object.Destroy(rig);
                Object.Destroy(visual);
            }
        }

        /// <summary>Meshes and materials of the prefab, placed as in the prefab, on the bake layer; no behaviour is copied.</summary>
        private static GameObject CopyVisual(GameObject prefab)
        {
            var root = new GameObject(prefab.name + " (icon)");
            var origin = prefab.transform;
            // Only MeshRenderers with a mesh are copied. A prefab that has none gives an empty
            // root, and the bake then uses the 0.01 size floor.
            foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                var filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                var part = new GameObject(renderer.name);
                part.transform.SetParent(root.transform, false);
                // Position and rotation are taken relative to the prefab root, so the copy keeps
                // its layout whatever the prefab's own placement. lossyScale folds all parent
                // scaling into one level.
                part.transform.localPosition = origin.InverseTransformPoint(renderer.transform.position);
                part.transform.localRotation = Quaternion.Inverse(origin.rotation) * renderer.transform.rotation;
                part.transform.localScale = renderer.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                part.layer = 31;
            }
            return root;
        }
    }
}
