/*
 * Replaces the bulbs of four garland renderers with small copies of the game's Jack-o'-turnip
 * lantern, each holding a glowing box core. The lantern mesh and material are borrowed once from
 * the game prefab and validated. For each distinct garland mesh, Build decodes the derived bulb
 * mesh and the lantern from their raw vertex buffers and caches two meshes: one with all cores
 * merged and one with a submesh per core. Bind swaps a variant in, Animate sets core emission
 * through property blocks, Unbind restores the constructor's snapshot, and DisposeAll frees the
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeylightBloom
{
    public sealed class TurnipVisual
    {
        /// <summary>
        /// Result of Build for one source mesh. The whole mesh has three submeshes (cord, lantern
        /// bodies, all cores) matching wholeMats. The split mesh has fourteen (cord, bodies, one
        /// per core) matching splitMats. along holds the BulbMesh Along values passed to
        /// BloomMath.Sample.
        /// </summary>
        private sealed class Geometry
        {
            public Mesh whole;
            public Mesh split;
            public float[] along;
            public Material[] wholeMats;
            public Material[] splitMats;
        }

        /// <summary>
        /// Vertex data decoded by Read: positions, normals, tangents, the first UV set, and the
        /// 16-bit index list in ix.
        /// </summary>
        internal sealed class Data
        {
            public Vector3[] p;
            public Vector3[] n;
            public Vector4[] t;
            public Vector2[] uv;
            public ushort[] ix;
        }

        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        public static readonly Color Warm = new Color(1f, .6f, .15f, 1f);
        /// <summary>
        /// Degrees added to a 180 yaw for each of the twelve lanterns, so neighbouring lanterns are
        /// turned by different amounts.
        /// </summary>
        private static readonly float[] YawOffsets = new float[] { -8, 6, -3, 9, -6, 3, 7, -9, 5, -5, 10, -10 };
        /// <summary>
        /// Keyed by the original garland mesh, so renderers sharing a mesh reuse one Geometry built
        /// once until DisposeAll.
        /// </summary>
        private static readonly Dictionary<Mesh, Geometry> Cache = new Dictionary<Mesh, Geometry>();
        private static Material body;
        private static Material core;
        private static Mesh nativeLantern;
        /// <summary>
        /// Set when the prefab was found but failed validation, so later Asset calls return false
        /// without checking again.
        /// </summary>
        private static bool unavailable;

        private readonly Renderer[] renderers;
        private readonly MeshFilter[] filters = new MeshFilter[4];
        private readonly Mesh[] originals = new Mesh[4];
        private readonly Material[][] materials = new Material[4][];
        private readonly MaterialPropertyBlock[] zero = new MaterialPropertyBlock[4];
        private readonly Geometry[] geometry = new Geometry[4];
        private readonly MaterialPropertyBlock[][] blocks = new MaterialPropertyBlock[4][];
        /// <summary>
        /// Holds black emission and is applied to material index 1, the lantern bodies, when
        /// binding.
        /// </summary>
        private readonly MaterialPropertyBlock bodyBlock = new MaterialPropertyBlock();
        public bool Active { get; private set; }
        public bool Individual { get; private set; }
        public bool Supported { get; private set; }
        public static int CachedCount => Cache.Count;

        /// <summary>
        /// If the lantern asset is unavailable, returns with Supported false. A failed Require or
        /// an exception from Build is logged and also leaves Supported false. Expects at least four
        /// renderers.
        /// </summary>
        public TurnipVisual(Renderer[] targets)
        {
            renderers = targets;
            if (!Asset())
                return;
            bodyBlock.SetColor(Emission, Color.black);
            try
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    filters[slot] = targets[slot].GetComponent<MeshFilter>();
                    Require(filters[slot] != null, "Missing garland mesh");
                    originals[slot] = filters[slot].sharedMesh;
                    materials[slot] = targets[slot].sharedMaterials;
                    Require(materials[slot].Length == 1, "Garland slots changed");
                    // Add runs only after a successful Build, so a failure leaves no partial cache
                    // entry.
                    if (!Cache.TryGetValue(originals[slot], out geometry[slot]))
                    {
                        geometry[slot] = Build(originals[slot], materials[slot][0]);
                        Cache.Add(originals[slot], geometry[slot]);
                    }
                    zero[slot] = new MaterialPropertyBlock();
                    targets[slot].GetPropertyBlock(zero[slot], 0);
                    blocks[slot] = new MaterialPropertyBlock[12];
                    for (int emitter = 0; emitter < 12; emitter++)
                        blocks[slot][emitter] = new MaterialPropertyBlock();
                }
                Supported = true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Feylight Bloom: turnip visual unavailable: " + exception.Message);
            }
        }

        /// <summary>
        /// Decodes an IEEE 754 half: 1 sign bit, 5 exponent bits with bias 15, and 10 fraction
        /// bits. Example: 0x3C00 has exponent 15 and fraction 0, giving 1.0, while 0xC000 gives
        /// -2.0. Exponent 0 is the subnormal range, frac × 2^-24.
        /// </summary>
        private static float Half(ushort h)
        {
            int sign = h >> 15;
            int exp = (h >> 10) & 31;
            int frac = h & 1023;
            float value = exp == 0 ? (float)(frac * Math.Pow(2, -24)) : (float)((1 + frac / 1024.0) * Math.Pow(2, exp - 15));
            return sign == 0 ? value : -value;
        }

        private static void Require(bool value, string reason)
        {
            if (!value)
                throw new InvalidOperationException(reason);
        }

        internal static Data Read(Mesh m)
        {
            // Accepts only one interleaved 32-byte vertex stream with 16-bit indices. Its layout
            // must be a float3 position at 0, a half3 normal at 12, a half4 tangent at 20 and a
            // half2 UV at 28, which fill the stride exactly. Anything else throws.
            Require(m.vertexBufferCount == 1 && m.GetVertexBufferStride(0) == 32 && m.indexFormat == IndexFormat.UInt16, "Unsupported vertex layout");
            Require(m.GetVertexAttributeOffset(VertexAttribute.Position) == 0 && m.GetVertexAttributeFormat(VertexAttribute.Position) == VertexAttributeFormat.Float32 &&
                m.GetVertexAttributeOffset(VertexAttribute.Normal) == 12 && m.GetVertexAttributeFormat(VertexAttribute.Normal) == VertexAttributeFormat.Float16 &&
                m.GetVertexAttributeOffset(VertexAttribute.Tangent) == 20 && m.GetVertexAttributeFormat(VertexAttribute.Tangent) == VertexAttributeFormat.Float16 &&
                m.GetVertexAttributeOffset(VertexAttribute.TexCoord0) == 28 && m.GetVertexAttributeFormat(VertexAttribute.TexCoord0) == VertexAttributeFormat.Float16,
                "Unsupported vertex attributes");
            byte[] vertices;
            using (GraphicsBuffer buffer = m.GetVertexBuffer(0))
            {
                vertices = new byte[buffer.count * buffer.stride];
                buffer.GetData(vertices);
            }
            ushort[] indices;
            using (GraphicsBuffer buffer = m.GetIndexBuffer())
            {
                indices = new ushort[buffer.count];
                buffer.GetData(indices);
            }
            var data = new Data { p = new Vector3[m.vertexCount], n = new Vector3[m.vertexCount], t = new Vector4[m.vertexCount], uv = new Vector2[m.vertexCount], ix = indices };
            for (int i = 0; i < m.vertexCount; i++)
            {
                // Vertex i starts at byte i * 32; for example, vertex 3 reads its position from
                // bytes 96 to 107 and its UV from bytes 124 to 127.
                int o = i * 32;
                data.p[i] = new Vector3(BitConverter.ToSingle(vertices, o), BitConverter.ToSingle(vertices, o + 4), BitConverter.ToSingle(vertices, o + 8));
                data.n[i] = new Vector3(Half(BitConverter.ToUInt16(vertices, o + 12)), Half(BitConverter.ToUInt16(vertices, o + 14)), Half(BitConverter.ToUInt16(vertices, o + 16)));
                data.t[i] = new Vector4(Half(BitConverter.ToUInt16(vertices, o + 20)), Half(BitConverter.ToUInt16(vertices, o + 22)), Half(BitConverter.ToUInt16(vertices, o + 24)), Half(BitConverter.ToUInt16(vertices, o + 26)));
                data.uv[i] = new Vector2(Half(BitConverter.ToUInt16(vertices, o + 28)), Half(BitConverter.ToUInt16(vertices, o + 30)));
            }
            return data;
        }

        /// <summary>
        /// Borrows the lantern mesh and material from the prefab and builds the emissive core
        /// material from a copy, at most once. If the scene or prefab is not present yet, it
        /// returns false without setting unavailable, so a later construction can retry. A prefab
        /// whose child, counts, material or shader differ marks the asset unavailable until
        /// DisposeAll.
        /// </summary>
        private static bool Asset()
        {
            if (body != null && nativeLantern != null)
                return true;
            if (unavailable)
                return false;
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("piece_jackoturnip");
            if (prefab == null)
                return false;
            Transform source = prefab.transform.Find("New");
            MeshFilter lanternFilter = source == null ? null : source.GetComponent<MeshFilter>();
            MeshRenderer lanternRenderer = source == null ? null : source.GetComponent<MeshRenderer>();
            if (lanternFilter == null || lanternRenderer == null || lanternRenderer.sharedMaterials.Length != 1 || lanternFilter.sharedMesh == null ||
                lanternFilter.sharedMesh.vertexCount != 512 || lanternFilter.sharedMesh.GetIndexCount(0) != 1860 || lanternRenderer.sharedMaterial.name != "TurnipHalloween" || lanternRenderer.sharedMaterial.shader.name != "Standard")
            {
                unavailable = true;
                Debug.LogWarning("Feylight Bloom: unsupported Jack-o'-turnip; retaining native fey bulbs.");
                return false;
            }
            body = lanternRenderer.sharedMaterial;
            nativeLantern = lanternFilter.sharedMesh;
            // The core keeps the body's shader but uses a white texture, no normal map, black
            // albedo, white emission and no gloss. Its visible colour therefore comes from the
            // emission that the property blocks set.
            core = new Material(body) { name = "FeylightBloom_OwnedInterior", hideFlags = HideFlags.DontSave };
            core.mainTexture = Texture2D.whiteTexture;
            core.SetTexture("_BumpMap", null);
            core.DisableKeyword("_NORMALMAP");
            core.EnableKeyword("_EMISSION");
            core.SetColor("_Color", Color.black);
            core.SetColor(Emission, Color.white);
            core.SetFloat("_Glossiness", 0f);
            return true;
        }

        private static Mesh Make(string name, List<Vector3> p, List<Vector3> n, List<Vector4> t, List<Vector2> uv, List<int>[] groups)
        {
            // SetTriangles skips per-submesh bounds, so bounds are computed once afterwards.
            // UploadMeshData(true) then releases the CPU-side copy, and any exception destroys the
            // mesh before rethrowing.
            var m = new Mesh { name = name, hideFlags = HideFlags.DontSave };
            try
            {
                m.SetVertices(p);
                m.SetNormals(n);
                m.SetTangents(t);
                m.SetUVs(0, uv);
                m.subMeshCount = groups.Length;
                for (int g = 0; g < groups.Length; g++)
                    m.SetTriangles(groups[g], g, false);
                m.RecalculateBounds();
                m.UploadMeshData(true);
                return m;
            }
            catch
            {
                UnityEngine.Object.Destroy(m);
                throw;
            }
        }

        private static Geometry Build(Mesh source, Material cord)
        {
            // Output starts as a copy of the bulb mesh's vertices, and each emitter's lantern and
            // cage vertices are appended after them. Group 0 keeps submesh 0 of the bulb mesh,
            // group 1 gathers all lantern bodies, and groups 2 to 13 hold one core each.
            BulbMesh bulbs = BulbMesh.Get(source);
            Require(bulbs != null, "Unsupported fey islands");
            Data branch = Read(bulbs.Mesh);
            Data lantern = Read(nativeLantern);
            var p = new List<Vector3>(branch.p);
            var n = new List<Vector3>(branch.n);
            var t = new List<Vector4>(branch.t);
            var uv = new List<Vector2>(branch.uv);
            var groups = new List<int>[14];
            for (int i = 0; i < 14; i++)
                groups[i] = new List<int>();
            SubMeshDescriptor leaves = bulbs.Mesh.GetSubMesh(0);
            for (int i = leaves.indexStart; i < leaves.indexStart + leaves.indexCount; i++)
                groups[0].Add(branch.ix[i]);
            float targetSize = .18f;
            // Scales the lantern so its largest bounds dimension becomes 0.18; for example, a
            // largest dimension of 0.9 gives scale 0.2. The cage shares this scale, so its 0.075
            // half-width becomes 0.015.
            float scale = targetSize / Mathf.Max(nativeLantern.bounds.size.x, nativeLantern.bounds.size.y, nativeLantern.bounds.size.z);
            Vector3[] cage = new Vector3[]
            {
                new Vector3(-.075f,-.070f,-.060f), new Vector3(.075f,-.070f,-.060f), new Vector3(.075f,.070f,-.060f), new Vector3(-.075f,.070f,-.060f),
                new Vector3(-.075f,-.070f,.060f), new Vector3(.075f,-.070f,.060f), new Vector3(.075f,.070f,.060f), new Vector3(-.075f,.070f,.060f),
            };
            // Twelve triangles over the eight cage corners, two per box face.
            int[] box = new int[]
            {
                0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4, 3,7,6, 3,6,2, 0,4,7, 0,7,3, 1,2,6, 1,6,5
            };
            for (int emitter = 0; emitter < 12; emitter++)
            {
                Quaternion rotation = Quaternion.Euler(0f, 180f + YawOffsets[emitter], 0f);
                SubMeshDescriptor s = bulbs.Mesh.GetSubMesh(emitter + 1);
                var affected = new HashSet<int>();
                Vector3 stem = Vector3.zero;
                // The stem point is the average of the distinct vertices in this bulb's submesh.
                // Exactly fourteen are required, otherwise Build throws.
                for (int i = s.indexStart; i < s.indexStart + s.indexCount; i++)
                    if (affected.Add(branch.ix[i]))
                        stem += branch.p[branch.ix[i]];
                Require(affected.Count == 14, "Bulb layout changed");
                stem /= affected.Count;
                int baseVertex = p.Count;
                for (int i = 0; i < lantern.p.Length; i++)
                {
                    // Each lantern vertex is centred on the bounds centre, rotated by this
                    // emitter's yaw, scaled and moved to the stem. Tangents are rotated but keep
                    // their w sign.
                    p.Add(stem + rotation * (lantern.p[i] - nativeLantern.bounds.center) * scale);
                    n.Add(rotation * lantern.n[i]);
                    Vector3 local = rotation * (Vector3)lantern.t[i];
                    t.Add(new Vector4(local.x, local.y, local.z, lantern.t[i].w));
                    uv.Add(lantern.uv[i]);
                }
                // Indices are offset by the vertex count taken before this lantern was appended,
                // because all emitters share one vertex list.
                foreach (ushort idx in lantern.ix)
                    groups[1].Add(baseVertex + idx);
                baseVertex = p.Count;
                foreach (Vector3 corner in cage)
                {
                    p.Add(stem + rotation * corner * scale);
                    n.Add((rotation * corner).normalized);
                    t.Add(new Vector4(1f, 0f, 0f, 1f));
                    uv.Add(Vector2.zero);
                }
                foreach (int q in box)
                    groups[2 + emitter].Add(baseVertex + q);
            }
            // The whole variant merges the twelve core groups into one submesh, so a single
            // emission block lights every core.
            var materialGroups = new List<int>[] { groups[0], groups[1], new List<int>() };
            for (int i = 2; i < 14; i++)
                materialGroups[2].AddRange(groups[i]);
            var result = new Geometry { along = bulbs.Along, wholeMats = new[] { cord, body, core }, splitMats = new Material[14] };
            result.splitMats[0] = cord;
            result.splitMats[1] = body;
            for (int i = 2; i < 14; i++)
                result.splitMats[i] = core;
            try
            {
                result.whole = Make("FeylightBloom_TurnipsWhole", p, n, t, uv, materialGroups);
                result.split = Make("FeylightBloom_TurnipsIndividual", p, n, t, uv, groups);
                return result;
            }
            catch
            {
                // If the split mesh fails, the already built whole mesh is destroyed; Make has
                // already destroyed the mesh that failed.
                if (result.whole != null) UnityEngine.Object.Destroy(result.whole);
                throw;
            }
        }

        /// <summary>
        /// A repeat call in the current mode does nothing. Switching mode first unbinds, restoring
        /// the originals and clearing the old blocks.
        /// </summary>
        public void Bind(bool individual)
        {
            if (!Supported)
                return;
            if (Active && Individual == individual)
                return;
            Unbind();
            Individual = individual;
            for (int slot = 0; slot < 4; slot++)
            {
                filters[slot].sharedMesh = individual ? geometry[slot].split : geometry[slot].whole;
                renderers[slot].sharedMaterials = individual ? geometry[slot].splitMats : geometry[slot].wholeMats;
                renderers[slot].SetPropertyBlock(bodyBlock, 1);
            }
            Active = true;
        }

        public float Animate(float time, float phase, int mode, float glow)
        {
            if (!Active)
                return 1f;
            float activity = 0f;
            for (int emitter = 0; emitter < 12; emitter++)
                activity += BloomMath.Sample(mode, time, phase, Individual ? geometry[0].along[emitter] : 0f);
            for (int slot = 0; slot < 4; slot++)
            {
                Renderer renderer = renderers[slot];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                // In individual mode this writes twelve blocks to material indices 2 to 13. In
                // whole mode it writes one block to index 2, the merged cores. Glow is clamped to
                // 0..4 first, so a glow of 5 acts as 4.
                for (int emitter = 0; emitter < (Individual ? 12 : 1); emitter++)
                {
                    float level = 1.7411f * BloomMath.Clamp(glow, 0f, 4f) * BloomMath.Sample(mode, time, phase, Individual ? geometry[slot].along[emitter] : 0f);
                    blocks[slot][emitter].SetColor(Emission, new Color(Warm.r * level, Warm.g * level, Warm.b * level, 1f));
                    renderer.SetPropertyBlock(blocks[slot][emitter], emitter + 2);
                }
            }
            return activity / 12f;
        }

        public void Unbind()
        {
            if (!Active)
                return;
            for (int slot = 0; slot < 4; slot++)
            {
                if (renderers[slot] == null || filters[slot] == null)
                    continue;
                // Clears indices 1 to 13 in individual mode, or 1 and 2 in whole mode, matching
                // the submeshes of the bound mesh.
                for (int slice = 1; slice < (Individual ? 14 : 3); slice++)
                    renderers[slot].SetPropertyBlock(null, slice);
                filters[slot].sharedMesh = originals[slot];
                renderers[slot].sharedMaterials = materials[slot];
                renderers[slot].SetPropertyBlock(zero[slot].isEmpty ? null : zero[slot], 0);
            }
            Active = false;
        }

        /// <summary>
        /// Destroys every cached mesh and the owned core material. The borrowed body material and
        /// lantern mesh are only dropped, and unavailable is reset, so the next Asset call checks
        /// the prefab again.
        /// </summary>
        public static void DisposeAll()
        {
            foreach (Geometry g in Cache.Values)
            {
                if (g.whole != null) UnityEngine.Object.Destroy(g.whole);
                if (g.split != null) UnityEngine.Object.Destroy(g.split);
            }
            Cache.Clear();
            if (core != null) UnityEngine.Object.Destroy(core);
            core = null;
            body = null;
            nativeLantern = null;
            unavailable = false;
        }
    }
}
