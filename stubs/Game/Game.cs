/*
 * Stand-in for the game that the plug-in runs in: its console commands and chat, the local player
 * and the hammer's two rays, pieces and their network views, the camera, menu, cursor and keys, and
 * the light LOD. Methods that Harmony patches are kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        readonly ConsoleEvent action;

        /// <summary>
        /// Adds itself to the table under its name, in place of any command there.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command; Description = description; this.action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) { action(args); }
    }

    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    private static bool initialized;

    /// <summary>
    /// Adds the game's own commands once.
    /// </summary>
    private static void InitTerminal()
    {
        if (initialized) return;
        initialized = true;
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (var command in commands.Values) args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    /// <summary>
    /// Runs the command that the line's first word names.
    /// </summary>
    public void TryRunCommand(string text)
    {
        InitTerminal();
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (commands.TryGetValue(words[0].ToLowerInvariant(), out var command)) command.RunAction(new ConsoleEventArgs { Args = words, FullLine = text, Context = this });
        else AddString("Unknown command " + words[0]);
    }

    public void AddString(string text) { Debug.Log(text); }
}

public class Chat : Terminal
{
    public static Chat instance;
    /// <summary>
    /// Whether the chat window shows; a line typed opens it.
    /// </summary>
    public bool m_visible;

    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Sends the line typed this frame: a command when it starts with a slash, else a message.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        string line = Input.inputString;
        if (line.Length == 0) return;
        m_visible = true;
        if (line.StartsWith("/")) TryRunCommand(line.Substring(1));
        else AddString(Player.m_localPlayer ? "Player: " + line : line);
    }

    /// <summary>
    /// The chat's input field has focus while a line is typed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasFocus() { return Input.inputString.Length > 0; }

    public void Hide() { m_visible = false; }
}

public class Piece : MonoBehaviour
{
    /// <summary>
    /// The physics layer of placed pieces.
    /// </summary>
    public const int Layer = 10;
    public string m_name = "";
}

public class ZNetView : MonoBehaviour
{
    bool m_valid;

    /// <summary>
    /// Placed copies are in the world and valid; a prefab, kept inactive, is not.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() { m_valid = gameObject.activeInHierarchy; }

    public bool IsValid() { return m_valid; }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public float m_maxPlaceDistance = 50f;
    /// <summary>
    /// The default layer and the piece layer.
    /// </summary>
    public int m_removeRayMask = 1 | 1 << Piece.Layer;
    /// <summary>
    /// The piece that the hammer points at, set every frame.
    /// </summary>
    public Piece m_hoveringPiece;

    void Awake() { m_localPlayer = this; }
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    void Update() { UpdateWearNTearHover(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible(); }

    /// <summary>
    /// Removes the piece that the camera's ray hits.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return false;
        if (!Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, m_maxPlaceDistance, m_removeRayMask) || hit.collider == null) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        if (piece == null) return false;
        Debug.Log("Removed " + piece.name);
        Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTearHover()
    {
        m_hoveringPiece = null;
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        if (Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, m_maxPlaceDistance, m_removeRayMask) && hit.collider != null)
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
    }
}

public class Menu : MonoBehaviour
{
    static Menu instance;
    bool m_visible;

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    void Awake() { instance = this; }

    /// <summary>
    /// Escape opens the menu, and closes it again.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() { if (ZInput.GetKeyDown(KeyCode.Escape)) m_visible = !m_visible; }
}

public class GameCamera : MonoBehaviour
{
    void Update() { UpdateMouseCapture(); }

    /// <summary>
    /// Captures the mouse for looking around.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Hide();
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; } = true;
    public static void Show() { Visible = true; }
    public static void Hide() { Visible = false; }
}

public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) { return Input.GetKeyDown(key); }
}

public static class Utils
{
    public static Camera GetMainCamera() { return Camera.main; }
}

/// <summary>
/// Turns its light on within m_lightDistance of the camera, at m_baseRange, and off beyond it.
/// </summary>
public class LightLod : MonoBehaviour
{
    public float m_lightDistance = 40f;
    /// <summary>
    /// The stand-in keeps shadows as they are either way.
    /// </summary>
    public bool m_shadowLod = true;
    private float m_baseRange;
    private Light m_light;

    void Awake()
    {
        m_light = GetComponent<Light>();
        if (m_light) m_baseRange = m_light.range;
    }

    void Update()
    {
        Camera camera = Utils.GetMainCamera();
        if (!m_light || !camera) return;
        bool near = Vector3.Distance(camera.transform.position, transform.position) < m_lightDistance;
        m_light.enabled = near;
        if (near) m_light.range = m_baseRange;
    }
}
