using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItemDrawers.Visuals
{
    /// <summary>
    /// Renders an icon from a prefab's own meshes.
    ///
    /// The meshes are copied into a studio far above the world on a free layer, framed by a
    /// disabled camera and read back into a sprite.  Without a graphics device (a headless
    /// server) or when nothing was drawn, this returns null.
    /// </summary>
    internal static class IconRenderer
    {
        private const int Size = 128;
        private const float FieldOfView = 30f;
        private static readonly Vector3 StudioPosition = new Vector3(0f, 5000f, 0f);

        internal static Sprite Render(GameObject prefab)
        {
            // This check comes before a layer is chosen or any object is made, so a run without a
            // graphics device creates nothing and logs nothing.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;

            // Returns -1 when every layer from 8 to 31 has a name, and then no icon is made.
            int layer = FreeLayer();
            if (layer < 0) return null;

            GameObject studio = null, camGo = null, lightGo = null;
            RenderTexture target = null;
            // ReadPixels reads from RenderTexture.active, so the previous target is saved here and
            // put back in finally, even when the method returns early or throws.
            var previous = RenderTexture.active;
            try
            {
                studio = new GameObject("ItemDrawers_IconStudio");
                studio.transform.position = StudioPosition;

                // Rebuild each mesh under the studio.  The prefab's own transform is folded
                // into local positions, and the copies carry nothing but mesh and materials.
                var localToStudio = prefab.transform.worldToLocalMatrix;
                foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    var part = mf.GetComponent<MeshRenderer>();
                    // GetComponentsInChildren with true also returns inactive parts, so disabled
                    // renderers and parts under an inactive object are filtered out here.
                    if (part == null || !part.enabled || IsHidden(part.transform, prefab.transform)) continue;
                    if (part.name == "watermask") continue;

                    // This is the part's transform relative to the prefab root. The studio is only
                    // moved, never rotated or scaled, so the same matrix works as a local
                    // transform under it.
                    var m = localToStudio * part.transform.localToWorldMatrix;
                    var go = new GameObject(part.name) { layer = layer };
                    go.transform.SetParent(studio.transform, false);
                    go.transform.localPosition = m.GetColumn(3);
                    go.transform.localRotation = m.rotation;
                    go.transform.localScale = m.lossyScale;
                    go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterials = part.sharedMaterials;      // shared is enough for a capture
                }

                var renderers = studio.GetComponentsInChildren<Renderer>();
                // No copies means nothing to frame; finally still destroys the empty studio.
                if (renderers.Length == 0) return null;
                var bounds = renderers[0].bounds;
                foreach (var r in renderers.Skip(1)) bounds.Encapsulate(r.bounds);

                // The 24-bit depth buffer lets the copied parts hide each other correctly, and 4x
                // antialiasing softens the edges.
                target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };

                camGo = new GameObject("ItemDrawers_IconCamera");
                var cam = camGo.AddComponent<Camera>();
                // The camera is disabled so it draws only on the explicit Render call below, not
                // every frame.
                cam.enabled = false;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = Color.clear;
                // Only the free layer is drawn. The world far below and anything else on other
                // layers stays out of the picture.
                cam.cullingMask = 1 << layer;
                cam.fieldOfView = FieldOfView;
                cam.targetTexture = target;

                // Looking down at 20 degrees from a quarter turn, far enough back that the
                // bounding sphere fits the field of view.
                var viewDir = Quaternion.Euler(20f, 205f, 0f) * Vector3.forward;
                float half = FieldOfView * 0.5f * Mathf.Deg2Rad;
                // The distance is the sphere radius divided by sin(15°). A radius of 1 gives a
                // distance of about 3.86.
                float dist = bounds.extents.magnitude / Mathf.Sin(half);
                cam.transform.position = bounds.center - viewDir * dist;
                cam.transform.rotation = Quaternion.LookRotation(viewDir);

                // Clip planes with room around the whole bounding sphere.
                cam.nearClipPlane = Mathf.Max(0.05f, dist - bounds.extents.magnitude * 2f);
                cam.farClipPlane = dist + bounds.extents.magnitude * 2f;

                lightGo = new GameObject("ItemDrawers_IconLight");
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.intensity = 1.3f;
                // The light only reaches the studio layer.
                light.cullingMask = 1 << layer;
                light.transform.rotation = Quaternion.Euler(35f, 160f, 0f);

                cam.Render();

                // This must come after cam.Render(), so ReadPixels copies the finished capture.
                RenderTexture.active = target;
                var icon = new Texture2D(Size, Size, TextureFormat.ARGB32, false) { name = prefab.name + "_icon" };
                icon.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
                // Apply uploads the read pixels, so the sprite shows them.
                icon.Apply();

                // Count pixels with real coverage rather than any non-zero alpha, so a few
                // blended edge pixels alone do not pass as an icon.
                int drawn = icon.GetPixels32().Count(p => p.a > 16);
                // 128 * 128 / 50 is 327 in integer division. An icon with 327 or fewer covered
                // pixels (about 2%) counts as empty.
                if (drawn <= Size * Size / 50)
                {
                    ItemDrawersPlugin.Log.LogWarning($"Icon for '{prefab.name}' came out empty: keeping the previous icon.");
                    // The texture is destroyed only here. On success it stays with the returned
                    // sprite.
                    Object.Destroy(icon);
                    return null;
                }

                return Sprite.Create(icon, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f));
            }
            catch (System.Exception ex)
            {
                // Any failure gives null just like an empty render, and finally still runs the
                // cleanup.
                ItemDrawersPlugin.Log.LogWarning($"Icon for '{prefab.name}' not rendered: {ex.Message}");
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (studio != null) Object.Destroy(studio);
                if (camGo != null) Object.Destroy(camGo);
                if (lightGo != null) Object.Destroy(lightGo);
                // Release frees the GPU memory before the object itself is destroyed.
                if (target != null) { target.Release(); Object.Destroy(target); }
            }
        }

        private static bool IsHidden(Transform part, Transform root)
        {
            // The loop stops at the root, so an inactive prefab root does not hide its parts, but
            // an inactive object between a part and the root does.
            for (var t = part; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return true;
            return false;
        }

        /// <summary>A layer nothing else uses, so the capture's lighting is ours alone.</summary>
        private static int FreeLayer()
        {
            // Searches from 31 down to 8 and takes the highest layer with no name, treating an
            // unnamed layer as unused.
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
            return -1;
        }
    }
}
