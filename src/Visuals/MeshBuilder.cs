/*
 * Collects procedural geometry in four parallel lists (positions, normals, UVs and triangle
 * indices) and copies them into a Unity Mesh on Build. Each shape method reads the current vertex
 * count first and offsets its indices by it, so shapes can be added in any order and all land in
 * one mesh. Flat faces go through Quad, QuadPoints or Triangle, which give a face its own vertices
 * and a single normal. Sphere, Tube, Ribbon and Disc share vertices across a grid or fan. Append
 * merges another builder's lists under a matrix.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ItemDrawers.Visuals;

internal sealed class MeshBuilder
{
	/// <summary>
	/// Tests triangles, not vertices: a one-point Ribbon adds two vertices but no triangles, so the
	/// builder still counts as empty.
	/// </summary>
	internal bool IsEmpty { get { return _triangles.Count == 0; } }
	/// <summary>
	/// Emits six faces, each centred half an extent out along one axis. Normals point outward when
	/// az equals Cross(ax, ay) and the half extents are positive; for example, the +x face uses
	/// Cross(-az, ay), which is ax.
	/// </summary>
	internal void Box(Vector3 center, Vector3 ax, Vector3 ay, Vector3 az, Vector3 half)
	{
		Quad(center + az * half.z, ax * half.x, ay * half.y);
		Quad(center - az * half.z, -ax * half.x, ay * half.y);
		Quad(center + ax * half.x, -az * half.z, ay * half.y);
		Quad(center - ax * half.x, az * half.z, ay * half.y);
		Quad(center + ay * half.y, ax * half.x, -az * half.z);
		Quad(center - ay * half.y, ax * half.x, az * half.z);
	}

	/// <summary>
	/// Takes the full size and halves it. The world axes satisfy the outward rule because
	/// Cross(right, up) is forward.
	/// </summary>
	internal void Box(Vector3 center, Vector3 size)
	{
		Box(center, Vector3.right, Vector3.up, Vector3.forward, size * 0.5f);
	}

	/// <summary>
	/// Builds a box between two points: its length runs along the axis, its depth along the part of
	/// depthHint perpendicular to the axis, and its width along their cross product. Example: from
	/// (0,0,0) to (0,2,0) with a forward hint gives a box centred at (0,1,0), with width on x and
	/// depth on z.
	/// </summary>
	internal void Beam(Vector3 from, Vector3 to, float width, float depth, Vector3 depthHint)
	{
		float length = Vector3.Distance(from, to);
		// A near-zero length would make the axis divide by zero, so a degenerate beam adds
		// nothing.
		if (length < 0.0001f)
		{
			return;
		}

		Vector3 axis = (to - from) / length;
		Vector3 lateral = depthHint - Vector3.Dot(depthHint, axis) * axis;
		Vector3 side = lateral.normalized;

		// A hint parallel to the axis projects to zero and normalized returns zero, so a
		// perpendicular built from world right is used instead.
		if (side.sqrMagnitude < 0.000001f)
		{
			lateral = Vector3.Cross(axis, Vector3.right);
			side = lateral.normalized;
		}

		Vector3 normal = Vector3.Cross(axis, side);

		Box((from + to) * 0.5f, normal, axis, side, new Vector3(width * 0.5f, length * 0.5f, depth * 0.5f));
	}

	/// <summary>
	/// Flat ring in the XY plane, with thickness along Z. Each segment adds front and back caps
	/// plus outer and inner walls. The mid-radius point over the segment's middle angle serves as
	/// the "inside" that QuadPoints turns faces away from. Example: with 4 segments and radii 1 and
	/// 2, the first inside point is about (1.06, 1.06, 0).
	/// </summary>
	internal void Ring(Vector3 center, float inner, float outer, float depth, int segments)
	{
		Vector3 half = Vector3.forward * (depth * 0.5f);

		for (int i = 0; i < segments; i++)
		{
			Vector3 radialA = Radial(Mathf.PI * 2f * i / segments);
			Vector3 radialB = Radial(Mathf.PI * 2f * (i + 1) / segments);
			Vector3 diagonal = radialA + radialB;
			Vector3 inside = center + diagonal.normalized * ((inner + outer) * 0.5f);

			Vector3 innerA = center + radialA * inner;
			Vector3 innerB = center + radialB * inner;
			Vector3 outerA = center + radialA * outer;
			Vector3 outerB = center + radialB * outer;

			QuadPoints(innerA + half, outerA + half, outerB + half, innerB + half, inside);
			QuadPoints(innerA - half, outerA - half, outerB - half, innerB - half, inside);

			QuadPoints(outerA - half, outerA + half, outerB + half, outerB - half, inside);
			QuadPoints(innerA - half, innerA + half, innerB + half, innerB - half, inside);
		}
	}

	/// <summary>
	/// Unit direction in the XY plane; Horizontal below is the XZ-plane counterpart.
	/// </summary>
	private static Vector3 Radial(float a)
	{
		return new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
	}

	/// <summary>
	/// Horizontal ring between heights bottom and top. It has a top cap and outer and inner walls
	/// but no bottom face, and each face is oriented away from the segment's mid-radius, mid-height
	/// point.
	/// </summary>
	internal void Annulus(Vector3 center, float inner, float outer, float bottom, float top, int segments)
	{
		for (int i = 0; i < segments; i++)
		{
			Vector3 as0 = Horizontal(Mathf.PI * 2f * i / segments);
			Vector3 as1 = Horizontal(Mathf.PI * 2f * (i + 1) / segments);
			Vector3 diagonal = as0 + as1;
			Vector3 inside = center + diagonal.normalized * ((inner + outer) * 0.5f) + Vector3.up * ((bottom + top) * 0.5f);

			Vector3 i0 = center + as0 * inner + Vector3.up * bottom;
			Vector3 i1 = center + as1 * inner + Vector3.up * bottom;
			Vector3 o0 = center + as0 * outer + Vector3.up * bottom;
			Vector3 o1 = center + as1 * outer + Vector3.up * bottom;
			Vector3 lift = Vector3.up * (top - bottom);

			QuadPoints(i0 + lift, o0 + lift, o1 + lift, i1 + lift, inside);
			QuadPoints(o0, o1, o1 + lift, o0 + lift, inside);
			QuadPoints(i0, i1, i1 + lift, i0 + lift, inside);
		}
	}

	/// <summary>
	/// Strip with two vertices per point, offset by half the width along sides[i], so sides needs
	/// at least as many entries as points. V is the arc length so far divided by tileLength. For
	/// points (0,0,0), (1,0,0) and (3,0,0) with tileLength 2, V is 0, 0.5 and 1.5.
	/// </summary>
	internal void Ribbon(IList<Vector3> points, IList<Vector3> sides, float width, float tileLength)
	{
		int start = _vertices.Count;
		float distance = 0f;
		for (int i = 0; i < points.Count; i++)
		{
			if (i > 0) distance += Vector3.Distance(points[i - 1], points[i]);

			// Central difference for inner points; the first and last points use their single
			// neighbour.
			Vector3 tangent = (points[Mathf.Min(i + 1, points.Count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
			Vector3 sidePart = sides[i] * (width * 0.5f);
			Vector3 normal = Vector3.Cross(tangent, sides[i]).normalized;

			_vertices.Add(points[i] - sidePart);
			_vertices.Add(points[i] + sidePart);
			_normals.Add(normal);
			_normals.Add(normal);
			_uvs.Add(new Vector2(0f, distance / tileLength));
			_uvs.Add(new Vector2(1f, distance / tileLength));
		}
		for (int i = 0; i < points.Count - 1; i++)
		{
			// v and v+1 are the left and right vertices of point i; v+2 and v+3 belong to point
			// i+1.
			int v = start + i * 2;
			_triangles.Add(v); _triangles.Add(v + 2); _triangles.Add(v + 1);
			_triangles.Add(v + 1); _triangles.Add(v + 2); _triangles.Add(v + 3);
		}
	}

	/// <summary>
	/// Fan in the XY plane facing forward. The rim has segments+1 vertices, so angle 0 and angle 2π
	/// are separate vertices. UVs map the unit circle into 0..1 and are then scaled about the UV
	/// origin, so uvScale 2 puts the centre at (1,1).
	/// </summary>
	internal void Disc(Vector3 center, float radius, int segments, float uvScale = 1f)
	{
		int start = _vertices.Count;
		_vertices.Add(center);
		_normals.Add(Vector3.forward);
		_uvs.Add(new Vector2(0.5f, 0.5f) * uvScale);

		for (int i = 0; i <= segments; i++)
		{
			float angle = Mathf.PI * 2f * i / segments;
			Vector3 point = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
			_vertices.Add(center + point * radius);
			_normals.Add(Vector3.forward);
			_uvs.Add(new Vector2(0.5f + point.x * 0.5f, 0.5f + point.y * 0.5f) * uvScale);
		}

		for (int i = 0; i < segments; i++)
		{
			_triangles.Add(start);
			_triangles.Add(start + 1 + i);
			_triangles.Add(start + 2 + i);
		}
	}

	private static Vector3 Horizontal(float a)
	{
		return new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
	}

	/// <summary>
	/// Expects the corners in order around the quad. If the normal of triangle a-b-c points back
	/// toward inside, swapping b and d reverses the winding and the normal is negated to match.
	/// </summary>
	private void QuadPoints(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside)
	{
		Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
		if (Vector3.Dot(normal, (a + b + c + d) * 0.25f - inside) < 0f)
		{
			(b, d) = (d, b);
			normal = -normal;
		}
		int start = _vertices.Count;
		_vertices.Add(a); _vertices.Add(b); _vertices.Add(c); _vertices.Add(d);
		for (int i = 0; i < 4; i++) _normals.Add(normal);
		_uvs.Add(Planar(a, normal));
		_uvs.Add(Planar(b, normal));
		_uvs.Add(Planar(c, normal));
		_uvs.Add(Planar(d, normal));
		_triangles.Add(start); _triangles.Add(start + 1); _triangles.Add(start + 2);
		_triangles.Add(start); _triangles.Add(start + 2); _triangles.Add(start + 3);
	}

	internal void Prism(Vector3 center, float radius, float bottom, float top, int sides)
	{
		Frustum(center, radius, radius, bottom, top, sides);
	}

	/// <summary>
	/// Vertex angles are shifted by half a step, so a face, not a corner, is centred on +x. With 4
	/// sides the corners sit at 45°, 135° and so on. Each side also adds one top and one bottom cap
	/// triangle fanned from the axis.
	/// </summary>
	internal void Frustum(Vector3 center, float bottomRadius, float topRadius, float bottom, float top, int sides)
	{
		Vector3 inside = center + Vector3.up * ((bottom + top) * 0.5f);
		float offset = Mathf.PI / sides;
		for (int i = 0; i < sides; i++)
		{
			Vector3 as0 = Horizontal(offset + Mathf.PI * 2f * i / sides);
			Vector3 as1 = Horizontal(offset + Mathf.PI * 2f * (i + 1) / sides);
			Vector3 b0 = center + as0 * bottomRadius + Vector3.up * bottom;
			Vector3 b1 = center + as1 * bottomRadius + Vector3.up * bottom;
			Vector3 t0 = center + as0 * topRadius + Vector3.up * top;
			Vector3 t1 = center + as1 * topRadius + Vector3.up * top;
			QuadPoints(b0, b1, t1, t0, inside);
			Triangle(center + Vector3.up * top, t0, t1, inside);
			Triangle(center + Vector3.up * bottom, b0, b1, inside);
		}
	}

	/// <summary>
	/// Grid of (rings+1) by (segments+1) vertices. Row 0 is the top pole, because Cos(0) puts the
	/// normal on +y. The unit normal is also the direction used to place each vertex, so radius
	/// scales positions only.
	/// </summary>
	internal void Sphere(Vector3 center, float radius, int rings, int segments, float uTiles)
	{
		int start = _vertices.Count;
		for (int r = 0; r <= rings; r++)
		{
			float phi = Mathf.PI * r / rings;
			for (int s = 0; s <= segments; s++)
			{
				float theta = Mathf.PI * 2f * s / segments;
				Vector3 normal = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi),
					Mathf.Sin(phi) * Mathf.Sin(theta));
				_vertices.Add(center + normal * radius);
				_normals.Add(normal);
				_uvs.Add(new Vector2(uTiles * s / segments, (float)r / rings));
			}
		}
		// The seam column is duplicated so U can reach uTiles without wrapping back to 0.
		int columns = segments + 1;
		for (int r = 0; r < rings; r++)
		{
			for (int s = 0; s < segments; s++)
			{
				int a = start + r * columns + s;
				int b = a + columns;
				_triangles.Add(a); _triangles.Add(a + 1); _triangles.Add(b);
				_triangles.Add(a + 1); _triangles.Add(b + 1); _triangles.Add(b);
			}
		}
	}

	/// <summary>
	/// Double pyramid with tips above and below the centre and a ring of corners at centre height.
	/// Each face is a separate flat triangle oriented away from the centre.
	/// </summary>
	internal void Crystal(Vector3 center, float length, float radius, int sides)
	{
		Vector3 top = center + Vector3.up * (length * 0.5f);
		Vector3 bottom = center - Vector3.up * (length * 0.5f);
		Vector3[] ring = new Vector3[sides];
		for (int i = 0; i < sides; i++)
		{
			float a = Mathf.PI * 2f * i / sides;
			ring[i] = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
		}
		for (int i = 0; i < sides; i++)
		{
			Vector3 next = ring[(i + 1) % sides];
			Triangle(top, ring[i], next, center);
			Triangle(bottom, ring[i], next, center);
		}
	}

	/// <summary>
	/// Each point gets a ring of sides+1 vertices. The ring's frame is rebuilt from world up at
	/// that point; a tangent parallel to up falls back to world right. U runs along the
	/// circumference in world units and V is the arc length so far.
	/// </summary>
	internal void Tube(IList<Vector3> points, IList<float> radii, int sides)
	{
		int start = _vertices.Count;
		float distance = 0f;
		for (int i = 0; i < points.Count; i++)
		{
			if (i > 0) distance += Vector3.Distance(points[i - 1], points[i]);
			Vector3 tangent = (points[Mathf.Min(i + 1, points.Count - 1)] - points[Mathf.Max(i - 1, 0)]).normalized;
			Vector3 side = Vector3.Cross(tangent, Vector3.up);
			Vector3 radial = (side.sqrMagnitude < 0.0001f ? Vector3.right : side.normalized);
			Vector3 binormal = Vector3.Cross(radial, tangent).normalized;
			// The 0.01 floor applies only to the UV circumference; vertex positions still use the
			// raw radius.
			float circumference = Mathf.PI * 2f * Mathf.Max(radii[i], 0.01f);
			for (int s = 0; s <= sides; s++)
			{
				float angle = Mathf.PI * 2f * s / sides;
				Vector3 normal = radial * Mathf.Cos(angle) + binormal * Mathf.Sin(angle);
				_vertices.Add(points[i] + normal * radii[i]);
				_normals.Add(normal);
				_uvs.Add(new Vector2(circumference * s / sides, distance));
			}
		}
		for (int i = 0; i + 1 < points.Count; i++)
		{
			for (int s = 0; s < sides; s++)
			{
				int a = start + i * (sides + 1) + s;
				int b = a + sides + 1;
				_triangles.Add(a); _triangles.Add(b); _triangles.Add(a + 1);
				_triangles.Add(a + 1); _triangles.Add(b); _triangles.Add(b + 1);
			}
		}
	}

	/// <summary>
	/// Oriented like QuadPoints: b and c are swapped when the normal faces the inside point.
	/// </summary>
	internal void Triangle(Vector3 a, Vector3 b, Vector3 c, Vector3 inside)
	{
		Vector3 normal = Vector3.Cross(b - a, c - a).normalized;
		if (Vector3.Dot(normal, (a + b + c) / 3f - inside) < 0f)
		{
			(b, c) = (c, b);
			normal = -normal;
		}
		int start = _vertices.Count;
		_vertices.Add(a); _vertices.Add(b); _vertices.Add(c);
		_normals.Add(normal); _normals.Add(normal); _normals.Add(normal);
		_uvs.Add(Planar(a, normal));
		_uvs.Add(Planar(b, normal));
		_uvs.Add(Planar(c, normal));
		_triangles.Add(start); _triangles.Add(start + 1); _triangles.Add(start + 2);
	}

	/// <summary>
	/// Projects world coordinates onto the axis plane the normal faces most, so texture scale
	/// follows world units. Ties go to Y first, then to X.
	/// </summary>
	private static Vector2 Planar(Vector3 p, Vector3 normal)
	{
		Vector3 abs = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
		if (abs.y >= abs.x && abs.y >= abs.z) return new Vector2(p.x, p.z);
		return abs.x >= abs.z ? new Vector2(p.z, p.y) : new Vector2(p.x, p.y);
	}

	/// <summary>
	/// Unlike QuadPoints, this relies on the caller's u and v order for the normal. UVs span the
	/// face's full size in world units, starting at an offset taken from the face centre.
	/// </summary>
	private void Quad(Vector3 center, Vector3 u, Vector3 v)
	{
		Vector3 normal = Vector3.Cross(u, v).normalized;
		int start = _vertices.Count;
		_vertices.Add(center - u - v);
		_vertices.Add(center + u - v);
		_vertices.Add(center + u + v);
		_vertices.Add(center - u + v);
		for (int i = 0; i < 4; i++) _normals.Add(normal);
		float uLength = u.magnitude * 2f;
		float vLength = v.magnitude * 2f;
		Vector2 offset = new Vector2(center.x + center.z, center.y);
		_uvs.Add(offset);
		_uvs.Add(offset + new Vector2(uLength, 0f));
		_uvs.Add(offset + new Vector2(uLength, vLength));
		_uvs.Add(offset + new Vector2(0f, vLength));
		_triangles.Add(start);
		_triangles.Add(start + 1);
		_triangles.Add(start + 2);
		_triangles.Add(start);
		_triangles.Add(start + 2);
		_triangles.Add(start + 3);
	}

	/// <summary>
	/// Each index from other is shifted by this builder's vertex count before the copy. Normals are
	/// renormalized after MultiplyVector, because scaling in the matrix changes their length.
	/// </summary>
	internal void Append(MeshBuilder other, Matrix4x4 matrix)
	{
		int offset = _vertices.Count;
		for (int i = 0; i < other._vertices.Count; i++)
		{
			_vertices.Add(matrix.MultiplyPoint3x4(other._vertices[i]));
			_normals.Add(matrix.MultiplyVector(other._normals[i]).normalized);
			_uvs.Add(other._uvs[i]);
		}

		foreach (int i in other._triangles)
		{
			_triangles.Add(offset + i);
		}
	}

	internal Mesh Build(string name)
	{
		Mesh mesh = new() { name = name };
		// 16-bit indices cannot address more than 65535 vertices, so larger meshes switch to
		// 32-bit indices.
		if (_vertices.Count > 65000)
		{
			mesh.indexFormat = IndexFormat.UInt32;
		}

		// Vertices are set first because Unity checks the later per-vertex arrays and triangle
		// indices against the vertex count.
		mesh.SetVertices(_vertices);
		mesh.SetNormals(_normals);
		mesh.SetUVs(0, _uvs);
		Color32[] colors = new Color32[_vertices.Count];
		for (int i = 0; i < colors.Length; i++)
		{
			colors[i] = new Color32(255, 255, 255, 255);
		}
		mesh.colors32 = colors;
		mesh.SetTriangles(_triangles, 0);
		// Tangents are derived from the normals and UV channel 0, so those must already be set.
		mesh.RecalculateTangents();
		mesh.RecalculateBounds();
		return mesh;
	}

	/// <summary>
	/// The first three lists stay the same length, one entry per vertex; _triangles holds index
	/// triples into them.
	/// </summary>
	private readonly List<Vector3> _vertices = new();
	private readonly List<Vector3> _normals = new();
	private readonly List<Vector2> _uvs = new();
	private readonly List<int> _triangles = new();
}
