/*
 * Does the host's part and no more: makes the game's world (ZNetScene, local player, main camera,
 * chat, menu and game camera), puts the plug-in on a GameObject as the mod loader does, and runs
 * the player's actions: place, move, look, wait, chat, key, click, remove, show and unload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FeylightBloom;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Builds the world in its constructor, adds the plug-in only when Load is called, and turns
    /// each input line into one action through Run; Show reads the results back from the placed
    /// objects and the plug-in.
    /// </summary>
    public sealed class Host
    {
        /// <summary>
        /// Looked up once and used for every emission read in Show, from property blocks and from
        /// the shared material alike.
        /// </summary>
        static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        public readonly Player Player;
        public readonly Camera Camera;
        /// <summary>
        /// Every garland placed, in order; a removed one stays as a destroyed object.
        /// </summary>
        public readonly List<GameObject> Garlands = new List<GameObject>();
        public GameObject Loader;

        /// <summary>
        /// Each AddComponent runs that component's Awake at once, so ZNetScene.instance,
        /// Player.m_localPlayer and Chat.instance are set before the constructor returns.
        /// </summary>
        public Host()
        {
            // Must come first: its Awake builds the prefabs that Place spawns copies of through
            // ZNetScene.instance.
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            var camera = new GameObject("Main Camera");
            Camera = camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            Player = new GameObject("Player").AddComponent<Player>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("Menu").AddComponent<Menu>();
        }

        /// <summary>
        /// The mod loader's manager object, with the plug-in added to it.
        /// </summary>
        public void Load()
        {
            Loader = new GameObject("BepInEx_Manager");
            Loader.AddComponent<Plugin>();
        }

        public GameObject Place(Vector3 position)
        {
            var garland = ZNetScene.instance.Spawn("piece_FairylightGarland", position, Quaternion.identity);
            // The list's order gives each garland its number in Show, so the third Place is
            // garland 3.
            Garlands.Add(garland);
            return garland;
        }

        /// <summary>
        /// Player and camera share one position, so the hammer rays, which start at the main
        /// camera, start where the player stands.
        /// </summary>
        public void Move(Vector3 position) { Player.transform.position = position; Camera.transform.position = position; }
        public void Look(Vector3 target) { Camera.transform.rotation = Quaternion.LookRotation(target - Camera.transform.position); }

        /// <summary>
        /// Frames at 60 a second.
        /// </summary>
        public void Wait(float seconds)
        {
            // Rounds to whole frames: 1.5 seconds gives 90 steps of 1/60, 0.005 seconds rounds 0.3
            // down to no step, and a negative time runs none.
            for (int frame = (int)Math.Round(seconds * 60f); frame > 0; frame--) Engine.Step(1f / 60f);
        }

        public void Run(string line, TextWriter output)
        {
            // Everything from the first # on is dropped, so "place 0 0 0 # first" runs as "place 0
            // 0 0" and a chat line cannot contain #.
            int comment = line.IndexOf('#');
            string text = (comment >= 0 ? line.Substring(0, comment) : line).Trim();
            if (text.Length == 0) return;
            output.WriteLine("> " + text);
            // The text is non-empty after trimming, so words[0] always exists; the command word is
            // matched with case.
            string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The line after the command word, inner spaces kept, for chat and key: "chat /help
            // me" gives "/help me".
            string rest = text.Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    // Point needs three numbers after the word; fewer throw
                    // IndexOutOfRangeException, caught below, and extra words are ignored.
                    case "place": Place(Point(words)); break;
                    case "move": Move(Point(words)); break;
                    case "look": Look(Point(words)); break;
                    case "wait": Wait(float.Parse(words[1])); break;
                    case "chat": Engine.Type(rest); break;
                    // The key name is matched ignoring case, so "key escape" gives KeyCode.Escape;
                    // an unknown or empty name throws ArgumentException.
                    case "key": Engine.PressKey(Enum.Parse<KeyCode>(rest, true)); break;
                    case "click": Engine.Click(new Vector2(float.Parse(words[1]), float.Parse(words[2]))); break;
                    case "remove": if (Player) Player.RemovePiece(); break;
                    case "show": Show(output); break;
                    case "unload": Object.Destroy(Loader); break;
                    default: output.WriteLine("unknown command: " + words[0]); break;
                }
            }
            catch (Exception error) when (error is FormatException || error is IndexOutOfRangeException || error is ArgumentException)
            {
                // Only parse errors, missing words and bad key names are reported here; any other
                // exception leaves Run.
                output.WriteLine("cannot read: " + text);
            }
        }

        /// <summary>
        /// float.Parse reads with the current culture, which Program sets to invariant, so "1.5" is
        /// read with a dot.
        /// </summary>
        static Vector3 Point(string[] words) { return new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3])); }

        string Name(GameObject garland) { return "garland " + (Garlands.IndexOf(garland) + 1); }

        public void Show(TextWriter output)
        {
            var block = new MaterialPropertyBlock();
            // Unity's null check skips removed garlands, while their slots in the list keep the
            // other garlands' numbers unchanged.
            foreach (var garland in Garlands.Where(g => g))
            {
                var strand = garland.transform.Find("new/default");
                var renderer = strand.GetComponent<MeshRenderer>();
                renderer.GetPropertyBlock(block);
                // A colour set on the renderer's own block wins; without one the shared material's
                // colour is shown.
                Color emission = block.HasColor(Emission) ? block.GetColor(Emission) : renderer.sharedMaterial.GetColor(Emission);
                var materials = renderer.sharedMaterials;
                var lamp = garland.transform.Find("Particle System").GetComponent<Light>();
                output.WriteLine($"{Name(garland)} at {garland.transform.position}: emission {emission}; mesh {strand.GetComponent<MeshFilter>().sharedMesh.name}, "
                    + $"{materials.Length} material{(materials.Length == 1 ? "" : "s")}; lamp {(lamp.enabled ? "on" : "off")}, intensity {lamp.intensity:0.00}, "
                    + $"range {lamp.range:0.00}, colour {lamp.color}, shadows {lamp.shadows}");
                var slots = new List<string>();
                for (int i = 0; i < materials.Length; i++)
                {
                    // The block of material slot i; only slots that set their own emission are
                    // listed.
                    renderer.GetPropertyBlock(block, i);
                    if (block.HasColor(Emission)) slots.Add($"{i} {block.GetColor(Emission)}");
                }
                if (slots.Count > 0) output.WriteLine("  emission by material: " + string.Join(", ", slots));
            }
            var hovered = Player ? Player.m_hoveringPiece : null;
            // A hovered garland is named by its number, any other piece by its object name.
            output.WriteLine("hovered: " + (hovered ? Garlands.Contains(hovered.gameObject) ? Name(hovered.gameObject) : hovered.name : "nothing"));
            var plugin = Plugin.Instance;
            output.WriteLine(plugin == null ? "settings: plug-in not loaded" : $"settings: Enabled={plugin.Active.Value} Mode={plugin.Mode.Value} ({BloomMath.Names[plugin.Mode.Value]}) "
                + $"Glow={plugin.Glow.Value:0.00} Illumination={plugin.Illumination.Value:0.00} Reach={plugin.Reach.Value:0.00} IndividualBulbs={plugin.IndividualBulbs.Value} "
                + $"JackOTurnipBulbs={plugin.TurnipBulbs.Value} ChristmasTheme={plugin.ChristmasTheme.Value} HammerTargeting={plugin.HammerPicking.Value}");
            // Game input shows blocked while the chat has a line typed this frame or the menu is
            // open, and also when there is no player.
            output.WriteLine($"panel: {(Panel.Instance && Panel.Instance.IsOpen ? "open" : "closed")}; chat: {(Chat.instance && Chat.instance.m_visible ? "shown" : "hidden")}; "
                + $"menu: {(Menu.IsVisible() ? "open" : "closed")}; game input: {(Player && Player.TakeInput() ? "taken" : "blocked")}; "
                + $"cursor: {ZCursor.LockState}, {(ZCursor.Visible ? "shown" : "hidden")}");
        }
    }
}
