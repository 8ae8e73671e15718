/*
 * Builds pixel arrays for a monitor background and prepares images for display. Pixels fills a
 * row-major width-by-height Color32 array with either a grey checkerboard or, through
 * PixelsTinted, a blueprint field whose grid is scaled and centred to match a preview area and
 * crop factor. CoverTransform computes a texture scale and offset that crop a source image to fill
 * a target aspect ratio. FlattenAlpha composites translucent pixels over a solid colour in place.
 * The methods share no state and can be called in any order.
 */
using System;
using UnityEngine;

namespace Stencil
{
    /// <summary>
    /// Pure pixel helpers for the monitor: checker or blueprint-grid backgrounds, cover-fit
    /// texture coordinates and alpha flattening.
    /// </summary>
    internal static class MonitorBackgroundImage
    {
        /// <summary>
        /// The blueprint tint is fixed here; callers that need another colour use PixelsTinted
        /// directly.
        /// </summary>
        internal static Color32[] Pixels(
            int width,
            int height,
            bool blueprint,
            float previewWidth,
            float previewHeight,
            float crop)
        {
            return PixelsTinted(width, height, blueprint, previewWidth, previewHeight, crop,
                new Color32(49, 115, 183, 255));
        }

        internal static Color32[] PixelsTinted(
            int width,
            int height,
            bool blueprint,
            float previewWidth,
            float previewHeight,
            float crop,
            Color32 tint)
        {
            Color32[] pixels = new Color32[width * height];
            if (!blueprint)
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        // Checker cells are 20 pixels square: x=25, y=5 gives 1+0, which is odd,
                        // so the pixel takes the darker value.
                        byte v = (byte)(((x / 20 + y / 20) & 1) == 0 ? 0xa6 : 0x66);
                        pixels[y * width + x] = new Color32(v, v, v, 255);
                    }
                return pixels;
            }
            // Derive the whole blueprint from one tint: the flat field is that tint, the fine grid
            // lifts it slightly toward white and every fifth line lifts it further.
            Color32 body = new Color32(tint.r, tint.g, tint.b, 255);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = body;
            // Gives pixels per preview unit; the Max guard keeps a zero preview height or crop
            // from dividing by zero. Example: height 512, previewHeight 256 and crop 1 give
            // density 2, so grid lines fall 40 pixels apart.
            float density = height / Math.Max(1f, previewHeight * crop);
            float spacing = 20f * density;
            // The origin puts grid line zero at the preview's left and top edges, with the preview
            // centred in the image. With width 512 and previewWidth 256 at density 2, the origin
            // is 0.
            float originX = width * 0.5f - previewWidth * 0.5f * density;
            float originY = height * 0.5f - previewHeight * 0.5f * density;
            for (int pass = 0; pass < 2; pass++)
            {
                bool coarse = pass == 1;
                // A red tint of 49 with the fine lift 0.07 gives 49 + 206*0.07 = 63, and the
                // coarse lift 0.20 gives 90.
                float lift = coarse ? 0.20f : 0.07f;
                Color32 line = new Color32(
                    (byte)(tint.r + (255 - tint.r) * lift),
                    (byte)(tint.g + (255 - tint.g) * lift),
                    (byte)(tint.b + (255 - tint.b) * lift),
                    255);
                // At density 2, fine lines are round(1.4) = 1 pixel wide and coarse lines are 3;
                // no line is ever narrower than 1.
                int lineWidth = Math.Max(1, (int)Math.Round((coarse ? 1.5f : 0.7f) * density));
                // Starting one index below floor(-origin/spacing) puts the first line at or left
                // of pixel 0, so a line that is only partly visible is still drawn.
                for (int n = (int)Math.Floor(-originX / spacing) - 1; originX + n * spacing < width; n++)
                {
                    // The fine pass draws only indices not divisible by five and the coarse pass
                    // only multiples of five. Negative indices work the same way, since -5 % 5 is
                    // 0.
                    if ((((n % 5) == 0) == coarse) == false) continue;
                    int start = (int)Math.Round(originX + n * spacing);
                    for (int x = Math.Max(0, start); x < Math.Min(width, start + lineWidth); x++)
                        for (int y = 0; y < height; y++) pixels[y * width + x] = line;
                }
                for (int n = (int)Math.Floor(-originY / spacing) - 1; originY + n * spacing < height; n++)
                {
                    if ((((n % 5) == 0) == coarse) == false) continue;
                    int start = (int)Math.Round(originY + n * spacing);
                    for (int y = Math.Max(0, start); y < Math.Min(height, start + lineWidth); y++)
                        for (int x = 0; x < width; x++) pixels[y * width + x] = line;
                }
            }
            return pixels;
        }
        /// <summary>
        /// Returns the UV scale and offset that keep the centre of the source at the target's
        /// aspect; any non-positive size yields the identity. Example: 1920x1080 onto 1000x1000
        /// gives visible 0.5625, scale (0.5625, 1) and offset (0.21875, 0).
        /// </summary>
        internal static void CoverTransform(
            int sourceWidth, int sourceHeight,
            int targetWidth, int targetHeight,
            out Vector2 scale,
            out Vector2 offset)
        {
            if (sourceWidth <= 0 || sourceHeight <= 0 || targetWidth <= 0 || targetHeight <= 0)
            {
                scale = Vector2.one;
                offset = Vector2.zero;
                return;
            }
            float sourceAspect = (float)sourceWidth / (float)sourceHeight;
            float targetAspect = (float)targetWidth / (float)targetHeight;
            if (sourceAspect > targetAspect)
            {
                float visible = targetAspect / sourceAspect;
                scale = new Vector2(visible, 1f);
                offset = new Vector2((1f - visible) * 0.5f, 0f);
            }
            else if (sourceAspect < targetAspect)
            {
                float visible = sourceAspect / targetAspect;
                scale = new Vector2(1f, visible);
                offset = new Vector2(0f, (1f - visible) * 0.5f);
            }
            else
            {
                scale = Vector2.one;
                offset = Vector2.zero;
            }
        }

        /// <summary>
        /// Composites non-opaque source pixels over a solid background.
        /// </summary>
        internal static bool FlattenAlpha(Color32[] pixels, Color32 background)
        {
            // Works in place and returns whether any pixel was not fully opaque; null or empty
            // input returns false.
            if (pixels == null || pixels.Length == 0) return false;
            bool translucent = false;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                if (pixel.a == 255) continue;
                translucent = true;
                byte alpha = pixel.a;
                int inverse = 255 - alpha;
                // Integer blend with +127 for rounding: red 200 at alpha 128 over black gives
                // (25600 + 127) / 255 = 100, and alpha becomes 255.
                pixels[i] = new Color32(
                    (byte)(((pixel.r * alpha) + (background.r * inverse) + 127) / 255),
                    (byte)(((pixel.g * alpha) + (background.g * inverse) + 127) / 255),
                    (byte)(((pixel.b * alpha) + (background.b * inverse) + 127) / 255),
                    255);
            }
            return translucent;
        }
    }
}
