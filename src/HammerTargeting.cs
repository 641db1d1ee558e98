/*
 * Replaces the hammer's camera ray with one that can also hit decorative light strings at their
 * real shape. SelectNearby keeps a distance-sorted list of up to 32 strings near the local player.
 * Raycast runs the normal physics ray, then tests each listed string in its own local frame
 * against bulb spheres and a triangle tree built once per mesh. If a string is closer than the
 * physics hit, Raycast returns a hit on that string's box collider. Transpilers swap the physics
 * call in removal and hover for Raycast, so both paths see the same result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace FeylightBloom;

public static class HammerTargeting
{
    /// <summary>
    /// A box around the triangles order[start..start+count); leaves have no children and hold at
    /// most 8 triangles.
    /// </summary>
    internal sealed class Node { public Vector3 min, max; public Node left, right; public int start, count; }
    /// <summary>
    /// Holds one mesh's data. Each entry of order is a triangle's first offset into indices, and
    /// BuildTree reorders it so every node covers a contiguous range.
    /// </summary>
    internal sealed class Geometry { public Vector3[] vertices, bulbs; public ushort[] indices; public Bounds bounds; public int[] order; public Node tree; }
    /// <summary>
    /// distance is the squared distance to the player, set by SelectNearby.
    /// </summary>
    internal sealed class Target { public Transform frame; public Collider anchor; public Geometry geometry; public float distance; }

    const int Limit = 32;
    /// <summary>
    /// Sorted by ascending distance; only the first count entries are valid.
    /// </summary>
    static readonly Target[] Near = new Target[Limit];
    static int count;
    /// <summary>
    /// A failed mesh is stored as null, so its build is not retried until Clear.
    /// </summary>
    static readonly Dictionary<Mesh, Geometry> Cache = new();
    /// <summary>
    /// Writes RaycastHit's private collider id, so a synthetic hit can report the string's
    /// collider.
    /// </summary>
    static readonly AccessTools.StructFieldRef<RaycastHit, int> ColliderId = AccessTools.StructFieldRefAccess<RaycastHit, int>("m_Collider");
    /// <summary>
    /// The exact five-argument overload that ReplaceRay looks for in the patched methods.
    /// </summary>
    static readonly MethodInfo NativeRay = AccessTools.Method(typeof(Physics), nameof(Physics.Raycast), new[]
    {
        typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int)
    });

    public static int NearbyCount => count;

    static Geometry GetGeometry(Mesh mesh)
    {
        if (Cache.TryGetValue(mesh, out var geometry)) return geometry;
        try
        {
            // A null source means no geometry is built for this mesh.
            var source = BulbMesh.Get(mesh);
            if (source == null) return null;
            byte[] raw;
            // Copies the whole first vertex buffer as raw bytes.
            using (var vertexBuffer = mesh.GetVertexBuffer(0))
            {
                raw = new byte[vertexBuffer.count * vertexBuffer.stride];
                vertexBuffer.GetData(raw);
            }
            ushort[] indices;
            using (var indexBuffer = source.Mesh.GetIndexBuffer())
            {
                indices = new ushort[indexBuffer.count];
                indexBuffer.GetData(indices);
            }
            // Reads a position from the first three floats of each 32-byte record.
            var vertices = new Vector3[1100];
            for (var i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new(BitConverter.ToSingle(raw, i * 32), BitConverter.ToSingle(raw, i * 32 + 4), BitConverter.ToSingle(raw, i * 32 + 8));
            }
            var bulbs = new Vector3[12];
            // Each bulb centre is the mean of the distinct vertices in submesh bulb + 1, so
            // submesh 1 gives bulb 0. Repeated indices are counted once.
            for (var bulb = 0; bulb < 12; bulb++)
            {
                var descriptor = source.Mesh.GetSubMesh(bulb + 1);
                var used = new HashSet<int>();
                for (var item = descriptor.indexStart; item < descriptor.indexStart + descriptor.indexCount; item++)
                {
                    if (used.Add(indices[item])) bulbs[bulb] += vertices[indices[item]];
                }
                // This return is not cached, so the mesh is checked again on the next call.
                if (used.Count != 14) return null;
                bulbs[bulb] /= used.Count;
            }
            var bounds = mesh.bounds;
            // Expand adds 0.2 to the size, which is 0.1 on each side, matching the 0.1 bulb radius
            // tested in Raycast.
            bounds.Expand(0.2f);
            geometry = new()
            {
                vertices = vertices,
                indices = indices,
                bulbs = bulbs,
                bounds = bounds,
                order = Enumerable.Range(0, indices.Length / 3).Select(i => i * 3).ToArray()
            };
            geometry.tree = BuildTree(geometry, 0, geometry.order.Length);
            Cache[mesh] = geometry;
            return geometry;
        }
        catch (Exception error)
        {
            Debug.LogWarning("Feylight Bloom: native hammer targeting retained: " + error.Message);
            Cache[mesh] = null;
            return null;
        }
    }

    /// <summary>
    /// Splits along the longest side of the box by the sum of each triangle's vertex coordinates,
    /// which orders by centroid. For example, 20 triangles split into 10 and 10, and each of those
    /// into 5 and 5 leaves.
    /// </summary>
    static Node BuildTree(Geometry g, int start, int count)
    {
        var min = Vector3.one * float.PositiveInfinity;
        var max = Vector3.one * float.NegativeInfinity;
        for (var i = start; i < start + count; i++)
            for (var j = 0; j < 3; j++)
            {
                var v = g.vertices[g.indices[g.order[i] + j]];
                min = Vector3.Min(min, v); max = Vector3.Max(max, v);
            }
        var node = new Node { min = min, max = max, start = start, count = count };
        if (count <= 8) return node;
        var size = max - min;
        // Ties favour x, then y.
        var axis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        Array.Sort(g.order, start, count, Comparer<int>.Create((a, b) =>
        {
            var x = 0f; var y = 0f;
            for (var j = 0; j < 3; j++) { x += g.vertices[g.indices[a + j]][axis]; y += g.vertices[g.indices[b + j]][axis]; }
            return x.CompareTo(y);
        }));
        var half = count / 2;
        node.left = BuildTree(g, start, half);
        node.right = BuildTree(g, start + half, count - half);
        return node;
    }

    /// <summary>
    /// Slab test of the ray against the box, limited to parameters from 0 to the current closest
    /// hit. On an axis where the ray is nearly parallel, the origin itself must lie inside that
    /// slab.
    /// </summary>
    static bool Intersects(Node node, Vector3 origin, Vector3 direction, float closest)
    {
        var tmin = 0f; var tmax = closest;
        for (var axis = 0; axis < 3; axis++)
        {
            var start = origin[axis]; var step = direction[axis];
            if (Mathf.Abs(step) < 1e-7f)
            {
                if (start < node.min[axis] || start > node.max[axis]) return false;
                continue;
            }
            var low = (node.min[axis] - start) / step;
            var high = (node.max[axis] - start) / step;
            if (low > high) { var value = low; low = high; high = value; }
            tmin = Mathf.Max(tmin, low); tmax = Mathf.Min(tmax, high);
            if (tmax < tmin) return false;
        }
        return true;
    }

    /// <summary>
    /// Depth-first search. Each triangle hit lowers closest, so later boxes beyond it are skipped.
    /// </summary>
    static void Search(Geometry g, Node node, Vector3 origin, Vector3 direction, ref float closest)
    {
        if (!Intersects(node, origin, direction, closest)) return;
        if (node.left != null) { Search(g, node.left, origin, direction, ref closest); Search(g, node.right, origin, direction, ref closest); return; }
        for (var item = node.start; item < node.start + node.count; item++)
        {
            var i = g.order[item];
            Triangle(origin, direction, g.vertices[g.indices[i]], g.vertices[g.indices[i + 1]], g.vertices[g.indices[i + 2]], ref closest);
        }
    }

    /// <summary>
    /// Mesh data comes from the registered prefab's shared mesh. The transform and collider come
    /// from this string. A missing, trigger or disabled collider gives null.
    /// </summary>
    static Target Create(BloomString s)
    {
        var source = ZNetScene.instance?.GetPrefab("piece_FairylightGarland");
        if (!source) return null;
        var sourceMesh = source.transform.Find("new/default")?.GetComponent<MeshFilter>();
        var frame = s.transform.Find("new/default");
        var anchor = s.transform.Find("collider")?.GetComponent<BoxCollider>();
        if (!sourceMesh || !frame || !anchor || anchor.isTrigger || !anchor.enabled) return null;
        return GetGeometry(sourceMesh.sharedMesh) is { } geometry ? new() { frame = frame, anchor = anchor, geometry = geometry } : null;
    }

    /// <summary>
    /// Insertion sort of live strings within 16 units (squared distance 256). It walks back past
    /// farther entries. If the insert point reaches 32, the string is farther than all of them and
    /// is skipped. Otherwise later entries shift down one place, and the last is dropped when the
    /// list is full.
    /// </summary>
    public static void SelectNearby()
    {
        count = 0; Array.Clear(Near, 0, Near.Length);
        var plugin = Plugin.Instance; var player = Player.m_localPlayer;
        if (plugin == null || !plugin.isActiveAndEnabled || !plugin.HammerPicking.Value || !player) return;
        var origin = player.transform.position;
        foreach (var s in BloomString.Live)
        {
            if (!s || !s.isActiveAndEnabled) continue;
            var distance = (s.transform.position - origin).sqrMagnitude;
            if (distance > 16f * 16f) continue;
            // The target is stored on the string. A null result is rebuilt on every call.
            var target = s.HammerTarget ??= Create(s);
            if (target == null || !target.anchor || !target.frame) continue;
            target.distance = distance;
            var i = count;
            while (i > 0 && Near[i - 1].distance > distance) i--;
            if (i >= Limit) continue;
            for (var j = Math.Min(count, Limit - 1); j > i; j--) Near[j] = Near[j - 1];
            Near[i] = target; if (count < Limit) count++;
        }
    }

    /// <summary>
    /// Möller–Trumbore intersection. The hit distance is in units of the direction's length, and
    /// only hits in front of the origin and nearer than closest update it.
    /// </summary>
    static bool Triangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, ref float closest)
    {
        var edge1 = b - a; var edge2 = c - a; var pvec = Vector3.Cross(direction, edge2);
        var determinant = Vector3.Dot(edge1, pvec);
        if (Mathf.Abs(determinant) < 1e-6f) return false;
        var inverse = 1f / determinant; var tvec = origin - a;
        var u = Vector3.Dot(tvec, pvec) * inverse; if (u < 0f || u > 1f) return false;
        var qvec = Vector3.Cross(tvec, edge1); var v = Vector3.Dot(direction, qvec) * inverse; if (v < 0f || u + v > 1f) return false;
        var distance = Vector3.Dot(edge2, qvec) * inverse;
        if (distance <= 0f || distance >= closest) return false;
        closest = distance;
        return true;
    }

    /// <summary>
    /// Runs the physics ray first, so the native result is returned unchanged when picking is off
    /// or no string is nearer.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int mask)
    {
        var native = Physics.Raycast(origin, direction, out hit, maxDistance, mask);
        var plugin = Plugin.Instance;
        if (plugin == null || !plugin.isActiveAndEnabled || !plugin.HammerPicking.Value) return native;
        // With a unit direction, the parameter t equals world distance.
        direction.Normalize();
        var closest = native ? hit.distance : maxDistance;
        Target selected = null;
        for (var order = 0; order < count; order++)
        {
            var target = Near[order];
            if (target == null || !target.frame || !target.anchor || !target.anchor.enabled) continue;
            if (!target.anchor.gameObject.activeInHierarchy || (mask & (1 << target.anchor.gameObject.layer)) == 0) continue;
            // A cheap test against the padded bounds in the string's local space before the bulb
            // and triangle tests.
            if (!target.geometry.bounds.IntersectRay(new(target.frame.worldToLocalMatrix.MultiplyPoint3x4(origin), target.frame.worldToLocalMatrix.MultiplyVector(direction)))) continue;
            var localOrigin = target.frame.worldToLocalMatrix.MultiplyPoint3x4(origin);
            var localDirection = target.frame.worldToLocalMatrix.MultiplyVector(direction);
            var geometry = target.geometry;
            var localClosest = closest; var localSquared = localDirection.sqrMagnitude;
            // A near-zero local direction would make the bulb projection divide by almost nothing.
            if (localSquared < 1e-6f) continue;
            foreach (var bulb in geometry.bulbs)
            {
                // The ray parameter nearest the bulb centre. The bulb counts as hit when the ray
                // passes within 0.1 of it there.
                var distance = Vector3.Dot(bulb - localOrigin, localDirection) / localSquared;
                if (distance <= 0f || distance >= localClosest) continue;
                var offset = localOrigin + localDirection * distance - bulb;
                if (offset.sqrMagnitude <= 0.01f) localClosest = distance;
            }
            Search(geometry, geometry.tree, localOrigin, localDirection, ref localClosest);
            // Only a string strictly nearer than the best so far replaces it.
            if (localClosest >= closest) continue;
            closest = localClosest; selected = target;
        }
        if (selected == null) return native;
        // Built fresh, with the normal pointing back along the ray.
        hit = new()
        {
            point = origin + direction * closest,
            distance = closest,
            normal = -direction
        };
        // Makes the hit's collider the string's box collider.
        ColliderId(ref hit) = selected.anchor.GetInstanceID();
        return true;
    }

    /// <summary>
    /// Drops the nearby list, cached geometry and per-string targets, so everything is rebuilt from
    /// scratch.
    /// </summary>
    public static void Clear()
    {
        count = 0; Array.Clear(Near, 0, Near.Length); Cache.Clear();
        foreach (var s in BloomString.Live) if (s) s.HammerTarget = null;
    }

    /// <summary>
    /// Piece removal uses the replaced ray.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    sealed class RemovePick
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => ReplaceRay(instructions);
    }

    /// <summary>
    /// Hover highlighting uses the same replacement, so it agrees with removal.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateWearNTearHover))]
    sealed class HoverPick
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => ReplaceRay(instructions);
    }

    /// <summary>
    /// Raycast has the same parameters and return as the physics overload, so only the call target
    /// changes. The opcode is set to Call because the target is static.
    /// </summary>
    static IEnumerable<CodeInstruction> ReplaceRay(IEnumerable<CodeInstruction> instructions)
    {
        var sequence = instructions.ToList();
        // Each target method has one camera mesh-ray call. If that contract changes,
        // retain native picking rather than applying a broad bytecode replacement.
        var calls = sequence.Where(i => i.Calls(NativeRay)).ToArray();
        if (calls.Length != 1)
        {
            Debug.LogWarning("Feylight Bloom: hammer method changed; keeping native picking.");
            return sequence;
        }
        calls[0].opcode = OpCodes.Call;
        calls[0].operand = AccessTools.Method(typeof(HammerTargeting), nameof(Raycast));
        return sequence;
    }
}
