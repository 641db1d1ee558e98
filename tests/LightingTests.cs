/*
 * Checks the light the plug-in gives placed garlands: the glow and lamp settings each mode yields,
 * which garlands nearby selection lights or animates, how BulbMesh turns down a foreign vertex
 * layout, and the range guards of BloomMath's Clamp and Sample. Each test gets a fresh World,
 * calls Load before placing garlands, commits settings through Apply, and runs frames with
 * Host.Wait before it reads renderer and Light state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FeylightBloom.Tests
{
    public sealed class LightingTests : World
    {
        /// <summary>
        /// Strand emission before glow scaling; in mode 0 the strand must show exactly Native times
        /// the default glow of 1.35.
        /// </summary>
        static readonly Color Native = new Color(1f, 0.8f, 0.5f);

        [Fact]
        public void WholeString_GlowsWithAShadowlessLampAndAnimatesByPlace()
        {
            Load();
            var first = Host.Place(new Vector3(0f, 0f, 4f));
            var second = Host.Place(new Vector3(3f, 0f, 7f));
            // Waiting 0.6 s lets the plug-in settle the newly placed strings before their state is
            // read.
            Host.Wait(0.6f);
            Near(Native * 1.35f, Glow(first));
            // With mode 0 and default settings, the lamp casts no shadows and takes Illumination 2
            // as its intensity and Reach 4 as its range.
            Assert.Equal(LightShadows.None, Lamp(first).shadows);
            Assert.True(Lamp(first).enabled);
            Assert.Equal(2f, Lamp(first).intensity);
            Assert.Equal(4f, Lamp(first).range);

            // Mode 1 animates: reach 6 must carry straight to the lamp range, while emission and
            // intensity must change between samples taken 0.5 s apart.
            Apply(1, reach: 6f);
            Host.Wait(0.6f);
            Assert.Equal(6f, Lamp(first).range);
            Color earlier = Glow(first);
            float intensity = Lamp(first).intensity;
            Host.Wait(0.5f);
            Assert.NotEqual(earlier.r, Glow(first).r);
            Assert.NotEqual(intensity, Lamp(first).intensity);
            // The two garlands stand in different places, so at the same moment their red emission
            // must differ.
            Assert.NotEqual(Glow(first).r, Glow(second).r);

            // Right after the switch back to mode 0, the glow is already the steady Native*1.35,
            // and it holds across another 0.5 s.
            Apply(0);
            earlier = Glow(first);
            Host.Wait(0.5f);
            Near(Native * 1.35f, earlier);
            Near(earlier, Glow(first));
        }

        [Fact]
        public void SelectNearby_LightsTheNearest24Within32AndAnimates64Within40()
        {
            // Garland i sits at 5 + 0.5i m, so the first 24 span 5 to 16.5 m and the first 64 span
            // 5 to 36.5 m. All 70 lie within 40 m, but the one at 45 m does not.
            Load();
            // 70 garlands at 5 to 39.5 m, every half metre.
            var garlands = Enumerable.Range(0, 70).Select(i => Host.Place(new Vector3(0f, 0f, 5f + 0.5f * i))).ToList();
            var far = Host.Place(new Vector3(0f, 0f, 45f));
            Apply(4);
            Host.Wait(0.6f);
            var lit = garlands.Where(g => Lamp(g).enabled).ToList();
            // Lamps must be on for exactly the 24 nearest, and placement order is also distance
            // order here.
            Assert.Equal(garlands.Take(24), lit);
            // Starlit Shimmer never reaches the steady factor of 1 in practice.
            var animated = garlands.Append(far).Where(g => Math.Abs(Glow(g).r - 1.35f * Native.r) > 1e-3f).ToList();
            // Of the 70 within 40 m, only the nearest 64 animate; the other six and the one at 45
            // m keep the steady glow.
            Assert.Equal(garlands.Take(64), animated);
            Near(1.35f * Native.r, Glow(far).r);

            // Illumination 0 must switch every lamp off.
            Apply(4, illumination: 0f);
            Host.Wait(0.6f);
            Assert.DoesNotContain(garlands, g => Lamp(g).enabled);
        }

        [Fact]
        public void BulbMesh_RejectsAnotherLayoutOnceWithOneWarning()
        {
            // This vertex buffer holds only position and the first UV channel, which counts as
            // another layout.
            var mesh = new Mesh { name = "other" };
            mesh.SetVertexBufferParams(1100, new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2));
            int cached = BulbMesh.CachedCount;

            // The second call must also return null, yet the warning may appear only once and the
            // rejection adds a single cache entry.
            Assert.Null(BulbMesh.Get(mesh));
            Assert.Null(BulbMesh.Get(mesh));
            Assert.Single(Log.Split('\n'), line => line.Contains("individual bulbs unavailable"));
            Assert.Equal(cached + 1, BulbMesh.CachedCount);
            // The cache is static and outlives the test, hence DisposeAll at the end.
            BulbMesh.DisposeAll();
        }

        [Fact]
        public void Clamp_SendsNaNAndInfinitiesToTheLowBound()
        {
            // NaN and both infinities go to the low bound, so +∞ with bounds 1..8 gives 1, while
            // ordinary values clamp as usual.
            Assert.Equal(0f, BloomMath.Clamp(float.NaN, 0f, 4f));
            Assert.Equal(1f, BloomMath.Clamp(float.PositiveInfinity, 1f, 8f));
            Assert.Equal(1f, BloomMath.Clamp(float.NegativeInfinity, 1f, 8f));
            Assert.Equal(4f, BloomMath.Clamp(5f, 0f, 4f));
            Assert.Equal(1f, BloomMath.Clamp(0.5f, 1f, 8f));
        }

        [Theory]
        [InlineData(0, 1f, 1f)]
        [InlineData(1, 0.02f, 1f)]
        [InlineData(2, 0.015f, 1f)]
        [InlineData(3, 0.02f, 1f)]
        [InlineData(4, 0.04f, 1f)]
        [InlineData(7, 1f, 1f)]
        public void Sample_StaysInItsModesRange(int mode, float low, float high)
        {
            var samples = new List<float>();
            for (int t = 0; t < 400; t++)
                for (int along = 0; along <= 4; along++) samples.Add(BloomMath.Sample(mode, t * 0.37f, t * 0.11f % 6.28f, along / 4f));
            Assert.InRange(samples.Min(), low - 1e-5f, high);
            Assert.InRange(samples.Max(), low, high + 1e-5f);
            if (low < high) Assert.True(samples.Max() - samples.Min() > 0.5f * (high - low));
        }
    }
}
