/*
 * An in-game IMGUI panel edits a private copy of the lighting settings: mode, glow, illumination,
 * reach and individual bulbs. Nothing reaches the config until Apply or Vanilla calls
 * Plugin.Instance.Commit. Open copies the current config values into fields, OnGUI draws a 640×600
 * layout scaled to fit the screen and changes those fields, and Close simply drops them. While the
 * panel is open, and for one frame after it closes, BlocksInput is true, and the nested Harmony
 * patches use it to keep chat, menu, player and camera from reacting.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace FeylightBloom
{
    public sealed class Panel : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this component.
        /// </summary>
        public static Panel Instance;
        int scene, mode;
        /// <summary>
        /// Starts at -10 so BlocksInput's frame test (frameCount &lt;= -9) is false before the
        /// panel has ever closed.
        /// </summary>
        int closeFrame = -10;
        float glow, intensity, reach;
        bool individual;
        GUIStyle label, button, title, selector, close, checkOff, checkOn;
        static readonly Color Ink = new Color ( .90f, .94f, .79f );
        public bool IsOpen { get; private set; }
        /// <summary>
        /// Blocking lasts through the frame after Close: closing on frame 100 blocks frames 100 and
        /// 101, so the input that closed the panel is still swallowed.
        /// </summary>
        public static bool BlocksInput => Instance != null && (Instance.IsOpen || Time.frameCount <= Instance.closeFrame + 1);

        void Awake ()
        {
            // The scene-change subscription is removed again in OnDestroy.
            Instance = this; Skin.Load (); SceneManager.activeSceneChanged += SceneChanged;
        }
        void SceneChanged (Scene a, Scene b) => Close ();
        public void Open ()
        {
            // Returning when already open keeps a second Open from overwriting unapplied edits
            // with the config values.
            if ( IsOpen || Player.m_localPlayer == null || Plugin.Instance == null || !Plugin.Instance.isActiveAndEnabled ) return;
            var p = Plugin.Instance;
            // The scene handle is recorded so Update can close the panel once the active scene
            // changes.
            glow = p.Glow.Value; intensity = p.Illumination.Value; reach = p.Reach.Value; mode = p.Mode.Value; individual = p.IndividualBulbs.Value; scene = SceneManager.GetActiveScene ().handle; IsOpen = true;
            Chat.instance?.Hide ();
        }
        public void Close ()
        {
            // Resetting hotControl ends any slider drag still in progress.
            if ( !IsOpen ) return; IsOpen = false; closeFrame = Time.frameCount; GUIUtility.hotControl = 0;
        }
        public void Select (float g, float i, float r, int m)
        {
            // Uses the same ranges as Commit, e.g. Select(5, -1, 0, 7) gives glow 4, intensity 0,
            // reach 1, mode 4.
            glow = BloomMath.Clamp ( g, 0, 4 ); intensity = BloomMath.Clamp ( i, 0, 4 ); reach = BloomMath.Clamp ( r, 1, 8 ); mode = Mathf.Clamp ( m, 0, 4 );
        }
        public void SelectIndividual (bool value) => individual = value;
        public void Apply () { Plugin.Instance.Commit ( true, glow, intensity, reach, mode, individual ); Close (); }
        /// <summary>
        /// Commits inactive with fixed values and turns individual bulbs off.
        /// </summary>
        public void Vanilla () { Plugin.Instance.Commit ( false, 1, 2, 4, 0, false ); Close (); }
        void Update ()
        {
            if ( !IsOpen ) return;
            // A missing local player or a different active scene handle counts as loading and
            // closes without applying.
            bool loading = Player.m_localPlayer == null || scene != SceneManager.GetActiveScene ().handle;
            if ( loading || ZInput.GetKeyDown ( KeyCode.Escape, true ) ) Close ();
        }
        GUIStyle ButtonStyle (Texture2D texture)
        {
            // An empty border stretches the texture over the whole button instead of nine-slicing
            // it.
            var s = new GUIStyle ( button ) { padding = new RectOffset ( 3, 3, 2, 2 ), border = new RectOffset () };
            // All eight states share one texture and the Ink colour, so hover and press show no
            // visual change.
            foreach ( var g in new [] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused } ) { g.background = texture; g.textColor = Ink; }
            return s;
        }
        void Styles ()
        {
            // Built lazily from OnGUI because GUI.skin is only usable there. If no font name
            // contains "Averia", f is null and the skin's default font is used.
            if ( label != null ) return; var f = Resources.FindObjectsOfTypeAll<Font> ().FirstOrDefault ( v => v.name.IndexOf ( "Averia", System.StringComparison.OrdinalIgnoreCase ) >= 0 );
            label = new GUIStyle ( GUI.skin.label ) { fontSize = 18, wordWrap = true, font = f }; label.normal.textColor = Ink;
            button = new GUIStyle ( GUI.skin.button ) { fontSize = 18, font = f };
            // Each ButtonStyle copies the style built on the line above, so that line must run
            // first to pass its font and size to every button, selector, close and checkbox style.
            button = ButtonStyle ( Skin.Get ( "action-button" ) ); selector = ButtonStyle ( Skin.Get ( "mode-selector" ) ); close = ButtonStyle ( Skin.Get ( "close-button" ) );
            checkOff = ButtonStyle ( Skin.Get ( "checkbox-off" ) ); checkOn = ButtonStyle ( Skin.Get ( "checkbox-on" ) );
            // Copies label, so label must already be built.
            title = new GUIStyle ( label ) { fontSize = 34, alignment = TextAnchor.MiddleCenter };
        }
        void OnGUI ()
        {
            if ( !IsOpen ) return; Styles ();
            var matrix = GUI.matrix; var color = GUI.color; int depth = GUI.depth;
            float scale = Mathf.Min ( 1, Mathf.Min ( (Screen.width - 32) / 640f, (Screen.height - 32) / 600f ) );
            GUI.matrix = Matrix4x4.TRS ( new Vector3 ( (Screen.width - 640 * scale) / 2, (Screen.height - 600 * scale) / 2, 0 ), Quaternion.identity, new Vector3 ( scale, scale, 1 ) );
            // A lower depth draws this GUI above other OnGUI output.
            GUI.depth = -100;
            // The finally block restores matrix, colour and depth even if drawing throws, so other
            // GUI code is not left scaled.
            try
            {
                // Drawn with a white tint so the texture shows unaltered; a missing texture falls
                // back to plain white.
                GUI.color = Color.white; GUI.DrawTexture ( new Rect ( 0, 0, 640, 600 ), Skin.Get ( "panel-background" ) ?? Texture2D.whiteTexture ); GUI.color = color;
                if ( Skin.Get ( "title-wordmark" ) != null ) GUI.DrawTexture ( new Rect ( 96, 24, 448, 72 ), Skin.Get ( "title-wordmark" ) );
                else GUI.Label ( new Rect ( 96, 24, 448, 72 ), "Feylight Bloom", title );
                if ( GUI.Button ( new Rect ( 572, 96, 32, 32 ), "", close ) ) Close ();
                GUI.Label ( new Rect ( 96, 100, 448, 28 ), "All fey strings - visible only to you", label );
                GUI.Label ( new Rect ( 96, 128, 448, 26 ), "Lighting mode", label );
                // Both arrows are text on one button, so any click steps forward, with 4 wrapping
                // to 0 to stay a valid Names index.
                if ( GUI.Button ( new Rect ( 96, 158, 448, 40 ), "‹   " + BloomMath.Names [mode] + "   ›", selector ) ) mode = (mode + 1) % 5;
                SliderRow ( "Glow", ref glow, 0, 4, 208, 240, "×" );
                SliderRow ( "Illumination", ref intensity, 0, 4, 288, 320, "" );
                SliderRow ( "Reach", ref reach, 1, 8, 368, 400, " m" );
                // The checkbox and its caption both toggle the same flag.
                if ( GUI.Button ( new Rect ( 96, 448, 24, 24 ), "", individual ? checkOn : checkOff ) ) individual = !individual;
                if ( GUI.Button ( new Rect ( 130, 448, 414, 24 ), "Individual bulbs (nearby)", label ) ) individual = !individual;
                GUI.Label ( new Rect ( 96, 476, 448, 24 ), "On: nearest 8 within 20m. Off: whole strings.", label );
                if ( GUI.Button ( new Rect ( 64, 512, 160, 44 ), "Vanilla", button ) ) Vanilla ();
                if ( GUI.Button ( new Rect ( 240, 512, 160, 44 ), "Cancel", button ) ) Close ();
                if ( GUI.Button ( new Rect ( 416, 512, 160, 44 ), "Apply", button ) ) Apply ();
                GUI.Label ( new Rect ( 96, 564, 448, 26 ), "Escape closes without applying", label );
            }
            finally { GUI.matrix = matrix; GUI.color = color; GUI.depth = depth; }
        }
        void SliderRow (string name, ref float value, float min, float max, float y, float trackY, string units)
        {
            GUI.Label ( new Rect ( 96, y, 448, 28 ), name + "   " + value.ToString ( "0.00" ) + units, label );
            // trackY also serves as the control-ID hint for each row.
            var track = new Rect ( 96, trackY, 448, 32 ); int id = GUIUtility.GetControlID ( (int) trackY, FocusType.Passive, track ); var e = Event.current;
            if ( e.type == EventType.MouseDown && e.button == 0 && track.Contains ( e.mousePosition ) )
            { GUIUtility.hotControl = id; value = Mathf.Lerp ( min, max, Mathf.InverseLerp ( 108, 532, e.mousePosition.x ) ); e.Use (); }
            if ( e.type == EventType.MouseDrag && GUIUtility.hotControl == id ) { value = Mathf.Lerp ( min, max, Mathf.InverseLerp ( 108, 532, e.mousePosition.x ) ); e.Use (); }
            // Releases the drag only if this row owns hotControl.
            if ( e.type == EventType.MouseUp && GUIUtility.hotControl == id ) { GUIUtility.hotControl = 0; e.Use (); }
            GUI.DrawTexture ( track, Skin.Get ( "slider-track" ) ?? Texture2D.whiteTexture );
            // Uses the same 108–532 mapping in reverse and subtracts 12 to centre the 24-wide
            // thumb, so 4.5 draws at x = 308.
            GUI.DrawTexture ( new Rect ( Mathf.Lerp ( 108, 532, Mathf.InverseLerp ( min, max, value ) ) - 12, trackY - 4, 24, 40 ), Skin.Get ( "slider-thumb" ) ?? Texture2D.whiteTexture );
        }
        void OnDisable () => Close ();
        /// <summary>
        /// Closes, calls Skin.Dispose, drops the scene subscription and clears Instance only when
        /// it is this panel.
        /// </summary>
        void OnDestroy () { Close (); Skin.Dispose (); SceneManager.activeSceneChanged -= SceneChanged; if ( Instance == this ) Instance = null; }
        /// <summary>
        /// While blocking, chat reports focus.
        /// </summary>
        [HarmonyPatch ( typeof ( Chat ), "HasFocus" )] sealed class Focus { [HarmonyPostfix] static void Postfix (ref bool __result) { if ( BlocksInput ) __result = true; } }
        /// <summary>
        /// Chat's Update is skipped while blocking.
        /// </summary>
        [HarmonyPatch ( typeof ( Chat ), "Update" )] sealed class ChatKeys { [HarmonyPrefix] static bool Prefix () => !BlocksInput; }
        /// <summary>
        /// The player takes no input while blocking.
        /// </summary>
        [HarmonyPatch ( typeof ( Player ), "TakeInput" )] sealed class Input { [HarmonyPostfix] static void Postfix (ref bool __result) { if ( BlocksInput ) __result = false; } }
        /// <summary>
        /// Skipping Menu.Update keeps keys such as Escape from opening the menu.
        /// </summary>
        [HarmonyPatch ( typeof ( Menu ), "Update" )] sealed class MenuKeys { [HarmonyPrefix] static bool Prefix () => !BlocksInput; }
        /// <summary>
        /// Instead of capturing the mouse, the cursor is unlocked and shown so the panel can be
        /// clicked.
        /// </summary>
        [HarmonyPatch ( typeof ( GameCamera ), "UpdateMouseCapture" )] sealed class MouseCapture { [HarmonyPrefix] static bool Prefix () { if ( !BlocksInput ) return true; ZCursor.LockState = CursorLockMode.None; ZCursor.Show (); return false; } }
    }
}
