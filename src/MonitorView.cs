/*
 * Stateful input helpers and image builders around the MonitorView value core. These are a
 * pinch-zoom accumulator, an orbit-or-click gesture tracker, a navigation cube that picks and
 * rasterizes into Color32 arrays, and screenshot naming and writing. Cube zones are the -1/0/1
 * vectors that Pick returns and Rasterize highlights as hover. Dragging goes through
 * MonitorView.Orbit, and zoom results go through MonitorView.ClampZoom.
 */
using System;


using UnityEngine;

namespace Stencil {
	/// <summary>Small stateful gesture guard used outside the testable value core.</summary>
	internal sealed class MonitorPinchZoom {
		/// <summary>
		/// _last starts at negative infinity, so the first Apply always begins a new gesture.
		/// </summary>
		float _start, _last = float.NegativeInfinity, _travel;
		internal float Apply(float current, float steps, float now) {
			// A pause over 0.3 s, or time running backwards, starts a new gesture from the current
			// zoom. Zoom is then derived from the start value and the total travel instead of
			// compounding: start 2 with +5 steps gives travel 0.6 and zoom 2 / 1.6 = 1.25. The
			// 0.05 floor limits zooming in to 20 times the start.
			if (now - _last > 0.3F || now < _last) {
				_start = MonitorView.ClampZoom(current);
				_travel = 0.0F;
			}
			_last = now; _travel += steps * 0.12F;
			return MonitorView.ClampZoom(_start / Math.Max(0.05F, 1.0F + _travel));
		}
		/// <summary>
		/// Forces the next Apply to begin a fresh gesture.
		/// </summary>
		internal void Reset() { _last = float.NegativeInfinity; }
	}

	/// <summary>Shared orbit and viewport-cube gesture semantics for main and compare views.</summary>
	public struct MonitorCubeGesture {
		public bool Active { get; private set; }
		public bool Dragging { get; private set; }
		public int Button { get; private set; }
		Vector2 _start; Quaternion _rotation; Vector3 _click;
		public void Begin(int button, Vector2 point, Quaternion rotation, Vector3 direction) {
			// Only buttons 0 and 1 become active, and only button 0 records a click direction.
			Active = button == 0 || button == 1; Dragging = false; Button = button;
			_start = point; _rotation = rotation; _click = button == 0 ? direction : Vector3.zero;
		}
		public bool Drag(Vector2 point, out Quaternion rotation) {
			rotation = _rotation; if (!Active) return false;
			// Movement beyond 4 pixels (squared 16) turns on dragging, and it stays on until the
			// gesture ends. Rotation is always rebuilt from the starting rotation and the total
			// offset.
			if ((point - _start).sqrMagnitude > 16.0F) Dragging = true;
			if (!Dragging) return false;
			rotation = MonitorView.Orbit(_rotation, point - _start); return true;
		}
		public Vector3 End() {
			// Returns the click direction only for an active gesture that never dragged, then
			// clears all state.
			Vector3 direction = Active && !Dragging ? _click : Vector3.zero;
			Cancel(); return direction;
		}
		public void Cancel() { Active = Dragging = false; _click = Vector3.zero; }
	}

