/*
 * Checks the turnip and Christmas themes. Near garlands get themed meshes, materials, lamp colours
 * and animated per-material emission, while a garland 25 m away keeps the native mesh. Place loads
 * and sets one garland at 4 m and one at 25 m; each test then applies settings and waits for the
 * rebuild.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace FeylightBloom.Tests
{
    public sealed class ThemeTests : World
    {
        GameObject near, far;

        void Place()
        {
            Load();
            near = Host.Place(new Vector3(0f, 0f, 4f));
            // At 25 m this garland must stay native in every test.
            far = Host.Place(new Vector3(0f, 0f, 25f));
        }

        [Fact]
        public void Turnips_DressTheNearStringsAndFollowTheMode()
        {
            Place();
            Apply(1, turnip: true);
            Host.Wait(0.6f);
            var materials = Strand(near).sharedMaterials;
            Assert.Equal("FeylightBloom_TurnipsWhole", MeshName(near));
            // Whole turnips add the turnip material and an interior material after the native one;
            // slot 2, the interior, carries the emission that must animate.
            Assert.Equal(new[] { "ThistleGarland_Mat", "TurnipHalloween", "FeylightBloom_OwnedInterior" }, materials.Select(m => m.name));
            Assert.Equal(TurnipVisual.Warm, Lamp(near).color);
            Assert.Equal("ThistleGarland", MeshName(far));
            Color core = Slot(near, 2);
            Host.Wait(0.5f);
            Assert.NotEqual(core.r, Slot(near, 2).r);

            // With individual bulbs on, the turnip mesh switches to its per-bulb form with 14
            // materials.
            Apply(1, individual: true, turnip: true);
            Host.Wait(0.6f);
            Assert.Equal("FeylightBloom_TurnipsIndividual", MeshName(near));
            Assert.Equal(14, Strand(near).sharedMaterials.Length);

            // Dropping turnips falls back to the derived bulb mesh and the native lamp colour.
            Apply(1, individual: true);
            Host.Wait(0.6f);
            Assert.Equal("FeylightBloom_DerivedBulbs", MeshName(near));
            Assert.Equal(new Color(1f, 0.85f, 0.6f), Lamp(near).color);
        }

        [Fact]
        public void Christmas_DressesTheNearStringsInPaletteGlass()
        {
            Place();
            Apply(3, christmas: true);
            Host.Wait(0.6f);
            Assert.Equal("FeylightBloom_Yule_Whole", MeshName(near));
            Assert.Equal(9, Strand(near).sharedMaterials.Length);
            Assert.Equal(new Color(1f, 0.77f, 0.46f), Lamp(near).color);
            Assert.Equal("ThistleGarland", MeshName(far));
            // Red, amber, green and blue glass.
            Color red = Slot(near, 5), green = Slot(near, 7), blue = Slot(near, 8);
            // Slot 5 must be strongly red and slot 7 strongly green, while slot 8 must rank blue
            // above green above red.
            Assert.True(red.r > 5f * red.g && green.g > 3f * green.r && blue.b > blue.g && blue.g > blue.r);
            Host.Wait(0.5f);
            Assert.NotEqual(red.r, Slot(near, 5).r);

            Apply(3, individual: true, christmas: true);
            Host.Wait(0.6f);
            Assert.Equal("FeylightBloom_Yule_Split", MeshName(near));
            Assert.Equal(17, Strand(near).sharedMaterials.Length);

            // Without Christmas, the strand returns to its single native material, and slot 5
            // reads as transparent black because no emission is set.
            Apply(3);
            Host.Wait(0.6f);
            Assert.Equal("ThistleGarland", MeshName(near));
            Assert.Single(Strand(near).sharedMaterials);
            Assert.Equal(new Color(0f, 0f, 0f, 0f), Slot(near, 5));
        }

        [Fact]
        public void Christmas_WinsOverTurnips()
        {
            Place();
            // With both options set, the Christmas mesh and lamp colour are used.
            Apply(0, turnip: true, christmas: true);
            Host.Wait(0.6f);
            Assert.Equal("FeylightBloom_Yule_Whole", MeshName(near));
            Assert.Equal(new Color(1f, 0.77f, 0.46f), Lamp(near).color);
        }

        [Fact]
        public void Turnips_OnAnUnsupportedPrefabKeepTheNativeBulbsWithOneWarning()
        {
            Place();
            // Renaming the turnip shell's material makes the prefab unsupported; turnips then keep
            // the native bulbs and warn once across 1.1 s of frames.
            var shell = ZNetScene.instance.GetPrefab("piece_jackoturnip").transform.Find("New").GetComponent<MeshRenderer>();
            shell.sharedMaterial.name = "Pumpkin";
            Apply(1, turnip: true);
            Host.Wait(1.1f);
            Assert.Equal("ThistleGarland", MeshName(near));
            Assert.Single(Log.Split('\n'), line => line.Contains("unsupported Jack-o'-turnip"));
        }
    }
}
