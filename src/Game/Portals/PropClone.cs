using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using PortalGun.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace PortalGun.Game.Portals;

/// <summary>
/// Straddle copy for tracked props and movable entities. When the bounds of one of them cross a
/// live portal face, its renderers get a client-only copy that is clipped on that portal's plane
/// with the shared MeshSlicer.
///
/// Per frame and per tracked object, the nearest touched portal is picked. The source renderer
/// is hidden. The front half is drawn with the renderer's own matrix, and the back half is drawn
/// through the portal transform onto the other side. Skinned renderers are baked into the
/// current pose first. Meshes that cannot be clipped are only drawn whole through the portal.
///
/// Props keep their MeshRenderers. Entities keep every renderer that has a mesh.
/// </summary>
internal static class PropClone
{
	/// <summary>
	/// Gate for the prop pass inside Draw. It only takes effect while PropTransit.Enabled is also
	/// set.
	/// </summary>
	public static bool Enabled = true;

	/// <summary>Gate for the entity pass inside Draw.</summary>
	public static bool EntitiesEnabled = true;

	/// <summary>
	/// Frame counter. Entries and Rends stamped with an older value were not drawn this frame, so
	/// they are dropped or un-hidden at the end of DrawInner.
	/// </summary>
	private static int _stamp;

	/// <summary>
	/// Keyed by the prop's Rigidbody or by the GameEntity. An entity whose Rigidbody is already a
	/// prop key is skipped, so no object gets two entries.
	/// </summary>
	private static readonly Dictionary<Component, Entry> Entries = new();
	private static readonly List<Component> Stale = new();
	private static readonly HashSet<Type> EntityTypesLogged = new();

	// persistent bake buffers: no steady-state allocations
	private static readonly List<Vector3> BakeV = new();
	private static readonly List<Vector4> BakeT = new();
	private static readonly HashSet<string> SkippedLogged = new();

	private static readonly List<Material> Mats = new();
	private static readonly MaterialPropertyBlock PropertyBlock = new();
	/// <summary>
	/// Index 0 is portal A and index 1 is portal B. Straddle relies on this when it uses 1 - mirror
	/// as the linked portal.
	/// </summary>
	private static readonly PortalFrame[] Frames = new PortalFrame[2];
	private static readonly PortalSize[] Sizes = new PortalSize[2];

	// prop bodies already drawn this frame (the entity pass skips them)
	private static readonly HashSet<Transform> PropRoots = new();
	private static readonly HashSet<Rigidbody> PropBodies = new();
	private static readonly Dictionary<Mesh, MeshCache> MeshCaches = new();
	private static readonly MeshSlicer Slicer = new();
	private static readonly SliceOutput Front = new();
	private static readonly SliceOutput Back = new();
	private static readonly SliceOutput ScratchFront = new(), ScratchBack = new();

	private static readonly List<Vector3> Tmp3 = new();
	private static readonly List<Vector3> TmpN = new();
	private static readonly List<Vector4> Tmp4 = new();
	private static readonly List<Vector2> TmpUv0 = new(), TmpUv1 = new();
	private static readonly List<Color> TmpCol = new();
	private static readonly List<Renderer> DeadRends = new();
	private static readonly List<Animator> AnimBuf = new();

	private sealed class Entry
	{
		public Component Key; // prop Rigidbody or GameEntity
		public Transform Root;
		public bool IsEntity;
		public bool Scanned;
		public string Name;
		public bool AnimsForced;
		public int Stamp;
		public readonly List<Renderer> Renderers = new();
		public readonly bool[] Active = new bool[2];
		public readonly Dictionary<Renderer, Rend> Rends = new();
		// animators forced to AlwaysAnimate while straddled, with their original modes
		public readonly List<Animator> Anims = new();
		public readonly List<AnimatorCullingMode> AnimOrig = new();
	}

	private sealed class Rend
	{
		public Mesh FrontMesh, BackMesh; // clone meshes (front / back), reused across frames
		public bool Hidden;
		public int Stamp;
		public readonly MeshCache BCache = new() { Src = new SliceSource() };
		// baked-mesh path for skinned renderers: one reused mesh per renderer
		public Mesh Baked;
		public System.Numerics.Vector3[] BakedPositions, BakedNormals;
		public System.Numerics.Vector4[] BakedTangents;
		public bool OrigUpdateOffscreen;
		// scale calibrated once from the baked bounds against the unscaled bake
		public bool CalDone;
		public Vector3 CalScale = Vector3.one;
	}

	// shared scratch for the SMR bounds calibration
	private static Mesh _calScratch;

	private sealed class MeshCache
	{
		public SliceSource Src;
		public Bounds Bounds;
	}

