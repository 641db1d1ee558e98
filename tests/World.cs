using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeylightBloom.Tests
{
    /// <summary>
    /// Each test gets a new world from the example's host, a config folder of its own and the
    /// console's output; Dispose destroys everything.
    /// </summary>
    public abstract class World : IDisposable
    {
        protected static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        protected readonly Host Host;
        readonly StringWriter log = new StringWriter();
        readonly TextWriter console = Console.Out;
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "feylight-tests-" + Guid.NewGuid().ToString("N"));

        protected World()
        {
            Console.SetOut(log);
            Paths.ConfigPath = Folder;
            Host = new Host();
        }

        public void Dispose()
        {
            Engine.Reset();
            Commands.Clear();
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Console.SetOut(console);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }

        protected static Plugin Plugin => Plugin.Instance;
        protected string Log => log.ToString();
        protected static Dictionary<string, Terminal.ConsoleCommand> Commands =>
            (Dictionary<string, Terminal.ConsoleCommand>)AccessTools.Field(typeof(Terminal), "commands").GetValue(null);

        /// <summary>
        /// Loads the plug-in and runs its first frame.
        /// </summary>
        protected void Load()
        {
            Host.Load();
            Host.Wait(1f / 60f);
        }

        /// <summary>
        /// Writes settings as the panel's Apply does, then runs past the next selection.
        /// </summary>
        protected void Apply(int mode, bool individual = false, bool turnip = false, bool christmas = false, float glow = 1.35f, float illumination = 2f, float reach = 4f)
        {
            Plugin.Commit(true, glow, illumination, reach, mode, individual, turnip, christmas);
            Host.Wait(0.1f);
        }

        protected static MeshRenderer Strand(GameObject garland) { return garland.transform.Find("new/default").GetComponent<MeshRenderer>(); }
        protected static string MeshName(GameObject garland) { return garland.transform.Find("new/default").GetComponent<MeshFilter>().sharedMesh.name; }
        protected static Light Lamp(GameObject garland) { return garland.transform.Find("Particle System").GetComponent<Light>(); }

        /// <summary>
        /// The strand's emission: its block's, else its material's.
        /// </summary>
        protected static Color Glow(GameObject garland)
        {
            var renderer = Strand(garland);
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            return block.HasColor(Emission) ? block.GetColor(Emission) : renderer.sharedMaterial.GetColor(Emission);
        }

        /// <summary>
        /// The emission set for one material of the strand, or black alpha 0 when none is set.
        /// </summary>
        protected static Color Slot(GameObject garland, int material)
        {
            var block = new MaterialPropertyBlock();
            Strand(garland).GetPropertyBlock(block, material);
            return block.GetColor(Emission);
        }

        protected static void Near(float expected, float actual) { Assert.Equal(expected, actual, 3); }
        protected static void Near(Color expected, Color actual) { Near(expected.r, actual.r); Near(expected.g, actual.g); Near(expected.b, actual.b); }
    }
}
