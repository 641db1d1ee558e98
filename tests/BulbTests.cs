/*
 * With individual bulbs on, only the eight nearest of ten garlands at 4 to 13 metres take the
 * derived bulb mesh with thirteen materials, while the other two and one at 22 metres keep the
 * native mesh and a single material; mode 0 then brings back the native mesh.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FeylightBloom.Tests
{
    public sealed class BulbTests : World
    {
        [Fact]
        public void IndividualBulbs_SplitTheEightNearestWithin20AndVaryAlongTheString()
        {
            Load();
            var garlands = Enumerable.Range(0, 10).Select(i => Host.Place(new Vector3(0f, 0f, 4f + i))).ToList();
            var far = Host.Place(new Vector3(0f, 0f, 22f));
            Apply(3, individual: true);
            Host.Wait(0.6f);

            Assert.All(garlands.Take(8), g => Assert.Equal("FeylightBloom_DerivedBulbs", MeshName(g)));
            Assert.All(garlands.Take(8), g => Assert.Equal(13, Strand(g).sharedMaterials.Length));
            Assert.All(garlands.Skip(8).Append(far), g => Assert.Equal("ThistleGarland", MeshName(g)));
            Assert.All(garlands.Skip(8).Append(far), g => Assert.Single(Strand(g).sharedMaterials));
            // Slots 1 to 12 of the first garland are read, and their red parts must spread by more
            // than 0.1.
            var bulbs = Enumerable.Range(1, 12).Select(i => Slot(garlands[0], i).r).ToList();
            Assert.True(bulbs.Max() - bulbs.Min() > 0.1f);

            // Mode 0 has nothing to animate, so the bulbs go back to the native mesh.
            Apply(0, individual: true);
            Host.Wait(0.6f);
            Assert.Equal("ThistleGarland", MeshName(garlands[0]));
        }
    }
}