	/// <summary>Per-frame entry. On an exception the hidden renderers and forced animators are
	/// restored before the exception propagates.</summary>
	public static void Draw(ManualLogSource log)
	{
		try
		{
			DrawInner(log);
		}
		catch
		{
			RestoreAll(); // drop half-forced renderers/animators before the exception propagates
			throw;
		}
	}

	/// <summary>Hidden sources and forced animators come back, then the mesh caches are
	/// dropped.</summary>
	public static void Shutdown()
	{
		Clear(null);
		MeshCaches.Clear();
		MeshGpuReader.Clear();
	}

	private static void DrawInner(ManualLogSource log)
	{
		// Both portals must be placed and active. Otherwise every entry is dropped, which un-hides
		// its sources and frees its clone meshes.
		if (!PortalManager.TryGet(PortalId.A, out PortalFrame frameA, out var sizeA, out var va)
			|| !PortalManager.TryGet(PortalId.B, out PortalFrame frameB, out var sizeB, out var vb)
			|| va == null || vb == null || !va.gameObject.activeInHierarchy || !vb.gameObject.activeInHierarchy)
		{
			Clear(log);
			return;
		}
		_stamp++;
		Frames[0] = va.LiveFrame();
		Frames[1] = vb.LiveFrame();
		Sizes[0] = sizeA;
		Sizes[1] = sizeB;
		// These are cleared before the prop pass, so the entity pass only skips bodies drawn this
		// same frame.
		PropRoots.Clear();
		PropBodies.Clear();
		if (Enabled && PropTransit.Enabled)
		{
			// tracked props
			foreach (PropTransit.State s in PropTransit.TrackedStates)
			{
				if (s.Prop == null || s.Rb == null)
				{
					continue;
				}
				if (!Entries.TryGetValue(s.Rb, out Entry e))
				{
					Entries[s.Rb] = e = new Entry { Key = s.Rb, Root = s.Prop.transform, Name = s.Prop.name };
				}
				e.Stamp = _stamp;
				PropRoots.Add(e.Root);
				PropBodies.Add(s.Rb);
				bool any = false;
				Bounds b = default;
				foreach (Collider c in s.Cols)
				{
					if (c == null)
					{
						continue;
					}
					if (!any)
					{
						b = c.bounds;
						any = true;
					}
					else
					{
						b.Encapsulate(c.bounds);
					}
				}
				if (any)
				{
					// Prop bounds come from the colliders, and InZone limits which portal sides
					// are tested. Entities use renderer bounds and test both sides.
					Straddle(e, b, s.InZone, log);
				}
			}
		}
		if (EntitiesEnabled && EntityTransit.Enabled)
		{
			// movable entities; those already handled by the prop pass are skipped
			foreach (EntityTransit.State s in EntityTransit.TrackedStates)
			{
				GameEntity ent = s.Ent;
				if (ent == null || !ent.gameObject.activeInHierarchy || PropRoots.Contains(ent.transform))
				{
					continue;
				}
				if (s.Rb != null && PropBodies.Contains(s.Rb))
				{
					continue;
				}
				if (!Entries.TryGetValue(ent, out Entry e))
				{
					Entries[ent] = e = new Entry { Key = ent, Root = ent.transform, IsEntity = true, Name = ent.name };
				}
				e.Stamp = _stamp;
				RefreshRenderers(e);
				bool any = false;
				Bounds b = default;
				foreach (Renderer r in e.Renderers)
				{
					if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
					{
						continue;
					}
					if (!any)
					{
						b = r.bounds;
						any = true;
					}
					else
					{
						b.Encapsulate(r.bounds);
					}
				}
				if (any)
				{
					Straddle(e, b, null, log);
				}
			}
		}
		Stale.Clear();
		foreach (KeyValuePair<Component, Entry> kv in Entries)
		{
			if (kv.Value.Stamp != _stamp)
			{
				Stale.Add(kv.Key);
			}
		}
		// Stale keys are collected first because Drop removes from Entries, which can't change
		// while it is being enumerated.
		foreach (Component key in Stale)
		{
			Drop(key, log);
		}
		// This runs after the passes, so renderers whose entry was not drawn through a portal this
		// frame come back visible.
		foreach (Entry e in Entries.Values)
		{
			RestoreUntouched(e);
		}
	}

