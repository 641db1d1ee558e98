/*
 * Replaces the fey bulbs on four garland renderers with small copies of the Jack-o'-turnip
 * lantern, each enclosing an emissive box whose colour is animated. Asset takes the lantern mesh
 * and material from the piece_jackoturnip prefab. Build reads raw vertex buffers of the bulb mesh
 * and lantern, places a rotated, scaled lantern and box at each bulb's centre, and produces a
 * three-sub-mesh whole variant and a fourteen-sub-mesh split variant, cached per source mesh
 * across instances. Bind swaps in a variant, Animate writes emission into the box slots, Unbind
 * restores the captured state, and DisposeAll frees the shared cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace FeylightBloom
{
    public sealed class TurnipVisual
    {
        /// <summary>
        /// Emission tint for every box; Animate scales its RGB and fixes alpha at 1.
        /// </summary>
        public static readonly Color Warm = new Color(1f, 0.6f, 0.15f, 1f);
        public static int CachedCount { get { return Cache.Count; } }

        /// <summary>
        /// Degrees added to the 180° yaw of the lantern at the same bulb index, one entry per bulb.
        /// </summary>
        private static readonly float[] YawOffsets = { -8, 6, -3, 9, -6, 3, 7, -9, 5, -5, 10, -10 };
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Built geometry per source mesh, shared by every instance and freed only by DisposeAll.
        /// Cache.Add runs only after Build succeeds, so a failed build is retried by the next
        /// instance.
        /// </summary>
        private static readonly Dictionary<Mesh, Geometry> Cache = new Dictionary<Mesh, Geometry>();
        /// <summary>
        /// body and nativeLantern belong to the prefab and are only referenced; core is created
        /// here and destroyed by DisposeAll.
        /// </summary>
        private static Material body, core;
        private static Mesh nativeLantern;
        /// <summary>
        /// Set once the prefab fails validation, so later instances fail fast until DisposeAll
        /// resets it.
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
        /// Black emission written to material index 1 on Bind so the lantern bodies do not glow.
        /// </summary>
        private readonly MaterialPropertyBlock bodyBlock = new MaterialPropertyBlock();

        public bool Active { get; private set; }
        /// <summary>
        /// True while the split mesh is bound, giving each box its own slot; false for the whole
        /// mesh, where all boxes share one.
        /// </summary>
        public bool Individual { get; private set; }
        public bool Supported { get; private set; }

        /// <summary>
        /// Leaves Supported false when the prefab is unavailable, or when any of the four renderers
        /// lacks a MeshFilter, has other than one material, or its mesh fails to build. Failures in
        /// the loop are logged, not thrown.
        /// </summary>
        public TurnipVisual(Renderer[] targets)
        {
            renderers = targets;
            if (!Asset()) return;
            bodyBlock.SetColor(Emission, Color.black);
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    filters[i] = targets[i].GetComponent<MeshFilter>();
                    Require(filters[i] != null, "Missing garland mesh");
                    originals[i] = filters[i].sharedMesh;
                    materials[i] = targets[i].sharedMaterials;
                    Require(materials[i].Length == 1, "Garland slots changed");
                    if (!Cache.TryGetValue(originals[i], out geometry[i])) { geometry[i] = Build(originals[i], materials[i][0]); Cache.Add(originals[i], geometry[i]); }
                    zero[i] = new MaterialPropertyBlock(); targets[i].GetPropertyBlock(zero[i], 0);
                    blocks[i] = new MaterialPropertyBlock[12]; for (int j = 0; j < 12; j++) blocks[i][j] = new MaterialPropertyBlock();
                }
                Supported = true;
            }
            catch (System.Exception error) { Debug.LogWarning("Feylight Bloom: turnip visual unavailable: " + error.Message); }
        }

        public void Bind(bool individual)
        {
            if (!Supported) return;
            // Rebinds only when inactive or switching mode. Unbind must run before Individual
            // changes, because it reads the current mode to know which slots to clear.
            if (Active && Individual == individual) return;
            Unbind();
            Individual = individual;
            for (int i = 0; i < 4; i++)
            {
                filters[i].sharedMesh = individual ? geometry[i].split : geometry[i].whole;
                renderers[i].sharedMaterials = individual ? geometry[i].splitMats : geometry[i].wholeMats;
                // Index 1 is the lantern body material in both variants.
                renderers[i].SetPropertyBlock(bodyBlock, 1);
            }
            Active = true;
        }

        public float Animate(float time, float phase, int mode, float glow)
        {
            // Returns 1 when nothing is bound.
            if (!Active) return 1f;
            // In whole mode every sample is taken at 0, so the mean equals that single sample; in
            // split mode it averages the first renderer's twelve bulb values.
            float total = 0f; for (int j = 0; j < 12; j++) total += BloomMath.Sample(mode, time, phase, Individual ? geometry[0].along[j] : 0f);
            for (int r = 0; r < 4; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                // Writes indices 2 to 13 in split mode, one per box, but only index 2 in whole
                // mode, where every box shares that sub-mesh.
                for (int j = 0; j < (Individual ? 12 : 1); j++)
                {
                    // Glow is clamped to 0..4 first, so a glow of 6 contributes as 4.
                    float value = 1.7411f * BloomMath.Clamp(glow, 0f, 4f) * BloomMath.Sample(mode, time, phase, Individual ? geometry[r].along[j] : 0f);
                    blocks[r][j].SetColor(Emission, new Color(Warm.r * value, Warm.g * value, Warm.b * value, 1f));
                    renderer.SetPropertyBlock(blocks[r][j], j + 2);
                }
            }
            return total / 12f;
        }

        public void Unbind()
        {
            if (!Active) return;
            for (int i = 0; i < 4; i++)
            {
                if (renderers[i] == null || filters[i] == null) continue;
                // Clears indices 1 to 13 in split mode or 1 to 2 in whole mode, matching what Bind
                // and Animate wrote.
                for (int j = 1; j < (Individual ? 14 : 3); j++) renderers[i].SetPropertyBlock(null, j);
                filters[i].sharedMesh = originals[i]; renderers[i].sharedMaterials = materials[i]; renderers[i].SetPropertyBlock(zero[i].isEmpty ? null : zero[i], 0);
            }
            Active = false;
        }

        public static void DisposeAll()
        {
            foreach (Geometry value in Cache.Values) { if (value.whole != null) Object.Destroy(value.whole); if (value.split != null) Object.Destroy(value.split); }
            // The prefab's material and mesh are forgotten, not destroyed. Clearing unavailable
            // makes the next Asset call validate the prefab again.
            Cache.Clear(); if (core != null) Object.Destroy(core); core = null; body = null; nativeLantern = null; unavailable = false;
        }

        /// <summary>
        /// Decodes an IEEE 754 half-precision value: one sign bit, five exponent bits with bias 15
        /// and ten fraction bits, exponent 0 read as subnormal. For 0x3C00 the exponent is 15 and
        /// fraction 0, giving 1; for 0xC000 the sign is set and the exponent is 16, giving −2.
        /// </summary>
        private static float Half(ushort h)
        {
            int sign = h >> 15 & 1, exponent = h >> 10 & 31, fraction = h & 1023;
            float value = exponent == 0 ? (float)(fraction * System.Math.Pow(2, -24)) : (float)((1 + fraction / 1024.0) * System.Math.Pow(2, exponent - 15));
            return sign == 0 ? value : -value;
        }
        private static void Require(bool value, string reason) { if (!value) throw new InvalidOperationException(reason); }
        /// <summary>
        /// Copies a mesh's vertex and index buffers back from the GPU and unpacks them. It requires
        /// one 32-byte-stride stream with 16-bit indices, a float position at byte 0, and half
        /// normal, tangent and UV at 12, 20 and 28; anything else throws.
        /// </summary>
        private static Data Read(Mesh m)
        {
            Require(m.vertexBufferCount == 1 && m.GetVertexBufferStride(0) == 32 && m.indexFormat == IndexFormat.UInt16, "Unsupported vertex layout");
            Require(m.GetVertexAttributeOffset(VertexAttribute.Position) == 0 && m.GetVertexAttributeFormat(VertexAttribute.Position) == VertexAttributeFormat.Float32 && m.GetVertexAttributeOffset(VertexAttribute.Normal) == 12 && m.GetVertexAttributeFormat(VertexAttribute.Normal) == VertexAttributeFormat.Float16 && m.GetVertexAttributeOffset(VertexAttribute.Tangent) == 20 && m.GetVertexAttributeFormat(VertexAttribute.Tangent) == VertexAttributeFormat.Float16 && m.GetVertexAttributeOffset(VertexAttribute.TexCoord0) == 28 && m.GetVertexAttributeFormat(VertexAttribute.TexCoord0) == VertexAttributeFormat.Float16, "Unsupported vertex attributes");
            byte[] raw; using (GraphicsBuffer buffer = m.GetVertexBuffer(0)) { raw = new byte[buffer.count * buffer.stride]; buffer.GetData(raw); }
            // Build slices this list per sub-mesh using indexStart and indexCount.
            ushort[] ix; using (GraphicsBuffer buffer = m.GetIndexBuffer()) { ix = new ushort[buffer.count]; buffer.GetData(ix); }
            var data = new Data { p = new Vector3[m.vertexCount], n = new Vector3[m.vertexCount], t = new Vector4[m.vertexCount], uv = new Vector2[m.vertexCount], ix = ix };
            for (int i = 0; i < m.vertexCount; i++)
            {
                // Each vertex starts at i × 32 bytes, so vertex 3 begins at byte 96.
                int o = i * 32;
                data.p[i] = new Vector3(BitConverter.ToSingle(raw, o), BitConverter.ToSingle(raw, o + 4), BitConverter.ToSingle(raw, o + 8));
                data.n[i] = new Vector3(Half(BitConverter.ToUInt16(raw, o + 12)), Half(BitConverter.ToUInt16(raw, o + 14)), Half(BitConverter.ToUInt16(raw, o + 16)));
                data.t[i] = new Vector4(Half(BitConverter.ToUInt16(raw, o + 20)), Half(BitConverter.ToUInt16(raw, o + 22)), Half(BitConverter.ToUInt16(raw, o + 24)), Half(BitConverter.ToUInt16(raw, o + 26)));
                data.uv[i] = new Vector2(Half(BitConverter.ToUInt16(raw, o + 28)), Half(BitConverter.ToUInt16(raw, o + 30)));
            }
            return data;
        }
        /// <summary>
        /// Validates and caches the lantern from the prefab's child named New. It needs one
        /// material named TurnipHalloween on the Standard shader and a mesh of 512 vertices with
        /// 1860 indices in sub-mesh 0. A missing ZNetScene or prefab returns false without setting
        /// unavailable, so a later instance retries.
        /// </summary>
        private static bool Asset()
        {
            if (body != null && nativeLantern != null) return true; if (unavailable) return false;
            GameObject p = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab("piece_jackoturnip");
            if (p == null) return false; Transform candidateTransform = p.transform.Find("New");
            MeshFilter candidate = candidateTransform == null ? null : candidateTransform.GetComponent<MeshFilter>(); MeshRenderer renderer = candidateTransform == null ? null : candidateTransform.GetComponent<MeshRenderer>();
            if (candidate == null || renderer == null || renderer.sharedMaterials.Length != 1 || candidate.sharedMesh == null || candidate.sharedMesh.vertexCount != 512 || candidate.sharedMesh.GetIndexCount(0) != 1860 || renderer.sharedMaterial.name != "TurnipHalloween" || renderer.sharedMaterial.shader.name != "Standard") { unavailable = true; Debug.LogWarning("Feylight Bloom: unsupported Jack-o'-turnip; retaining native fey bulbs."); return false; }
            body = renderer.sharedMaterial; nativeLantern = candidate.sharedMesh;
            // core copies body but drops texture, normal map and gloss and has black albedo, so
            // only its emission is visible, overridden per slot by Animate.
            core = new Material(body) { name = "FeylightBloom_OwnedInterior", hideFlags = HideFlags.DontSave, mainTexture = Texture2D.whiteTexture }; core.SetTexture("_BumpMap", null); core.DisableKeyword("_NORMALMAP"); core.EnableKeyword("_EMISSION"); core.SetColor("_Color", Color.black); core.SetColor(Emission, Color.white); core.SetFloat("_Glossiness", 0f);
            return true;
        }
        /// <summary>
        /// Triangles are set without per-call bounds and bounds are recalculated once.
        /// UploadMeshData(true) then releases the CPU copy, so the result cannot be edited later. A
        /// failure destroys the partial mesh and rethrows.
        /// </summary>
        private static Mesh Make(string name, List<Vector3> p, List<Vector3> n, List<Vector4> t, List<Vector2> uv, List<int>[] groups)
        {
            Mesh mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave }; try { mesh.SetVertices(p); mesh.SetNormals(n); mesh.SetTangents(t); mesh.SetUVs(0, uv); mesh.subMeshCount = groups.Length; for (int i = 0; i < groups.Length; i++) mesh.SetTriangles(groups[i], i, false); mesh.RecalculateBounds(); mesh.UploadMeshData(true); return mesh; } catch { Object.Destroy(mesh); throw; }
        }
        /// <summary>
        /// Keeps the bulb mesh's vertices but only its sub-mesh 0 triangles, the cord, in group 0;
        /// the bulb triangles are dropped. Group 1 gathers every lantern body, and groups 2 to 13
        /// hold one box each.
        /// </summary>
        private static Geometry Build(Mesh source, Material cord)
        {
            BulbMesh bulbs = BulbMesh.Get(source); Require(bulbs != null, "Unsupported fey islands"); Data island = Read(bulbs.Mesh), lantern = Read(nativeLantern);
            List<Vector3> p = new List<Vector3>(island.p), n = new List<Vector3>(island.n); List<Vector4> t = new List<Vector4>(island.t); List<Vector2> uv = new List<Vector2>(island.uv);
            List<int>[] groups = new List<int>[14]; for (int i = 0; i < 14; i++) groups[i] = new List<int>();
            var first = bulbs.Mesh.GetSubMesh(0); for (int i = first.indexStart; i < first.indexStart + first.indexCount; i++) groups[0].Add(island.ix[i]);
            // Scales the lantern so its largest bounds dimension becomes 0.18; a lantern 0.9 units
            // across gets scale 0.2. The box corners use the same factor.
            float scale = 0.18f / Mathf.Max(nativeLantern.bounds.size.x, nativeLantern.bounds.size.y, nativeLantern.bounds.size.z);
            Vector3[] cage = { new Vector3(-.075f, -.07f, -.06f), new Vector3(.075f, -.07f, -.06f), new Vector3(.075f, .07f, -.06f), new Vector3(-.075f, .07f, -.06f), new Vector3(-.075f, -.07f, .06f), new Vector3(.075f, -.07f, .06f), new Vector3(.075f, .07f, .06f), new Vector3(-.075f, .07f, .06f) };
            // Twelve triangles over the eight cage corners, two per face.
            int[] box = { 0,2,1, 0,3,2, 4,5,6, 4,6,7, 0,1,5, 0,5,4, 3,7,6, 3,6,2, 0,4,7, 0,7,3, 1,2,6, 1,6,5 };
            for (int b = 0; b < 12; b++)
            {
                var rotation = Quaternion.Euler(0f, 180f + YawOffsets[b], 0f);
                var submesh = bulbs.Mesh.GetSubMesh(b + 1);
                var affected = new HashSet<int>(); var center = Vector3.zero;
                // Counts each distinct vertex once, so the centre averages unique positions
                // instead of weighting shared vertices.
                for (int i = submesh.indexStart; i < submesh.indexStart + submesh.indexCount; i++) if (affected.Add(island.ix[i])) center += island.p[island.ix[i]];
                // Each bulb must have exactly 14 distinct vertices, else the build throws.
                Require(affected.Count == 14, "Bulb layout changed"); center /= affected.Count;
                int start = p.Count;
                // Lantern vertices are centred on the lantern bounds centre, scaled, yawed and
                // moved to the bulb centre. Normals and tangent xyz get the same rotation, and the
                // tangent's w sign is kept.
                for (int i = 0; i < lantern.p.Length; i++) { p.Add(center + rotation * (lantern.p[i] - nativeLantern.bounds.center) * scale); n.Add(rotation * lantern.n[i]); Vector3 tangent = rotation * (Vector3)lantern.t[i]; t.Add(new Vector4(tangent.x, tangent.y, tangent.z, lantern.t[i].w)); uv.Add(lantern.uv[i]); }
                // Indices are offset by this copy's first vertex so each copy references its own
                // vertices.
                foreach (ushort i in lantern.ix) groups[1].Add(start + i);
                start = p.Count;
                // Box normals point from the box centre toward each corner; tangents and UVs are
                // fixed.
                foreach (Vector3 v in cage) { p.Add(center + rotation * v * scale); n.Add((rotation * v).normalized); t.Add(new Vector4(1f, 0f, 0f, 1f)); uv.Add(Vector2.zero); }
                foreach (int i in box) groups[b + 2].Add(start + i);
            }
            // The whole variant merges the twelve boxes into one sub-mesh 2, sharing one emission
            // slot.
            var wholeGroups = new[] { groups[0], groups[1], new List<int>() }; for (int i = 2; i < 14; i++) wholeGroups[2].AddRange(groups[i]);
            var geometry = new Geometry { along = bulbs.Along, wholeMats = new[] { cord, body, core }, splitMats = new Material[14] };
            geometry.splitMats[0] = cord; geometry.splitMats[1] = body; for (int i = 2; i < 14; i++) geometry.splitMats[i] = core;
            // Both variants share the same vertex lists. If the split mesh fails, the whole mesh
            // is destroyed before rethrowing.
            try { geometry.whole = Make("FeylightBloom_TurnipsWhole", p, n, t, uv, wholeGroups); geometry.split = Make("FeylightBloom_TurnipsIndividual", p, n, t, uv, groups); return geometry; }
            catch { if (geometry.whole != null) Object.Destroy(geometry.whole); throw; }
        }
        /// <summary>
        /// Unpacked vertex attributes and the full 16-bit index list of one mesh.
        /// </summary>
        private sealed class Data { public Vector3[] p, n; public Vector4[] t; public Vector2[] uv; public ushort[] ix; }
        /// <summary>
        /// whole has three sub-meshes drawn with cord, body and core; split has fourteen, with
        /// cord, body and twelve cores. along holds the per-bulb values Animate passes to
        /// BloomMath.Sample.
        /// </summary>
        private sealed class Geometry { public Mesh whole, split; public float[] along; public Material[] wholeMats, splitMats; }
    }
}
