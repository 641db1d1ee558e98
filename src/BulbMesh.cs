/*
 * Splits the garland mesh so each of its twelve bulbs can glow on its own. BulbMesh.Get builds,
 * per source mesh, a copy whose indices are regrouped into thirteen submeshes, the rest of the
 * string first and then one per bulb ordered by x, and caches it, or null after a failure.
 * BulbVisual swaps that copy onto a string's four renderers with one material slot per submesh,
 * writes per-bulb emission into each slot's property block, and Unbind puts the recorded mesh,
 * materials and slot-0 block back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeylightBloom
{
    public sealed class BulbMesh
    {
        public static int CachedCount { get { return Cache.Count; } }
        private static readonly Dictionary<Mesh, BulbMesh> Cache = new Dictionary<Mesh, BulbMesh>();
        public Mesh Mesh;
        public float[] Along;

        /// <summary>
        /// Decodes an IEEE 754 half: exponent 0 is subnormal (frac·2⁻²⁴), otherwise (1 +
        /// frac/1024)·2^(exp−15); 0x3C00 gives exp 15, frac 0, so 1.0.
        /// </summary>
        private static float Half(ushort h)
        {
            int sign = h >> 15 & 1, exp = h >> 10 & 31, frac = h & 1023;
            float magnitude = exp == 0 ? (float)(frac * Math.Pow(2, -24)) : (float)((1 + frac / 1024.0) * Math.Pow(2, exp - 15));
            return sign == 0 ? magnitude : -magnitude;
        }
        private static void Require(bool valid) { if (!valid) throw new InvalidOperationException("Unsupported fey bulb mesh layout"); }
        public static BulbMesh Get(Mesh source)
        {
            // A cached null marks an earlier failed build, so that mesh is not retried and its
            // warning is logged once.
            BulbMesh cached; if (Cache.TryGetValue(source, out cached)) return cached;
            try { cached = Build(source); Cache[source] = cached; return cached; }
            catch (Exception failure) { Cache[source] = null; Debug.LogWarning("Feylight Bloom: individual bulbs unavailable; retaining whole-string glow. " + failure.Message); return null; }
        }
        private static BulbMesh Build(Mesh source)
        {
            // Only one exact layout is accepted: 1100 vertices of 32 bytes in one stream, 4272
            // 16-bit indices in one submesh, float positions at byte 0 and half-float UVs at byte
            // 28, which the byte offsets below rely on.
            Require(source != null && source.vertexCount == 1100 && source.subMeshCount == 1 && source.vertexBufferCount == 1 && source.GetVertexBufferStride(0) == 32 && source.indexFormat == IndexFormat.UInt16 && source.GetIndexCount(0) == 4272);
            Require(source.GetVertexAttributeFormat(VertexAttribute.Position) == VertexAttributeFormat.Float32 && source.GetVertexAttributeOffset(VertexAttribute.Position) == 0 && source.GetVertexAttributeFormat(VertexAttribute.TexCoord0) == VertexAttributeFormat.Float16 && source.GetVertexAttributeOffset(VertexAttribute.TexCoord0) == 28);
            byte[] vertices; ushort[] triangles;
            using (GraphicsBuffer vb = source.GetVertexBuffer(0)) { vertices = new byte[vb.count * vb.stride]; vb.GetData(vertices); }
            using (GraphicsBuffer ib = source.GetIndexBuffer()) { triangles = new ushort[ib.count]; ib.GetData(triangles); }
            Require(vertices.Length == 35200 && triangles.Length == 4272);
            int[] parents = Enumerable.Range(0, 1100).ToArray();
            // Union–find with path halving over the 1100 vertices; vertices merged directly or
            // through a chain end up sharing one root.
            Func<int, int> find = null; find = i => { while (parents[i] != i) { parents[i] = parents[parents[i]]; i = parents[i]; } return i; };
            Action<int, int> union = (a, b) => parents[find(a)] = find(b);
            Dictionary<Vector3, int> duplicates = new Dictionary<Vector3, int>();
            // Vertices at exactly equal positions are merged first, so split vertices at one point
            // count as connected.
            for (int i = 0; i < 1100; i++) { Vector3 position = new Vector3(BitConverter.ToSingle(vertices, i * 32), BitConverter.ToSingle(vertices, i * 32 + 4), BitConverter.ToSingle(vertices, i * 32 + 8)); int first; if (duplicates.TryGetValue(position, out first)) union(i, first); else duplicates[position] = i; }
            // Every triangle merges its corners, so each root names one connected piece of
            // geometry.
            for (int i = 0; i < triangles.Length; i += 3) { Require(triangles[i] < 1100 && triangles[i + 1] < 1100 && triangles[i + 2] < 1100); union(triangles[i], triangles[i + 1]); union(triangles[i], triangles[i + 2]); }
            Dictionary<int, List<int>> wraps = new Dictionary<int, List<int>>();
            // Only vertices whose UV lies in u 0.84–1, v 0.79–1 are grouped by their piece; pieces
            // without such vertices are ignored.
            for (int i = 0; i < 1100; i++) { float u = Half(BitConverter.ToUInt16(vertices, i * 32 + 28)), v = Half(BitConverter.ToUInt16(vertices, i * 32 + 30)); if (u < .84f || u > 1.00f || v < .79f || v > 1.0f) continue; int root = find(i); if (!wraps.ContainsKey(root)) wraps[root] = new List<int>(); wraps[root].Add(i); }
            // Exactly 12 pieces with 14 such vertices each are required, otherwise the split is
            // abandoned.
            Require(wraps.Count == 12 && wraps.Values.All(group => group.Count == 14));
            // Pieces are ordered by the mean x of those vertices, which gives the bulb order; the
            // same means are kept in xs.
            var ordered = wraps.OrderBy(pair => pair.Value.Average(i => BitConverter.ToSingle(vertices, i * 32))).ToArray();
            float[] xs = ordered.Select(pair => pair.Value.Average(i => BitConverter.ToSingle(vertices, i * 32))).ToArray();
            Dictionary<int, int> subMesh = new Dictionary<int, int>(); for (int i = 0; i < ordered.Length; i++) subMesh[ordered[i].Key] = i + 1;
            List<ushort>[] groups = Enumerable.Range(0, 13).Select(_ => new List<ushort>()).ToArray();
            // A triangle goes by its first corner's root, which all its corners share after the
            // union pass; non-bulb pieces fall to submesh 0.
            for (int i = 0; i < triangles.Length; i += 3) { int min; int index = subMesh.TryGetValue(find(triangles[i]), out min) ? min : 0; groups[index].Add(triangles[i]); groups[index].Add(triangles[i + 1]); groups[index].Add(triangles[i + 2]); }
            // Each bulb must own exactly 36 indices, 12 triangles, and no triangle may be lost.
            Require(groups.Skip(1).All(group => group.Count == 36) && groups.Sum(group => group.Count) == triangles.Length);
            Mesh derived = null;
            try
            {
                derived = new Mesh { name = "FeylightBloom_DerivedBulbs", hideFlags = HideFlags.DontSave };
                // Vertex bytes are copied unchanged with the source attribute layout; only the
                // index order differs.
                derived.SetVertexBufferParams(1100, source.GetVertexAttributes());
                derived.SetVertexBufferData(vertices, 0, 0, vertices.Length, 0, MeshUpdateFlags.DontRecalculateBounds);
                ushort[] reordered = groups.SelectMany(group => group).ToArray();
                derived.SetIndexBufferParams(triangles.Length, IndexFormat.UInt16);
                derived.SetIndexBufferData(reordered, 0, 0, reordered.Length, MeshUpdateFlags.DontRecalculateBounds);
                // Submeshes sit back to back: submesh 0 spans the non-bulb indices, 4272 − 12×36 =
                // 3840, then each bulb follows with 36.
                derived.subMeshCount = 13; int offset = 0; for (int i = 0; i < groups.Length; i++) { derived.SetSubMesh(i, new SubMeshDescriptor(offset, groups[i].Count, MeshTopology.Triangles) { bounds = source.bounds, vertexCount = source.vertexCount }, MeshUpdateFlags.DontRecalculateBounds); offset += groups[i].Count; }
                // UploadMeshData(true) releases the CPU copy, so the mesh cannot be read from
                // script afterwards.
                derived.bounds = source.bounds; derived.UploadMeshData(true);
                // Along maps each bulb's mean x onto 0–1 between the first and last bulb; a bulb
                // midway gets 0.5, shifting its curve in Sample.
                return new BulbMesh { Mesh = derived, Along = xs.Select(x => Mathf.InverseLerp(xs[0], xs[11], x)).ToArray() };
            }
            catch { if (derived != null) UnityEngine.Object.Destroy(derived); throw; }
        }
        /// <summary>
        /// Null entries from failed builds are skipped; clearing the cache lets later Get calls try
        /// again.
        /// </summary>
        public static void DisposeAll() { foreach (BulbMesh mesh in Cache.Values) if (mesh?.Mesh != null) UnityEngine.Object.Destroy(mesh.Mesh); Cache.Clear(); }
    }

    public sealed class BulbVisual
    {
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        private readonly Renderer[] renderers; private readonly MeshFilter[] filters; private readonly Mesh[] originals; private readonly Material[][] materials, splitMaterials; private readonly BulbMesh[] derived; private readonly MaterialPropertyBlock[][] blocks; private readonly MaterialPropertyBlock[] indexZero; private readonly Color[] colors;
        public bool Active { get; private set; } public bool Supported { get; private set; }
        /// <summary>
        /// Construction stops at the first renderer without a MeshFilter, with more than one
        /// material, or whose mesh cannot be split, leaving Supported false so Bind swaps nothing.
        /// </summary>
        public BulbVisual(Renderer[] targets, Color[] originalColors)
        {
            renderers = targets; colors = originalColors; filters = new MeshFilter[4]; originals = new Mesh[4]; materials = new Material[4][]; splitMaterials = new Material[4][]; derived = new BulbMesh[4]; blocks = new MaterialPropertyBlock[4][]; indexZero = new MaterialPropertyBlock[4];
            // Thirteen copies of the single material give each submesh its own slot and property
            // block; the existing slot-0 block is recorded for Unbind.
            for (int i = 0; i < 4; i++) { filters[i] = targets[i].GetComponent<MeshFilter>(); if (filters[i] == null) return; originals[i] = filters[i].sharedMesh; materials[i] = targets[i].sharedMaterials; if (materials[i].Length != 1) return; derived[i] = BulbMesh.Get(originals[i]); if (derived[i] == null) return; splitMaterials[i] = Enumerable.Repeat(materials[i][0], 13).ToArray(); indexZero[i] = new MaterialPropertyBlock(); targets[i].GetPropertyBlock(indexZero[i], 0); blocks[i] = new MaterialPropertyBlock[12]; for (int j = 0; j < 12; j++) blocks[i][j] = new MaterialPropertyBlock(); }
            Supported = true;
        }
        public void Bind()
        {
            if (Active || !Supported) return;
            for (int i = 0; i < 4; i++) { filters[i].sharedMesh = derived[i].Mesh; renderers[i].sharedMaterials = splitMaterials[i]; }
            Active = true;
        }
        public float Animate(float time, float phase, int mode, float glow)
        {
            float factor = 0f;
            // The average over all 12 bulbs, using renderer 0's positions, is returned for the
            // lamp intensity.
            for (int i = 0; i < 12; ++i) factor += BloomMath.Sample(mode, time, phase, derived[0].Along[i]);
            for (int i = 0; i < 4; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                for (int j = 0; j < 12; j++)
                {
                    MaterialPropertyBlock block = blocks[i][j];
                    // The base block comes from slot 0 when one was recorded, else from the
                    // renderer-wide block, so other properties carry over.
                    if (indexZero[i].isEmpty) renderer.GetPropertyBlock(block); else renderer.GetPropertyBlock(block, 0);
                    float value = glow * BloomMath.Sample(mode, time, phase, derived[i].Along[j]);
                    Color c = colors[i]; c.r *= value; c.g *= value; c.b *= value;
                    block.SetColor(Emission, c);
                    // Slot j + 1 is bulb j's submesh; slot 0 keeps the whole-string glow set by
                    // ApplyGlow.
                    renderer.SetPropertyBlock(block, j + 1);
                }
            }
            return factor / 12f;
        }
        public void Unbind()
        {
            if (!Active) return;
            for (int i = 0; i < 4; i++)
            {
                if (renderers[i] == null || filters[i] == null) continue;
                // Per-bulb blocks are cleared before the single-material array returns, and slot 0
                // gets back the recorded block or none.
                for (int j = 1; j <= 12; j++) renderers[i].SetPropertyBlock(null, j);
                filters[i].sharedMesh = originals[i]; renderers[i].sharedMaterials = materials[i]; renderers[i].SetPropertyBlock(indexZero[i].isEmpty ? null : indexZero[i], 0);
            }
            Active = false;
        }
    }
}