	/// <summary>Test the bounds against both portal faces (zone restricts each side when given)
	/// and draw the copy through the nearest touched portal.</summary>
	private static void Straddle(Entry e, Bounds b, bool[] zone, ManualLogSource log)
	{
		Vector3 c = b.center;
		// The bounds are treated as a sphere. For example, extents (0.3, 0.4, 0) give r = 0.5.
		// Against a portal 1 wide, the centre then touches while its depth is under 0.5 and its
		// sideways offset is under 0.5 + 0.5 = 1.0.
		float r = b.extents.magnitude;
		int mirror = -1;
		float best = float.MaxValue;
		for (int i = 0; i < 2; i++)
		{
			bool touch = false;
			float depth = 0f;
			if (zone is null || zone[i])
			{
				PortalFrame F = Frames[i];
				Vector3 rel = c - NumericsConvert.ToU(F.Position);
				depth = Mathf.Abs(Vector3.Dot(rel, NumericsConvert.ToU(F.Forward)));
				touch = depth < r && Mathf.Abs(Vector3.Dot(rel, NumericsConvert.ToU(F.Right))) < Sizes[i].Width * 0.5f + r
					&& Mathf.Abs(Vector3.Dot(rel, NumericsConvert.ToU(F.Up))) < Sizes[i].Height * 0.5f + r;
			}
			// Active only drives the start and stop log lines, here and in Drop.
			if (touch != e.Active[i])
			{
				e.Active[i] = touch;
				if (e.IsEntity ? EntityTransit.DebugLog : PropTransit.DebugLog)
				{
					log?.LogInfo((e.IsEntity ? "Entity" : "Prop") + " copy " + (i == 0 ? "A" : "B")
						+ (touch ? " start" : " stop") + ": " + e.Name);
				}
			}
			// When both faces are touched, the one with the smaller depth is used, so only one
			// portal copy is drawn per object.
			if (touch && depth < best)
			{
				mirror = i;
				best = depth;
			}
		}
		if (mirror >= 0)
		{
			PortalTransform xf = new(Frames[mirror], Frames[1 - mirror]);
			Matrix4x4 P = Matrix4x4.TRS(NumericsConvert.ToU(xf.TransformPoint(System.Numerics.Vector3.Zero)),
				NumericsConvert.ToU(xf.Rotation), Vector3.one);
			Vector3 n = NumericsConvert.ToU(Frames[mirror].Forward);
			// The plane is n·x + d = 0 with d = -n·position, the form that DrawCopy and the slicer
			// take.
			DrawCopy(e, P, n, -Vector3.Dot(n, NumericsConvert.ToU(Frames[mirror].Position)));
		}
	}

