/*
 * Shows a small rounded marker above each ripe crop near the local player while an equipped
 * cultivator's inscriptions grant ripe markers. Update is driven by the HUD: once per second it
 * refreshes the ripe set and reconciles markers with it, and every frame it turns markers to face
 * the camera and scales them to a fixed on-screen size. All markers live on one world-space canvas
 * created on demand and destroyed by Clear, which also runs whenever the player is missing or dead
 * or inscriptions are off.
 */
using System.Collections.Generic;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Equipment
{
    internal static class RipeCropMarkers
    {
        /// <summary>
        /// Seconds of unscaled time between ripe scans.
        /// </summary>
        private const float ScanInterval = 1f;
        private static readonly HashSet<Pickable> Ripe = new HashSet<Pickable>();
        /// <summary>
        /// Scratch list so Markers is not modified while being enumerated.
        /// </summary>
        private static readonly List<Pickable> Removed = new List<Pickable>();
        private static readonly Dictionary<Pickable, CyriBex.UI.RoundedBox> Markers =
            new Dictionary<Pickable, CyriBex.UI.RoundedBox>();
        private static Canvas _canvas;
        private static float _nextScan;

        internal static void Update(Hud hud)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !Inscriptions.Enabled)
            {
                Clear();
                return;
            }
            float now = Time.unscaledTime;
            if (now >= _nextScan)
            {
                _nextScan = now + ScanInterval;
                if (Inscriptions.EquippedTotals(player, InscriptionKind.Cultivator).RipeMarker)
                    CropEffectTargets.FindRipeCrops(player.transform.position, Ripe);
                else Ripe.Clear();
                MatchMarkers();
            }
            if (_canvas == null || Markers.Count == 0) return;
            Camera camera = Camera.main;
            // Hidden when there is no camera or the HUD is hidden; scaling is skipped then.
            _canvas.enabled = camera != null && hud.IsVisible() && !Hud.IsUserHidden();
            if (!_canvas.enabled) return;

            Color accent = Theme.Accent;
            Color border = Theme.PanelSolid;
            Transform cameraTransform = camera.transform;
            // World height of one screen pixel at distance 1: 2·tan(fov/2)/pixelHeight; fov 60 at
            // 1080 pixels gives about 1.1547/1080 ≈ 0.00107.
            float unitsPerPixel = 2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(1, camera.pixelHeight);
            foreach (CyriBex.UI.RoundedBox box in Markers.Values)
            {
                Transform marker = box.transform;
                float depth = Vector3.Dot(marker.position - cameraTransform.position, cameraTransform.forward);
                marker.rotation = cameraTransform.rotation;
                // Scaling with depth keeps a constant pixel size: with factor 0.5 the 24×16 rect
                // shows as about 12×8 pixels. Depth below 1, including behind the camera, counts
                // as 1.
                marker.localScale = Vector3.one * (Mathf.Max(1f, depth) * unitsPerPixel * 0.5f);
                box.Fill.color = accent; box.Border.color = border;
            }
        }

        private static void MatchMarkers()
        {
            Removed.Clear();
            foreach (KeyValuePair<Pickable, CyriBex.UI.RoundedBox> marker in Markers)
                if (!Ripe.Contains(marker.Key) || marker.Value == null) Removed.Add(marker.Key);
            foreach (Pickable crop in Removed)
            {
                CyriBex.UI.RoundedBox box = Markers[crop];
                if (box != null)
                {
                    // Deactivated first because Destroy takes effect later.
                    box.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(box.gameObject);
                }
                Markers.Remove(crop);
            }
            if (Ripe.Count == 0) return;
            if (_canvas == null)
            {
                var canvasObject = new GameObject("CyriBex.RipeCrops", typeof(RectTransform), typeof(Canvas));
                _canvas = canvasObject.GetComponent<Canvas>();
                _canvas.renderMode = RenderMode.WorldSpace;
            }
            foreach (Pickable crop in Ripe)
            {
                if (Markers.ContainsKey(crop)) continue;
                var child = new GameObject("RipeCrop", typeof(RectTransform));
                var rect = (RectTransform)child.transform;
                rect.SetParent(_canvas.transform, false);
                rect.sizeDelta = new Vector2(24f, 16f);
                // Placed once at creation, at least 0.65 above the crop.
                rect.position = crop.transform.position + Vector3.up * Mathf.Max(0.65f, crop.GetHoverOffset() + 0.2f);
                CyriBex.UI.RoundedBox box = CyriBex.UI.RoundedBox.Attach(child);
                box.Fill.raycastTarget = false; box.RadiusOverride = 6f; box.BorderOverride = 2f; box.Refresh();
                Markers.Add(crop, box);
            }
        }

        internal static void Clear()
        {
            if (_canvas != null)
            {
                _canvas.enabled = false;
                // Destroying the canvas also removes the child boxes, so Markers can just be
                // cleared.
                UnityEngine.Object.Destroy(_canvas.gameObject);
            }
            _canvas = null;
            Markers.Clear();
            Ripe.Clear();
            Removed.Clear();
            // The next Update rescans at once.
            _nextScan = 0;
        }
    }
}
