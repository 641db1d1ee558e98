/*
 * A BepInEx plugin that binds the lighting config entries, adds the Panel component, applies every
 * Harmony patch in its assembly, and attaches BloomString to fairy-light garland pieces, both
 * those already present and those spawned later. Commit is the write path for settings: it clamps,
 * saves and refreshes each live BloomString. Update calls SelectNearby at most every half second
 * and Animate every frame. The chat commands "feylightbloom" and "fey" open the panel; a name is
 * only taken when free and only removed while the entry is still this plugin's own.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace FeylightBloom
{
    [BepInPlugin ("teldalio.feylightbloom", "Feylight Bloom", "0.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "teldalio.feylightbloom";
        public static Plugin Instance;
        public ConfigEntry<bool> Active, IndividualBulbs;
        public ConfigEntry<float> Glow, Illumination, Reach;
        public ConfigEntry<int> Mode;
        /// <summary>
        /// Stays empty when neither command name resolves to a command created here.
        /// </summary>
        public string ChatCommand { get; private set; } = "";
        /// <summary>
        /// Commands created here, kept so only these are removed later.
        /// </summary>
        readonly Dictionary<string, Terminal.ConsoleCommand> owned = new Dictionary<string, Terminal.ConsoleCommand> ();
        Harmony harmony;
        bool initialized;
        Panel panel;
        /// <summary>
        /// Unscaled time of the next SelectNearby; zero means the next Update runs it.
        /// </summary>
        float nextSelection;
        void Awake ()
        {
            // With a Null graphics device nothing is bound or patched, and initialized stays
            // false, so Start, Update, OnEnable and OnDisable do nothing.
            if ( SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ) return;
            Instance = this;
            Active = Config.Bind ("Visuals", "Enabled", true, "Client-local fey lighting. False is exact vanilla; no world data is changed.");
            IndividualBulbs = Config.Bind ("Visuals", "IndividualBulbs", false, "Animate individual native bulbs on up to 8 nearest strings within 20m. Others retain whole-string effects. No added lights.");
            Glow = Config.Bind ("Visuals", "Glow", 1.35f, new ConfigDescription ("Bulb emission multiplier; independent of scene illumination.", new AcceptableValueRange<float> (0, 4)));
            Illumination = Config.Bind ("Visuals", "Illumination", 2f, new ConfigDescription ("Shadowless scene light intensity. 0 disables added illumination.", new AcceptableValueRange<float> (0, 4)));
            Reach = Config.Bind ("Visuals", "Reach", 4f, new ConfigDescription ("Added light range in metres.", new AcceptableValueRange<float> (1, 8)));
            Mode = Config.Bind ("Visuals", "Mode", 0, new ConfigDescription ("0 Hearthglow; 1 Moonbreath; 2 Firefly Dance; 3 Wisp Waltz; 4 Starlit Shimmer.", new AcceptableValueRange<int> (0, 4)));
            panel = gameObject.AddComponent<Panel> ();
            harmony = new Harmony (Id);
            // Applies all HarmonyPatch classes in the assembly, including Panel's input patches
            // and Spawn.
            harmony.PatchAll (typeof (Plugin).Assembly);
            // Set last so the guarded methods only run after every step above has completed.
            initialized = true;
        }
        void Start ()
        {
            if ( !initialized ) return;
            RegisterCommands ();
            ScanExisting ();
        }
        void OnEnable ()
        {
            if ( !initialized ) return;
            // Running again here is harmless: names already in the dictionary are skipped, and
            // Attach skips pieces that already carry BloomString.
            RegisterCommands ();
            ScanExisting ();
        }
        void ScanExisting ()
        {
            // Unsorted, and by default inactive objects are not returned.
            foreach ( var p in UnityEngine.Object.FindObjectsByType<Piece> ( FindObjectsSortMode.None ) ) Attach (p);
        }
        public void Commit (bool active, float glow, float intensity, float range, int mode, bool? individual = null)
        {
            // A null individual leaves IndividualBulbs unchanged.
            if ( individual.HasValue ) IndividualBulbs.Value = individual.Value;
            Active.Value = active;
            Glow.Value = BloomMath.Clamp (glow, 0, 4);
            Illumination.Value = BloomMath.Clamp (intensity, 0, 4);
            Reach.Value = BloomMath.Clamp (range, 1, 8);
            Mode.Value = Mathf.Clamp (mode, 0, 4);
            Config.Save ();
            // Destroyed strings compare equal to null and are skipped.
            foreach ( var v in BloomString.Live ) if ( v != null ) v.Refresh ();
            // Forces a fresh nearby selection on the next Update.
            nextSelection = 0;
        }
        public void RegisterCommands ()
        {
            AccessTools.Method ( typeof ( Terminal ), "InitTerminal" ).Invoke ( null, null ); var all = (Dictionary<string, Terminal.ConsoleCommand>) AccessTools.Field ( typeof ( Terminal ), "commands" ).GetValue ( null );
            foreach ( string id in new [] { "feylightbloom", "fey" } )
            {
                // Any existing entry, from another mod or an earlier call here, is left untouched.
                if ( all.ContainsKey ( id ) ) continue;
                // The callback checks isActiveAndEnabled when run, not when registered.
                var c = new Terminal.ConsoleCommand ( id, "Open client-local Feylight Bloom controls", _ => { if ( isActiveAndEnabled ) panel.Open (); } );
                owned [id] = c;
            }
            // Prefers "/fey", then "/feylightbloom", and only counts an entry that is the same
            // object created here. If another mod holds "fey", the result is "/feylightbloom".
            ChatCommand = owned.ContainsKey ( "fey" ) && all.TryGetValue ( "fey", out var a ) && a == owned ["fey"] ? "/fey" : owned.ContainsKey ( "feylightbloom" ) && all.TryGetValue ( "feylightbloom", out var b ) && b == owned ["feylightbloom"] ? "/feylightbloom" : "";
            Logger.LogInfo ( ChatCommand.Length > 0 ? "Controls: " + ChatCommand + "; registered commands are never replaced." : "Both command names are occupied; controls unavailable, config remains usable." );
        }
        void UnregisterCommands ()
        {
            var all = (Dictionary<string, Terminal.ConsoleCommand>) AccessTools.Field ( typeof ( Terminal ), "commands" ).GetValue ( null );
            // A command that has since replaced one of these under the same name stays in place.
            foreach ( var o in owned ) if ( all.TryGetValue ( o.Key, out var c ) && c == o.Value ) all.Remove ( o.Key );
            owned.Clear ();
        }
        void Update ()
        {
            if ( !initialized ) return;
            if ( Time.unscaledTime >= nextSelection )
            {
                // Unscaled time keeps the half-second throttle running while the time scale is
                // zero.
                nextSelection = Time.unscaledTime + .5f;
                BloomString.SelectNearby ();
            }
            // Animation follows scaled game time.
            BloomString.Animate ( Time.time );
        }
        public static void Attach (Piece p)
        {
            // Only the exact garland clone name qualifies, and only while the plugin is active.
            if ( Instance == null || !Instance.isActiveAndEnabled || p == null || p.name != "piece_FairylightGarland(Clone)" ) return;
            var z = p.GetComponent<ZNetView> (); if ( z == null || !z.IsValid () ) return;
            // Adds at most one BloomString per piece.
            if ( p.GetComponent<BloomString> () == null ) p.gameObject.AddComponent<BloomString> ();
        }
        [HarmonyPatch ( typeof ( ZNetView ), "Awake" )]
        sealed class Spawn { [HarmonyPostfix] static void Postfix (ZNetView __instance) => Attach ( __instance.GetComponent<Piece> () ); }
        void OnDisable ()
        {
            // Skipped when Awake bailed out, since the panel, commands and strings were never set
            // up.
            if ( initialized ) { panel?.Close (); UnregisterCommands (); BloomString.Shutdown (); }
        }
        void OnDestroy ()
        {
            // Runs the disable cleanup first, then detaches all strings, removes patches, destroys
            // the panel and clears Instance only if it is this plugin.
            OnDisable (); BloomString.DetachAll (); harmony?.UnpatchSelf (); if ( panel != null ) Destroy ( panel ); if ( Instance == this ) Instance = null;
        }
    }
}