	private static void DrawCopy(Entry e, Matrix4x4 P, Vector3 n, float d)
	{
		RefreshRenderers(e);
		foreach (Renderer r in e.Renderers)
		{
			if (r == null || !r.enabled || !r.gameObject.activeInHierarchy)
			{
				continue;
			}
			SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
			Mesh src;
			if (smr != null)
			{
				src = smr.sharedMesh;
			}
			else if (!r.TryGetComponent(out MeshFilter mf))
			{
				continue;
			}
			else
			{
				src = mf.sharedMesh;
			}
			if (src == null)
			{
				continue;
			}
			r.GetSharedMaterials(Mats);
			if (Mats.Count == 0)
			{
				continue;
			}
			bool hasPropertyBlock = r.HasPropertyBlock(); // check before GetPropertyBlock (that allocates)
			if (hasPropertyBlock)
			{
				r.GetPropertyBlock(PropertyBlock);
			}
			int layer = r.gameObject.layer;
			if (!e.Rends.TryGetValue(r, out Rend rs))
			{
				e.Rends[r] = rs = new Rend();
			}
			// skinned renderers are baked into the current pose; static renderers keep their
			// cached source
			MeshCache mc = GetCache(src);
			Mesh baked = null;
			Matrix4x4 m;
			if (smr != null)
			{
				if (rs.Baked == null)
				{
					rs.Baked = NewMesh();
				}
				smr.BakeMesh(rs.Baked, useScale: true);
				baked = rs.Baked;
				baked.RecalculateBounds();
				// The matrix for the baked mesh comes from SmrMatrix and not localToWorldMatrix,
				// because the bake may already contain the scale.
				m = SmrMatrix(r, smr, baked, rs, e.IsEntity);
				// A baked pose can only be clipped when the static mesh has a clippable source,
				// since UVs, colors and triangles are borrowed from it.
				if (mc != null && BuildBakedSource(rs, baked, mc.Src))
				{
					rs.BCache.Bounds = baked.bounds;
					mc = rs.BCache;
				}
				else
				{
					mc = null;
				}
			}
			else
			{
				m = r.localToWorldMatrix;
			}
			Matrix4x4 mirrored = P * m;
			// On this path Stamp is not set and the source is not hidden. The original stays
			// visible in place, and a whole copy is drawn at the linked portal.
			if (mc == null)
			{
				// no clippable source: only the whole mesh through the portal
				DrawMesh(baked != null ? baked : src, hasPropertyBlock, r, layer, mirrored, TransformBounds(r.bounds, P),
					ShadowCastingMode.Off);
				continue;
			}
			// portal plane expressed in the renderer's local frame
			Vector3 localN = new(
				m.m00 * n.x + m.m10 * n.y + m.m20 * n.z,
				m.m01 * n.x + m.m11 * n.y + m.m21 * n.z,
				m.m02 * n.x + m.m12 * n.y + m.m22 * n.z);
			float localD = d + m.m03 * n.x + m.m13 * n.y + m.m23 * n.z;
			// A negative ClipOffset makes the halves overlap. The front is cut on a plane shifted
			// one way and the back on a plane shifted the other, and ScratchBack and ScratchFront
			// are thrown away. With ClipOffset -0.01 the overlap is 0.01. With 0 or more there is
			// one split. The shift is applied to the unnormalized local plane.
			float overlap = Mathf.Max(0f, -Plugin.ClipOffset);
			System.Numerics.Vector3 planeN = NumericsConvert.ToN(localN);
			if (overlap > 0f)
			{
				Slicer.Split(mc.Src, planeN, localD + overlap, Front, ScratchBack);
				Slicer.Split(mc.Src, planeN, localD - overlap, ScratchFront, Back);
			}
			else
			{
				Slicer.Split(mc.Src, planeN, localD, Front, Back);
			}
			// The stamp is only set once the mesh has been split. RestoreUntouched un-hides any
			// renderer left unstamped.
			rs.Stamp = _stamp;
			if (!rs.Hidden)
			{
				// hide the source renderer on first straddle; skinned bounds keep updating while hidden
				r.forceRenderingOff = true;
				rs.Hidden = true;
				if (smr != null)
				{
					rs.OrigUpdateOffscreen = smr.updateWhenOffscreen;
					smr.updateWhenOffscreen = true;
				}
			}
			// This is done once per straddle. It keeps animators running while their renderers are
			// forced off, so the baked pose keeps moving.
			ForceAnimate(e);
			if (Front.TriangleCount > 0)
			{
				if (rs.FrontMesh == null)
				{
					rs.FrontMesh = NewMesh();
				}
				Fill(rs.FrontMesh, Front, mc);
				// The front half stays at the renderer's own matrix and bounds and keeps its
				// shadow mode. The back half goes through P and casts no shadow.
				DrawMesh(rs.FrontMesh, hasPropertyBlock, r, layer, m, r.bounds, r.shadowCastingMode);
			}
			if (Back.TriangleCount > 0)
			{
				if (rs.BackMesh == null)
				{
					rs.BackMesh = NewMesh();
				}
				Fill(rs.BackMesh, Back, mc);
				DrawMesh(rs.BackMesh, hasPropertyBlock, r, layer, mirrored, TransformBounds(r.bounds, P), ShadowCastingMode.Off);
			}
		}
	}

	private static Matrix4x4 SmrMatrix(Renderer r, SkinnedMeshRenderer smr, Mesh baked, Rend rs, bool isEntity)
	{
		Transform t = r.transform;
		if (!rs.CalDone)
		{
			// shared scratch for the bounds calibration
			if (_calScratch == null)
			{
				_calScratch = new Mesh();
				_calScratch.name = "PortalGun_calScratch";
				_calScratch.MarkDynamic();
			}
			smr.BakeMesh(_calScratch, useScale: false);
			_calScratch.RecalculateBounds();
			// The bake is compared with and without scale. For example, with lossyScale 2, a
			// scaled bake of size 2 and an unscaled one of size 1 give f = 2 and res = 1, so the
			// scale is not applied twice. If both sizes match, f = 1 and res = lossyScale. Sizes
			// under 1e-6 count as factor 1.
			Vector3 scaledSize = baked.bounds.size, unscaledSize = _calScratch.bounds.size;
			Vector3 sc = t.lossyScale;
			Vector3 f = new(
				unscaledSize.x < 1e-6f || scaledSize.x < 1e-6f ? 1f : scaledSize.x / unscaledSize.x,
				unscaledSize.y < 1e-6f || scaledSize.y < 1e-6f ? 1f : scaledSize.y / unscaledSize.y,
				unscaledSize.z < 1e-6f || scaledSize.z < 1e-6f ? 1f : scaledSize.z / unscaledSize.z);
			Vector3 res = new(
				Mathf.Abs(f.x) < 1e-6f ? sc.x : sc.x / f.x,
				Mathf.Abs(f.y) < 1e-6f ? sc.y : sc.y / f.y,
				Mathf.Abs(f.z) < 1e-6f ? sc.z : sc.z / f.z);
			rs.CalScale = res;
			// This runs once per Rend, so a later scale change is not re-measured.
			rs.CalDone = true;
			if (isEntity ? EntityTransit.DebugLog : PropTransit.DebugLog)
			{
				Plugin.Log?.LogInfo($"SMR calibrate {r.name}: lossyScale={sc} sizeTrue={scaledSize} sizeFalse={unscaledSize} f={f} res={res}");
			}
		}
		return Matrix4x4.TRS(t.position, t.rotation, rs.CalScale);
	}

