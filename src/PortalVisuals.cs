using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortalGun
{
	/// <summary>
	/// An elliptic portal drawn with plain meshes, so nothing depends on one particular
	/// texture or asset, plus the little sparkle when one dies.
	/// </summary>
	internal static class PortalVisuals
	{
		// The least a mouth is drawn off the surface it stands on.
		public const float SurfaceOffset = 0.03f;

		/// <summary>How far the aperture may climb off the wall when there is something in
		/// the way; too high and a portal sits in the air.</summary>
		private const float MaxLift = 0.08f;

		/// <summary>A little over where the solid geometry ends, or the mouth is half sunk in it.</summary>
		private const float LiftClearance = 0.012f;

		// How far inside the aperture the view disc's outer ring sits.
		private const float ViewInset = 0.04f;

		/// <summary>
		/// The viewer's own pair comes first and anyone else's second, and ColourFor picks among
		/// them.
		/// </summary>
		public static readonly Color OwnA = new Color(0.1f, 0.9f, 1f);
		public static readonly Color OwnB = new Color(1f, 0.62f, 0.05f);
		public static readonly Color OtherA = new Color(1f, 0.15f, 0.9f);
		public static readonly Color OtherB = new Color(0.2f, 1f, 0.25f);

		/// <summary>
		/// Keyed by the size's Key and never emptied.
		/// </summary>
		private static readonly Dictionary<Vector3, Mesh> LinkedMeshes = new Dictionary<Vector3, Mesh>();
		private static readonly Dictionary<Vector3, Mesh> InactiveMeshes = new Dictionary<Vector3, Mesh>();
		private static Shader _shader;
		private static Material _frameMaterial;

		/// <summary>Whole window for the live view: the aperture exactly.</summary>
		public static readonly Vector4 FullWindow = new Vector4(-1f, 1f, -1f, 1f);

		/// <summary>How far the mouth is drawn off the surface it was chosen on. The surface is
		/// measured first: the mouth is raised just above the closest solid thing anywhere
		/// behind it, up to MaxLift, and an open wall costs nothing - there "above it" is the
		/// wall again.</summary>
		public static float LiftOver(PortalPose pose, PortalDims dims)
		{
			// Samples a 9 by 15 grid inside the ellipse, each point 0.2 m out from the surface and
			// cast back 0.3 m. A hit closer than 0.2 m is something standing that far proud: a hit
			// at 0.15 m gives 0.05, plus LiftClearance, for 0.062. A bare wall is hit at 0.2 m,
			// gives 0.012, and is raised to SurfaceOffset 0.03.
			var solid = PortalPlacement.SolidMask(null);
			var over = 0f;

			const int columns = 8;
			const int rows = 14;
			const float depth = 0.2f;
			const float reach = 0.3f;

			var hw = dims.HalfWidth;
			var hh = dims.HalfHeight;

			for (var c = 0; c <= columns; c++)
			{
				for (var r = 0; r <= rows; r++)
				{
					var flat = new Vector3(Mathf.Lerp(-hw, hw, c / (float)columns), Mathf.Lerp(-hh, hh, r / (float)rows), depth);
					// The factor 1.02 lets samples lying just on the rim count.
					if (!dims.Inside(new Vector3(flat.x, flat.y, 0f), 1.02f))
					{
						continue;
					}

					if (Physics.Raycast(pose.ToWorld(flat), -pose.Normal, out var hit, reach, solid, QueryTriggerInteraction.Ignore))
					{
						over = Mathf.Max(over, depth - hit.distance);
					}
				}
			}

			return Mathf.Clamp(over + LiftClearance, SurfaceOffset, MaxLift);
		}

		/// <summary>
		/// A disc standing on top of the opening, carrying the already-rendered view. UVs
		/// map [-1,1] over the opening and samples out of it are clamped at the edge, so
		/// whatever the ring does not cover shows the nearest pixel of the view.
		/// </summary>
		public static Mesh NewViewMesh(PortalDims dims, out Vector2[] uvs, out Vector3[] vertices)
		{
			// The first Ring is the centre vertex, whose offset is never read. The only ring sits
			// ViewInset inside the edge.
			var mesh = BuildRings("PortalView", dims,
				new Ring(0f, 1f, 1f),
				new Ring(-ViewInset, 1f, 1f));

			// Marked dynamic because the UVs are rewritten whenever the window changes. The
			// vertices and the UV array are handed out for that.
			mesh.MarkDynamic();
			vertices = mesh.vertices;
			uvs = new Vector2[vertices.Length];
			SetViewWindow(mesh, uvs, vertices, FullWindow);

			return mesh;
		}

		/// <summary>
		/// The view disc for a torn opening: the opening's own outline, filled, carrying the
		/// whole view window.
		/// </summary>
		public static Mesh NewOpeningView(Vector2[] opening, PortalDims dims, out Vector2[] uvs, out Vector3[] vertices)
		{
			var verts = new List<Vector3>(opening.Length);
			var cols = new List<Color>(opening.Length);
			var hw = dims.HalfWidth;
			var hh = dims.HalfHeight;

			foreach (var p in opening)
			{
				// Opening points are in metres, and dividing by the half extents puts them in the
				// [-1,1] space of the ellipse meshes. For example, 0.5 m over a 0.5 m half width
				// gives 1.
				verts.Add(new Vector3(p.x / hw, p.y / hh, 0f));
				cols.Add(Color.white);
			}

			var mesh = NewMesh("PortalViewTorn", verts, cols, Triangulate(opening, 0));
			mesh.MarkDynamic();
			vertices = mesh.vertices;
			uvs = new Vector2[vertices.Length];
			SetViewWindow(mesh, uvs, vertices, FullWindow);

			return mesh;
		}

		/// <summary>
		/// Fill for a torn opening: the centre shade all the way out to the opening's own
		/// line, and a band from 10 cm inside it out to the line, shading from the middle
		/// colour to white.
		/// </summary>
		public static Mesh NewOpeningFill(string name, Vector2[] opening, PortalDims dims, float centreValue, float centreAlpha, float midValue, float midAlpha)
		{
			var verts = new List<Vector3>();
			var cols = new List<Color>();
			var n = opening.Length;
			var hw = dims.HalfWidth;
			var hh = dims.HalfHeight;
			foreach (var p in opening)
			{
				verts.Add(new Vector3(p.x / hw, p.y / hh, 0f));
				cols.Add(new Color(centreValue, centreValue, centreValue, centreAlpha));
			}

			// The fill uses only the first row, so its indices start at 0.
			var tris = Triangulate(opening, 0);

			// Second ring 10 cm in from the opening's line.
			var mid = verts.Count;
			foreach (var p in opening)
			{
				var len = p.magnitude;
				// Points further than 15 cm out are pulled 10 cm toward the origin, so 0.5 m
				// becomes 0.4 m. Nearer points are halved instead, so none crosses to the other
				// side.
				var pulled = len > 0.15f ? p * (1f - 0.1f / len) : p * 0.5f;
				verts.Add(new Vector3(pulled.x / hw, pulled.y / hh, 0f));
				// The band lies over the fill, so its alpha is reduced by the fill's and floored
				// at 0. For example, centreAlpha 0.18 with midAlpha 0.3 gives 0.12.
				cols.Add(new Color(midValue, midValue, midValue, Mathf.Max(0f, midAlpha - centreAlpha)));
			}

			// Outer edge of the band, on the opening's line.
			var rim = verts.Count;
			foreach (var p in opening)
			{
				verts.Add(new Vector3(p.x / hw, p.y / hh, 0f));
				cols.Add(new Color(1f, 1f, 1f, Mathf.Max(0f, 1f - centreAlpha)));
			}

			// Two triangles per edge join the middle ring to the rim, wound as in BuildRings.
			for (var i = 0; i < n; i++)
			{
				var j = (i + 1) % n;
				var a = mid + i;
				var b = mid + j;
				var c = rim + i;
				var d = rim + j;
				tris.Add(a);
				tris.Add(b);
				tris.Add(d);
				tris.Add(a);
				tris.Add(d);
				tris.Add(c);
			}

			return NewMesh(name, verts, cols, tris);
		}

		/// <summary>
		/// A polygon cut into triangles by ear clipping. Orientation is taken from the ring
		/// as given, so the polygon says which way it goes and the drawing just does what
		/// it is told.
		/// </summary>
		private static List<int> Triangulate(Vector2[] ring, int first)
		{
			var n = ring.Length;
			var idx = new List<int>(3 * n);

			// Ear clipping copes with reflex corners, where a plain fan would cross itself.
			var twiceSignedArea = 0f;
			// Shoelace sum: twice the signed area, positive when the ring runs counter-clockwise.
			for (var i = 0; i < n; i++)
			{
				twiceSignedArea += Cross(ring[i], ring[(i + 1) % n]);
			}

			var keep = new List<int>(n);
			for (var i = 0; i < n; i++)
			{
				// A clockwise ring is walked backwards, so every convex corner has a non-negative
				// cross.
				keep.Add(twiceSignedArea >= 0f ? i : n - 1 - i);
			}

			// Bounds the passes, since each pass removes one vertex or gives up.
			var budget = 4 * n;
			while (keep.Count > 3 && budget-- > 0)
			{
				var clipped = false;

				for (var k = 0; k < keep.Count && !clipped; k++)
				{
					var il = keep[(k + keep.Count - 1) % keep.Count];
					var ic = keep[k];
					var ik = keep[(k + 1) % keep.Count];

					var prev = ring[il];
					var curr = ring[ic];
					var next = ring[ik];

					var cross = Cross(curr - prev, next - curr);

					// A straight-through corner is dropped with no triangle, as it encloses
					// nothing.
					if (Mathf.Abs(cross) < 1e-9f)
					{
						keep.RemoveAt(k);
						clipped = true;

						break;
					}

					// A reflex corner cannot be an ear.
					if (cross < 0f)
					{
						continue;
					}

					var blocked = false;

					foreach (var other in keep)
					{
						if (other == il || other == ic || other == ik)
						{
							continue;
						}

						// A point lying on the candidate's edge also blocks it, since InTriangle
						// counts the boundary.
						if (InTriangle(ring[other], prev, curr, next))
						{
							blocked = true;

							break;
						}
					}

					if (!blocked)
					{
						// Wound (previous, next, current), the same way as the last triangle below.
						idx.Add(first + il);
						idx.Add(first + ik);
						idx.Add(first + ic);
						keep.RemoveAt(k);
						clipped = true;
					}
				}

				// When no ear is left, the rest stays unfilled and the area check below reports
				// it.
				if (!clipped)
				{
					break;
				}
			}

			if (keep.Count == 3)
			{
				idx.Add(first + keep[0]);
				idx.Add(first + keep[2]);
				idx.Add(first + keep[1]);
			}

			var area = 0f;

			// Each |cross| is twice a triangle's area, just as twiceSignedArea is twice the polygon's, and
			// the two must agree within 1%. Fewer than three points give 0 against 0, so nothing
			// is reported.
			for (var k = 0; k + 2 < idx.Count; k += 3)
			{
				area += Mathf.Abs(Cross(
					ring[idx[k + 2] - first] - ring[idx[k] - first],
					ring[idx[k + 1] - first] - ring[idx[k] - first]));
			}

			// A fill that does not cover what it claims is a wall that shows through: say so.
			if (Mathf.Abs(area - Mathf.Abs(twiceSignedArea)) > 0.01f * Mathf.Abs(twiceSignedArea))
			{
				Plugin.Log.LogWarning($"Opening triangulated badly: {area / 2f:F3} m2 of {Mathf.Abs(twiceSignedArea) / 2f:F3} m2 ({n} points)");
			}

			return idx;
		}

		private static float Cross(Vector2 u, Vector2 v)
		{
			return u.x * v.y - u.y * v.x;
		}

		private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
		{
			// Inside means p is left of, or on, all three edges of a counter-clockwise triangle.
			var d1 = Cross(b - a, p - a);
			var d2 = Cross(c - b, p - b);
			var d3 = Cross(a - c, p - c);

			return d1 >= 0f && d2 >= 0f && d3 >= 0f;
		}

		/// <summary>Maps the opening onto the given window of the view, mirrored across, so
		/// each vertex samples its own place in the window.</summary>
		public static void SetViewWindow(Mesh mesh, Vector2[] uvs, Vector3[] vertices, Vector4 window)
		{
			var du = window.y - window.x;
			var dv = window.w - window.z;
			for (var i = 0; i < vertices.Length; i++)
			{
				// u runs mirrored: with FullWindow, x = -1 gives u = 1 and x = 1 gives u = 0,
				// while y = -1..1 gives v = 0..1. A window with no width or height divides by
				// zero.
				uvs[i] = new Vector2(
					(window.y - vertices[i].x) / du,
					(vertices[i].y - window.z) / dv);
			}

			mesh.uv = uvs;
		}

		/// <summary>Something the game has drawn with, so the mesh and its material share a shader.</summary>
		public static Shader Shader
		{
			get
			{
				if (_shader == null)
				{
					// The shaders are tried in turn. If none is found, the shader stays null and
					// the search runs again on the next call.
					_shader = Shader.Find("Sprites/Default");
					if (_shader == null)
					{
						_shader = Shader.Find("Unlit/Color");
					}

					if (_shader == null)
					{
						_shader = Shader.Find("UI/Default");
					}
				}

				return _shader;
			}
		}

		/// <summary>One material for every frame there is: nothing about a frame varies,
		/// so all frames share one. It is only made when the first frame asks for it.</summary>
		public static Material FrameMaterial
		{
			get
			{
				if (_frameMaterial == null)
				{
					// The colour is a darker grey under linear colour space and white otherwise.
					_frameMaterial = new Material(Shader)
					{
						name = "PortalFrame",
						color = QualitySettings.activeColorSpace == ColorSpace.Linear
							? new Color(0.35f, 0.35f, 0.35f, 1f)
							: Color.white
					};
				}

				return _frameMaterial;
			}
		}

		/// <summary>
		/// The fill for a linked mouth, made once for each size.
		/// </summary>
		public static Mesh LinkedMesh(PortalDims dims)
		{
			return Cached(LinkedMeshes, dims,
				() => BuildFill("PortalLinked", dims,
					centreValue: 0.55f, centreAlpha: 0.95f, midValue: 0.85f, midAlpha: 0.95f));
		}

		/// <summary>
		/// The fill for a mouth with no other end: fainter than a linked one.
		/// </summary>
		public static Mesh InactiveMesh(PortalDims dims)
		{
			return Cached(InactiveMeshes, dims,
				() => BuildFill("PortalInactive", dims,
					centreValue: 0.35f, centreAlpha: 0.18f, midValue: 0.6f, midAlpha: 0.3f));
		}

		private static Mesh Cached(Dictionary<Vector3, Mesh> cache, PortalDims dims, Func<Mesh> build)
		{
			var key = dims.Key;

			// A cached mesh that Unity has destroyed compares null and is built again over its
			// entry.
			return cache.TryGetValue(key, out var mesh) && mesh != null ? mesh : cache[key] = build();
		}

		/// <summary>
		/// Which colour the mouth is shown in. Everything is relative to who is looking:
		/// the viewer's own portals take one pair of colours, anyone else's the other.
		/// </summary>
		public static Color ColourFor(bool ownedByViewer, bool isB)
		{
			if (ownedByViewer)
			{
				return isB ? OwnB : OwnA;
			}

			return isB ? OtherB : OtherA;
		}

		public static Material NewMaterial(Color colour)
		{
			return new Material(Shader) { color = colour };
		}

		private static Mesh BuildFill(string name, PortalDims dims,
			float centreValue, float centreAlpha, float midValue, float midAlpha)
		{
			return BuildRings(name, dims,
				new Ring(0f, centreValue, centreAlpha),
				new Ring(-0.1f, midValue, midAlpha),
				new Ring(0f, 1f, 1f));
		}

		/// <summary>
		/// Nested ellipses, outermost last. Offsets are in metres from the aperture's edge.
		/// </summary>
		internal static Mesh BuildRings(string name, PortalDims dims, Ring? centre, params Ring[] rings)
		{
			var verts = new List<Vector3>();
			var cols = new List<Color>();
			var tris = new List<int>();

			var centreVert = 0;

			if (centre.HasValue)
			{
				verts.Add(Vector3.zero);
				cols.Add(Grey(centre.Value));
				centreVert = 1;
			}

			// Taken from the last ring, so every ring's outline must have the same count or the
			// indices run into the wrong row.
			var outline = 0;

			foreach (var ring in rings)
			{
				var row = dims.Outline(ring.Offset);
				outline = row.Length;
				foreach (var p in row)
				{
					verts.Add(dims.Unit(p));
					cols.Add(Grey(ring));
				}
			}

			// From the centre fan out to the innermost ring, then each ring to the next.
			// Every row is the same number of points, so one index serves both fans.

			for (var i = 0; i < outline; i++)
			{
				var next = (i + 1) % outline;

				if (centre.HasValue)
				{
					tris.Add(0);
					tris.Add(centreVert + next);
					tris.Add(centreVert + i);
				}

				for (var r = 0; r + 1 < rings.Length; r++)
				{
					var a = centreVert + (r * outline) + i;
					var b = centreVert + (r * outline) + next;
					var c = a + outline;
					var d = b + outline;

					// Same winding as the centre fan above, so the whole disc faces one way.
					tris.Add(a);
					tris.Add(b);
					tris.Add(d);
					tris.Add(a);
					tris.Add(d);
					tris.Add(c);
				}
			}

			return NewMesh(name, verts, cols, tris);
		}

		internal static Mesh NewMesh(string name, List<Vector3> verts, List<Color> cols, List<int> tris)
		{
			// HideAndDontSave keeps the mesh through scene unloads, so it lives until it is
			// destroyed explicitly.
			var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
			mesh.SetVertices(verts);
			mesh.SetColors(cols);
			mesh.SetTriangles(tris, 0);
			mesh.RecalculateBounds();

			return mesh;
		}

		private static Color Grey(Ring r)
		{
			return new Color(r.Value, r.Value, r.Value, r.Alpha);
		}

		/// <summary>One concentric ellipse: Offset in metres from the aperture's edge,
		/// Value the grey level, Alpha the opacity.</summary>
		internal struct Ring
		{
			public float Offset;
			public float Value;
			public float Alpha;

			public Ring(float offset, float value, float alpha)
			{
				Offset = offset;
				Value = value;
				Alpha = alpha;
			}
		}

		/// <summary>
		/// The little sparkle and sound when a portal dies.
		/// </summary>
		public static void SpawnFizzle(Vector3 point, Vector3 normal, Color colour, bool isB,
			AudioClip fallbackClip)
		{
			PortalFizzle.Spawn(point, normal, colour, PortalLook.SimpleChosen);

			PortalEffects.Fizzled(point, isB, fallbackClip);
		}
	}
}
