/*
 * Validates raw float arrays and measures contact between two triangle meshes, plus rotation and
 * segment helpers. SurfaceContact turns both vertex arrays into points, rejects disjoint bounding
 * boxes, builds a box tree over the second mesh's triangles, then walks each first-mesh triangle
 * down that tree. Edges that pierce a face of the other mesh are counted as crossings unless the
 * allowed predicate excuses the hit point. All traversal steps share one work counter checked
 * against the budget. When no crossing is found and both flags permit, a winding-number test
 * checks whether any vertex sits inside the other closed mesh.
 */
using ElvoLin.Core.Math;

namespace ElvoLin.Core.Quality;

using Math = System.Math;

internal static class QualityGeometry {
	/// <summary>
	/// Complete means the search finished without running out of budget. Used is the work count, or
	/// the work at the first crossing when there is a hit. Span is the diagonal of the box around
	/// all crossings. Measured is false when the budget ran out after a hit was already found.
	/// </summary>
	internal readonly record struct SurfaceResult(
		bool Hit, bool Complete, Vec3 Point,
		int Used, int Crossings = 0, float Span = 0f,
		bool Measured = true);
	internal static bool Vector(float[] a) {
		return a != null && a.Length == 3
				&& a.All(v => float.IsFinite(v) && MathF.Abs(v) <= 1e6f);
	}
	/// <summary>
	/// The quaternion need not be unit length; the squared norm only has to lie strictly between
	/// 1e-6 and 1e6.
	/// </summary>
	internal static bool Rotation(float[] a) {
		if (a == null || a.Length != 4 || !a.All(float.IsFinite))
			return false;
		float n = a.Sum(v => v * v);
		return n is > 1e-6f and < 1e6f;
	}
	/// <summary>
	/// Reads the first three elements without a length check.
	/// </summary>
	internal static Vec3 V(float[] p)
			=> new(p[0], p[1], p[2]);
	/// <summary>
	/// Returns degrees between two rotations. Taking |dot| treats q and -q as the same rotation,
	/// and the clamp absorbs rounding just above 1. Example: (0,0,0,1) and (0,0,.7071,.7071) give
	/// d=.7071 and m=1, so acos is 45° and the result is 90°.
	/// </summary>
	internal static float Angle(float[] a, float[] b) {
		double d = a.Zip(b).Sum(t => (double)t.First * t.Second);
		double m = Math.Sqrt(a.Sum(x => (double)x * x)
				* b.Sum(x => (double)x * x));
		return (float)(2 * Math.Acos(Math.Clamp(Math.Abs(d) / m, 0, 1))
				* 180 / Math.PI);
	}
	/// <summary>
	/// The relative rotation is after times conj(before). Flipping by the sign of W picks the
	/// shorter path, and axisLength is the sine of the half angle. Dividing by axisLength
	/// normalises the axis, so the result is degrees per dt unit. Example: 90° about Z with dt=.5
	/// gives axisLength .7071 and a factor of 90/(.5·.7071), so the result is (0,0,180).
	/// </summary>
	internal static Vec3 AngularVelocity(
			float[] before, float[] after, double dt) {
		Quaternion a = new Quaternion(
				before[0], before[1], before[2],
				before[3]).Normalized();
		Quaternion b = new Quaternion(
				after[0], after[1], after[2],
				after[3]).Normalized()
				* a.Conjugated();
		float sign = b.W < 0 ? -1 : 1;
		Vec3 axis = new Vec3(
				b.X, b.Y, b.Z) * sign;
		float axisLength = axis.Length();
		// A near-zero vector part means no rotation, and returning early avoids dividing by zero.
		if (axisLength < 1e-8f)
			return Vec3.Zero;
		float angle = (float)(2 * Math.Atan2(
				axisLength, b.W * sign)
				* 180 / Math.PI / (dt * axisLength));
		return axis * angle;
	}
	/// <summary>
	/// Finds the parameters t on pq and u on rs of the closest points, then returns their distance
	/// and their midpoint. Example: pq runs from (0,0,0) to (2,0,0) and rs from (1,1,-1) to
	/// (1,1,1). That gives t=u=.5, distance 1 and point (1,.5,0).
	/// </summary>
	internal static float SegmentDistance(Vec3 p, Vec3 q,
			Vec3 r, Vec3 s, out Vec3 point) {
		Vec3 d1 = q - p, d2 = s - r, delta = p - r;
		float a = d1.LengthSquared(), b = d2.LengthSquared();
		float c = Vec3.Dot(d2, delta);
		if (a <= 1e-12f && b <= 1e-12f) {
			point = (p + r) * .5f;
			return delta.Length();
		}
		float t, u;
		// The first segment is a point, so p is projected onto rs.
		if (a <= 1e-12f) {
			t = 0; u = Math.Clamp(c / b, 0, 1);
		} else {
			float d = Vec3.Dot(d1, delta);
			if (b <= 1e-12f) {
				u = 0; t = Math.Clamp(-d / a, 0, 1);
			} else {
				float e = Vec3.Dot(d1, d2);
				// f is zero for parallel segments; t then falls back to 0 and u follows from it.
				float f = a * b - e * e;
				t = f > 1e-12f ? Math.Clamp(
						(e * c - d * b) / f, 0, 1) : 0;
				u = (e * t + c) / b;
				// If u leaves [0,1], it is clamped to an endpoint of rs and t is recomputed as
				// that endpoint's projection onto pq. (e-d)/a is the projection of s.
				if (u < 0) {
					u = 0; t = Math.Clamp(-d / a, 0, 1);
				} else if (u > 1) {
					u = 1; t = Math.Clamp((e - d) / a, 0, 1);
				}
			}
		}
		Vec3 c1 = p + d1 * t, c2 = r + d2 * u;
		point = (c1 + c2) * .5f;
		return (c1 - c2).Length();
	}
	/// <summary>
	/// Degenerate triangles pass; only counts, finiteness and index range are checked.
	/// </summary>
	internal static bool ValidSurface(QualitySurface s) {
		if (s?.Vertices is not { Length: >= 3 and <= 50000 } vs ||
				!vs.All(Vector) || s.Triangles is not { Length: >= 3 and <= 300000 } ts ||
				ts.Length % 3 != 0)
			return false;
		return ts.All(i => i >= 0 && i < s.Vertices.Length);
	}
	internal static SurfaceResult SurfaceContact(
			QualitySurface a, QualitySurface b, int budget,
			Func<Vec3, bool> allowed, bool crossingsOnly = false) {
		// A zero budget reports an incomplete search without looking.
		if (budget <= 0)
			return new(false, false, Vec3.Zero, 0, 0, 0, true);
		var av = a.Vertices.Select(V).ToArray();
		var bv = b.Vertices.Select(V).ToArray();
		if (!SurfaceBoundsOverlap(av, bv))
			return new(false, true, Vec3.Zero, 1, 0, 0, true);
		var left = ReadTriangles(av, a.Triangles);
		var right = ReadTriangles(bv, b.Triangles);
		// BuildTree sorts right in place, so leaf ranges index the sorted array.
		var root = BuildTree(right, 0, right.Length);
		int work = 0, crossings = 0, firstWork = -1;
		Vec3 low = Vec3.Zero, high = Vec3.Zero, sum = Vec3.Zero;
		var kept = new List<Vec3>();
		// After the first crossing, the budget is measured from that point, so a hit found late
		// still gets a full budget to gather the rest.
		bool Exceeded() => firstWork >= 0
				? work - firstWork > budget
				: work > budget;
		void Candidate(Triangle t, TriangleNode node) {
			work++;
			if (Exceeded() || !t.Box.Overlaps(node.Box))
				return;
			if (node.Left != null) {
				Candidate(t, node.Left);
				if (!Exceeded())
					Candidate(t, node.Right);
			} else for (int i = node.Start;
					i < node.Start + node.Count; i++) {
				work++;
				if (Exceeded())
					return;
				Triangle other = right[i];
				if (t.Box.Overlaps(other.Box)) {
					// Tests both directions, so a crossing is found whichever mesh owns the
					// piercing edge.
					Penetrates(t, other);
					Penetrates(other, t);
				}
			}
		}

		// Only faces of one object may pierce faces of the other.
		void Penetrates(Triangle from, Triangle to) {
			Edge(from.A, from.B, to);
			Edge(from.B, from.C, to);
			Edge(from.C, from.A, to);
		}

		void Edge(Vec3 p, Vec3 q, Triangle to) {
			if (!Pierces(p, q, to.A, to.B, to.C, out Vec3 hit)
					|| allowed(hit))
				return;
			// The first crossing records firstWork and seeds the crossing box.
			if (crossings++ == 0) {
				firstWork = work;
				low = high = hit;
			}
			low = new(MathF.Min(low.X, hit.X), MathF.Min(low.Y, hit.Y),
					MathF.Min(low.Z, hit.Z));
			high = new(MathF.Max(high.X, hit.X), MathF.Max(high.Y, hit.Y),
					MathF.Max(high.Z, hit.Z));
			// At most 4096 points feed the centroid; the count and the box still cover every
			// crossing.
			if (kept.Count < 4096) {
				kept.Add(hit);
				sum += hit;
			}
		}

		foreach (Triangle triangle in left) {
			Candidate(triangle, root);
			if (Exceeded())
				break;
		}
		// The reported point is the kept crossing nearest the centroid, so it lies on a real
		// crossing.
		if (crossings > 0) {
			Vec3 center = sum * (1f / kept.Count);
			Vec3 nearest = kept[0];
			foreach (Vec3 p in kept)
				if ((p - center).LengthSquared()
						< (nearest - center).LengthSquared())
					nearest = p;
			return new(true, true, nearest, firstWork, crossings,
					(high - low).Length(), !Exceeded());
		}
		// Without crossings, running out of budget leaves the result incomplete.
		if (work > budget)
			return new(false, false, Vec3.Zero,
					work, 0, 0, true);
		if (crossingsOnly)
			return new(false, true, Vec3.Zero, work, 0, 0, true);
		// The complementary check completely enters into the other
		// closed object without crossing its boundary.
		bool aClosed = a.Closed && ClosedTopology(a);
		bool bClosed = b.Closed && ClosedTopology(b);
		Bounds aRange = Bounds.From(av), bRange = Bounds.From(bv);
		// Each pass tests the vertices of one mesh against the other mesh, and skips it unless
		// that mesh is closed.
		foreach (var (points, owner, vertices, closed, range) in new (
				Vec3[], QualitySurface, Vec3[], bool, Bounds)[] {
			(av, b, bv, bClosed, bRange),
			(bv, a, av, aClosed, aRange) }) {
			if (!closed)
				continue;
			foreach (Vec3 p in points) {
				if (!range.Contains(p) || allowed(p))
					continue;
				// Each triangle adds twice the half-angle atan2 form of its signed solid angle
				// seen from p. The total is near ±4π inside a closed mesh and near 0 outside, so
				// 2π separates the two.
				double winding = 0;
				for (int i = 0; i < owner.Triangles.Length; i += 3) {
					if (++work > budget)
						return new(false, false, Vec3.Zero, work,
								0, 0, true);
					Vec3 u = vertices[owner.Triangles[i]] - p;
					Vec3 v = vertices[owner.Triangles[i + 1]] - p;
					Vec3 s = vertices[owner.Triangles[i + 2]] - p;
					double lu = u.Length(), lv = v.Length(), ls = s.Length();
					winding += 2 * Math.Atan2(
							Vec3.Dot(u, Vec3.Cross(v, s)),
							lu * lv * ls + Vec3.Dot(u, v) * ls
							+ Vec3.Dot(v, s) * lu
							+ Vec3.Dot(s, u) * lv);
				}
				if (Math.Abs(winding) > 2 * Math.PI)
					return new(true, true, p, work, 0, 0, true);
			}
		}
		// Complete only when both meshes are closed, since containment in an open mesh cannot be
		// ruled out.
		return new(false, aClosed && bClosed, Vec3.Zero,
				work, 0, 0, true);
	}

