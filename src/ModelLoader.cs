/*
 * Reads a custom binary mesh file and its textures from the plugin's Models folder at most once,
 * and builds a hidden template object with one child per mesh part. Preload runs the load, and
 * both ShrineBounds and SpawnShrine call it first, so either can be used before any explicit load.
 * If the file is missing or reading throws, the template stays null: SpawnShrine then returns null
 * and ShrineBounds falls back to a fixed default box. Spawned copies are scaled by a height factor
 * and activated, while the template itself stays inactive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace JujutsuCompany
{
    public static class ModelLoader
    {
        /// <summary>
        /// Inactive and kept across scene loads; null when the mesh file is absent or loading
        /// failed.
        /// </summary>
        static GameObject shrineTemplate;
        static bool tried;
        /// <summary>
        /// Maps part names stored in the mesh file to texture file prefixes; unlisted parts keep a
        /// plain white material.
        /// </summary>
        static readonly Dictionary<string, string> texPrefix = new Dictionary<string, string>
        {
            { "Shrine_Material", "shrine" }, { "Mouths_Material", "mouths" },
            { "Bull_Skull_Material", "bullskull" }, { "Human_Skull_Material", "skull" },
            { "Extra_Stuff_Material", "extra" },
        };

        public static void Preload()
        {
            if (tried) return;
            // Set before the attempt, so a missing file or a thrown error is not retried on later
            // calls.
            tried = true;
            try { shrineTemplate = LoadShrine(); }
            catch (Exception e) { Plugin.Log.LogWarning("Malevolent Shrine model failed to load, using the simple shrine: " + e.Message); }
        }

        static Bounds? shrineBounds;
        public static Bounds ShrineBounds
        {
            get
            {
                if (shrineBounds != null) return shrineBounds.Value;
                Preload();
                // Default box used without a template: its centre is at y 0.5 and its height is 1,
                // so it spans y 0 to 1.
                Bounds b = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(1.4f, 1f, 1.2f));
                if (shrineTemplate != null)
                {
                    // bounds across every part of the template, expressed in template-local space
                    MeshFilter[] mfs = shrineTemplate.GetComponentsInChildren<MeshFilter>(true);
                    bool hasCorner = false;
                    foreach (MeshFilter mf in mfs)
                    {
                        if (mf.sharedMesh == null) continue;
                        // Maps mesh space into the template root's space, so the result is
                        // independent of where the root sits.
                        Matrix4x4 m = shrineTemplate.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                        Bounds mb = mf.sharedMesh.bounds;
                        Vector3 c = mb.center, e = mb.extents;
                        // Walks the eight box corners: bit 0 picks the x sign, bit 1 y, bit 2 z; i
                        // = 5 (binary 101) gives +x, -y, +z.
                        for (int i = 0; i < 8; i++)
                        {
                            Vector3 p = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                            Vector3 w = m.MultiplyPoint3x4(p);
                            // The first corner replaces the default box, so the default only
                            // survives when no part has a mesh.
                            if (!hasCorner) { b = new Bounds(w, Vector3.zero); hasCorner = true; } else b.Encapsulate(w);
                        }
                    }
                }
                shrineBounds = b;
                return b;
            }
        }

        public static GameObject SpawnShrine(Vector3 basePos, Quaternion rot, float height)
        {
            Preload();
            if (shrineTemplate == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(shrineTemplate);
            go.name = "JJK_ShrineModel";
            go.transform.SetPositionAndRotation(basePos, rot);
            // Height acts as a uniform scale, so ShrineBounds values, in template units, grow by
            // the same factor.
            go.transform.localScale = Vector3.one * height;
            // Instantiate copies the template's inactive state, so the copy must be switched on
            // here.
            go.SetActive(true);
            return go;
        }

        static Texture2D LoadTex(string path, bool linear)
        {
            if (!File.Exists(path)) return null;
            // The 2x2 size is a placeholder that LoadImage resizes; linear is true for normal maps
            // so they skip sRGB conversion.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path), false)) { UnityEngine.Object.Destroy(t); return null; }
            t.wrapMode = TextureWrapMode.Repeat;
            t.anisoLevel = 4;
            // Builds mipmaps and drops the CPU-side copy, making the texture non-readable
            // afterwards.
            t.Apply(true, true);
            return t;
        }

        static GameObject LoadShrine()
        {
            string dir = Path.Combine(Plugin.PluginDir, "Models");
            string meshFile = Path.Combine(dir, "shrine.jjkm");
            // A missing file returns null quietly, so Preload logs no warning.
            if (!File.Exists(meshFile)) return null;
            Shader sh = Shader.Find("HDRP/Lit");
            GameObject root = new GameObject("JJK_ShrineTemplate");
            root.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(root);
            using (BinaryReader br = new BinaryReader(File.OpenRead(meshFile)))
            {
                // Layout: magic text, part count, then per part a length-prefixed UTF-8 name,
                // vertex count, positions, normals, UVs, index count and indices.
                if (new string(br.ReadChars(4)) != "JJKM") throw new Exception("bad header");
                int parts = br.ReadInt32();
                for (int p = 0; p < parts; p++)
                {
                    string name = System.Text.Encoding.UTF8.GetString(br.ReadBytes(br.ReadInt32()));
                    int nv = br.ReadInt32();
                    Vector3[] v = new Vector3[nv], n = new Vector3[nv];
                    Vector2[] uv = new Vector2[nv];
                    for (int i = 0; i < nv; i++) v[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < nv; i++) n[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < nv; i++) uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    int ni = br.ReadInt32();
                    int[] idx = new int[ni];
                    for (int i = 0; i < ni; i++) idx[i] = br.ReadInt32();
                    // 16-bit indices can address at most 65535 vertices, so larger parts switch to
                    // 32-bit.
                    Mesh mesh = new Mesh { name = name, indexFormat = nv > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
                    mesh.vertices = v; mesh.normals = n; mesh.uv = uv; mesh.triangles = idx;
                    // Bounds feed ShrineBounds; tangents need the normals and UVs set above for
                    // normal mapping.
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();
                    Material mat = new Material(sh) { name = "JJK_" + name };
                    mat.SetColor("_BaseColor", Color.white);
                    mat.SetFloat("_Smoothness", 0.25f);
                    if (texPrefix.TryGetValue(name, out string prefix))
                    {
                        Texture2D alb = LoadTex(Path.Combine(dir, prefix + "_albedo.jpg"), false);
                        Texture2D nrm = LoadTex(Path.Combine(dir, prefix + "_normal.png"), true);
                        if (alb != null) mat.SetTexture("_BaseColorMap", alb);
                        if (nrm != null) { mat.SetTexture("_NormalMap", nrm); mat.SetFloat("_NormalScale", 1.0f); }
                        if (prefix == "mouths") mat.SetColor("_EmissiveColor", new Color(0.35f, 0.02f, 0.02f) * 3f);
                    }
                    // Lets the pipeline set up keywords for the assigned maps; any error is
                    // ignored and the material is used as is.
                    try { HDMaterial.ValidateMaterial(mat); } catch { }
                    GameObject go = new GameObject(name);
                    // Passing false keeps the child at identity, so part geometry stays in root
                    // space.
                    go.transform.SetParent(root.transform, false);
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterial = mat;
                }
                Plugin.Log.LogInfo("Loaded Malevolent Shrine model (" + parts + " parts).");
                return root;
            }
        }
    }
}