	/// <summary>Lab-style viewport navigation cube: face map plus rotated projection.</summary>
	public static class MonitorViewCube {
		/// <summary>
		/// Normals and Captions share one index order, paired by axis x, y, z; FacePoint and
		/// Rasterize rely on faces 0–1, 2–3 and 4–5 being those pairs.
		/// </summary>
		public static readonly Vector3[] Normals = { Vector3.right, Vector3.left,
			Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
		public static readonly string[] Captions = { "monitor.right", "monitor.left",
			"monitor.top", "monitor.bottom", "monitor.front", "monitor.back" };
		public const float Scale = 0.27F;
		public static Quaternion Roll(Quaternion rotation, bool clockwise) {
			float s = (float)Math.Sqrt(0.5);
			// Multiplies by a 90-degree turn about the local z axis (sine and cosine of 45
			// degrees), then renormalizes to stop drift over repeated rolls.
			Quaternion q = rotation * new Quaternion(0.0F, 0.0F, clockwise ? s : -s, s);
			float length = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
			return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
		}
		public static Color32[] RollIcon(int size) {
			Vector2[] icon = new Vector2[27];
			for (int i = 0; i < 25; i++) {
				// Indices 0..24 trace a 270-degree arc of radius 0.62 from 45 to 315 degrees.
				// Points 25 and 26 form the arrowhead at the arc's end.
				double angle = (0.25 + 1.5 * i / 24.0) * Math.PI;
				icon[i] = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * 0.62F;
			}
			Vector2 start = icon[24], direction = new Vector2(0.7071068F, 0.7071068F);
			Vector2 side = new Vector2(-direction.y, direction.x);
			icon[25] = start - direction * 0.31F + side * 0.23F;
			icon[26] = start - direction * 0.31F - side * 0.23F;
			Color32[] pixels = new Color32[size * size];
			for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
				Vector2 point = new Vector2(2.0F * (x + 0.5F) / size - 1.0F, 2.0F * (y + 0.5F) / size - 1.0F);
				float distance = float.MaxValue;
				for (int i = 0; i < 26; i++) {
					// Segments 0..23 follow the arc, and segments 24 and 25 both start at the arc
					// end to draw the two arrowhead strokes.
					Vector2 a = i < 24 ? icon[i] : start, ab = icon[i + 1] - a;
					float t = Vector2.Dot(point - a, ab) / ab.sqrMagnitude;
					distance = Math.Min(distance, (point - a - ab * Math.Max(0.0F, Math.Min(1.0F, t))).magnitude);
				}
				// Pixel centers map into -1..1, so one pixel spans 2/size and both edges ramp over
				// about a pixel. Points within 0.08 of the stroke are white and opaque, and the
				// band out to 0.13 is black at 45% alpha.
				float coverage = Math.Max(0.0F, Math.Min(1.0F, (0.13F - distance) * size / 2.0F));
				float shadow = Math.Max(0.0F, Math.Min(1.0F, (0.08F - distance) * size / 2.0F));
				byte darkness = (byte)Math.Round(255.0F * shadow);
				// Rows are stored in reverse of y; Fill uses the same flip.
				pixels[(size - y - 1) * size + x] = new Color32(darkness, darkness, darkness,
					(byte)Math.Round(255.0F * coverage * (0.45F + 0.55F * shadow)));
			}
			return pixels;
		}
		public static Vector2 Project(Vector3 point, Quaternion rotation) {
			// Orthographic projection onto the view's right and up axes into 0..1 with y downward,
			// so a cube of half-size 1 spans 0.27 each side of the middle.
			return new Vector2(0.5F + Vector3.Dot(point, rotation * Vector3.right) * Scale,
				0.5F - Vector3.Dot(point, rotation * Vector3.up) * Scale);
		}
		public static Vector3 Pick(Vector2 point, Quaternion rotation) {
			// Inverts Project: a ray starts 4 units behind the view plane and runs along forward,
			// and slab tests against the [-1, 1] cube find the entry point within t 0..10. Each
			// axis of the hit is classed as -1, 0 or 1 by the 0.64 threshold, giving a face
			// center, edge or corner. A miss returns zero.
			Vector3 origin = rotation * new Vector3((point.x - 0.5F) / Scale,
				-(point.y - 0.5F) / Scale, -4.0F), direction = rotation * Vector3.forward;
			float near = 0.0F, far = 10.0F;
			if (!Slab(origin.x, direction.x, ref near, ref far) || !Slab(origin.y, direction.y, ref near, ref far)
				|| !Slab(origin.z, direction.z, ref near, ref far)) return Vector3.zero;
			Vector3 hit = origin + direction * near;
			return new Vector3(Region(hit.x), Region(hit.y), Region(hit.z));
		}
		private static float Region(float value) { return value < -0.64F ? -1 : value > 0.64F ? 1 : 0; }
		private static bool Slab(float origin, float direction, ref float near, ref float far) {
			if (Math.Abs(direction) < 0.000001F) return origin >= -1.0F && origin <= 1.0F;
			float a = (-1.0F - origin) / direction, b = (1.0F - origin) / direction;
			near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
			return near <= far;
		}
		public static Vector3 FacePoint(int face, float a, float b) {
			Vector3 n = Normals[face];
			// a and b are in-plane coordinates; x faces place them as (b, a) on y and z.
			return face < 2 ? new Vector3(n.x, b, a) : face < 4 ? new Vector3(a, n.y, b) : new Vector3(a, b, n.z);
		}
		public static Color32[] Rasterize(Quaternion rotation, Vector3 hover, int size) {
			// The 0.64 cuts split each face into the same 3×3 zones that Region uses in Pick.
			Color32[] pixels = new Color32[size * size]; float[] coordinate = { -1.0F, -0.64F, 0.64F, 1.0F };
			Vector3 forward = rotation * Vector3.forward;
			for (int face = 0; face < 6; face++) {
				// Faces whose normal does not point against forward are skipped, so only the
				// visible side is drawn.
				if (Vector3.Dot(Normals[face], forward) >= -0.0001F) continue;
				Color32 tint = new Color32(255, 255, 255, (byte)(face < 2 ? 42 : face < 4 ? 66 : 54));
				for (int row = 0; row < 3; row++) for (int column = 0; column < 3; column++) {
					Vector3 zone = FacePoint(face, column - 1, row - 1);
					// Integer coordinates make zone a -1/0/1 vector, so it can match hover
					// exactly.
					Color32 fill = hover != Vector3.zero && zone == hover ? new Color32(255, 255, 255, 118) : tint;
					Vector2[] polygon = { Project(FacePoint(face, coordinate[column], coordinate[row]), rotation) * size,
						Project(FacePoint(face, coordinate[column], coordinate[row + 1]), rotation) * size,
						Project(FacePoint(face, coordinate[column + 1], coordinate[row + 1]), rotation) * size,
						Project(FacePoint(face, coordinate[column + 1], coordinate[row]), rotation) * size };
					Fill(pixels, size, polygon, fill);
				}
			}
			return pixels;
		}
		private static void Fill(Color32[] pixels, int size, Vector2[] polygon, Color32 color) {
			int left = size - 1, bottom = size - 1, right = 0, top = 0;
			foreach (Vector2 point in polygon) {
				left = Math.Min(left, (int)Math.Floor(point.x)); bottom = Math.Min(bottom, (int)Math.Floor(point.y));
				right = Math.Max(right, (int)Math.Ceiling(point.x)); top = Math.Max(top, (int)Math.Ceiling(point.y));
			}
			// The sign of the shoelace sum gives the winding. Nearly degenerate quads, such as
			// faces seen edge-on, are skipped.
			float signed = 0.0F;
			for (int i = 0; i < 4; i++) { Vector2 a = polygon[i], b = polygon[(i + 1) % 4]; signed += a.x * b.y - a.y * b.x; }
			if (Math.Abs(signed) < 0.01F) return;
			// Each edge function is normalized so it gives the pixel distance inside that edge,
			// with the sign flipped to suit either winding.
			Vector3[] edges = new Vector3[4]; float flip = signed > 0.0F ? 1.0F : -1.0F;
			for (int i = 0; i < 4; i++) {
				Vector2 a = polygon[i], edge = polygon[(i + 1) % 4] - a;
				float scale = flip / Math.Max(0.0001F, edge.magnitude);
				edges[i] = new Vector3(-edge.y * scale, edge.x * scale, (edge.y * a.x - edge.x * a.y) * scale);
			}
			left = Math.Max(0, left); right = Math.Min(size - 1, right);
			Color32 border = new Color32(0, 0, 0, 95);
			for (int y = Math.Max(0, bottom); y <= Math.Min(size - 1, top); y++) {
				float x0 = left + 0.5F, y0 = y + 0.5F;
				float e0 = edges[0].x * x0 + edges[0].y * y0 + edges[0].z;
				float e1 = edges[1].x * x0 + edges[1].y * y0 + edges[1].z;
				float e2 = edges[2].x * x0 + edges[2].y * y0 + edges[2].z;
				float e3 = edges[3].x * x0 + edges[3].y * y0 + edges[3].z;
				for (int x = left; x <= right; x++) {
					if (e0 >= 0.0F && e1 >= 0.0F && e2 >= 0.0F && e3 >= 0.0F)
						pixels[(size - y - 1) * size + x] = e0 < 1.25F || e1 < 1.25F || e2 < 1.25F || e3 < 1.25F ? border : color;
					e0 += edges[0].x; e1 += edges[1].x; e2 += edges[2].x; e3 += edges[3].x;
				}
			}
		}
	}
	public static class MonitorScreenshot {
		public static string FileName(string shipName, System.DateTime time) {
			// Invalid file-name characters become '_' and trailing spaces and dots are dropped. An
			// empty result becomes "Untitled", and names are cut to 120 characters before the
			// millisecond timestamp.
			string safe = (shipName ?? "").Trim();
			foreach (char bad in System.IO.Path.GetInvalidFileNameChars()) safe = safe.Replace(bad, '_');
			safe = safe.TrimEnd(' ', '.');
			if (safe.Length == 0) safe = "Untitled";
			if (safe.Length > 120) safe = safe.Substring(0, 120);
			return safe + "_" + time.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture) + ".png";
		}
		public static string Write(string directory, string shipName, System.DateTime time, byte[] png) {
			// CreateNew never overwrites a file. When it fails because the path exists, the next
			// millisecond's name is tried; other IO errors are rethrown. After 10000 taken names
			// it throws, and otherwise returns the path it wrote.
			System.IO.Directory.CreateDirectory(directory);
			for (int attempt = 0; attempt < 10000; attempt++) {
				string path = System.IO.Path.Combine(directory, FileName(shipName, time.AddMilliseconds(attempt)));
				System.IO.FileStream stream;
				try { stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew,
					System.IO.FileAccess.Write, System.IO.FileShare.None); }
				catch (System.IO.IOException) { if (System.IO.File.Exists(path)) continue; throw; }
				using (stream) stream.Write(png, 0, png.Length);
				return path;
			}
			throw new System.IO.IOException("No unused screenshot timestamp is available.");
		}
	}
}