	/// <summary>
	/// Welds vertices with identical coordinates, skips triangles that collapse, and counts
	/// directed edges. The mesh is closed only if every directed edge occurs once and its reverse
	/// occurs once, meaning each edge joins two consistently oriented triangles. An empty edge set
	/// gives false.
	/// </summary>
	private static bool ClosedTopology(QualitySurface surface) {
		var vertex = new Dictionary<(float X, float Y, float Z), int>();
		var map = new int[surface.Vertices.Length];
		for (int i = 0; i < map.Length; i++) {
			float[] v = surface.Vertices[i];
			var key = (v[0], v[1], v[2]);
			if (!vertex.TryGetValue(key, out int id))
				vertex.Add(key, id = vertex.Count);
			map[i] = id;
		}
		var edges = new Dictionary<(int, int), int>();
		void add(int a, int b) {
			var key = (a, b);
			edges[key] = edges.GetValueOrDefault(key) + 1;
		}
		for (int i = 0; i < surface.Triangles.Length; i += 3) {
			int a = map[surface.Triangles[i]];
			int b = map[surface.Triangles[i + 1]];
			int c = map[surface.Triangles[i + 2]];
			if (a == b || b == c || c == a)
				continue;
			add(a, b); add(b, c); add(c, a);
		}
		return edges.Count > 0 && edges.All(e => e.Value == 1 &&
				edges.TryGetValue((e.Key.Item2, e.Key.Item1), out int v)
				&& v == 1);
	}
	/// <summary>
	/// Index is the triangle's position before sorting and breaks ties in BuildTree.
	/// </summary>
	private readonly record struct Triangle(
			Vec3 A, Vec3 B, Vec3 C, Bounds Box, int Index);
	private readonly record struct Bounds(Vec3 Min, Vec3 Max) {
		public bool Contains(Vec3 p)
				=> p.X >= Min.X && p.X <= Max.X
				&& p.Y >= Min.Y && p.Y <= Max.Y
				&& p.Z >= Min.Z && p.Z <= Max.Z;
		public bool Overlaps(Bounds b)
				=> Min.X <= b.Max.X && Max.X >= b.Min.X
				&& Min.Y <= b.Max.Y && Max.Y >= b.Min.Y
				&& Min.Z <= b.Max.Z && Max.Z >= b.Min.Z;
		public Bounds Union(Bounds b)
				=> new(new(MathF.Min(Min.X, b.Min.X),
						MathF.Min(Min.Y, b.Min.Y),
						MathF.Min(Min.Z, b.Min.Z)),
						new(MathF.Max(Max.X, b.Max.X),
						MathF.Max(Max.Y, b.Max.Y),
						MathF.Max(Max.Z, b.Max.Z)));
		/// <summary>
		/// Expects at least one vertex; the first one seeds the box.
		/// </summary>
		public static Bounds From(IEnumerable<Vec3> vertices) {
			using var e = vertices.GetEnumerator();
			e.MoveNext();
			var result = new Bounds(e.Current, e.Current);
			while (e.MoveNext())
				result = result.Union(new(e.Current, e.Current));
			return result;
		}
	}
	/// <summary>
	/// Leaves have null children and cover Count triangles from Start.
	/// </summary>
	private sealed record TriangleNode(Bounds Box,
			int Start, int Count,
			TriangleNode Left = null,
			TriangleNode Right = null);
	/// <summary>
	/// Boxes that only touch count as overlapping.
	/// </summary>
	private static bool SurfaceBoundsOverlap(
			Vec3[] a, Vec3[] b) {
		return a.Min(p => p.X) <= b.Max(p => p.X)
				&& b.Min(p => p.X) <= a.Max(p => p.X)
				&& a.Min(p => p.Y) <= b.Max(p => p.Y)
				&& b.Min(p => p.Y) <= a.Max(p => p.Y)
				&& a.Min(p => p.Z) <= b.Max(p => p.Z)
				&& b.Min(p => p.Z) <= a.Max(p => p.Z);
	}

