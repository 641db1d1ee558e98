/*
 * Drives animated glow on fairy-light garland pieces. BloomMath supplies stateless brightness
 * curves and a per-position phase; BulbMesh splits a garland mesh, once per source mesh, into one
 * submesh per bulb; BloomString attaches to each matching garland, snapshots its emission colours
 * and point light, and puts them back in Restore. Control runs from Refresh, which applies
 * settings, through the static SelectNearby, which ranks garlands by squared distance and hands
 * out animation, theme, per-bulb and light budgets, to Animate. Animate only walks the Nearby list
 * that SelectNearby sorted, so it must run after it. Live and Nearby are static lists shared by
 * every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FeylightBloom
{
    /// <summary>
    /// Stateless helpers; the curve functions return multipliers that scale emission colour and
    /// light intensity.
    /// </summary>
    public static class BloomMath
    {
        /// <summary>
        /// Five display names, while Sample has four numbered cases plus a default branch.
        /// </summary>
        public static readonly string[] Names =
        {
            "Hearthglow",
            "Moonbreath",
            "Firefly Dance",
            "Wisp Waltz",
            "Starlit Shimmer"
        };

        /// <summary>
        /// NaN and both infinities fall to lo rather than hi, so Clamp(+Infinity, 0, 4) gives 0,
        /// while Clamp(5, 0, 4) gives 4.
        /// </summary>
        public static float Clamp(float x, float lo, float hi)
        {
            if (float.IsNaN(x) || float.IsInfinity(x)) return lo;
            return Math.Max(lo, Math.Min(hi, x));
        }

        /// <summary>
        /// Returns a brightness multiplier at time t; phase offsets each garland and along is a
        /// 0-to-1 position on the strand, passed as 0 for whole-string glow. Case 1 swings smoothly
        /// between 0.02 and 1. Case 2 raises a wobbling sine to the fourth power, so it stays near
        /// 0.015 with short peaks to 1. Case 3 is a cubed wave whose crest moves toward higher
        /// along as t grows. Case 4 is 0.04 + 0.48 × (1 + a product of two sines), which stays
        /// within 0.04 to 1. Any other mode, including 0, is steady at 1.
        /// </summary>
        public static float Sample(int mode, float t, float phase, float along)
        {
            switch (mode)
            {
                case 1:
                    return 0.02f + 0.98f * (float)(0.5 + 0.5 * Math.Sin(t * 0.8 + phase + along * 3.14159265));

                case 2:
                    {
                        float pulse = (float)(0.5 + 0.5 * Math.Sin(t * (0.9 + 0.3 * Math.Sin(phase + along * 11f)) + phase + along * 17f));
                        return 0.015f + 0.985f * pulse * pulse * pulse * pulse;
                    }

                case 3:
                    {
                        float advance = (float)(0.5 + 0.5 * Math.Sin(t * 1.2 - along * 6.2831853 + phase));
                        return 0.02f + 0.98f * advance * advance * advance;
                    }

                case 4:
                    return 0.04f + 0.48f * (float)(1.0 + Math.Sin(t * 0.73 + phase + along * 5f) * Math.Sin(t * 1.09 + along * 9f));

                default:
                    return 1f;
            }
        }

        /// <summary>
        /// Hashes a world position into a phase in [0, 6.2831853), so garlands at different spots
        /// drift out of step, and the same spot always gets the same phase.
        /// </summary>
        public static float PositionPhase(float x, float y, float z)
        {
            double value = Math.Sin(x * 12.9898 + y * 37.719 + z * 78.233) * 43758.5453;
            // C# % keeps the dividend's sign, so the +1 and second % fold negatives into [0, 1):
            // -0.3 % 1 is -0.3, plus 1 gives 0.7, and 0.7 % 1 stays 0.7.
            return (float)((value % 1.0 + 1.0) % 1.0 * 6.2831853);
        }
    }

    /// <summary>
    /// For one source mesh, holds a copy with 13 submeshes: submesh 0 has every non-bulb triangle
    /// and submeshes 1 to 12 hold one bulb each, ordered by x; Along[k] is bulb k+1's normalised x
    /// position.
    /// </summary>
    public sealed class BulbMesh
    {
        /// <summary>
        /// Keyed by source mesh. A null value records a failed build, so Build is not retried and
        /// the warning is logged once until DisposeAll clears it.
        /// </summary>
        private static readonly Dictionary<Mesh, BulbMesh> Cache = new Dictionary<Mesh, BulbMesh>();

        public static int CachedCount => Cache.Count;
        public Mesh Mesh;
        public float[] Along;

        /// <summary>
        /// Decodes an IEEE 754 half float: 1 sign bit, 5 exponent bits, 10 fraction bits. Exponent
        /// 0 is subnormal, fraction × 2^-24. Example: 0x3B00 has exponent 14 and fraction 768,
        /// giving (1 + 0.75) × 2^-1 = 0.875.
        /// </summary>
        private static float Half(ushort h)
        {
            int sign = (h >> 15) & 1;
            int exponent = (h >> 10) & 31;
            int fraction = h & 1023;
            float value = exponent == 0
                ? (float)(fraction * Math.Pow(2.0, -24.0))
                : (float)((1.0 + fraction / 1024.0) * Math.Pow(2.0, exponent - 15));
            return sign == 0 ? value : -value;
        }

        private static void Require(bool valid)
        {
            if (!valid) throw new InvalidOperationException("Unsupported fey bulb mesh layout");
        }

        /// <summary>
        /// Returns the cached result, which may be null. Any failure in Build is cached as null and
        /// logged, and callers keep the whole-string glow.
        /// </summary>
        public static BulbMesh Get(Mesh source)
        {
            if (Cache.TryGetValue(source, out BulbMesh cached)) return cached;

            try
            {
                cached = Build(source);
                Cache[source] = cached;
                return cached;
            }
            catch (Exception error)
            {
                Cache[source] = null;
                Debug.LogWarning("Feylight Bloom: individual bulbs unavailable; retaining whole-string glow. " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Accepts only one exact vertex and index layout. It reads the raw buffers, joins vertices
        /// into connected pieces with union-find, picks the pieces whose vertices fall in a UV
        /// rectangle as bulbs, then regroups the triangles into submeshes. Every mismatch throws
        /// through Require.
        /// </summary>
        private static BulbMesh Build(Mesh source)
        {
            // A single interleaved stream of 32-byte vertices and 16-bit indices; 4272 indices are
            // 1424 triangles.
            Require(source != null
                && source.vertexCount == 1100
                && source.subMeshCount == 1
                && source.vertexBufferCount == 1
                && source.GetVertexBufferStride(0) == 32
                && source.indexFormat == UnityEngine.Rendering.IndexFormat.UInt16
                && source.GetIndexCount(0) == 4272);
            // Fixes the byte offsets read below: position as three floats at 0, first UV as two
            // halves at 28 and 30.
            Require(source.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.Position) == UnityEngine.Rendering.VertexAttributeFormat.Float32
                && source.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position) == 0
                && source.GetVertexAttributeFormat(UnityEngine.Rendering.VertexAttribute.TexCoord0) == UnityEngine.Rendering.VertexAttributeFormat.Float16
                && source.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.TexCoord0) == 28);

            byte[] vertices;
            // Mesh buffer handles are GraphicsBuffers, so each one is disposed by its using block.
            using (GraphicsBuffer buffer = source.GetVertexBuffer(0))
            {
                vertices = new byte[buffer.count * buffer.stride];
                buffer.GetData(vertices);
            }

            ushort[] indices;
            using (GraphicsBuffer buffer = source.GetIndexBuffer())
            {
                indices = new ushort[buffer.count];
                buffer.GetData(indices);
            }

            // 35200 is 1100 × 32 bytes, which makes every i * 32 read below stay in range.
            Require(vertices.Length == 35200 && indices.Length == 4272);

            // Union-find over the vertices; each one starts as its own root.
            int[] parents = Enumerable.Range(0, 1100).ToArray();
            Func<int, int> find = null;
            find = i =>
            {
                while (parents[i] != i)
                {
                    // Path halving points a node at its grandparent, so later finds get shorter.
                    parents[i] = parents[parents[i]];
                    i = parents[i];
                }

                return i;
            };
            // Attaches a's root under b's root; there is no rank, so tree depth is kept down only
            // by path halving.
            Action<int, int> join = (a, b) => parents[find(a)] = find(b);

            // Vertices with exactly equal positions are joined first, so a piece split at a UV or
            // normal seam still counts as one piece.
            var duplicates = new Dictionary<Vector3, int>();
            for (int i = 0; i < 1100; i++)
            {
                Vector3 position = new Vector3(
                    BitConverter.ToSingle(vertices, i * 32),
                    BitConverter.ToSingle(vertices, i * 32 + 4),
                    BitConverter.ToSingle(vertices, i * 32 + 8));
                if (duplicates.TryGetValue(position, out int first)) join(i, first);
                else duplicates[position] = i;
            }

            for (int i = 0; i < indices.Length; i += 3)
            {
                // Indices are checked before they index parents.
                Require(indices[i] < 1100 && indices[i + 1] < 1100 && indices[i + 2] < 1100);
                join(indices[i], indices[i + 1]);
                join(indices[i], indices[i + 2]);
            }

            // Only vertices whose UV lies in [0.84, 1] × [0.79, 1] are collected, grouped by
            // piece; exactly 12 pieces with 14 such vertices each must appear.
            var candidates = new Dictionary<int, List<int>>();
            for (int i = 0; i < 1100; i++)
            {
                float u = Half(BitConverter.ToUInt16(vertices, i * 32 + 28));
                float v = Half(BitConverter.ToUInt16(vertices, i * 32 + 30));
                if (u >= 0.84f && u <= 1f && v >= 0.79f && v <= 1f)
                {
                    int root = find(i);
                    if (!candidates.ContainsKey(root)) candidates[root] = new List<int>();
                    candidates[root].Add(i);
                }
            }

            Require(candidates.Count == 12 && candidates.Values.All(group => group.Count == 14));
            // Bulbs are sorted by the mean x of their collected vertices; xs repeats those means
            // in the same order, so xs[0] is the smallest and xs[11] the largest.
            KeyValuePair<int, List<int>>[] bulbs = candidates.OrderBy(pair => pair.Value.Average(i => BitConverter.ToSingle(vertices, i * 32))).ToArray();
            float[] xs = bulbs.Select(pair => pair.Value.Average(i => BitConverter.ToSingle(vertices, i * 32))).ToArray();

            var groupForRoot = new Dictionary<int, int>();
            for (int i = 0; i < 12; i++) groupForRoot[bulbs[i].Key] = i + 1;

            List<ushort>[] groups = Enumerable.Range(0, 13).Select(_ => new List<ushort>()).ToArray();
            for (int i = 0; i < indices.Length; i += 3)
            {
                // One corner decides the triangle's group, since all three corners were joined
                // into one piece above; roots that are not bulbs fall to group 0.
                int group = groupForRoot.TryGetValue(find(indices[i]), out int chosen) ? chosen : 0;
                groups[group].Add(indices[i]);
                groups[group].Add(indices[i + 1]);
                groups[group].Add(indices[i + 2]);
            }

            // Each bulb must own exactly 36 indices, which is 12 triangles, and no index may be
            // lost.
            Require(groups.Skip(1).All(group => group.Count == 36) && groups.Sum(group => group.Count) == indices.Length);

            Mesh derived = null;
            try
            {
                derived = new Mesh
                {
                    name = "FeylightBloom_DerivedBulbs",
                    hideFlags = HideFlags.DontSave
                };
                // Vertex bytes are copied unchanged; only the index order differs from the source.
                derived.SetVertexBufferParams(1100, source.GetVertexAttributes());
                derived.SetVertexBufferData(vertices, 0, 0, vertices.Length, 0, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);

                // Groups 0 to 12 are concatenated so each submesh is one contiguous run. Example:
                // group 0 holds 4272 - 12 × 36 = 3840 indices, so submesh 1 starts at 3840 and
                // submesh 2 at 3876.
                ushort[] orderedIndices = groups.SelectMany(group => group).ToArray();
                derived.SetIndexBufferParams(indices.Length, UnityEngine.Rendering.IndexFormat.UInt16);
                derived.SetIndexBufferData(orderedIndices, 0, 0, orderedIndices.Length, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);

                derived.subMeshCount = 13;
                int start = 0;
                for (int i = 0; i < 13; i++)
                {
                    // Each submesh reuses the source bounds and vertex count, so no bounds are
                    // recalculated.
                    derived.SetSubMesh(i, new UnityEngine.Rendering.SubMeshDescriptor(start, groups[i].Count, MeshTopology.Triangles)
                    {
                        bounds = source.bounds,
                        vertexCount = source.vertexCount
                    }, UnityEngine.Rendering.MeshUpdateFlags.DontRecalculateBounds);
                    start += groups[i].Count;
                }

                derived.bounds = source.bounds;
                // Passing true releases the CPU-side copy, leaving the mesh no longer readable.
                derived.UploadMeshData(true);

                return new BulbMesh
                {
                    Mesh = derived,
                    Along = xs.Select(x => Mathf.InverseLerp(xs[0], xs[11], x)).ToArray()
                };
            }
            catch
            {
                // A partly built mesh is destroyed before rethrowing, so Get's fallback leaves
                // nothing behind.
                if (derived != null) UnityEngine.Object.Destroy(derived);
                throw;
            }
        }

        /// <summary>
        /// Clearing also drops the cached null failures, so the next Get tries Build again.
        /// </summary>
        public static void DisposeAll()
        {
            foreach (BulbMesh mesh in Cache.Values)
                if (mesh?.Mesh != null) UnityEngine.Object.Destroy(mesh.Mesh);

            Cache.Clear();
        }
    }

    /// <summary>
    /// One per garland piece. Awake sets initialized only when every expected part matches, and
    /// every other method does nothing on an uninitialized instance.
    /// </summary>
    public sealed class BloomString : MonoBehaviour
    {
        internal HammerTargeting.Target HammerTarget;
        /// <summary>
        /// Live holds every initialized instance. Nearby is rebuilt by each SelectNearby call,
        /// holds those within 40 units sorted nearest first, and is what Animate walks.
        /// </summary>
        public static readonly List<BloomString> Live = new List<BloomString>();
        private static readonly List<BloomString> Nearby = new List<BloomString>();
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Private LightLod field, written by reflection in Refresh.
        /// </summary>
        private static readonly FieldInfo BaseRange = AccessTools.Field(typeof(LightLod), "m_baseRange");
        /// <summary>
        /// Squared distance first; instance ID breaks ties so the order is stable between calls.
        /// </summary>
        private static readonly Comparison<BloomString> Compare = (a, b) =>
        {
            int comparison = a.distance.CompareTo(b.distance);
            return comparison != 0 ? comparison : a.GetInstanceID().CompareTo(b.GetInstanceID());
        };

        /// <summary>
        /// Visual helpers are created lazily in SetVisual. The Wanted flags are the budget results
        /// that SelectNearby writes.
        /// </summary>
        private BulbVisual bulbs;
        private TurnipVisual turnips;
        private ChristmasVisual christmas;
        private bool individualWanted;
        private bool turnipWanted;
        private bool christmasWanted;

        public bool ChristmasActive => christmas != null && christmas.Active;
        public bool TurnipActive => turnips != null && turnips.Active;
        public bool IndividualActive => bulbs != null && bulbs.Active;
        public Light NativeLight => lamp;
        public float Phase => phase;
        public bool Selected => chosen;
        /// <summary>
        /// Arrays are indexed by strand in Awake's strandNames order. original holds snapshot
        /// blocks for Restore, working holds reused blocks for writes, and colors holds each
        /// strand's base emission.
        /// </summary>
        private Renderer[] renderers;
        private MaterialPropertyBlock[] original;
        private MaterialPropertyBlock[] working;
        private Color[] colors;
        private Light lamp;
        /// <summary>
        /// Awake rejects lamps that already carry a LightLod, so the one Restore destroys is always
        /// the one Refresh added.
        /// </summary>
        private LightLod ownedLod;
        private float originalIntensity;
        private float originalRange;
        private float phase;
        private float distance;
        private bool originalEnabled;
        private bool initialized;
        private bool modified;
        /// <summary>
        /// -1 can never equal a clamped factor, which is at least 0, so it forces ApplyGlow's next
        /// write.
        /// </summary>
        private float lastGlow = -1f;
        private bool chosen;
        private bool animate;
        private Color originalColor;
        private LightShadows originalShadows;

        /// <summary>
        /// Needs all four strand renderers, each with one material of the expected name and shader
        /// that has an emission colour, plus exactly one Light in the hierarchy, a point light
        /// without a LightLod. Any mismatch returns with initialized false, and the instance never
        /// joins Live.
        /// </summary>
        private void Awake()
        {
            Piece piece = GetComponent<Piece>();
            if (piece == null || piece.m_name != "$piece_fairylightgarland") return;

            string[] strandNames = { "new/default", "worn/default", "broken/default", "destruction/default" };
            renderers = new Renderer[strandNames.Length];
            original = new MaterialPropertyBlock[strandNames.Length];
            working = new MaterialPropertyBlock[strandNames.Length];
            colors = new Color[strandNames.Length];

            for (int i = 0; i < strandNames.Length; i++)
            {
                Transform strandTransform = transform.Find(strandNames[i]);
                if (strandTransform == null) return;
                MeshRenderer candidate = strandTransform.GetComponent<MeshRenderer>();
                if (candidate == null || candidate.sharedMaterials.Length != 1 || candidate.sharedMaterial.name != "ThistleGarland_Mat"
                    || candidate.sharedMaterial.shader.name != "Custom/Piece" || !candidate.sharedMaterial.HasProperty(Emission)) return;

                renderers[i] = candidate;
                original[i] = new MaterialPropertyBlock();
                working[i] = new MaterialPropertyBlock();
                candidate.GetPropertyBlock(original[i]);
                // An existing per-renderer override wins over the shared material's colour.
                colors[i] = original[i].HasColor(Emission) ? original[i].GetColor(Emission) : candidate.sharedMaterial.GetColor(Emission);
            }

            Transform lampTransform = transform.Find("Particle System");
            if (lampTransform == null) return;
            lamp = lampTransform.GetComponent<Light>();
            if (lamp == null || lamp.type != LightType.Point || GetComponentsInChildren<Light>(true).Length != 1 || lampTransform.GetComponent<LightLod>() != null) return;
            originalIntensity = lamp.intensity;
            originalRange = lamp.range;
            originalEnabled = lamp.enabled;
            originalColor = lamp.color;
            originalShadows = lamp.shadows;
            Vector3 worldPosition = transform.position;
            // The phase is fixed at Awake from the spawn position.
            phase = BloomMath.PositionPhase(worldPosition.x, worldPosition.y, worldPosition.z);
            initialized = true;
            Live.Add(this);
            Refresh();
        }

        /// <summary>
        /// Restores everything when the component or plugin is off. Otherwise it drops visuals
        /// whose setting is off, forces a glow rewrite and sets up the light; themed and per-bulb
        /// visuals are bound only later by SetVisual.
        /// </summary>
        public void Refresh()
        {
            if (!initialized) return;
            Plugin plugin = Plugin.Instance;
            if (!isActiveAndEnabled || plugin == null || !plugin.isActiveAndEnabled || !plugin.Active.Value)
            {
                Restore();
                return;
            }

            modified = true;
            if (!plugin.ChristmasTheme.Value) { christmas?.Unbind(); christmas = null; }
            // Turnips are dropped while the Christmas theme is on, since that theme takes
            // precedence.
            if (!plugin.TurnipBulbs.Value || plugin.ChristmasTheme.Value) { turnips?.Unbind(); turnips = null; }
            // Per-bulb visuals are unbound but kept so they can be bound again without rebuilding.
            if (!plugin.IndividualBulbs.Value || plugin.Mode.Value == 0) { bulbs?.Unbind(); }
            lastGlow = -1f;
            ApplyGlow(BloomMath.Clamp(plugin.Glow.Value, 0f, 4f));

            // The range is written directly only when the LightLod is first added; later Refresh
            // calls update only m_baseRange.
            if (ownedLod == null)
            {
                lamp.range = BloomMath.Clamp(plugin.Reach.Value, 1f, 8f);
                ownedLod = lamp.gameObject.AddComponent<LightLod>();
                // 32 equals the radius SelectNearby uses when choosing lit lamps.
                ownedLod.m_lightDistance = 32f;
                ownedLod.m_shadowLod = false;
            }

            BaseRange.SetValue(ownedLod, BloomMath.Clamp(plugin.Reach.Value, 1f, 8f));
            // Shadows stay off while the garland is modified; Restore brings back originalShadows.
            lamp.shadows = LightShadows.None;
            lamp.color = ChristmasActive ? ChristmasVisual.Warm : TurnipActive ? TurnipVisual.Warm : originalColor;
            lamp.intensity = BloomMath.Clamp(plugin.Illumination.Value, 0f, 4f);
        }

        /// <summary>
        /// Scales RGB only and keeps alpha; the current block is read first so other properties on
        /// it survive. Example: emission (1, 0.5, 0.2) with factor 2 becomes (2, 1, 0.4). An
        /// unchanged factor skips all renderer calls.
        /// </summary>
        private void ApplyGlow(float factor)
        {
            if (lastGlow == factor) return;
            lastGlow = factor;
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] == null) continue;
                renderers[i].GetPropertyBlock(working[i]);
                Color color = colors[i];
                color.r *= factor;
                color.g *= factor;
                color.b *= factor;
                working[i].SetColor(Emission, color);
                renderers[i].SetPropertyBlock(working[i]);
            }
        }

        /// <summary>
        /// Priority is Christmas, then turnips, then individual bulbs. A theme that is not
        /// Supported falls through to the next, each chosen branch unbinds the others, and the lamp
        /// colour follows the theme that ends up bound.
        /// </summary>
        private void SetVisual(bool useTurnips, bool useChristmas, bool individual)
        {
            if (useChristmas)
            {
                turnips?.Unbind();
                bulbs?.Unbind();
                if (christmas == null) christmas = new ChristmasVisual(renderers);
                if (christmas.Supported)
                {
                    christmas.Bind(individual);
                    lamp.color = ChristmasVisual.Warm;
                    return;
                }
            }

            christmas?.Unbind();
            if (useTurnips)
            {
                bulbs?.Unbind();
                if (turnips == null) turnips = new TurnipVisual(renderers);
                if (turnips.Supported)
                {
                    turnips.Bind(individual);
                    lamp.color = TurnipVisual.Warm;
                    return;
                }
            }

            turnips?.Unbind();
            lamp.color = originalColor;
            if (!individual && bulbs != null) bulbs.Unbind();
            if (individual)
            {
                if (bulbs == null) bulbs = new BulbVisual(renderers, colors);
                bulbs.Bind();
            }
        }

        /// <summary>
        /// When the plugin is off this restores every garland and frees all shared meshes.
        /// Otherwise it ranks garlands within 40 units and hands out budgets nearest first: 64
        /// animate, the first 8 within 20 units get the theme, up to 8 within 20 get individual
        /// bulbs, and up to 24 within 32 get a light when Illumination is above 0. Example: with 30
        /// garlands within 32 units, only the nearest 24 are chosen for light.
        /// </summary>
        public static void SelectNearby()
        {
            Nearby.Clear();
            Plugin plugin = Plugin.Instance;
            if (plugin == null || !plugin.isActiveAndEnabled || !plugin.Active.Value)
            {
                foreach (BloomString candidate in Live) if (candidate != null) candidate.Restore();
                ChristmasVisual.DisposeAll();
                TurnipVisual.DisposeAll();
                BulbMesh.DisposeAll();
                return;
            }

            Camera camera = Utils.GetMainCamera();
            // Falls back from the main camera to the local player, then to the world origin.
            Vector3 origin = camera != null ? camera.transform.position : Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            foreach (BloomString candidate in Live)
            {
                if (candidate == null) continue;
                if (!candidate.isActiveAndEnabled) { candidate.Restore(); continue; }
                // Garlands restored earlier, for example by a disable, are refreshed again before
                // ranking.
                if (!candidate.modified) candidate.Refresh();
                candidate.distance = (candidate.transform.position - origin).sqrMagnitude;
                candidate.chosen = false;
                candidate.animate = false;
                candidate.individualWanted = false;
                candidate.turnipWanted = false;
                candidate.christmasWanted = false;
                // Comparing squared distances avoids a square root; 40f * 40f is a 40-unit radius.
                if (candidate.isActiveAndEnabled && candidate.distance < 40f * 40f) Nearby.Add(candidate);
            }
            Nearby.Sort(Compare);
            int chosenCount = 0;
            int individualCount = 0;
            for (int i = 0; i < Nearby.Count; i++)
            {
                BloomString candidate = Nearby[i];
                candidate.animate = i < 64;
                candidate.christmasWanted = plugin.ChristmasTheme.Value && i < 8 && candidate.distance < 20f * 20f;
                candidate.turnipWanted = !plugin.ChristmasTheme.Value && plugin.TurnipBulbs.Value && i < 8 && candidate.distance < 20f * 20f;
                candidate.individualWanted = plugin.IndividualBulbs.Value && plugin.Mode.Value != 0 && candidate.distance < 20f * 20f && individualCount < 8;
                if (candidate.individualWanted) individualCount++;
                candidate.chosen = candidate.distance < 32f * 32f && chosenCount < 24 && plugin.Illumination.Value > 0f;
                if (candidate.chosen) chosenCount++;
            }

            // Walks all of Live, not just Nearby, so far garlands get their visuals unbound and
            // their lamps switched off; unanimated ones get a steady glow.
            foreach (BloomString candidate in Live)
            {
                if (candidate == null || candidate.lamp == null || !candidate.modified) continue;
                candidate.SetVisual(candidate.turnipWanted, candidate.christmasWanted, candidate.individualWanted);
                if (candidate.ownedLod != null) candidate.ownedLod.enabled = candidate.chosen;
                if (!candidate.chosen) candidate.lamp.enabled = false;
                if (!candidate.animate) candidate.ApplyGlow(BloomMath.Clamp(plugin.Glow.Value, 0f, 4f));
            }
        }

        /// <summary>
        /// Does nothing until SelectNearby has filled Nearby, and caps at 64 entries, the same cap
        /// as the animate flag. The whole-string factor is applied first; a bound visual's Animate
        /// result then replaces it for the lamp. Example: Illumination 2 and factor 0.02 give 2 ×
        /// (0.75 + 0.005) = 1.51.
        /// </summary>
        public static void Animate(float time)
        {
            Plugin plugin = Plugin.Instance;
            if (plugin == null || !plugin.isActiveAndEnabled || !plugin.Active.Value) return;
            for (int i = 0; i < Nearby.Count && i < 64; i++)
            {
                BloomString candidate = Nearby[i];
                if (candidate == null || !candidate.modified) continue;
                float factor = BloomMath.Sample(plugin.Mode.Value, time, candidate.phase, 0f);
                candidate.ApplyGlow(BloomMath.Clamp(plugin.Glow.Value, 0f, 4f) * factor);
                if (candidate.ChristmasActive)
                    factor = candidate.christmas.Animate(time, candidate.phase, plugin.Mode.Value, BloomMath.Clamp(plugin.Glow.Value, 0f, 4f));
                else if (candidate.TurnipActive)
                    factor = candidate.turnips.Animate(time, candidate.phase, plugin.Mode.Value, BloomMath.Clamp(plugin.Glow.Value, 0f, 4f));
                else if (candidate.IndividualActive)
                    factor = candidate.bulbs.Animate(time, candidate.phase, plugin.Mode.Value, BloomMath.Clamp(plugin.Glow.Value, 0f, 4f));
                if (candidate.chosen && candidate.lamp != null)
                    candidate.lamp.intensity = BloomMath.Clamp(plugin.Illumination.Value, 0f, 4f) * (0.75f + 0.25f * factor);
            }
        }

        /// <summary>
        /// Runs once per modification, since modified gates it. It unbinds and drops all visuals,
        /// puts back the snapshot blocks, removes the added LightLod and restores every lamp field
        /// captured in Awake.
        /// </summary>
        public void Restore()
        {
            if (!initialized || !modified) return;
            christmas?.Unbind();
            christmas = null;
            turnips?.Unbind();
            turnips = null;
            bulbs?.Unbind();
            bulbs = null;
            modified = false;
            lastGlow = -1f;
            chosen = false;
            animate = false;
            for (int i = 0; i < renderers.Length; i++)
            {
                // An empty snapshot means there was no override, so null clears the block and the
                // shared material shows again.
                if (renderers[i] != null) renderers[i].SetPropertyBlock(original[i].isEmpty ? null : original[i]);
            }
            if (ownedLod != null)
            {
                // Destroy takes effect at the end of the frame, so the component is disabled first
                // to stop it acting on the lamp before then.
                ownedLod.enabled = false;
                UnityEngine.Object.Destroy(ownedLod);
                ownedLod = null;
            }
            if (lamp != null)
            {
                lamp.enabled = originalEnabled;
                lamp.intensity = originalIntensity;
                lamp.range = originalRange;
                lamp.color = originalColor;
                lamp.shadows = originalShadows;
            }
        }

        /// <summary>
        /// Clears Nearby first, so Animate has nothing to walk. Instances stay in Live, and a later
        /// SelectNearby with the plugin on refreshes them again.
        /// </summary>
        public static void Shutdown()
        {
            Nearby.Clear();
            foreach (BloomString candidate in Live) if (candidate != null) candidate.Restore();
            ChristmasVisual.DisposeAll();
            TurnipVisual.DisposeAll();
            BulbMesh.DisposeAll();
        }

        public static void DetachAll()
        {
            Shutdown();
            // Iterates a copy of Live, then clears it, so OnDestroy's later Remove finds nothing
            // left to remove.
            foreach (BloomString candidate in Live.ToArray()) if (candidate != null) Destroy(candidate);
            Live.Clear();
        }

        private void OnDisable()
        {
            Restore();
        }

        /// <summary>
        /// Drops this instance from both static lists so neither keeps a destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            Restore();
            Live.Remove(this);
            Nearby.Remove(this);
        }
    }
}
