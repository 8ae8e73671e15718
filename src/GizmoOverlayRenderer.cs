/*
 * Renders a root object's visible meshes into a private square color and depth texture centered on
 * the object's screen position, then draws that texture with IMGUI. Inside the texture the meshes
 * hide each other. The texture is rendered once per frame, and other Draw calls in the same frame
 * only redraw the cached image. Dispose frees the texture and command buffer; a later Draw builds
 * them again.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Stencil
{
    /// <summary>Transparent depth overlay: preserves X-ray visibility (never writes source depth) but occludes against its own model.</summary>
    internal sealed class GizmoOverlayRenderer : IDisposable
    {
        /// <summary>
        /// Side of the offscreen square in pixels. The on-screen rectangle has the same size, so
        /// texels map one to one onto screen pixels.
        /// </summary>
        public const int Size = 384;
        RenderTexture _texture;
        CommandBuffer _commands;
        /// <summary>
        /// Time.frameCount of the last render, or -1 to force a render on the next Draw.
        /// </summary>
        int _frame = -1;
        Rect _rect;

        /// <summary>
        /// Rescales clip space so only the size-pixel square around center fills it. For x, NDC (px
        /// - viewport.center.x) * 2 / viewport.width becomes (px - center.x) * 2 / size, so center
        /// maps to 0 and center ± size/2 maps to ±1. With a 1920-wide viewport and size 384, m00 is
        /// 5.
        /// </summary>
        public static Matrix4x4 Crop(Matrix4x4 projection, Rect viewport, Vector2 center, int size)
        {
            var crop = new Matrix4x4();
            crop.m00 = viewport.width / size;
            crop.m11 = viewport.height / size;
            crop.m33 = 1;
            crop.m22 = 1;
            crop.m03 = (viewport.center.x - center.x) * 2 / size;
            crop.m13 = (viewport.center.y - center.y) * 2 / size;
            return crop * projection;
        }

        internal void Draw(GameObject root, Camera source)
        {
            if (!root || !source || !root.activeInHierarchy) return;
            Vector3 screen = source.WorldToScreenPoint(root.transform.position);
            // screen.z is the distance in front of the camera, so objects at or behind the near
            // plane are not drawn.
            if (screen.z <= source.nearClipPlane) return;
            if (!_texture)
            {
                // The 24-bit depth buffer is what lets the gizmo's own meshes hide one another.
                _texture = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear };
                _commands = new CommandBuffer { name = "Stencil gizmo self-occlusion" };
                if (!_texture.Create()) throw new InvalidOperationException("Could not create gizmo depth target.");
            }
            // A render texture can lose its contents. Recreating it and resetting _frame forces a
            // fresh render this frame.
            if (!_texture.IsCreated())
            {
                if (!_texture.Create()) throw new InvalidOperationException("Could not restore gizmo depth target.");
                _frame = -1;
            }
            if (_frame != Time.frameCount)
            {
                _frame = Time.frameCount;
                // Flooring snaps the square to whole pixels, so the center is exactly 192 pixels
                // in from the lower-left corner.
                var lowerLeft = new Vector2((float)Math.Floor(screen.x - Size / 2f), (float)Math.Floor(screen.y - Size / 2f));
                Vector2 center = lowerLeft + new Vector2(Size / 2f, Size / 2f);
                // GUI coordinates grow downward from the top. With Screen.height 1080 and
                // lowerLeft.y 100, the rectangle's top is at 596.
                _rect = new Rect(lowerLeft.x, Screen.height - lowerLeft.y - Size, Size, Size);
                _commands.Clear();
                _commands.SetRenderTarget(_texture);
                _commands.ClearRenderTarget(true, true, Color.clear);
                _commands.SetViewport(new Rect(0, 0, Size, Size));
                // Keeps the source camera's view and crops its projection to the square.
                _commands.SetViewProjectionMatrices(source.worldToCameraMatrix, Crop(source.projectionMatrix, source.pixelRect, center, Size));
                foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(false))
                {
                    var renderer = filter.GetComponent<Renderer>();
                    // Only submesh 0 with pass 0 is drawn. Objects whose names end in "Axis4" are
                    // left out.
                    if (renderer && renderer.enabled && filter.sharedMesh && renderer.sharedMaterial && !filter.gameObject.name.EndsWith("Axis4", StringComparison.Ordinal))
                        _commands.DrawMesh(filter.sharedMesh, filter.transform.localToWorldMatrix, renderer.sharedMaterial, 0, 0);
                }
                // The finally block restores the previous target, matrices and viewport even if
                // execution throws.
                RenderTexture previousTarget = RenderTexture.active;
                GL.PushMatrix();
                try { Graphics.ExecuteCommandBuffer(_commands); }
                finally { Graphics.SetRenderTarget(previousTarget); GL.PopMatrix(); GL.Viewport(previousTarget ? new Rect(0, 0, previousTarget.width, previousTarget.height) : new Rect(0, 0, Screen.width, Screen.height)); }
            }
            // White GUI color keeps the texture untinted. Alpha blending lets the transparent
            // clear show through.
            Color previous = GUI.color; GUI.color = Color.white;
            GUI.DrawTexture(_rect, _texture, ScaleMode.StretchToFill, true);
            GUI.color = previous;
        }

        public void Dispose()
        {
            if (_commands != null) { _commands.Release(); _commands = null; }
            if (_texture) { _texture.Release(); UnityEngine.Object.Destroy(_texture); _texture = null; }
            _frame = -1;
        }
    }
}
