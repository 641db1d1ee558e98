/*
 * Stand-in for the game's ZNetScene: holds the prefabs that the plug-in looks up, built in code to
 * the layouts that it checks, and spawns placed copies of them, as building a piece does.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly List<GameObject> m_prefabs = new List<GameObject>();
    static readonly Dictionary<string, Action<GameObject>> Builders = new Dictionary<string, Action<GameObject>>
    {
        { "piece_FairylightGarland", Garland },
        { "piece_jackoturnip", Turnip },
    };
    static Mesh garlandMesh, turnipMesh;
    static Material garlandMaterial, turnipMaterial;

    /// <summary>
    /// In this stub Awake builds each prefab in code and keeps it inactive, where the game's
    /// ZNetScene takes the prefabs listed on it in its scene.
    /// </summary>
    void Awake()
    {
        instance = this;
        foreach (var pair in Builders)
        {
            var prefab = new GameObject(pair.Key);
            prefab.SetActive(false);
            Build(prefab, pair.Value);
            m_prefabs.Add(prefab);
        }
    }

    void OnDestroy()
    {
        foreach (var prefab in m_prefabs) Destroy(prefab);
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) { return m_prefabs.FirstOrDefault(prefab => prefab && prefab.name == name); }

    /// <summary>
    /// A placed copy is named NAME(Clone); its network view wakes after its children and piece exist.
    /// </summary>
    public GameObject Spawn(string name, Vector3 position, Quaternion rotation)
    {
        var copy = new GameObject(name + "(Clone)");
        copy.transform.position = position;
        copy.transform.rotation = rotation;
        Build(copy, Builders[name]);
        return copy;
    }

    static void Build(GameObject root, Action<GameObject> builder)
    {
        builder(root);
        root.AddComponent<ZNetView>();
    }

    static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    static Vector3 Cord(float x) { float u = x / 2f; return new Vector3(x, -0.686f + 0.68f * u * u, 0f); }

    /// <summary>
    /// Four state meshes under new, worn, broken and destruction (only new active), one point light
    /// and a small box collider at one end of the cord.
    /// </summary>
    static void Garland(GameObject root)
    {
        if (!garlandMesh) garlandMesh = GarlandMesh();
        if (!garlandMaterial)
        {
            garlandMaterial = new Material(Shader.Find("Custom/Piece")) { name = "ThistleGarland_Mat" };
            garlandMaterial.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.5f));
        }
        root.AddComponent<Piece>().m_name = "$piece_fairylightgarland";
        foreach (var state in new[] { "new", "worn", "broken", "destruction" })
        {
            var holder = Child(root, state);
            holder.SetActive(state == "new");
            var part = Child(holder, "default");
            part.AddComponent<MeshFilter>().sharedMesh = garlandMesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = garlandMaterial;
        }
        var glow = Child(root, "Particle System");
        glow.transform.localPosition = new Vector3(0f, -0.6f, 0f);
        var light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.intensity = 1.2f;
        light.range = 2.5f;
        light.color = new Color(1f, 0.85f, 0.6f);
        light.shadows = LightShadows.Soft;
        var anchor = Child(root, "collider");
        anchor.layer = Piece.Layer;
        var box = anchor.AddComponent<BoxCollider>();
        box.center = Cord(-2f);
        box.size = new Vector3(0.2f, 0.2f, 0.2f);
    }

    static void Turnip(GameObject root)
    {
        if (!turnipMesh) turnipMesh = TurnipMesh();
        if (!turnipMaterial) turnipMaterial = new Material(Shader.Find("Standard")) { name = "TurnipHalloween", color = new Color(0.9f, 0.55f, 0.2f) };
        root.AddComponent<Piece>().m_name = "$piece_jackoturnip";
        var shell = Child(root, "New");
        shell.AddComponent<MeshFilter>().sharedMesh = turnipMesh;
        shell.AddComponent<MeshRenderer>().sharedMaterial = turnipMaterial;
    }

    /// <summary>
    /// 1100 vertices and 4272 indices: a five-sided cord tube of 129 rings, twelve bulbs of 14
    /// vertices and 12 triangles each (a six-sided double cone whose rim is doubled), and unused
    /// vertices at the cord's start. Only bulb vertices have their UV in [0.84,1]x[0.79,1].
    /// </summary>
    static Mesh GarlandMesh()
    {
        var p = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var ix = new List<int>();
        for (int ring = 0; ring < 129; ring++)
        {
            Vector3 centre = Cord(-2f + 4f * ring / 128f);
            for (int side = 0; side < 5; side++)
            {
                float angle = side * 2f * Mathf.PI / 5f;
                var outward = new Vector3(0f, Mathf.Cos(angle), Mathf.Sin(angle));
                p.Add(centre + outward * 0.012f); n.Add(outward); uv.Add(new Vector2(0.1f + 0.5f * ring / 128f, 0.1f + 0.1f * side));
            }
        }
        for (int ring = 0; ring < 128; ring++)
            for (int side = 0; side < 5; side++)
            {
                int a = ring * 5 + side, b = ring * 5 + (side + 1) % 5;
                ix.AddRange(new[] { a, a + 5, b, b, a + 5, b + 5 });
            }
        for (int bulb = 0; bulb < 12; bulb++)
        {
            float x = -1.8f + 3.6f * bulb / 11f;
            Vector3 centre = Cord(x) + new Vector3(0f, -0.06f, 0f);
            int top = p.Count;
            p.Add(centre + new Vector3(0f, 0.05f, 0f)); n.Add(Vector3.up);
            for (int copy = 0; copy < 2; copy++)
                for (int side = 0; side < 6; side++)
                {
                    float angle = side * Mathf.PI / 3f;
                    var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    p.Add(centre + outward * 0.03f); n.Add((outward + new Vector3(0f, copy == 0 ? 0.5f : -0.5f, 0f)).normalized);
                }
            p.Add(centre + new Vector3(0f, -0.05f, 0f)); n.Add(-Vector3.up);
            for (int i = 0; i < 14; i++) uv.Add(new Vector2(0.92f, 0.9f));
            for (int side = 0; side < 6; side++)
            {
                int next = (side + 1) % 6;
                ix.AddRange(new[] { top, top + 1 + next, top + 1 + side });
                ix.AddRange(new[] { top + 13, top + 7 + side, top + 7 + next });
            }
        }
        while (p.Count < 1100) { p.Add(p[0]); n.Add(n[0]); uv.Add(Vector2.zero); }
        return Pack("ThistleGarland", p, n, uv, ix);
    }

    /// <summary>
    /// 512 vertices and 1860 indices: a round turnip of 31 segments and 10 rings with two poles,
    /// and unused vertices at its top.
    /// </summary>
    static Mesh TurnipMesh()
    {
        var p = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var ix = new List<int>();
        var centre = new Vector3(0f, 0.45f, 0f);
        p.Add(centre + new Vector3(0f, 0.45f, 0f)); n.Add(Vector3.up); uv.Add(new Vector2(0.5f, 1f));
        for (int ring = 0; ring < 10; ring++)
        {
            float polar = Mathf.PI * (ring + 1) / 11f;
            for (int segment = 0; segment < 31; segment++)
            {
                float azimuth = segment * 2f * Mathf.PI / 31f;
                var outward = new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth));
                p.Add(centre + Vector3.Scale(outward, new Vector3(0.5f, 0.45f, 0.5f))); n.Add(outward); uv.Add(new Vector2(segment / 31f, 1f - (ring + 1) / 11f));
            }
        }
        p.Add(centre - new Vector3(0f, 0.45f, 0f)); n.Add(-Vector3.up); uv.Add(new Vector2(0.5f, 0f));
        int bottom = p.Count - 1;
        for (int segment = 0; segment < 31; segment++)
        {
            int next = (segment + 1) % 31;
            ix.AddRange(new[] { 0, 1 + next, 1 + segment });
            for (int ring = 0; ring < 9; ring++)
            {
                int a = 1 + ring * 31 + segment, b = 1 + ring * 31 + next;
                ix.AddRange(new[] { a, b, a + 31, b, b + 31, a + 31 });
            }
            ix.AddRange(new[] { bottom, 1 + 9 * 31 + segment, 1 + 9 * 31 + next });
        }
        while (p.Count < 512) { p.Add(p[0]); n.Add(n[0]); uv.Add(uv[0]); }
        return Pack("jackoturnip", p, n, uv, ix);
    }

    /// <summary>
    /// One 32-byte stream: position Float32x3 at 0, normal Float16x4 at 12, tangent Float16x4 at 20,
    /// first UV Float16x2 at 28; one submesh of 16-bit indices.
    /// </summary>
    static Mesh Pack(string name, List<Vector3> p, List<Vector3> n, List<Vector2> uv, List<int> ix)
    {
        var bytes = new byte[p.Count * 32];
        for (int i = 0; i < p.Count; i++)
        {
            var vertex = bytes.AsSpan(i * 32, 32);
            float[] halves = { n[i].x, n[i].y, n[i].z, 0f, 1f, 0f, 0f, 1f, uv[i].x, uv[i].y };
            BinaryPrimitives.WriteSingleLittleEndian(vertex, p[i].x);
            BinaryPrimitives.WriteSingleLittleEndian(vertex.Slice(4), p[i].y);
            BinaryPrimitives.WriteSingleLittleEndian(vertex.Slice(8), p[i].z);
            for (int h = 0; h < halves.Length; h++) BinaryPrimitives.WriteHalfLittleEndian(vertex.Slice(12 + h * 2), (Half)halves[h]);
        }
        var mesh = new Mesh { name = name };
        mesh.SetVertexBufferParams(p.Count, new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float16, 4),
            new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float16, 4),
            new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 2));
        mesh.SetVertexBufferData(bytes, 0, 0, bytes.Length);
        mesh.SetIndexBufferParams(ix.Count, IndexFormat.UInt16);
        mesh.SetIndexBufferData(ix.Select(i => (ushort)i).ToArray(), 0, 0, ix.Count);
        mesh.SetSubMesh(0, new SubMeshDescriptor(0, ix.Count) { vertexCount = p.Count });
        mesh.RecalculateBounds();
        return mesh;
    }
}
