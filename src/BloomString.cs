/*
 * Takes over the emission colour and point light of fairy-garland pieces while the plugin is
 * active. Awake checks the piece's four state renderers and its single light, records their
 * original values and registers the component in the shared Live list. SelectNearby ranks Live by
 * squared distance and hands out animation, individual-bulb and light budgets, and Animate then
 * drives brightness only for the Nearby list it built. Restore puts back what Awake recorded and
 * is reached from disable, destroy, plugin deactivation and Shutdown.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace FeylightBloom
{
    public sealed class BloomString : MonoBehaviour
    {
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Field handle for LightLod's m_baseRange, written by reflection in Refresh so the added
        /// LightLod carries the configured reach.
        /// </summary>
        private static readonly FieldInfo BaseRange = AccessTools.Field(typeof(LightLod), "m_baseRange");

        public static readonly List<BloomString> Live = new List<BloomString>();
        private static readonly List<BloomString> Nearby = new List<BloomString>();
        /// <summary>
        /// Ties in squared distance fall back to instance ID, so equally distant strings keep a
        /// fixed order and the budgets go to the same strings on every pass.
        /// </summary>
        private static readonly Comparison<BloomString> Compare = (a, b) =>
        {
            int result = a.distance.CompareTo(b.distance);
            return result == 0 ? a.GetInstanceID().CompareTo(b.GetInstanceID()) : result;
        };

        private BulbVisual bulbs;
        private bool individualWanted;
        private Renderer[] renderers;
        private MaterialPropertyBlock[] original;
        private MaterialPropertyBlock[] working;
        private Color[] colors;
        private Light lamp;
        private LightLod ownedLod;
        /// <summary>
        /// lastGlow starts at −1 so the first ApplyGlow always writes; distance holds a squared
        /// distance.
        /// </summary>
        private float lastGlow = -1, originalIntensity, originalRange, phase, distance;
        private bool originalEnabled, initialized, modified, chosen, animate;
        private Color originalColor;
        private LightShadows originalShadows;

        public bool IndividualActive { get { return bulbs != null && bulbs.Active; } }
        public Light NativeLight { get { return lamp; } }
        public float Phase { get { return phase; } }
        public bool Selected { get { return chosen; } }

        private void Awake()
        {
            // Any other piece, or any failed check below, returns before initialized is set, so
            // the component never joins Live and Refresh and Restore do nothing.
            if (GetComponent<Piece>()?.m_name != "$piece_fairylightgarland") return;
            string[] states = { "new/default", "worn/default", "broken/default", "destruction/default" };
            renderers = new Renderer[4]; original = new MaterialPropertyBlock[4]; working = new MaterialPropertyBlock[4]; colors = new Color[4];
            for (int i = 0; i < states.Length; i++)
            {
                Transform child = transform.Find(states[i]);
                if (child == null) return;
                MeshRenderer r = child.GetComponent<MeshRenderer>();
                // Each state's current emission, from its property block if set or else from the
                // material, becomes the base colour that glow factors multiply.
                if (r == null || r.sharedMaterials.Length != 1 || r.sharedMaterial.name != "ThistleGarland_Mat" || r.sharedMaterial.shader.name != "Custom/Piece" || !r.sharedMaterial.HasProperty(Emission)) return;
                renderers[i] = r; original[i] = new MaterialPropertyBlock(); working[i] = new MaterialPropertyBlock();
                r.GetPropertyBlock(original[i]); colors[i] = original[i].HasColor(Emission) ? original[i].GetColor(Emission) : r.sharedMaterial.GetColor(Emission);
            }
            Transform lightChild = transform.Find("Particle System");
            if (lightChild == null) return;
            lamp = lightChild.GetComponent<Light>();
            // The light must be a point light, the only Light under the piece, and have no
            // LightLod yet, because Refresh adds one that Restore later destroys.
            if (lamp == null || lamp.type != LightType.Point || GetComponentsInChildren<Light>(true).Length != 1 || lightChild.GetComponent<LightLod>() != null) return;
            originalIntensity = lamp.intensity; originalRange = lamp.range; originalEnabled = lamp.enabled; originalColor = lamp.color; originalShadows = lamp.shadows;
            Vector3 p = transform.position; phase = BloomMath.PositionPhase(p.x, p.y, p.z);
            initialized = true; Live.Add(this); Refresh();
        }

        public void Refresh()
        {
            if (!initialized) return;
            Plugin p = Plugin.Instance;
            // When the plugin or this component is off, the string is restored instead of changed.
            if (!isActiveAndEnabled || p == null || !p.isActiveAndEnabled || !p.Active.Value) { Restore(); return; }
            modified = true;
            // Mode 0 falls to the constant curve, so individual bulbs are unbound there; binding
            // them happens only through SelectNearby.
            if (!p.IndividualBulbs.Value || p.Mode.Value == 0) bulbs?.Unbind();
            // Resetting lastGlow forces ApplyGlow to rewrite even when the factor is unchanged.
            lastGlow = -1; ApplyGlow(BloomMath.Clamp(p.Glow.Value, 0f, 4f));
            // The LightLod is added once; later calls only update its range through the reflected
            // field, clamped to 1–8 like the lamp range.
            if (ownedLod == null) { lamp.range = BloomMath.Clamp(p.Reach.Value, 1f, 8f); ownedLod = lamp.gameObject.AddComponent<LightLod>(); ownedLod.m_lightDistance = 32f; ownedLod.m_shadowLod = false; }
            BaseRange.SetValue(ownedLod, BloomMath.Clamp(p.Reach.Value, 1f, 8f));
            lamp.shadows = LightShadows.None; lamp.color = originalColor; lamp.intensity = BloomMath.Clamp(p.Illumination.Value, 0f, 4f);
        }
        private void ApplyGlow(float factor)
        {
            // Equal factors are skipped, so unanimated strings given the same steady glow do not
            // rewrite property blocks.
            if (lastGlow == factor) return; lastGlow = factor;
            // The block is read first so other properties survive; only RGB is scaled and alpha
            // kept. Factor 2 turns (0.5, 0.4, 0.1) into (1, 0.8, 0.2).
            for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) { renderers[i].GetPropertyBlock(working[i]); Color c = colors[i]; c.r *= factor; c.g *= factor; c.b *= factor; working[i].SetColor(Emission, c); renderers[i].SetPropertyBlock(working[i]); }
        }
        private void SetIndividual(bool value)
        {
            if (!value) { bulbs?.Unbind(); return; }
            // BulbVisual is built lazily and kept until Restore; Bind does nothing if the mesh
            // could not be split.
            if (bulbs == null) bulbs = new BulbVisual(renderers, colors);
            bulbs.Bind();
        }
        public static void SelectNearby()
        {
            Nearby.Clear(); Plugin p = Plugin.Instance;
            if (p == null || !p.isActiveAndEnabled || !p.Active.Value) { foreach (BloomString b in Live) if (b != null) b.Restore(); BulbMesh.DisposeAll(); return; }
            Camera cam = Utils.GetMainCamera();
            // The ranking origin falls back from the main camera to the local player, then to the
            // world origin.
            Vector3 o = cam != null ? cam.transform.position : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
            foreach (BloomString b in Live)
            {
                if (b == null) continue;
                if (!b.isActiveAndEnabled) { b.Restore(); continue; }
                // Unmodified strings are set up first, and every flag is cleared so the budgets
                // are reassigned from scratch on each call.
                if (!b.modified) b.Refresh(); b.distance = (b.transform.position - o).sqrMagnitude; b.chosen = false; b.animate = false; b.individualWanted = false;
                if (b.isActiveAndEnabled && b.distance < 1600f) Nearby.Add(b);
            }
            Nearby.Sort(Compare);
            int lights = 0, individuals = 0;
            for (int i = 0; i < Nearby.Count; i++)
            {
                BloomString b = Nearby[i]; b.animate = i < 64;
                // Nearest first: the first 64 within 40 units animate, and at most 8 within 20
                // units (squared 400) get individual bulbs.
                b.individualWanted = p.IndividualBulbs.Value && p.Mode.Value != 0 && b.distance < 400f && individuals < 8;
                if (b.individualWanted) individuals++;
                // At most 24 strings within 32 units (squared 1024) keep a light, and none when
                // illumination is 0.
                b.chosen = b.distance < 1024f && lights < 24 && p.Illumination.Value > 0f;
                if (b.chosen) lights++;
            }
            foreach (BloomString b in Live)
            {
                // This pass covers all of Live, so strings that left the range also lose
                // individual bulbs and light.
                if (b == null || b.lamp == null || !b.modified) continue;
                b.SetIndividual(b.individualWanted);
                if (b.ownedLod != null) b.ownedLod.enabled = b.chosen; if (!b.chosen) b.lamp.enabled = false;
                // Strings beyond the first 64 get the steady glow here, because Animate never
                // visits them.
                if (!b.animate) b.ApplyGlow(BloomMath.Clamp(p.Glow.Value, 0f, 4f));
            }
        }
        public static void Animate(float time)
        {
            Plugin p = Plugin.Instance; if (p == null || !p.isActiveAndEnabled || !p.Active.Value) return;
            float glow = BloomMath.Clamp(p.Glow.Value, 0f, 4f);
            for (int i = 0; i < Nearby.Count && i < 64; i++)
            {
                BloomString b = Nearby[i]; if (b == null || !b.modified) continue;
                float factor = BloomMath.Sample(p.Mode.Value, time, b.phase, 0f); b.ApplyGlow(glow * factor);
                // With individual bulbs active, the lamp follows their average instead of the
                // whole-string factor.
                if (b.IndividualActive) factor = b.bulbs.Animate(time, b.phase, p.Mode.Value, glow);
                // Intensity ranges from 75% to 100% of illumination: factor 0.02 gives 0.755 of
                // it, factor 1 the full value.
                if (b.chosen && b.lamp != null) b.lamp.intensity = BloomMath.Clamp(p.Illumination.Value, 0f, 4f) * (.75f + .25f * factor);
            }
        }
        public void Restore()
        {
            if (!initialized || !modified) return;
            bulbs?.Unbind();
            bulbs = null;
            modified = false; lastGlow = -1; chosen = false; animate = false;
            // An empty recorded block is reapplied as null, clearing any block set since Awake.
            for (int i = 0; i < renderers.Length; i++) if (renderers[i] != null) renderers[i].SetPropertyBlock(original[i].isEmpty ? null : original[i]);
            if (ownedLod != null) { ownedLod.enabled = false; Destroy(ownedLod); ownedLod = null; }
            if (lamp != null) { lamp.enabled = originalEnabled; lamp.intensity = originalIntensity; lamp.range = originalRange; lamp.color = originalColor; lamp.shadows = originalShadows; }
        }
        public static void Shutdown() { Nearby.Clear(); foreach (BloomString b in Live) if (b != null) b.Restore(); BulbMesh.DisposeAll(); }
        /// <summary>
        /// Iterates a snapshot because OnDestroy removes entries from Live; the list is then
        /// cleared at once.
        /// </summary>
        public static void DetachAll() { Shutdown(); foreach (BloomString b in Live.ToArray()) if (b != null) Destroy(b); Live.Clear(); }
        private void OnDisable() { Restore(); }
        /// <summary>
        /// Removing from both lists keeps SelectNearby and Animate from touching a destroyed
        /// component.
        /// </summary>
        private void OnDestroy() { Restore(); Live.Remove(this); Nearby.Remove(this); }
    }
}