	private static void DrawMesh(Mesh mesh, bool hasPropertyBlock, Renderer r, int layer, Matrix4x4 m, Bounds worldBounds,
		ShadowCastingMode shadows)
	{
		for (int i = 0; i < mesh.subMeshCount; i++)
		{
			if (mesh.GetIndexCount(i) == 0)
			{
				continue;
			}
			// A submesh past the last material reuses the last material.
			Material mat = Mats[Mathf.Min(i, Mats.Count - 1)];
			if (mat == null)
			{
				continue;
			}
			RenderParams p = new(mat)
			{
				layer = layer,
				shadowCastingMode = shadows,
				receiveShadows = r.receiveShadows,
				matProps = hasPropertyBlock ? PropertyBlock : null, // same property block the renderer used
				worldBounds = worldBounds
			};
			Graphics.RenderMesh(ref p, mesh, i, m);
		}
	}

	private static Mesh NewMesh()
	{
		Mesh mesh = new();
		mesh.name = "PropCloneSlice";
		mesh.MarkDynamic();
		return mesh;
	}

	private static void Fill(Mesh mesh, SliceOutput o, MeshCache cache)
	{
		mesh.Clear();
		// Above 65535 vertices, 16-bit indices can't address them all.
		if (o.Positions.Count > 65535)
		{
			mesh.indexFormat = IndexFormat.UInt32;
		}
		Tmp3.Clear();
		foreach (System.Numerics.Vector3 v in o.Positions)
		{
			Tmp3.Add(new Vector3(v.X, v.Y, v.Z));
		}
		mesh.SetVertices(Tmp3);
		if (o.Normals.Count > 0)
		{
			TmpN.Clear();
			foreach (System.Numerics.Vector3 v in o.Normals)
			{
				TmpN.Add(new Vector3(v.X, v.Y, v.Z));
			}
			mesh.SetNormals(TmpN);
		}
		if (o.Tangents.Count > 0)
		{
			Tmp4.Clear();
			foreach (System.Numerics.Vector4 v in o.Tangents)
			{
				Tmp4.Add(new Vector4(v.X, v.Y, v.Z, v.W));
			}
			mesh.SetTangents(Tmp4);
		}
		if (o.Uv0.Count > 0)
		{
			TmpUv0.Clear();
			foreach (System.Numerics.Vector2 v in o.Uv0)
			{
				TmpUv0.Add(new Vector2(v.X, v.Y));
			}
			mesh.SetUVs(0, TmpUv0);
		}
		if (o.Uv1.Count > 0)
		{
			TmpUv1.Clear();
			foreach (System.Numerics.Vector2 v in o.Uv1)
			{
				TmpUv1.Add(new Vector2(v.X, v.Y));
			}
			mesh.SetUVs(1, TmpUv1);
		}
		if (o.Colors.Count > 0)
		{
			TmpCol.Clear();
			foreach (System.Numerics.Vector4 v in o.Colors)
			{
				TmpCol.Add(new Color(v.X, v.Y, v.Z, v.W));
			}
			mesh.SetColors(TmpCol);
		}
		mesh.subMeshCount = o.Submeshes.Count;
		for (int s = 0; s < o.Submeshes.Count; s++)
		{
			mesh.SetTriangles(o.Submeshes[s], s, false);
		}
		// straddle fragments are a subset of the source: the source bounds keep culling sound
		mesh.bounds = cache.Bounds;
	}

