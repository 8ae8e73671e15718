/*
 * Pure, stateless value functions behind the camera monitor panel. They parse and clamp settings
 * text, size and arrange the panel, place and clip a camera around a bounds box, step the zoom,
 * recover alpha from black and white renders, and clip lines to an output rectangle. Arrange
 * builds on MinimumWidth, MaximumWidth, MaximumHeight and PanelHeight. The camera helpers share
 * EnclosingRadius and ClampZoom, so a change to either one moves framing, distance and clipping
 * together.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Stencil {
	/// <summary>Pure math for the camera monitor.</summary>
	public static class MonitorView {
		public const int DefaultRefreshRate = 30;
		public const int GuiDepth = -110;
		public const float MinimumPanelWidth = 360.0F;
		public const float DefaultPanelWidth = 360.0F;
		public const float DefaultPanelHeight = 640.0F;
		public const float MaximumPanelWidth = 8192.0F;
		public const float MinimumZoom = 0.00001F;
		public const float MaximumZoom = 1000000.0F;
		public const int MaximumOutputDimension = 32768;
		public const long MaximumOutputPixels = ((long)256) * 1024 * 1024;
		public static bool Available(bool flight) { return !flight; }
		/// <summary>
		/// Ramps up linearly over the first 0.035 s, then down to zero at 0.26 s, and smoothsteps
		/// the ramp; for example, elapsed 0.1 gives (0.26 - 0.1) / 0.225 = 0.711, which becomes
		/// 0.711² × (3 - 1.422) ≈ 0.80.
		/// </summary>
		public static float CaptureFeedbackAlpha(float elapsed) {
			if (elapsed <= 0.0F || elapsed >= 0.26F) return 0.0F;
			float value = elapsed < 0.035F ? elapsed / 0.035F : (0.26F - elapsed) / 0.225F;
			return value * value * (3.0F - 2.0F * value);
		}
		public static Quaternion Orbit(Quaternion start, Vector2 delta) {
			// The quaternion components take sine and cosine of half the angle, so dividing by 360
			// rather than 180 turns each pixel of delta into 0.4 degrees of rotation. Yaw
			// multiplies on the left, about the world Y axis, and pitch on the right, about the
			// rotated X axis.
			double yaw = delta.x * 0.4F * Math.PI / 360.0; double pitch = delta.y * 0.4F * Math.PI / 360.0;
			return new Quaternion(0.0F, (float)Math.Sin(yaw), 0.0F, (float)Math.Cos(yaw)) * start *
				new Quaternion((float)Math.Sin(pitch), 0.0F, 0.0F, (float)Math.Cos(pitch));
		}
		public static Rect PreviewRect(Rect rect, bool compare) {
			// In compare mode the floored width is at least 2 and forced even, so 301.7 becomes
			// 301 and then 300.
			int width = Math.Max(compare ? 2 : 1, (int)Math.Floor(rect.width));
			if (compare) width = width - width % 2;
			return new Rect((float)Math.Round(rect.x), (float)Math.Round(rect.y), width, Math.Max(1, (int)Math.Floor(rect.height)));
		}
		public static bool CraftControlsAvailable(MonitorMode mode) { return mode != MonitorMode.Reference; }
		public static Float2 PreviewSize(int width, int height) {
			// Each side is first raised to 32, then both are scaled down together so the longer
			// side is at most 2048; 4096×1024 becomes 2048×512. Small sizes are never scaled up.
			width = Math.Max(32, width); height = Math.Max(32, height);
			double scale = Math.Min(1.0, 2048.0 / Math.Max(width, height));
			return new Float2(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
		}
		public static float LineWidth(int height, float previewHeight, bool export = false) {
			// Line width is 2 per 1080 rows of output when exporting, or per preview row
			// otherwise, and never below 0.5; an export 2160 pixels high gets 4.
			return Math.Max(0.5F, 2.0F * Math.Max(1, height) / Math.Max(1.0F, export ? 1080.0F : previewHeight));
		}
		public static int AntialiasingSamples(int width, int height) {
			long pixels = (long)Math.Max(1, width) * Math.Max(1, height);
			// Sample count drops with pixel count: 3840×2160 (8,294,400 pixels) still gets 4,
			// while anything above 16,777,216 pixels gets 1.
			return pixels <= 8388608 ? 4 : pixels <= 16777216 ? 2 : 1;
		}
		public static MonitorPanelLayout Layout(float screenHeight, float titleHeight,
			float row, bool linePicker, bool backgroundPicker) {
			// Uses a fixed 1920 width, font 14, a 360 requested width and no requested height, so
			// the result is the narrow layout at automatic height.
			return Arrange(1920.0F, screenHeight, titleHeight, row, 14,
				360.0F, 0.0F, false, linePicker, backgroundPicker);
		}
		public static float MinimumWidth(int font, bool wide) {
			// With font 14 this gives max(360, 332) = 360. Wide mode adds 276 to at least 400, so
			// it gives 676.
			float width = Math.Max(360.0F, font * 22.0F + 24.0F);
			return wide ? Math.Max(400.0F, width) + 276.0F : width;
		}
		public static float MaximumWidth(float screenWidth, int font, bool wide) {
			// Usable width leaves 16 pixels of margin and is capped at 8192. A narrow panel may
			// take a quarter of it, but never less than its minimum unless the screen itself is
			// smaller; 1920 gives usable 1904, a quarter is 476, so the result is 476.
			float usable = Math.Max(1.0F, Math.Min(MaximumPanelWidth, screenWidth - 16.0F));
			return Math.Min(usable, Math.Max(MinimumWidth(font, wide), usable * (wide ? 1.0F : 0.25F)));
		}
		/// <summary>Height of a panel filling 75 percent of the usable screen; wide panels keep the full screen.</summary>
		public static float MaximumHeight(float screenHeight) { return MaximumHeight(screenHeight, false); }
		/// <summary>
		/// A narrow panel gets 75% of the height left after a 16-pixel margin; a 1080 screen gives
		/// 798.
		/// </summary>
		public static float MaximumHeight(float screenHeight, bool wide) { return Math.Max(1.0F, (screenHeight - 16.0F) * (wide ? 1.0F : 0.75F)); }
		public static float PanelHeight(float requested, float screenHeight) { return PanelHeight(requested, screenHeight, false); }
		public static float PanelHeight(float requested, float screenHeight, bool wide) {
			float maximum = MaximumHeight(screenHeight, wide);
			// Clamps the request into [min(360, maximum), maximum], so tiny screens still get a
			// non-inverted range.
			return Math.Max(Math.Min(360.0F, maximum), Math.Min(maximum, requested));
		}
		public static MonitorPanelLayout Arrange(float screenWidth, float screenHeight, float titleHeight, float row, int font,
			float requestedWidth, float requestedHeight, bool wide, bool linePicker, bool backgroundPicker) {
			// Width is clamped the same way as in PanelHeight. Footer and controls heights are
			// counted in rows, each row plus 6 pixels of spacing.
			float maximumWidth = MaximumWidth(screenWidth, font, wide);
			float width = Math.Max(Math.Min(MinimumWidth(font, wide), maximumWidth),
				Math.Min(maximumWidth, requestedWidth));
			float footerHeight = 3.0F * (row + 6.0F) + 8.0F;
			float controlsHeight = 8.0F * (row + 6.0F) + 16.0F;
			// A requested height of zero or less means automatic, and the panel then takes the
			// full maximum height.
			float panelHeight = requestedHeight > 0.0F ? PanelHeight(requestedHeight, screenHeight, wide) : MaximumHeight(screenHeight, wide);
			// The picker square is 18% of the screen height, kept between 80 and 140. The line
			// picker also needs room for four rows plus 18.
			float selector = Math.Min(140.0F, Math.Max(80.0F, screenHeight * 0.18F));
			float pickerHeight = linePicker ? Math.Max(selector, 4.0F * row + 18.0F) + 6.0F
				: backgroundPicker ? selector + 6.0F : 0.0F;
			float bodyContentHeight = controlsHeight + pickerHeight;
			// Wide layout places the preview on the left at full body height and the controls on
			// the right. The mode row sits just below the title, with the scrolling body beneath
			// it. Scrollable is set when the content overflows by more than half a pixel.
			if (wide) {
				float controlsWidth = Math.Min(Math.Max(400, font * 22 + 24), Math.Max(1.0F, width - 276.0F));
				float bodyY = titleHeight + 6.0F;
				float modeY = bodyY + row + 6.0F;
				float bodyHeight = Math.Max(1.0F, panelHeight - footerHeight - modeY);
				float previewWidth = Math.Max(1.0F, width - controlsWidth - 36.0F);
				return new MonitorPanelLayout {
					Width = width, Height = panelHeight, PreviewX = 12.0F, PreviewY = bodyY,
					PreviewWidth = previewWidth, PreviewHeight = Math.Max(1.0F, panelHeight - 8.0F - bodyY),
					ControlsX = 24.0F + previewWidth, ControlsWidth = controlsWidth, ModeY = bodyY,
					BodyY = modeY, BodyHeight = bodyHeight, BodyContentHeight = bodyContentHeight,
					FooterY = panelHeight - footerHeight, PickerSize = selector, SliderWidth = 0.0F,
					Scrollable = bodyContentHeight > bodyHeight + 0.5F
				};
			}
			// In the narrow layout the preview starts two rows below the title. Remaining is the
			// height left after the footer and a 6-pixel gap.
			float modeTop = titleHeight + 6.0F + 2.0F * (row + 6.0F), remaining = Math.Max(2.0F, panelHeight - modeTop - footerHeight - 6.0F);
			// The preview may take at least 70 pixels, at most 380 when the height is automatic,
			// and must leave preview (up to two rows) for the body. The panel height is then
			// rebuilt from its parts. Example with a 1080 screen, title 20, row 20, automatic
			// height: maximum 798, modeTop 78, remaining 628, space min(380, 404) = 380, body 224,
			// height 774.
			float preview = Math.Min(2.0F * (row + 6.0F), Math.Max(1.0F, remaining * 0.4F));
			float space = Math.Max(70.0F, remaining - controlsHeight);
			if (requestedHeight <= 0.0F) space = Math.Min(380.0F, space);
			space = Math.Min(space, Math.Max(1.0F, remaining - preview));
			float narrowBodyHeight = Math.Min(bodyContentHeight, Math.Max(1.0F, remaining - space));
			return new MonitorPanelLayout {
				Width = width, Height = modeTop + space + 6.0F + narrowBodyHeight + footerHeight,
				PreviewHeight = space, PreviewX = 12.0F, PreviewY = modeTop, PreviewWidth = width - 24.0F,
				ControlsX = 12.0F, ControlsWidth = width - 24.0F,
				ModeY = titleHeight + 6.0F + row + 6.0F, BodyY = modeTop + space + 6.0F,
				FooterY = modeTop + space + 6.0F + narrowBodyHeight, SliderWidth = width - 24.0F,
				BodyHeight = narrowBodyHeight, BodyContentHeight = bodyContentHeight, PickerSize = selector,
				Scrollable = bodyContentHeight > narrowBodyHeight + 0.5F
			};
		}
		public static float NormalizePanelWidth(float value) {
			// NaN or infinite input falls back to 360; anything else is clamped to 360..8192.
			return float.IsNaN(value) || float.IsInfinity(value) ? DefaultPanelWidth : Math.Max(MinimumPanelWidth, Math.Min(MaximumPanelWidth, value));
		}
		public static float ReadPanelWidth(string text) {
			float value;
			// Invariant culture makes "400.5" parse the same under every locale. Unparsable text
			// gives the default width.
			return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
				? NormalizePanelWidth(value) : DefaultPanelWidth;
		}
		/// <summary>True (also on corrupt or legacy input) preserves detailed save images.</summary>
		public static bool ReadTextureDetails(string text) {
			bool value;
			// Boolean text is taken as written. Numeric text is true only above zero, so "0" and
			// "-1" give false, while any non-numeric text gives true.
			if (bool.TryParse(text, out value)) return value;
			float number;
			return !float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
				|| float.IsNaN(number) || float.IsInfinity(number) || number > 0.0F;
		}
		public static float PanelWidth(float requested, int fontSize, float screenWidth) {
			float maximum = MaximumWidth(screenWidth, fontSize, false);
			// Normalizes the stored width first, then fits it between the narrow minimum and
			// maximum for this font and screen.
			return Math.Max(Math.Min(maximum, MinimumWidth(fontSize, false)), Math.Min(maximum, NormalizePanelWidth(requested)));
		}
		public static int RefreshRate(int value) { return Math.Max(5, Math.Min(60, value)); }
		/// <summary>Drop passed refresh points without accumulating missed frames after a pause.</summary>
		public static float NextFrame(float now, float previous, int rate) {
			float interval = 1.0F / RefreshRate(rate);
			// While the previous deadline is still less than one interval old, the next deadline
			// advances by exactly one interval, which keeps a steady cadence. A first call
			// (previous ≤ 0), a clock running backwards, or a long pause restarts from now. At
			// rate 30, previous 1.0 and now 1.01 give 1.0333, while now 1.5 gives 1.5333.
			return previous > 0.0F && now >= previous && now - previous < interval ? previous + interval : now + interval;
		}
		public static bool FieldOfView(string text, out float value) {
			// The parsed value is written out even when it falls outside 10..120 and the method
			// returns false.
			return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 10.0F && value <= 120.0F;
		}
		public static int AnnotationFontSize(int uiFontSize, int width, int height) {
			int reference = Math.Max(1, Math.Min(width, height));
			// Scales by the square root of the shorter side over 1080; UI font 14 at 3840×2160
			// gives 14 × 1.414 ≈ 20.
			return Math.Max(10, (int)Math.Round(Math.Max(10, uiFontSize) * Math.Sqrt(reference / 1080.0)));
		}
		public static MonitorFraming Frame(Vector3 center, Bounds bounds, Quaternion rotation,
			float aspect, float fov) {
			// vertical and half are the tangents of the vertical and horizontal half-angles. Each
			// of the 8 box corners is measured in view axes. span is the orthographic height with
			// a 6% margin on each side, where horizontal reach is divided by aspect. distance is
			// how far back the corner needs the view to be for it to fit the frustum with 6%
			// margin, less its depth along forward.
			Vector3 right = rotation * Vector3.right, up = rotation * Vector3.up, forward = rotation * Vector3.forward;
			float vertical = (float)Math.Tan(fov * Math.PI / 360.0);
			float half = vertical * Math.Max(0.05F, aspect);
			float span = 0.01F, distance = 0.01F;
			foreach (int xs in new[] { -1, 1 }) foreach (int ys in new[] { -1, 1 }) foreach (int zs in new[] { -1, 1 }) {
				Vector3 point = bounds.center + Vector3.Scale(bounds.extents,
					new Vector3(xs, ys, zs)) - center;
				float x = Math.Abs(Vector3.Dot(point, right));
				float y = Math.Abs(Vector3.Dot(point, up));
				float depth = Vector3.Dot(point, forward);
				span = Math.Max(span, 2.12F * Math.Max(y,
					x / Math.Max(0.05F, aspect)));
				distance = Math.Max(distance, 1.06F * Math.Max(x / half, y / vertical) - depth);
			}
			float radius = EnclosingRadius(center, bounds);
			// Adds a small clearance of 0.5% of the radius, at least 0.025.
			return new MonitorFraming { Span = span, Distance = distance + Math.Max(0.025F, radius * 0.005F), Radius = radius };
		}
		public static float CameraDistance(bool orthographic, float distance, float zoom, Vector3 center, Bounds bounds, Quaternion rotation) {
			float radius = EnclosingRadius(center, bounds);
			// An orthographic camera only has to stay outside the enclosing radius, plus 5% and
			// 0.1.
			if (orthographic) return Math.Max(distance, radius * 1.05F + 0.1F);
			Vector3 direction = rotation * Vector3.forward, extents = bounds.extents;
			// projected is how far the box reaches from center along the negative forward axis.
			// The camera distance never falls below it plus the same clearance used in Frame,
			// whatever the zoom.
			float projected = Math.Abs(direction.x) * extents.x + Math.Abs(direction.y) * extents.y + Math.Abs(direction.z) * extents.z - Vector3.Dot(bounds.center - center, direction);
			return Math.Max(distance * ClampZoom(zoom), Math.Max(0.01F, projected) + Math.Max(0.025F, radius * 0.005F));
		}
		public static Float2 CameraClipping(bool orthographic, float radius, float distance, Vector3 center, Bounds bounds, Quaternion rotation) {
			// Near starts at 0.05% of the radius, clamped to 0.002..0.02. Far covers the distance
			// plus the full enclosing diameter plus 1, and is at least 10.
			float near = Math.Max(0.002F, Math.Min(0.02F, radius * 0.0005F));
			float enclosing = EnclosingRadius(center, bounds);
			float far = Math.Max(distance + enclosing * 2.0F + 1.0F, 10.0F);
			if (!orthographic) {
				Vector3 direction = rotation * Vector3.forward, extents = bounds.extents;
				// projected is the gap along forward between a point at distance and the nearest
				// box extent. Near is pushed up to half that gap, capped at half the distance, for
				// better depth precision.
				float projected = distance + Vector3.Dot(bounds.center - center, direction) - Math.Abs(direction.x) * extents.x - Math.Abs(direction.y) * extents.y - Math.Abs(direction.z) * extents.z;
				near = Math.Max(near, Math.Max(0.0F, Math.Min(projected, distance)) * 0.5F);
			}
			return new Float2(near, far);
		}
		public static float EnclosingRadius(Vector3 center, Bounds bounds) {
			Vector3 offset = bounds.center - center, extents = bounds.extents;
			// Adds each axis's absolute offset to the extent to get the farthest corner from
			// center. A box centered on center with extents (1, 2, 2) gives 3; the floor is 0.05.
			return Math.Max(0.05F, new Vector3(Math.Abs(offset.x) + extents.x, Math.Abs(offset.y) + extents.y,
				Math.Abs(offset.z) + extents.z).magnitude);
		}
		public static float Span(float radius, float aspect, float zoom) {
			// Aspect is clamped to 0.05..1, so only portrait views widen the span; radius 1 at
			// aspect 0.5 gives 4.4.
			return Math.Max(0.01F, radius * 2.2F / Math.Max(0.05F, Math.Min(1.0F, aspect)))
				* ClampZoom(zoom);
		}
		public static float Distance(float radius, float aspect, float zoom, float fov = 45.0F) {
			// In portrait views the half-angle narrows to the horizontal one. A sphere of 1.1 ×
			// radius fits at 1.1r / sin(half-angle); fov 45 at aspect 1 gives about 2.87r.
			double verticalHalf = Math.Atan(Math.Tan(fov * Math.PI / 360.0) *
				Math.Min(1.0F, Math.Max(0.05F, aspect)));
			return Math.Max(radius * 1.02F, (float)(radius * 1.1 / Math.Sin(verticalHalf)) * ClampZoom(zoom));
		}
		/// <summary>Fine zoom is continuous. Snap zoom lands at 1x, 1.5x, 2.25x, ...</summary>
		public static float WheelZoom(float zoom, float delta, bool fine, bool snap) {
			zoom = ClampZoom(zoom);
			if (float.IsNaN(delta) || float.IsInfinity(delta) || delta == 0)
				return zoom;
			// Continuous zoom is exponential in delta; a non-fine delta of 10 multiplies by e^0.6
			// ≈ 1.82.
			if (fine || !snap)
				return ClampZoom(zoom * (float)Math.Exp(delta * (fine ? 0.006 : 0.06)));
			// Snap zoom works on the base-1.5 exponent, moving at least one step per 3 units of
			// delta. A zoom off the grid first lands on the neighbouring grid step: zoom 2 has
			// exponent 1.71, so delta 3 gives 1.5² = 2.25 and delta -3 gives 1.5. The 0.000001
			// tolerance keeps exact grid values from rounding the wrong way.
			double exponent = Math.Log(zoom) / Math.Log(1.5);
			double steps = Math.Max(1.0, Math.Round(Math.Abs(delta) / 3.0F));
			double next = delta > 0 ? Math.Floor(exponent + 0.000001) + steps
				: Math.Ceiling(exponent - 0.000001) - steps;
			return ClampZoom((float)Math.Pow(1.5, next));
		}
		public static float ClampZoom(float zoom) {
			// NaN maps to 1; infinities clamp to the bounds.
			return float.IsNaN(zoom) ? 1.0F : Math.Max(MinimumZoom, Math.Min(MaximumZoom, zoom));
		}
		public static float RestoreAlpha(float blackR, float blackG, float blackB,
			float whiteR, float whiteG, float whiteB) {
			// Compares the same render over black and over white. The largest channel difference
			// is how much background shows through, so black 0.2 with white 0.7 gives alpha 0.5.
			return Math.Max(0.0F, Math.Min(1.0F, 1.0F - Math.Max(whiteR - blackR, Math.Max(
				whiteG - blackG, whiteB - blackB))));
		}
		public static float RestoreColor(float black, float alpha) {
			// Divides out the black background's premultiplication; 0.2 at alpha 0.5 gives 0.4.
			// Near-zero alpha returns 0.
			return alpha <= 0.001F ? 0.0F : Math.Max(0.0F, Math.Min(1.0F, black / alpha));
		}
		public static bool MatchAspect(string text, bool width, double aspect, out string paired) {
			paired = null;
			int value;
			if (!int.TryParse(text, out value) || value < 1 || aspect <= 0.0 || double.IsNaN(aspect) || double.IsInfinity(aspect)) return false;
			// When width is true the text is a width and the paired value is a height, so 1920 at
			// aspect 16/9 gives 1080. The result is rounded half away from zero and is at least 1.
			double result = width ? value / aspect : value * aspect;
			paired = Math.Max(1.0, Math.Round(result, MidpointRounding.AwayFromZero)).ToString("0", CultureInfo.InvariantCulture);
			return true;
		}
		public static bool Resolution(string widthText, string heightText, out int width, out int height) {
			width = height = 0;
			// Each side is limited to 32768 and the total area to 268,435,456 pixels, computed in
			// long so the product cannot overflow.
			return int.TryParse(widthText, out width) && int.TryParse(heightText, out height) &&
				width >= 1 && height >= 1 && width <= MaximumOutputDimension && height <= MaximumOutputDimension &&
				(long)width * height <= MaximumOutputPixels;
		}
		public static FloatRect OutputFrame(FloatRect viewport, int width, int height) {
			// Fits the output aspect inside the viewport and centers it; an 800×600 viewport with
			// 1920×1080 output gives 800×450 at a y offset of 75.
			float scale = Math.Min(viewport.Width / width, viewport.Height / height);
			float w = width * scale, h = height * scale;
			return new FloatRect(viewport.X + (viewport.Width - w) / 2.0F, viewport.Y + (viewport.Height - h) / 2.0F, w, h);
		}
		public static float ExportScaleY(float previewAspect, float outputAspect) {
			// The factor is below 1 only when the output is wider than the preview. ExportFov
			// shrinks the tangent of the half-angle by it, so fov 60 at 0.5 becomes about 32.2.
			return Math.Min(1.0F, Math.Max(0.0001F, previewAspect) / Math.Max(0.0001F, outputAspect));
		}
		public static float ExportFov(float fov, float scaleY) {
			return (float)(Math.Atan(Math.Tan(fov * Math.PI / 360.0) * scaleY) * 360.0 / Math.PI);
		}
		public static bool ClipLine(ref Vector2 a, ref Vector2 b, float width, float height) {
			if (float.IsNaN(a.x) || float.IsNaN(a.y) || float.IsNaN(b.x) || float.IsNaN(b.y) ||
				float.IsInfinity(a.x) || float.IsInfinity(a.y) || float.IsInfinity(b.x) || float.IsInfinity(b.y))
				return false;
			// Parametric clipping: low and high bound the part of a→b inside 0..width by
			// 0..height, and each edge can raise low or lower high.
			Vector2 delta = b - a;
			float low = 0.0F, high = 1.0F;
			if (!Boundary(-delta.x, a.x, ref low, ref high) || !Boundary(delta.x, width - a.x, ref low, ref high) ||
				!Boundary(-delta.y, a.y, ref low, ref high) || !Boundary(delta.y, height - a.y, ref low, ref high))
				return false;
			// b is computed before a changes, because both use the original a.
			b = a + delta * high; a = a + delta * low;
			return true;
		}
		private static bool Boundary(float direction, float distance, ref float low, ref float high) {
			// A segment parallel to this edge is kept only if it lies on the inner side.
			// Otherwise, an entering crossing raises low and a leaving one lowers high, and an
			// empty interval rejects the line.
			if (Math.Abs(direction) < 0.000001F) return distance >= 0.0F;
			float crossing = distance / direction;
			if (direction < 0.0F) {
				if (crossing > high) return false;
				low = Math.Max(low, crossing);
			} else {
				if (crossing < low) return false;
				high = Math.Min(high, crossing);
			}
			return true;
		}
		/// <summary>Keep the whole title bar reachable below the KSP top bar.</summary>
		public static FloatRect Window(float screenWidth, float screenHeight, FloatRect current) {
			return Window(screenWidth, screenHeight, current, false);
		}
		public static FloatRect Window(float screenWidth, float screenHeight, FloatRect current, bool wide) {
			// Width is at least 360 but within the screen minus 16. The position is clamped so the
			// whole window keeps an 8-pixel margin from each screen edge.
			float width = Math.Min(Math.Max(360.0F, current.Width), Math.Max(1.0F, screenWidth - 16.0F));
			float usable = Math.Max(1.0F, screenHeight - 16.0F), height = Math.Min(Math.Max(1.0F, current.Height), usable);
			float topBar = 8.0F;
			return new FloatRect(Math.Max(8.0F, Math.Min(current.X, screenWidth - width - 8.0F)),
				Math.Max(topBar, Math.Min(current.Y, screenHeight - height - topBar)), width, height);
		}
	}
}
