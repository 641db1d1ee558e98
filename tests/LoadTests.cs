/*
 * Checks what loading does. With a graphics device, it binds the defaults, writes the config file,
 * registers both chat commands and attaches a BloomString to garlands placed both before and after
 * Load. With a null device, it creates no plug-in, applies no Harmony patches and leaves garlands
 * native.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FeylightBloom.Tests
{
    public sealed class LoadTests : World
    {
        [Fact]
        public void Load_BindsDefaultsRegistersCommandsAndAttachesGarlandsPlacedBeforeAndAfter()
        {
            var before = Host.Place(new Vector3(0f, 0f, 4f));
            Load();
            var after = Host.Place(new Vector3(2f, 0f, 6f));
            Host.Wait(0.1f);

            Assert.True(Plugin.Active.Value);
            Assert.True(Plugin.HammerPicking.Value);
            Assert.False(Plugin.IndividualBulbs.Value || Plugin.TurnipBulbs.Value || Plugin.ChristmasTheme.Value);
            Assert.Equal(1.35f, Plugin.Glow.Value);
            Assert.Equal(2f, Plugin.Illumination.Value);
            Assert.Equal(4f, Plugin.Reach.Value);
            Assert.Equal(0, Plugin.Mode.Value);
            Assert.True(File.Exists(Path.Combine(Folder, "teldalio.feylightbloom.cfg")));
            Assert.Contains("fey", Commands.Keys);
            Assert.Contains("feylightbloom", Commands.Keys);
            Assert.Equal("/fey", Plugin.ChatCommand);
            // Sorting by instance ID removes any dependence on the order Live keeps.
            Assert.Equal(new[] { before, after }, BloomString.Live.Select(s => s.gameObject).OrderBy(g => g.GetInstanceID()));
        }

        [Fact]
        public void Load_WithoutGraphicsDevice_BindsNothingAndLeavesGarlandsNative()
        {
            // Dispose sets the device type back to Vulkan, so this override stays within the test.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            Load();
            var garland = Host.Place(new Vector3(0f, 0f, 4f));
            Host.Wait(0.6f);

            Assert.Null(Plugin);
            Assert.False(HarmonyLib.Harmony.HasAnyPatches(Plugin.Id));
            Assert.Empty(BloomString.Live);
            Assert.Equal("ThistleGarland", MeshName(garland));
            // 1.2 is the native lamp intensity, the same value OffTests expects after a restore.
            Assert.Equal(1.2f, Lamp(garland).intensity);
        }
    }
}