	private static MeshCache GetCache(Mesh mesh)
	{
		if (MeshCaches.TryGetValue(mesh, out MeshCache c))
		{
			return c;
		}
		// When the cache grows past 256 meshes it is wiped whole and rebuilt on demand.
		if (MeshCaches.Count > 256)
		{
			MeshCaches.Clear();
		}
		c = null;
		bool readable = mesh.isReadable;
		for (int i = 0; readable && i < mesh.subMeshCount; i++)
		{
			// This also clears readable for readable meshes with other topologies. They take the
			// logging branch below and are cached as null.
			readable = mesh.GetTopology(i) == MeshTopology.Triangles; // slicer is triangle-only
		}
		if (readable)
		{
			int vc = mesh.vertexCount;
			SliceSource src = new() { Positions = ToN3(mesh.vertices) };
			Vector3[] normals = mesh.normals;
			if (normals.Length == vc)
			{
				src.Normals = ToN3(normals);
			}
			Vector4[] tangents = mesh.tangents;
			if (tangents.Length == vc)
			{
				src.Tangents = ToN4(tangents);
			}
			Vector2[] uv = mesh.uv;
			if (uv.Length == vc)
			{
				src.Uv0 = ToN2(uv);
			}
			Vector2[] uv2 = mesh.uv2;
			if (uv2.Length == vc)
			{
				src.Uv1 = ToN2(uv2);
			}
			Color[] colors = mesh.colors;
			if (colors.Length == vc)
			{
				src.Colors = new System.Numerics.Vector4[vc];
				for (int i = 0; i < vc; i++)
				{
					src.Colors[i] = new System.Numerics.Vector4(colors[i].r, colors[i].g, colors[i].b, colors[i].a);
				}
			}
			src.Submeshes = new int[mesh.subMeshCount][];
			for (int i = 0; i < src.Submeshes.Length; i++)
			{
				src.Submeshes[i] = mesh.GetTriangles(i);
			}
			c = new MeshCache { Src = src, Bounds = mesh.bounds };
		}
		else if (!mesh.isReadable)
		{
			// GPU-readback fallback for meshes that are not CPU-readable
			MeshGpuReader.Status status = MeshGpuReader.Poll(mesh, out SliceSource src);
			if (status == MeshGpuReader.Status.Pending)
			{
				return null; // transient, not cached: retry next frame while the read completes
			}
			if (status == MeshGpuReader.Status.Ready)
			{
				c = new MeshCache { Src = src, Bounds = mesh.bounds };
			}
			// Failed: cached as null, the copy is drawn unclipped
		}
		else if (SkippedLogged.Add("mesh:" + mesh.name))
		{
			Plugin.Log?.LogInfo("Prop copy: mesh " + mesh.name + " has non-triangle submeshes, copy not clipped");
		}
		// A null entry is returned on every later lookup, so that mesh stays unclipped until the
		// cache is wiped.
		MeshCaches[mesh] = c;
		return c;
	}

	private static System.Numerics.Vector3[] ToN3(Vector3[] a)
	{
		System.Numerics.Vector3[] o = new System.Numerics.Vector3[a.Length];
		for (int i = 0; i < a.Length; i++)
		{
			o[i] = NumericsConvert.ToN(a[i]);
		}
		return o;
	}

	private static System.Numerics.Vector2[] ToN2(Vector2[] a)
	{
		System.Numerics.Vector2[] o = new System.Numerics.Vector2[a.Length];
		for (int i = 0; i < a.Length; i++)
		{
			o[i] = new System.Numerics.Vector2(a[i].x, a[i].y);
		}
		return o;
	}

	private static System.Numerics.Vector4[] ToN4(Vector4[] a)
	{
		System.Numerics.Vector4[] o = new System.Numerics.Vector4[a.Length];
		for (int i = 0; i < a.Length; i++)
		{
			o[i] = new System.Numerics.Vector4(a[i].x, a[i].y, a[i].z, a[i].w);
		}
		return o;
	}

