/*
 * Runs a client-side lighting add-on for garland pieces and its settings panel. Plugin binds the
 * config, adds the Panel, applies every Harmony patch in the assembly, registers the chat
 * commands, and attaches a BloomString to each garland, both those already in the scene and each
 * one whose ZNetView wakes later. Every half second of unscaled time it reselects nearby strings
 * and hammer targets, and every frame it animates the strings. Panel edits a draft copy of the
 * settings, and only Apply or Vanilla writes them through Plugin.Commit, which saves the config
 * and refreshes live strings. While the panel is open, and for one frame after it closes, the
 * patches take chat, player, menu and camera input away from the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace FeylightBloom
{
    [BepInPlugin(Id, "Feylight Bloom", "0.3.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin GUID and the Harmony id, so UnpatchAll(Id) removes only the
        /// patches made here.
        /// </summary>
        public const string Id = "teldalio.feylightbloom";
        public static Plugin Instance;
        /// <summary>
        /// Stays empty when neither command name could be claimed; RegisterCommands sets it.
        /// </summary>
        public string ChatCommand { get; private set; } = "";
        public ConfigEntry<bool> Active, HammerPicking, IndividualBulbs, TurnipBulbs, ChristmasTheme;
        public ConfigEntry<float> Glow, Illumination, Reach;
        public ConfigEntry<int> Mode;
        /// <summary>
        /// Commands this plugin created, keyed by name. They are removed later only if the registry
        /// still holds these same instances.
        /// </summary>
        private readonly Dictionary<string, Terminal.ConsoleCommand> owned =
            new Dictionary<string, Terminal.ConsoleCommand>();
        Harmony harmony;
        /// <summary>
        /// Set only as the last step of Awake. Start, OnEnable, Update and OnDisable check it, so an
        /// Awake that returned early leaves them inert.
        /// </summary>
        bool initialized;
        Panel panel;
        /// <summary>
        /// Unscaled time of the next nearby reselection. Commit sets it to zero to force a
        /// reselection on the next Update.
        /// </summary>
        float nextSelection;

        void Awake()
        {
            // With no graphics device, Awake returns before binding or patching, so Instance stays
            // null and Attach ignores every piece.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            Instance = this;
            HammerPicking = Config.Bind("Interaction", "HammerTargeting", true,
                "Allow normal hammer targeting on native garland bulbs/cord. Nearest 32 within 16m; native reach, wards, stations and refunds remain unchanged. False restores native endpoint-only targeting.");
            Active = Config.Bind("Visuals", "Enabled", true,
                "Client-local fey lighting. False is exact vanilla; no world data is changed.");
            IndividualBulbs = Config.Bind("Visuals", "IndividualBulbs", false,
                "Animate individual native bulbs on up to 8 nearest strings within 20m. Others retain whole-string effects. No added lights.");
            TurnipBulbs = Config.Bind("Visuals", "JackOTurnipBulbs", false,
                "Use native Jack-o'-turnip shells and warm interior glow on up to 8 nearest strings within 20m. Farther strings retain native bulbs. Client-local; no new emitters.");
            ChristmasTheme = Config.Bind("Visuals", "ChristmasTheme", false,
                "Use jewel-colored bulbs, frosted fir and elderberries on up to 8 nearest garlands within 20m. Client-local. Takes priority if both seasonal config entries are enabled.");
            Glow = Config.Bind("Visuals", "Glow", 1.35f, new ConfigDescription(
                "Bulb emission multiplier; independent of scene illumination.", new AcceptableValueRange<float>(0f, 4f)));
            Illumination = Config.Bind("Visuals", "Illumination", 2.0f, new ConfigDescription(
                "Shadowless scene light intensity. 0 disables added illumination.", new AcceptableValueRange<float>(0f, 4f)));
            Reach = Config.Bind("Visuals", "Reach", 4f, new ConfigDescription(
                "Added light range in metres.", new AcceptableValueRange<float>(1f, 8f)));
            Mode = Config.Bind("Visuals", "Mode", 0, new ConfigDescription(
                "0 Hearthglow; 1 Moonbreath; 2 Firefly Dance; 3 Wisp Waltz; 4 Starlit Shimmer.",
                new AcceptableValueRange<int>(0, 4)));
            panel = gameObject.AddComponent<Panel>();
            // initialized is set only after patching succeeds.
            harmony = new Harmony(Id); harmony.PatchAll(typeof(Plugin).Assembly); initialized = true;
        }
        /// <summary>
        /// Start and OnEnable can both run these. Repeats add nothing, because RegisterCommands
        /// skips names already present and Attach skips pieces that already carry a BloomString.
        /// </summary>
        void Start() { if (initialized) { RegisterCommands(); ScanExisting(); } }
        void OnEnable() { if (initialized) { RegisterCommands(); ScanExisting(); } }
        /// <summary>
        /// Catches garlands that woke before the ZNetView patch existed; Attach filters out every
        /// other piece.
        /// </summary>
        void ScanExisting() { foreach (var piece in FindObjectsByType<Piece>(FindObjectsSortMode.None)) Attach(piece); }

        /// <summary>
        /// This overload passes null for christmas, which leaves the Christmas setting unchanged.
        /// </summary>
        public void Commit(bool active, float glow, float intensity, float range, int mode, bool? individual = null, bool? turnip = null)
        {
            Commit(active, glow, intensity, range, mode, individual, turnip, null);
        }
        /// <summary>
        /// A null flag keeps that config value as it is. Numbers are clamped to the same ranges
        /// Awake declares: glow 5 becomes 4, reach 0.5 becomes 1, and mode 7 becomes 4. The config
        /// is saved before live strings refresh.
        /// </summary>
        public void Commit(bool active, float glow, float intensity, float range, int mode, bool? individual, bool? turnip, bool? christmas)
        {
            if (christmas.HasValue) ChristmasTheme.Value = christmas.Value;
            if (turnip.HasValue) TurnipBulbs.Value = turnip.Value;
            if (individual.HasValue) IndividualBulbs.Value = individual.Value;
            Active.Value = active; Glow.Value = BloomMath.Clamp(glow, 0f, 4f);
            Illumination.Value = BloomMath.Clamp(intensity, 0f, 4f);
            Reach.Value = BloomMath.Clamp(range, 1f, 8f); Mode.Value = Mathf.Clamp(mode, 0, 4);
            Config.Save();
            // The null test skips strings whose Unity objects have already been destroyed.
            foreach (var bloomString in BloomString.Live) if (bloomString != null) bloomString.Refresh();
            nextSelection = 0f;
        }
        public void RegisterCommands()
        {
            AccessTools.Method(typeof(Terminal), "InitTerminal").Invoke(null, null);
            var existing = (Dictionary<string, Terminal.ConsoleCommand>)AccessTools.Field(typeof(Terminal), "commands").GetValue(null);
            foreach (var name in new[] { "feylightbloom", "fey" })
            {
                // A name that is already taken is skipped, so a command of the same name from
                // elsewhere is kept.
                if (existing.ContainsKey(name)) continue;
                var added = new Terminal.ConsoleCommand(name, "Open client-local Feylight Bloom controls", args =>
                { if (isActiveAndEnabled) panel.Open(); });
                owned[name] = added;
            }
            // Prefers /fey and falls back to /feylightbloom, but only when the registry entry is
            // the very instance created here. For example, if "fey" was taken and "feylightbloom"
            // was free, the result is "/feylightbloom"; if both were taken, it is "".
            ChatCommand = owned.ContainsKey("fey") && existing.TryGetValue("fey", out var feyCommand) && feyCommand == owned["fey"]
                ? "/fey" : owned.ContainsKey("feylightbloom") && existing.TryGetValue("feylightbloom", out var fullCommand) && fullCommand == owned["feylightbloom"] ? "/feylightbloom" : "";
            Logger.LogInfo(ChatCommand.Length > 0 ? "Controls: " + ChatCommand + "; registered commands are never replaced." : "Both command names are occupied; controls unavailable, config remains usable.");
        }
        void UnregisterCommands()
        {
            var existing = (Dictionary<string, Terminal.ConsoleCommand>)AccessTools.Field(typeof(Terminal), "commands").GetValue(null);
            // The reference comparison leaves alone any command that someone else registered under
            // the same name.
            foreach (var entry in owned) if (existing.TryGetValue(entry.Key, out var found) && found == entry.Value) existing.Remove(entry.Key);
            owned.Clear();
        }

        void Update()
        {
            if (!initialized) return;
            // Selection runs on unscaled time, so it continues at two passes per second even when
            // game time is paused or slowed. Animation uses Time.time and so follows the time
            // scale.
            if (Time.unscaledTime >= nextSelection) { nextSelection = Time.unscaledTime + 0.5f; BloomString.SelectNearby(); HammerTargeting.SelectNearby(); }
            BloomString.Animate(Time.time);
        }
        public static void Attach(Piece piece)
        {
            // Only exact garland clones qualify, and nothing attaches while the plugin is
            // disabled.
            if (Instance == null || !Instance.isActiveAndEnabled || piece == null || piece.name != "piece_FairylightGarland(Clone)") return;
            var view = piece.GetComponent<ZNetView>(); if (view == null || !view.IsValid()) return;
            // The component check keeps the spawn patch and ScanExisting from adding a second
            // BloomString to one piece.
            if (piece.GetComponent<BloomString>() == null) piece.gameObject.AddComponent<BloomString>();
        }
        void OnDisable()
        {
            if (!initialized) return;
            // The panel closes first, so its input blocking ends before the commands and strings
            // are torn down.
            panel?.Close(); UnregisterCommands(); BloomString.Shutdown(); HammerTargeting.Clear();
        }

        void OnDestroy()
        {
            // Runs the full disable teardown, then detaches the strings and removes this plugin's
            // patches.
            OnDisable(); BloomString.DetachAll(); harmony?.UnpatchAll(Id);
            if (panel != null) Destroy(panel);
            // Clears the static only if it still points at this instance.
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// A postfix on ZNetView.Awake hands each newly woken object's Piece to Attach, which
        /// ignores everything but valid garlands.
        /// </summary>
        [HarmonyPatch(typeof(ZNetView), "Awake")] static class Spawn
        { [HarmonyPostfix] static void Postfix(ZNetView __instance) => Attach(__instance.GetComponent<Piece>()); }
    }

    public sealed class Panel : MonoBehaviour
    {
        public static Panel Instance;
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Blocks from opening through the frame after closing. If Close ran at frame 100, input
        /// stays blocked through frame 101, so the Escape or click that closed the panel is not
        /// read again by the game. The initial closeFrame of -10 keeps this false before the first
        /// close.
        /// </summary>
        public static bool BlocksInput => Instance != null && (Instance.IsOpen || Time.frameCount <= Instance.closeFrame + 1);
        int closeFrame = -10;
        /// <summary>
        /// These are draft values. Only Apply or Vanilla writes them to the config; Cancel and
        /// Escape discard them. scene holds the active scene handle taken at open.
        /// </summary>
        int scene; int mode; float glow; float intensity; float reach; bool individual; bool turnip; bool christmas;
        GUIStyle label, button, title, selector, close, checkOff, checkOn;
        static readonly Color Ink = new Color(0.90f, 0.94f, 0.79f);

        void Awake()
        {
            Instance = this; Skin.Load();
            SceneManager.activeSceneChanged += SceneChanged;
        }
        void SceneChanged(Scene a, Scene b) { Close(); }
        public void Open()
        {
            // Reopening while already open is ignored, so the draft is not reset in the middle of
            // an edit.
            if (IsOpen || Player.m_localPlayer == null || Plugin.Instance == null || !Plugin.Instance.isActiveAndEnabled) return;
            var p = Plugin.Instance; glow = p.Glow.Value; intensity = p.Illumination.Value; reach = p.Reach.Value;
            mode = p.Mode.Value; individual = p.IndividualBulbs.Value;
            // If both seasonal entries are on, Christmas wins and the turnip draft starts off,
            // which keeps the two exclusive in the panel.
            christmas = p.ChristmasTheme.Value; turnip = !christmas && p.TurnipBulbs.Value;
            scene = SceneManager.GetActiveScene().handle;
            IsOpen = true; Chat.instance?.Hide();
        }
        /// <summary>
        /// Clears hotControl so a slider drag in progress does not carry into later GUI.
        /// </summary>
        public void Close() { if (!IsOpen) return; IsOpen = false; closeFrame = Time.frameCount; GUIUtility.hotControl = 0; }
        /// <summary>
        /// Clamps to the same ranges Commit uses.
        /// </summary>
        public void Select(float g, float i, float r, int m) { glow = BloomMath.Clamp(g, 0f, 4f); intensity = BloomMath.Clamp(i, 0f, 4f); reach = BloomMath.Clamp(r, 1f, 8f); mode = Mathf.Clamp(m, 0, 4); }
        public void SelectIndividual(bool value) { individual = value; }
        /// <summary>
        /// Turning turnip on turns Christmas off. Turning it off leaves Christmas as it is;
        /// ToggleChristmas mirrors this.
        /// </summary>
        internal void ToggleTurnip() { turnip = !turnip; if (turnip) christmas = false; }
        internal void ToggleChristmas() { christmas = !christmas; if (christmas) turnip = false; }
        /// <summary>
        /// Apply always enables the lighting; Vanilla below writes defaults with Active and every
        /// flag set to false.
        /// </summary>
        public void Apply() { Plugin.Instance.Commit(true, glow, intensity, reach, mode, individual, turnip, christmas); Close(); }
        public void Vanilla() { Plugin.Instance.Commit(false, 1f, 2f, 4f, 0, false, false, false); Close(); }
        void Update()
        {
            if (!IsOpen) return;
            // The panel also closes when the local player is gone or the active scene handle
            // differs from the one taken at open.
            if (Player.m_localPlayer == null || scene != SceneManager.GetActiveScene().handle || ZInput.GetKeyDown(KeyCode.Escape, true)) Close();
        }
        /// <summary>
        /// Copies the base button style and puts one texture and the Ink colour on every state, so
        /// hover and press do not change the look. The zero border stretches the whole texture.
        /// </summary>
        GUIStyle ButtonStyle(Texture2D skinned)
        {
            var style = new GUIStyle(button);
            style.padding = new RectOffset(3, 3, 2, 2); style.border = new RectOffset();
            foreach (var state in new[] { style.normal, style.hover, style.active, style.focused, style.onNormal, style.onHover, style.onActive, style.onFocused })
            { state.background = skinned; state.textColor = Ink; }
            return style;
        }
        void Styles()
        {
            // Styles are built once, lazily, from inside OnGUI, because GUI.skin can only be read
            // during GUI calls. A non-null label marks them as built.
            if (label != null) return;
            var font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0);
            label = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true, font = font }; label.normal.textColor = Ink;
            button = new GUIStyle(GUI.skin.button) { fontSize = 18, font = font };
            button = ButtonStyle(Skin.Get("action-button"));
            selector = ButtonStyle(Skin.Get("mode-selector"));
            close = ButtonStyle(Skin.Get("close-button"));
            checkOff = ButtonStyle(Skin.Get("checkbox-off"));
            checkOn = ButtonStyle(Skin.Get("checkbox-on"));
            title = new GUIStyle(label) { fontSize = 34, alignment = TextAnchor.MiddleCenter };
        }
        void OnGUI()
        {
            if (!IsOpen) return; Styles();
            var oldMatrix = GUI.matrix; var oldColor = GUI.color; var oldDepth = GUI.depth;
            // Lays out a fixed 640×600 design, scaled down to leave 16 px on each side and never
            // scaled up. On a 1280×540 screen, the ratios are 1.95 and (540−32)/600 ≈ 0.847, so
            // scale is 0.847 and the matrix centres the panel.
            float w = 640f, h = 600f, scale = Mathf.Min(1f, Mathf.Min((Screen.width - 32) / w, (Screen.height - 32) / h));
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - w * scale) / 2f, (Screen.height - h * scale) / 2f, 0f), Quaternion.identity, new Vector3(scale, scale, 1f)); GUI.depth = -100;
            // The finally block restores the matrix, colour and depth even if drawing throws.
            try
            {
                GUI.color = Color.white; GUI.DrawTexture(new Rect(0, 0, w, h), Skin.Get("panel-background") ?? Texture2D.whiteTexture); GUI.color = oldColor;
                if (Skin.Get("title-wordmark") != null) GUI.DrawTexture(new Rect(96, 24, 448, 72), Skin.Get("title-wordmark")); else GUI.Label(new Rect(96, 24, 448, 72), "Feylight Bloom", title);
                if (GUI.Button(new Rect(572, 96, 32, 32), "", close)) Close();
                GUI.Label(new Rect(96, 100, 448, 28), "Local only - nearby options: 8 strings / 20 m", label);
                GUI.Label(new Rect(96, 128, 448, 26), "Lighting mode", label);
                // Any click advances the mode; the arrows are only decoration. The modulo wraps
                // mode 4 back to 0.
                if (GUI.Button(new Rect(96, 158, 448, 40), "‹   " + BloomMath.Names[mode] + "   ›", selector)) mode = (mode + 1) % 5;
                SliderRow("Glow", ref glow, 0f, 4f, 208f, 240f, "×"); SliderRow("Illumination", ref intensity, 0f, 4f, 288f, 320f, "");
                SliderRow("Reach", ref reach, 1f, 8f, 368f, 400f, " m");
                if (GUI.Button(new Rect(96, 448, 24, 24), "", individual ? checkOn : checkOff)) individual = !individual;
                // A label-styled button makes the caption text clickable as well.
                if (GUI.Button(new Rect(130, 448, 414, 24), "Individual bulbs (nearby)", label)) individual = !individual;
                // The non-short-circuit | draws both buttons every frame; || would skip drawing
                // the caption on the frame the box was clicked.
                if (GUI.Button(new Rect(96, 476, 24, 24), "", turnip ? checkOn : checkOff) | GUI.Button(new Rect(130, 476, 185, 24), "Jack-o'-turnip bulbs", label)) ToggleTurnip();
                if (GUI.Button(new Rect(328, 476, 24, 24), "", christmas ? checkOn : checkOff) | GUI.Button(new Rect(362, 476, 182, 24), "Christmas Theme", label)) ToggleChristmas();
                if (GUI.Button(new Rect(64, 512, 160, 44), "Vanilla", button)) Vanilla();
                if (GUI.Button(new Rect(240, 512, 160, 44), "Cancel", button)) Close();
                if (GUI.Button(new Rect(416, 512, 160, 44), "Apply", button)) Apply();
                GUI.Label(new Rect(96, 564, 448, 26), "Escape closes without applying", label);
            }
            finally { GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth; }
        }
        /// <summary>
        /// A hand-made slider: it claims the mouse on press inside the track, follows drags while
        /// it holds hotControl, and releases on mouse up.
        /// </summary>
        void SliderRow(string name, ref float value, float min, float max, float y, float trackY, string units)
        {
            GUI.Label(new Rect(96, y, 448, 28), $"{name}   {value:0.00}{units}", label);
            var track = new Rect(96, trackY, 448, 32f);
            // trackY is the hint, which gives each row its own stable control id.
            int id = GUIUtility.GetControlID((int)trackY, FocusType.Passive, track);
            var e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && track.Contains(e.mousePosition))
            { GUIUtility.hotControl = id; value = Mathf.Lerp(min, max, Mathf.InverseLerp(108f, 532f, e.mousePosition.x)); e.Use(); }
            if (e.type == EventType.MouseDrag && GUIUtility.hotControl == id)
            { value = Mathf.Lerp(min, max, Mathf.InverseLerp(108f, 532f, e.mousePosition.x)); e.Use(); }
            if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            GUI.DrawTexture(track, Skin.Get("slider-track") ?? Texture2D.whiteTexture);
            // Positions the thumb with the inverse of the same mapping, shifted by 12 to centre
            // its 24 px width.
            GUI.DrawTexture(new Rect(Mathf.Lerp(108f, 532f, Mathf.InverseLerp(min, max, value)) - 12f, trackY - 4f, 24f, 40f),
                Skin.Get("slider-thumb") ?? Texture2D.whiteTexture);
        }
        void OnDisable() { Close(); }
        /// <summary>
        /// Unsubscribes from scene changes so a destroyed panel is not called again.
        /// </summary>
        void OnDestroy() { Close(); Skin.Dispose(); SceneManager.activeSceneChanged -= SceneChanged; if (Instance == this) Instance = null; }

        [HarmonyPatch(typeof(Chat), "HasFocus")] static class Focus
        { [HarmonyPostfix] static void Postfix(ref bool __result) { if (BlocksInput) __result = true; } }
        [HarmonyPatch(typeof(Chat), "Update")] static class ChatKeys
        { [HarmonyPrefix] static bool Prefix() { return !BlocksInput; } }
        [HarmonyPatch(typeof(Player), "TakeInput")] static class Input
        { [HarmonyPostfix] static void Postfix(ref bool __result) { if (BlocksInput) __result = false; } }
        [HarmonyPatch(typeof(Menu), "Update")] static class MenuKeys
        { [HarmonyPrefix] static bool Prefix() { return !BlocksInput; } }
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")] static class MouseCapture
        { [HarmonyPrefix] static bool Prefix() { if (!BlocksInput) return true; ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); return false; } }
    }
}
