/*
 * Swaps four renderers onto derived bulb meshes so each of twelve bulbs per renderer can glow on
 * its own, then restores them. The constructor captures each renderer's mesh, its single material
 * and its material-index-0 property block, and sets Supported only when all four pass. Bind swaps
 * in the derived mesh with thirteen copies of the material. Animate writes per-bulb emission into
 * material indices 1 to 12, and Unbind reverses the swap.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FeylightBloom
{
    public sealed class BulbVisual
    {
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");

        private readonly Renderer[] renderers;
        private readonly MeshFilter[] filters;
        /// <summary>
        /// Meshes and material arrays as found at construction, put back by Unbind.
        /// </summary>
        private readonly Mesh[] originals;
        private readonly Material[][] materials;
        private readonly Material[][] splitMaterials;
        private readonly BulbMesh[] derived;
        private readonly MaterialPropertyBlock[][] blocks;
        /// <summary>
        /// Each renderer's index-0 property block as read at construction; whether it is empty
        /// decides where Animate reads from and whether Unbind writes it back or clears index 0.
        /// </summary>
        private readonly MaterialPropertyBlock[] indexZero;
        private readonly Color[] colors;

        public bool Active { get; private set; }
        public bool Supported { get; private set; }

        /// <summary>
        /// Expects at least four renderers and colours. Returns early on the first renderer lacking
        /// a MeshFilter, holding other than exactly one material, or with no derived mesh, which
        /// leaves Supported false so Bind does nothing.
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

            for (int i = 0; i < 4; i++)
            {
                filters[i] = targets[i].GetComponent<MeshFilter>();
                if (filters[i] == null) return;
                originals[i] = filters[i].sharedMesh;
                materials[i] = targets[i].sharedMaterials;
                if (materials[i].Length != 1) return;
                derived[i] = BulbMesh.Get(originals[i]);
                if (derived[i] == null) return;
                // Thirteen slots are sub-mesh 0 plus one per bulb, which Animate addresses as
                // indices 1 to 12. All share the original material and differ only through
                // property blocks.
                splitMaterials[i] = Enumerable.Repeat(materials[i][0], 13).ToArray();
                indexZero[i] = new MaterialPropertyBlock();
                targets[i].GetPropertyBlock(indexZero[i], 0);
                blocks[i] = new MaterialPropertyBlock[12];
                for (int b = 0; b < 12; b++) blocks[i][b] = new MaterialPropertyBlock();
            }

            Supported = true;
        }

        public void Bind()
        {
            if (Active || !Supported) return;
            for (int i = 0; i < 4; i++)
            {
                filters[i].sharedMesh = derived[i].Mesh;
                renderers[i].sharedMaterials = splitMaterials[i];
            }
            Active = true;
        }

        /// <summary>
        /// Returns the mean of twelve samples taken at the first renderer's bulb positions; with
        /// samples 0.2, 0.4 and ten of 0.5 it gives (0.6 + 5) / 12 ≈ 0.467.
        /// </summary>
        public float Animate(float time, float phase, int mode, float glow)
        {
            float total = 0;
            for (int b = 0; b < 12; b++) total += BloomMath.Sample(mode, time, phase, derived[0].Along[b]);
            for (int r = 0; r < 4; r++)
            {
                Renderer renderer = renderers[r];
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                for (int b = 0; b < 12; b++)
                {
                    MaterialPropertyBlock block = blocks[r][b];
                    // Starts each block from the renderer's existing overrides, either
                    // whole-renderer or index 0's, so other properties survive and only emission
                    // changes.
                    if (indexZero[r].isEmpty) renderer.GetPropertyBlock(block);
                    else renderer.GetPropertyBlock(block, 0);
                    float value = glow * BloomMath.Sample(mode, time, phase, derived[r].Along[b]);
                    Color color = colors[r];
                    // Only RGB is scaled by glow times the sample; alpha keeps the tint's value.
                    color.r *= value;
                    color.g *= value;
                    color.b *= value;
                    block.SetColor(Emission, color);
                    renderer.SetPropertyBlock(block, b + 1);
                }
            }
            return total / 12;
        }

        public void Unbind()
        {
            if (!Active) return;
            for (int i = 0; i < 4; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || filters[i] == null) continue;
                for (int b = 1; b <= 12; b++) renderer.SetPropertyBlock(null, b);
                filters[i].sharedMesh = originals[i];
                renderer.sharedMaterials = materials[i];
                // Puts back the captured index-0 block, or clears index 0 when none had been set.
                renderer.SetPropertyBlock(indexZero[i].isEmpty ? null : indexZero[i], 0);
            }
            Active = false;
        }
    }
}