	private static Bounds TransformBounds(Bounds b, Matrix4x4 m)
	{
		Vector3 c = b.center, e = b.extents;
		Bounds r = new(m.MultiplyPoint3x4(c + e), Vector3.zero);
		// Corner 0 is c + e, and bits 0 to 2 of i flip the sign of x, y and z for the other seven
		// corners.
		for (int i = 1; i < 8; i++)
		{
			r.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? -e.x : e.x, (i & 2) != 0 ? -e.y : e.y, (i & 4) != 0 ? -e.z : e.z)));
		}
		return r;
	}

	/// <summary>Un-hide renderers not drawn this frame and drop destroyed ones; animators are
	/// restored only while nothing of the entry is hidden.</summary>
	private static void RestoreUntouched(Entry e)
	{
		if (e.Rends.Count == 0)
		{
			return;
		}
		DeadRends.Clear();
		bool any = false;
		foreach (KeyValuePair<Renderer, Rend> kv in e.Rends)
		{
			if (kv.Key == null)
			{
				DeadRends.Add(kv.Key);
				continue;
			}
			if (kv.Value.Stamp != _stamp && kv.Value.Hidden)
			{
				Unhide(kv.Key, kv.Value);
			}
			any |= kv.Value.Hidden;
		}
		// Destroyed renderers are removed after the loop, because the dictionary can't change
		// during enumeration.
		foreach (Renderer r in DeadRends)
		{
			FreeRend(e.Rends[r]);
			e.Rends.Remove(r);
		}
		if (!any)
		{
			RestoreAnimators(e);
		}
	}

	private static void Unhide(Renderer r, Rend rs)
	{
		if (r != null)
		{
			r.forceRenderingOff = false;
			if (r is SkinnedMeshRenderer smr)
			{
				smr.updateWhenOffscreen = rs.OrigUpdateOffscreen;
			}
		}
		rs.Hidden = false;
	}

	private static void FreeRend(Rend rs)
	{
		if (rs.FrontMesh != null)
		{
			UnityEngine.Object.Destroy(rs.FrontMesh);
		}
		if (rs.BackMesh != null)
		{
			UnityEngine.Object.Destroy(rs.BackMesh);
		}
		if (rs.Baked != null)
		{
			UnityEngine.Object.Destroy(rs.Baked);
		}
		rs.FrontMesh = rs.BackMesh = rs.Baked = null;
	}

	/// <summary>Un-hide, optionally free the clone meshes, and restore the animators.</summary>
	private static void RestoreEntry(Entry e, bool free)
	{
		foreach (KeyValuePair<Renderer, Rend> kv in e.Rends)
		{
			if (kv.Value.Hidden)
			{
				Unhide(kv.Key, kv.Value);
			}
			if (free)
			{
				FreeRend(kv.Value);
			}
		}
		if (free)
		{
			e.Rends.Clear();
		}
		RestoreAnimators(e);
	}

	/// <summary>Force every animator under the entry's root to AlwaysAnimate while the entry is
	/// straddled; the original modes are restored by RestoreAnimators.</summary>
	private static void ForceAnimate(Entry e)
	{
		// Animators already set to AlwaysAnimate are not recorded, so restoring leaves them as
		// they are.
		if (e.AnimsForced || e.Root == null)
		{
			return;
		}
		e.AnimsForced = true;
		e.Root.GetComponentsInChildren(true, AnimBuf);
		foreach (Animator a in AnimBuf)
		{
			if (a == null || a.cullingMode == AnimatorCullingMode.AlwaysAnimate)
			{
				continue;
			}
			e.Anims.Add(a);
			e.AnimOrig.Add(a.cullingMode);
			a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
		}
		AnimBuf.Clear();
	}

	private static void RestoreAnimators(Entry e)
	{
		if (!e.AnimsForced)
		{
			return;
		}
		for (int i = 0; i < e.Anims.Count; i++)
		{
			if (e.Anims[i] != null)
			{
				e.Anims[i].cullingMode = e.AnimOrig[i];
			}
		}
		e.Anims.Clear();
		e.AnimOrig.Clear();
		e.AnimsForced = false;
	}

	private static bool BuildBakedSource(Rend rs, Mesh baked, SliceSource st)
	{
		int n = st.Positions.Length;
		baked.GetVertices(BakeV);
		// UVs, colors and triangles index into the static source. A bake with a different vertex
		// count can't reuse them.
		if (BakeV.Count != n)
		{
			return false; // vertex count differs: the caller draws unclipped
		}
		SliceSource c = rs.BCache.Src;
		// Per-renderer arrays are reallocated only when the vertex count changes.
		if (rs.BakedPositions == null || rs.BakedPositions.Length != n)
		{
			rs.BakedPositions = new System.Numerics.Vector3[n];
		}
		for (int i = 0; i < n; i++)
		{
			Vector3 v = BakeV[i];
			rs.BakedPositions[i] = new System.Numerics.Vector3(v.x, v.y, v.z);
		}
		c.Positions = rs.BakedPositions;
		// Normals and tangents fall back to the static source's when the bake returns a different
		// count.
		c.Normals = st.Normals;
		if (st.Normals != null)
		{
			baked.GetNormals(BakeV);
			if (BakeV.Count == n)
			{
				if (rs.BakedNormals == null || rs.BakedNormals.Length != n)
				{
					rs.BakedNormals = new System.Numerics.Vector3[n];
				}
				for (int i = 0; i < n; i++)
				{
					Vector3 v = BakeV[i];
					rs.BakedNormals[i] = new System.Numerics.Vector3(v.x, v.y, v.z);
				}
				c.Normals = rs.BakedNormals;
			}
		}
		c.Tangents = st.Tangents;
		if (st.Tangents != null)
		{
			baked.GetTangents(BakeT);
			if (BakeT.Count == n)
			{
				if (rs.BakedTangents == null || rs.BakedTangents.Length != n)
				{
					rs.BakedTangents = new System.Numerics.Vector4[n];
				}
				for (int i = 0; i < n; i++)
				{
					Vector4 v = BakeT[i];
					rs.BakedTangents[i] = new System.Numerics.Vector4(v.x, v.y, v.z, v.w);
				}
				c.Tangents = rs.BakedTangents;
			}
		}
		// UVs/colors carry over from the source cache by vertex index
		c.Uv0 = st.Uv0;
		c.Uv1 = st.Uv1;
		c.Colors = st.Colors;
		c.Submeshes = st.Submeshes;
		return true;
	}

	/// <summary>Un-hide every source renderer and restore forced animators, keeping the clone
	/// meshes.</summary>
	private static void RestoreAll()
	{
		foreach (Entry e in Entries.Values)
		{
			RestoreEntry(e, free: false);
		}
	}

	/// <summary>Refresh the cached renderer list: re-scan when it was never filled or a cached
	/// renderer was destroyed. Props keep their MeshRenderers only; entities go through
	/// ScanEntityRenderers.</summary>
	private static void RefreshRenderers(Entry e)
	{
		// A prop with no MeshRenderer keeps an empty list and is re-scanned every frame. An entity
		// is scanned once, and again only when a cached renderer is destroyed.
		bool needs = !e.IsEntity ? e.Renderers.Count == 0 : !e.Scanned;
		if (!needs)
		{
			foreach (Renderer r in e.Renderers)
			{
				if (r == null)
				{
					needs = true;
					break;
				}
			}
		}
		if (!needs)
		{
			return;
		}
		e.Renderers.Clear();
		e.Scanned = true;
		if (e.IsEntity)
		{
			ScanEntityRenderers(e);
			return;
		}
		foreach (Renderer r in e.Root.GetComponentsInChildren<Renderer>(true))
		{
			if (r is MeshRenderer)
			{
				e.Renderers.Add(r);
			}
			else if (r != null && SkippedLogged.Add(e.Name))
			{
				Plugin.Log?.LogInfo("Prop copy: skipping " + r.GetType().Name + " renderers on " + e.Name);
			}
		}
	}

	private static void ScanEntityRenderers(Entry e)
	{
		Type t = e.Key.GetType();
		// Only the first entity of each type builds and logs the kept and skipped counts.
		bool firstScan = EntityTypesLogged.Add(t);
		Dictionary<string, int> kept = null, skipped = null;
		if (firstScan)
		{
			kept = new Dictionary<string, int>();
			skipped = new Dictionary<string, int>();
		}
		// skinned and mesh renderers are kept when they have a mesh; the first scan per entity
		// type logs what was kept and skipped
		foreach (Renderer r in e.Root.GetComponentsInChildren<Renderer>(true))
		{
			if (r == null)
			{
				continue;
			}
			bool draws = r is SkinnedMeshRenderer smrDraw ? smrDraw.sharedMesh != null
				: r is MeshRenderer && r.TryGetComponent(out MeshFilter mfDraw) && mfDraw.sharedMesh != null;
			if (draws)
			{
				e.Renderers.Add(r);
			}
			if (firstScan)
			{
				Dictionary<string, int> d = draws ? kept : skipped;
				string typeName = r.GetType().Name;
				d.TryGetValue(typeName, out int count);
				d[typeName] = count + 1;
			}
		}
		if (!firstScan)
		{
			return;
		}
		StringBuilder sb = new();
		foreach (KeyValuePair<string, int> kv in kept)
		{
			if (sb.Length > 0)
			{
				sb.Append(", ");
			}
			sb.Append(kv.Key).Append(" x").Append(kv.Value);
		}
		foreach (KeyValuePair<string, int> kv in skipped)
		{
			if (sb.Length > 0)
			{
				sb.Append(", ");
			}
			sb.Append(kv.Key).Append(" x").Append(kv.Value).Append(" (skipped)");
		}
		Plugin.Log?.LogInfo("PropClone: " + t.Name + " renderers: " + (sb.Length > 0 ? sb.ToString() : "none"));
	}

	private static void Drop(Component key, ManualLogSource log)
	{
		if (Entries.TryGetValue(key, out Entry e))
		{
			if (e.IsEntity ? EntityTransit.DebugLog : PropTransit.DebugLog)
			{
				for (int i = 0; i < 2; i++)
				{
					if (e.Active[i])
					{
						log?.LogInfo((e.IsEntity ? "Entity" : "Prop") + " copy " + (i == 0 ? "A" : "B") + " stop: " + e.Name);
					}
				}
			}
			// The clone meshes are destroyed here as well as un-hiding, unlike RestoreAll.
			RestoreEntry(e, free: true);
		}
		Entries.Remove(key);
	}

	private static void Clear(ManualLogSource log)
	{
		if (Entries.Count == 0)
		{
			return;
		}
		// Keys are copied first because Drop removes them from Entries.
		Stale.Clear();
		foreach (Component k in Entries.Keys)
		{
			Stale.Add(k);
		}
		foreach (Component k in Stale)
		{
			Drop(k, log);
		}
	}
}
