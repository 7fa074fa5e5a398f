/*
 * Reads tree models from a binary resource embedded in the assembly and indexes them by tree id,
 * with each id holding a fixed-size array of variants. Load parses the whole file once, either
 * keeping the mesh data or skipping over it so that only the dimensions are kept. Get is a plain
 * lookup into the shared dictionary that Load fills, so it returns null until a successful Load
 * has stored that id.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace HomesteadPack
{
    /// <summary>
    /// DLL に埋め込んだ sakura_models.bin から木のモデル (寸法と、幹・花びらなどのメッシュ) を
    /// ランタイムで読み込み、木の種類ごとにバリエーションの配列として持っておく。
    /// </summary>
    internal static class SakuraData
    {
        /// <summary>
        /// Number of variant slots per id; records whose variant index falls outside 0 to 4 are
        /// discarded.
        /// </summary>
        public const int VariantCount = 5;

        /// <summary>
        /// Maps id to a VariantCount-long array; slots whose variant never appeared in the file
        /// stay null.
        /// </summary>
        private static readonly Dictionary<string, ModelData[]> ByType = new Dictionary<string, ModelData[]>();
        private static bool _loaded;
        /// <summary>
        /// Records whether the cached data includes meshes, so a later request for meshes can force
        /// a re-read.
        /// </summary>
        private static bool _loadedMeshes;

        /// <summary>
        /// Returns null for an unknown id; callers must also expect null entries inside the
        /// returned array.
        /// </summary>
        public static ModelData[] Get(string id)
        {
            ByType.TryGetValue(id, out var v);
            return v;
        }

        /// <summary>
        /// モデルの読み込み。loadMeshes が false の時はメッシュを読み飛ばして寸法だけ読む。
        /// </summary>
        public static bool Load(bool loadMeshes)
        {
            // Cache reuse: loaded with meshes satisfies any call, while loaded without meshes
            // satisfies only loadMeshes=false, so Load(false) then Load(true) parses the file
            // again.
            if (_loaded && (_loadedMeshes || !loadMeshes)) return ByType.Count > 0;
            ByType.Clear();
            try
            {
                var asm = typeof(SakuraData).Assembly;
                string name = null;
                // If several resource names match, the last one listed is used.
                foreach (var n in asm.GetManifestResourceNames())
                    if (n.EndsWith("sakura_models.bin", System.StringComparison.OrdinalIgnoreCase))
                        name = n;
                if (name == null)
                {
                    HomesteadPlugin.Log.LogError("Sakura: sakura_models.bin is missing from the DLL");
                    return false;
                }

                using (var stream = asm.GetManifestResourceStream(name))
                using (var br = new BinaryReader(stream))
                {
                    string magic = new string(br.ReadChars(4));
                    if (magic != "SAK2")
                    {
                        HomesteadPlugin.Log.LogError($"Sakura: unknown model file format {magic}");
                        return false;
                    }
                    int nModels = br.ReadInt32();
                    for (int m = 0; m < nModels; m++)
                    {
                        var data = new ModelData();
                        // The id length is a single byte, so ids are at most 255 characters.
                        int idLen = br.ReadByte();
                        data.Id = new string(br.ReadChars(idLen));
                        data.Variant = br.ReadInt32();
                        data.TrunkRadius = br.ReadSingle();
                        data.TrunkHeight = br.ReadSingle();
                        data.Height = br.ReadSingle();
                        data.CrownRadius = br.ReadSingle();
                        data.CrownCenterY = br.ReadSingle();
                        data.HoverRadius = br.ReadSingle();
                        data.PetalY = br.ReadSingle();
                        // One extra float per model is read and ignored to keep the stream
                        // position in step with the record layout.
                        br.ReadSingle();
                        int nParts = br.ReadInt32();
                        for (int p = 0; p < nParts; p++)
                        {
                            var part = new MeshPart
                            {
                                Kind = br.ReadByte(),
                                Lod = br.ReadByte(),
                                VertexCount = br.ReadInt32(),
                                TriangleCount = br.ReadInt32(),
                            };
                            // Each vertex is 8 floats (position, normal, uv) = 32 bytes and each
                            // triangle is 3 UInt16 = 6 bytes; 100 vertices and 50 triangles give
                            // 3200 + 300 = 3500 bytes.
                            long bytes = part.VertexCount * 32L + part.TriangleCount * 6L;
                            if (!loadMeshes)
                            {
                                // メッシュは読まずに済ます。
                                stream.Seek(bytes, SeekOrigin.Current);
                            }
                            else
                            {
                                part.V = new Vector3[part.VertexCount];
                                part.N = new Vector3[part.VertexCount];
                                part.UV = new Vector2[part.VertexCount];
                                for (int v = 0; v < part.VertexCount; v++)
                                {
                                    part.V[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                    part.N[v] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                                    part.UV[v] = new Vector2(br.ReadSingle(), br.ReadSingle());
                                }
                                part.T = new int[part.TriangleCount * 3];
                                // Indices are stored as UInt16, so a part can address at most
                                // 65536 vertices.
                                for (int t = 0; t < part.T.Length; t++) part.T[t] = br.ReadUInt16();
                                // Parts are kept only when meshes are loaded, so a dimensions-only
                                // load leaves every Parts list empty.
                                data.Parts.Add(part);
                            }
                        }
                        if (!ByType.TryGetValue(data.Id, out var variants))
                        {
                            variants = new ModelData[VariantCount];
                            ByType[data.Id] = variants;
                        }
                        // The id's array is still created even when this record's variant is out
                        // of range and dropped.
                        if (data.Variant >= 0 && data.Variant < VariantCount) variants[data.Variant] = data;
                    }
                }
                // Flags are set only after the whole file has been read without error.
                _loaded = true;
                _loadedMeshes = loadMeshes;
                HomesteadPlugin.Log.LogInfo($"Sakura: model data loaded ({ByType.Count} types, meshes: {loadMeshes})");
                return ByType.Count > 0;
            }
            catch (System.Exception e)
            {
                // A truncated or malformed file surfaces here as an exception and is reported as
                // false.
                HomesteadPlugin.Log.LogError("Sakura: model data load failed: " + e);
                return false;
            }
        }
    }
}
