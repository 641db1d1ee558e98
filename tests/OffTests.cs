/*
 * Checks that each way of switching off puts a lit garland back exactly as the game built it:
 * committing Active false, disabling the plugin component, and destroying the loader. Lit records
 * the native mesh and material, then applies mode 1 with individual bulbs so the strand carries a
 * derived mesh. AssertNative compares the garland against those records and the native lamp
 * values.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FeylightBloom.Tests
{
    public sealed class OffTests : World
    {
        GameObject garland;
        Mesh mesh;
        Material material;

        void Lit()
        {
            Load();
            garland = Host.Place(new Vector3(0f, 0f, 4f));
            // The mesh must be captured before Apply, because afterwards the filter holds the
            // derived bulb mesh.
            mesh = garland.transform.Find("new/default").GetComponent<MeshFilter>().sharedMesh;
            material = Strand(garland).sharedMaterial;
            Apply(1, individual: true);
            Host.Wait(0.6f);
            Assert.Equal("FeylightBloom_DerivedBulbs", MeshName(garland));
        }

        /// <summary>
        /// Exactly as the game built it: native mesh and material, no property block, native lamp.
        /// </summary>
        void AssertNative()
        {
            // Passing true also checks renderers that are inactive.
            foreach (var renderer in garland.GetComponentsInChildren<MeshRenderer>(true))
            {
                Assert.Same(mesh, renderer.GetComponent<MeshFilter>().sharedMesh);
                Assert.Equal(new[] { material }, renderer.sharedMaterials);
                Assert.False(renderer.HasPropertyBlock());
            }
            var lamp = Lamp(garland);
            Assert.True(lamp.enabled);
            Assert.Equal(1.2f, lamp.intensity);
            Assert.Equal(2.5f, lamp.range);
            Assert.Equal(new Color(1f, 0.85f, 0.6f), lamp.color);
            Assert.Equal(LightShadows.Soft, lamp.shadows);
            // A restored lamp must carry no LightLod.
            Assert.Null(lamp.GetComponent<LightLod>());
        }

        [Fact]
        public void EnabledFalse_RestoresEveryGarlandExactly()
        {
            Lit();
            // Active false restores the garlands but keeps the commands registered; only disabling
            // or unloading drops them.
            Plugin.Commit(false, 1.35f, 2f, 4f, 1);
            Host.Wait(0.6f);
            AssertNative();
            Assert.Contains("fey", Commands.Keys);
        }

        [Fact]
        public void DisablingThePlugin_RestoresAndUnregistersUntilEnabledAgain()
        {
            Lit();
            Plugin.enabled = false;
            Host.Wait(0.6f);
            AssertNative();
            Assert.DoesNotContain("fey", Commands.Keys);
            Assert.DoesNotContain("feylightbloom", Commands.Keys);

            // Re-enabling must register the commands again and rebuild the derived mesh from the
            // saved settings.
            Plugin.enabled = true;
            Host.Wait(0.6f);
            Assert.Contains("fey", Commands.Keys);
            Assert.Equal("FeylightBloom_DerivedBulbs", MeshName(garland));
        }

        [Fact]
        public void Unloading_RestoresUnregistersAndRemovesEveryPatch()
        {
            Lit();
            Assert.True(Harmony.HasAnyPatches(Plugin.Id));
            // Destroying the loader unloads the plug-in, so the BloomString component and every
            // Harmony patch must go as well.
            Object.Destroy(Host.Loader);
            Host.Wait(0.6f);
            AssertNative();
            Assert.Null(garland.GetComponent<BloomString>());
            Assert.DoesNotContain("fey", Commands.Keys);
            Assert.DoesNotContain("feylightbloom", Commands.Keys);
            Assert.False(Harmony.HasAnyPatches(Plugin.Id));
        }
    }
}