	private static Triangle[] ReadTriangles(
			Vec3[] vertices, int[] indices) {
		var result = new Triangle[indices.Length / 3];
		for (int i = 0; i < result.Length; i++) {
			Vec3 a = vertices[indices[3 * i]];
			Vec3 b = vertices[indices[3 * i + 1]];
			Vec3 c = vertices[indices[3 * i + 2]];
			result[i] = new(a, b, c,
					new Bounds(a, a).Union(new Bounds(b, b))
					.Union(new Bounds(c, c)), i);
		}
		return result;
	}

	/// <summary>
	/// Splits along the longest axis of the node box. Triangles are sorted by the sum of box min
	/// and max, which orders them like centres without halving, and ties fall back to Index for a
	/// fixed order. Example: 20 triangles split 10/10, then each half splits into leaves of 5.
	/// </summary>
	private static TriangleNode BuildTree(
			Triangle[] triangles, int start, int count) {
		var box = triangles[start].Box;
		for (int i = start + 1; i < start + count; i++)
			box = box.Union(triangles[i].Box);
		if (count <= 8)
			return new(box, start, count);
		var size = box.Max - box.Min;
		int axis = size.X >= size.Y && size.X >= size.Z
				? 0 : size.Y >= size.Z ? 1 : 2;
		float Key(Triangle t) => axis switch {
			0 => t.Box.Min.X + t.Box.Max.X,
			1 => t.Box.Min.Y + t.Box.Max.Y,
			_ => t.Box.Min.Z + t.Box.Max.Z
		};
		Array.Sort(triangles, start, count,
				Comparer<Triangle>.Create((a, b)
						=> Key(a).CompareTo(Key(b)) is var c and not 0
						? c : a.Index.CompareTo(b.Index)));
		int half = count / 2;
		return new(box, start, count,
				BuildTree(triangles, start, half),
				BuildTree(triangles, start + half, count - half));
	}

	// Moller-Trumbore for pierces.
	private static bool Pierces(Vec3 p, Vec3 q, Vec3 a, Vec3 b, Vec3 c,
			out Vec3 hit) {
		// u and v are barycentric weights and t is the position along pq. Near-parallel edges with
		// a tiny det are rejected.
		hit = Vec3.Zero;
		Vec3 edge1 = b - a, edge2 = c - a, dir = q - p;
		Vec3 pv = Vec3.Cross(dir, edge2);
		float det = Vec3.Dot(edge1, pv);
		if (MathF.Abs(det) < 1e-9f)
			return false;
		float invDet = 1 / det;
		Vec3 tv = p - a;
		float u = invDet * Vec3.Dot(tv, pv);
		if (u < 0 || u > 1)
			return false;
		Vec3 qv = Vec3.Cross(tv, edge1);
		float v = invDet * Vec3.Dot(dir, qv);
		if (v < 0 || u + v > 1)
			return false;
		float t = invDet * Vec3.Dot(edge2, qv);
		// Hits within about 1e-5 of either end are ignored, so an edge that only touches the other
		// surface at its endpoint is not a crossing.
		if (t <= 1e-5f || t >= 0.99999f)
			return false;
		hit = p + dir * t;
		return true;
	}
}
