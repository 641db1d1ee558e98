/*
 * Gives each of twelve bulbs on four garland renderers its own animated emission. It does this by
 * swapping in a derived mesh that has one submesh per bulb. The constructor snapshots the original
 * mesh, the materials and the index-0 property block. Bind swaps in the derived mesh with thirteen
 * copies of the single material, Animate writes one emission block per bulb each frame, and Unbind
 * restores the snapshot.
 */
using System.Linq;
using UnityEngine;

namespace FeylightBloom
{
    public sealed class BulbVisual
    {
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        private readonly Renderer[] renderers;
        private readonly MeshFilter[] filters;
        private readonly Mesh[] originals;
        private readonly Material[][] materials;
        /// <summary>
        /// Thirteen copies of the original material: index 0 covers the non-bulb geometry and
        /// indices 1 to 12 cover the bulbs, in the order Animate writes to.
        /// </summary>
        private readonly Material[][] splitMaterials;
        private readonly BulbMesh[] derived;
        private readonly MaterialPropertyBlock[][] blocks;
        /// <summary>
        /// The renderer's own block at material index 0, captured before binding so Unbind can put
        /// it back.
        /// </summary>
        private readonly MaterialPropertyBlock[] indexZero;
        private readonly Color[] colors;

        public bool Active { get; private set; }
        public bool Supported { get; private set; }

        /// <summary>
        /// Expects at least four renderers and colors. A slot with no mesh filter, with more than
        /// one material, or whose mesh BulbMesh.Get rejects ends construction early and leaves
        /// Supported false.
        /// </summary>
        public BulbVisual(Renderer[] targets, Color[] originalColors)
        {
            renderers = targets;
            colors = originalColors;
            filters = new MeshFilter[4];
            originals = new Mesh[4];
            materials = new Material[4][];
            splitMaterials = new Material[4][];
            derived = new BulbMesh[4];
            blocks = new MaterialPropertyBlock[4][];
            indexZero = new MaterialPropertyBlock[4];
            for (int slot = 0; slot < 4; slot++)
            {
                filters[slot] = targets[slot].GetComponent<MeshFilter>();
                if (filters[slot] == null)
                    return;
                originals[slot] = filters[slot].sharedMesh;
                materials[slot] = targets[slot].sharedMaterials;
                if (materials[slot].Length != 1)
                    return;
                derived[slot] = BulbMesh.Get(originals[slot]);
                if (derived[slot] == null)
                    return;
                splitMaterials[slot] = Enumerable.Repeat(materials[slot][0], 13).ToArray();
                indexZero[slot] = new MaterialPropertyBlock();
                targets[slot].GetPropertyBlock(indexZero[slot], 0);
                blocks[slot] = new MaterialPropertyBlock[12];
                for (int bulb = 0; bulb < 12; bulb++)
                {
                    blocks[slot][bulb] = new MaterialPropertyBlock();
                }
            }
            Supported = true;
        }

        public void Bind()
        {
            if (Active || !Supported)
                return;
            for (int slot = 0; slot < 4; slot++)
            {
                filters[slot].sharedMesh = derived[slot].Mesh;
                renderers[slot].sharedMaterials = splitMaterials[slot];
            }
            Active = true;
        }

        public float Animate(float time, float phase, int mode, float glow)
        {
            float activitySum = 0f;
            for (int bulb = 0; bulb < 12; bulb++)
            {
                // The returned activity is averaged over slot 0's bulbs only, so it is the same
                // for every slot.
                activitySum += BloomMath.Sample(mode, time, phase, derived[0].Along[bulb]);
            }
            for (int slot = 0; slot < 4; slot++)
            {
                Renderer renderer = renderers[slot];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
                    continue;
                for (int bulb = 0; bulb < 12; bulb++)
                {
                    MaterialPropertyBlock block = blocks[slot][bulb];
                    // Seeds each bulb block with the renderer's current properties, so only the
                    // emission color is overridden. It reads the shared block when nothing was
                    // stored at index 0.
                    if (indexZero[slot].isEmpty)
                        renderer.GetPropertyBlock(block);
                    else
                        renderer.GetPropertyBlock(block, 0);
                    // Example: glow 2 and a sample of 0.25 give scale 0.5, turning (1, 0.6, 0.2)
                    // into (0.5, 0.3, 0.1); alpha is left unscaled.
                    float scale = glow * BloomMath.Sample(mode, time, phase, derived[slot].Along[bulb]);
                    Color color = colors[slot];
                    color.r *= scale;
                    color.g *= scale;
                    color.b *= scale;
                    block.SetColor(Emission, color);
                    // Bulb i goes to material index i + 1 because index 0 belongs to the non-bulb
                    // geometry.
                    renderer.SetPropertyBlock(block, bulb + 1);
                }
            }
            return activitySum / 12f;
        }

        public void Unbind()
        {
            if (!Active)
                return;
            for (int slot = 0; slot < 4; slot++)
            {
                if (renderers[slot] == null || filters[slot] == null)
                    continue;
                // Clears the per-bulb blocks first, then restores the mesh and materials. Finally
                // it puts back the captured index-0 block, or clears index 0 when none was stored.
                for (int bulb = 1; bulb <= 12; bulb++)
                {
                    renderers[slot].SetPropertyBlock(null, bulb);
                }
                filters[slot].sharedMesh = originals[slot];
                renderers[slot].sharedMaterials = materials[slot];
                renderers[slot].SetPropertyBlock(indexZero[slot].isEmpty ? null : indexZero[slot], 0);
            }
            Active = false;
        }
    }
}
