/*
 * Builds five cultivator-placed sakura tree pieces with Jotunn and registers them; each prefab
 * root carries ZNetView, WearNTear, Piece and a SakuraVisuals component. Register runs once.
 * RegisterAll loads model data and probes vanilla prefabs (wood_floor, Beech1/Oak1/Birch1/Birch2,
 * Beech_Sapling) for materials, effects and a particle template, then Add assembles one prefab per
 * Def. Static fields hold textures, materials and meshes created once and shared by every piece,
 * and TreeMatsById caches per-piece materials so ApplyWindConfig can retune them later. Headless
 * runs build only colliders and gameplay components. RenderIcons and ApplyCosts walk the Entries
 * list filled during registration, so they do nothing before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace HomesteadPack
{
    /// <summary>
    /// Registration and assembly of the sakura pieces:
    ///   piece_sakura_large, piece_sakura_young, piece_sakura_weeping,
    ///   piece_sakura_bonsai (in a clay pot, 40 HP) and piece_sakura_bush.
    ///
    /// The root keeps the Piece and WearNTear components; every level is a
    /// child 'V' + level with its own colliders, visual and petal particles,
    /// only one of them active at a time (switched by SakuraVisuals).
    /// Materials are copies of vanilla tree materials with the sakura
    /// textures; the petals are a clone of a vanilla leaf_particles system.
    /// </summary>
    internal static class SakuraPieces
    {
        /// <summary>
        /// Set before RegisterAll runs, so any later Register call is a no-op even when the first
        /// one threw partway through; pieces added before the exception stay registered.
        /// </summary>
        private static bool _done;
        /// <summary>
        /// True when there is no graphics device or the process runs in batch mode; it gates every
        /// renderer, texture, particle and icon path below.
        /// </summary>
        private static bool _headless;
        /// <summary>
        /// Index of the "piece" layer, clamped to 0 because NameToLayer returns -1 for an unknown
        /// name.
        /// </summary>
        private static int _layerPiece;

        // Shader sources: the matching Vegetation materials of vanilla trees
        private static Material _barkSrc;
        /// <summary>
        /// First leaf material with a Vegetation shader found across the shader source prefabs;
        /// while it is null, GetTreeMats leaves Flower null.
        /// </summary>
        private static Material _leafSrc;
        /// <summary>
        /// Pot and soil materials cloned by CloneSimple from wood_floor's Custom/Piece material;
        /// only the bonsai uses them.
        /// </summary>
        private static Material _potMat, _soilMat;

        // Blossom atlas and bark textures
        private static Texture2D _atlas, _barkTex, _barkNormal, _flatNormal;

        // Petal particles (template: vanilla leaf_particles)
        private static GameObject _petalTemplate;
        /// <summary>
        /// Copy of the template's particle material with the petal texture; MakePetals returns null
        /// unless both this and _petalTemplate are set.
        /// </summary>
        private static Material _petalMat;

        // Shared meshes for the prefab instances
        private static Mesh _potMesh, _soilMesh;

        // One shared transparent icon in headless mode
        private static Sprite _headlessIcon;

        /// <summary>
        /// Static settings for one piece. ScaleMin, ScaleMax and PetalRate are handed to
        /// SakuraVisuals, and Cost is a delegate, so the config entry is read only when Add runs.
        /// </summary>
        private sealed class Def
        {
            public string Id;
            public float Health, PetalSize, PetalRate, ScaleMin, ScaleMax;
            public bool Bonsai;
            public Func<ConfigEntry<string>> Cost;
            public string IconFile;
            public Func<Sprite> IconFallback;
        }

        /// <summary>
        /// Bark and flower material pair for one piece id, plus SwayBase, the height-derived sway
        /// distance that ApplyWindConfig multiplies by the configured strength.
        /// </summary>
        private sealed class TreeMats
        {
            public Material Bark, Flower;
            public float SwayBase;
        }

        /// <summary>
        /// The order here is the order of registration and of Entries. Only the bonsai sets Bonsai,
        /// which changes its colliders, the tree offset, the pot and soil meshes and the LOD
        /// distances; its id also darkens its flower tint in GetTreeMats.
        /// </summary>
        private static readonly Def[] Defs = new[]
        {
            new Def { Id = "piece_sakura_large", Health = 200f, PetalSize = 0.04f,
                      PetalRate = 0.6f, ScaleMin = 0.9f, ScaleMax = 1.12f,
                      Cost = () => HomesteadPlugin.CostLarge,
                      IconFile = "icon_piece_sakura_large.png", IconFallback = SakuraArt.IconLarge },
            new Def { Id = "piece_sakura_young", Health = 100f, PetalSize = 0.035f,
                      PetalRate = 0.4f, ScaleMin = 0.9f, ScaleMax = 1.15f,
                      Cost = () => HomesteadPlugin.CostYoung,
                      IconFile = "icon_piece_sakura_young.png", IconFallback = SakuraArt.IconYoung },
            new Def { Id = "piece_sakura_weeping", Health = 150f, PetalSize = 0.035f,
                      PetalRate = 0.5f, ScaleMin = 0.92f, ScaleMax = 1.12f,
                      Cost = () => HomesteadPlugin.CostWeeping,
                      IconFile = "icon_piece_sakura_weeping.png", IconFallback = SakuraArt.IconWeeping },
            // Indoor bonsai in a pot: less health, smaller and fewer petals.
            new Def { Id = "piece_sakura_bonsai", Health = 40f, PetalSize = 0.02f,
                      PetalRate = 0.15f, ScaleMin = 0.97f, ScaleMax = 1.06f, Bonsai = true,
                      Cost = () => HomesteadPlugin.CostBonsai,
                      IconFile = "icon_piece_sakura_bonsai.png", IconFallback = SakuraArt.IconBonsai },
            new Def { Id = "piece_sakura_bush", Health = 60f, PetalSize = 0.03f,
                      PetalRate = 0.25f, ScaleMin = 0.9f, ScaleMax = 1.2f,
                      Cost = () => HomesteadPlugin.CostBush,
                      IconFile = "icon_piece_sakura_bush.png", IconFallback = SakuraArt.IconBush },
        };

        /// <summary>
        /// What the later config calls need per piece: the id for logging, the live cost entry, and
        /// the prefab whose Piece they patch.
        /// </summary>
        private sealed class Entry
        {
            public string Id;
            public ConfigEntry<string> Cost;
            public GameObject Prefab;
        }
        /// <summary>
        /// Filled only by Add, after AddPiece; when it is empty, RenderIcons and ApplyCosts return
        /// at once.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();

        // Tree materials per piece id.
        private static readonly Dictionary<string, TreeMats> TreeMatsById =
            new Dictionary<string, TreeMats>();

        // Bark tint for all sakuras; from SakuraBarkTint (R,G,B)
        internal static Color BarkTint = Color.white;

        /// <summary>
        /// Public entry point. The _done guard makes it run once, and exceptions from RegisterAll
        /// are only logged, so a failure leaves whatever pieces were already added.
        /// </summary>
        public static void Register()
        {
            if (_done) return;
            _done = true;
            try
            {
                RegisterAll();
            }
            catch (Exception e)
            {
                HomesteadPlugin.Log.LogError("Sakura registration failed: " + e);
            }
        }

        private static void RegisterAll()
        {
            _layerPiece = Mathf.Max(0, LayerMask.NameToLayer("piece"));
            // A Null graphics device or batch mode both count as headless.
            _headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
                        || Application.isBatchMode;

            // Load gets true only in a graphical run; when it reports false nothing is registered
            // and Entries stays empty.
            if (!SakuraData.Load(!_headless))
            {
                HomesteadPlugin.Log.LogError(
                    "Sakura: no model data - sakura pieces NOT registered");
                return;
            }

            // wood_floor supplies the Custom/Piece base material and, through its Piece and
            // WearNTear, the fallback place effect and the destroyed, hit and switch effects; each
            // of these may be null and is checked where used.
            GameObject floor = PrefabManager.Instance.GetPrefab("wood_floor");
            Piece floorPiece = floor != null ? floor.GetComponent<Piece>() : null;
            WearNTear floorWnt = floor != null ? floor.GetComponent<WearNTear>() : null;

            if (!_headless)
            {
                // Shared materials are built only when renderers will exist.
                MakeSharedMaterials(floor);
            }
            else
            {
                HomesteadPlugin.Log.LogInfo("Sakura: headless (no graphics) - same physics " +
                                            "and seed logic, no renderers / textures / " +
                                            "particles / icons");
            }

            // One Add per Def; Add returns early for a Def without model data, so Entries.Count
            // can end up below Defs.Length.
            foreach (var def in Defs)
            {
                Add(floorPiece, floorWnt, def);
            }

            HomesteadPlugin.Log.LogInfo("Sakura: registered " + Entries.Count +
                                        " pieces in the Cultivator (menu enabled: " +
                                        HomesteadPlugin.SakuraEnabled.Value + ")");
        }

        // --- Shared materials ---------------------------------------------------

        private static void MakeSharedMaterials(GameObject floor)
        {
            // Base material for pot and soil: the 'Custom/Piece' material of wood_floor.
            Material basePiece = FindMaterial(floor, m =>
                m.shader != null && m.shader.name == "Custom/Piece");
            // Without wood_floor or its Custom/Piece material, pot and soil are cloned from a
            // Standard material instead.
            if (basePiece == null)
            {
                HomesteadPlugin.Log.LogWarning("Sakura: no 'Custom/Piece' material on " +
                                               "wood_floor, using Standard");
                basePiece = new Material(Shader.Find("Standard"));
            }

            // Bark and leaf shader sources: from vanilla tree prefabs.
            string[] shaderSources = { "Beech1", "Oak1", "Birch1", "Birch2" };
            // The prefabs are scanned in order, and the leaf source, bark source and particle
            // template each keep their first hit, so a later prefab only fills what the earlier
            // ones lacked; missing prefabs are skipped.
            foreach (string src in shaderSources)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(src);
                if (prefab == null) continue;

                if (_leafSrc == null)
                    _leafSrc = FindMaterial(prefab, m =>
                        m.name.ToLowerInvariant().Contains("leaf")
                        && m.shader != null && m.shader.name.Contains("Vegetation"));
                if (_barkSrc == null)
                    _barkSrc = FindMaterial(prefab, m =>
                        m.name.ToLowerInvariant().Contains("bark")
                        && m.shader != null && m.shader.name.Contains("Vegetation"));

                // Petal template: vanilla leaf_particles
                if (_petalTemplate == null)
                {
                    // Transform.Find with a plain name searches direct children only, and the
                    // child counts only if it has a ParticleSystem.
                    Transform lp = prefab.transform.Find("leaf_particles");
                    if (lp != null && lp.GetComponent<ParticleSystem>() != null)
                        _petalTemplate = lp.gameObject;
                }
            }
            HomesteadPlugin.Log.LogInfo("Sakura: shader sources - leaf: " +
                                        (_leafSrc?.name ?? "none") + ", bark: " +
                                        (_barkSrc?.name ?? "none") + ", particles: " +
                                        (_petalTemplate != null ? "leaf_particles" : "none"));

            // Tint color
            try
            {
                // Expects "R,G,B" with invariant-culture decimals; for example "0.8,0.7,0.65"
                // gives Color(0.8, 0.7, 0.65, 1). Fewer than three parts or a non-number throws
                // into the catch below, extra parts are ignored, and values are not clamped.
                string[] rgb = HomesteadPlugin.SakuraBarkTint.Value.Split(',');
                BarkTint = new Color(
                    float.Parse(rgb[0], CultureInfo.InvariantCulture),
                    float.Parse(rgb[1], CultureInfo.InvariantCulture),
                    float.Parse(rgb[2], CultureInfo.InvariantCulture), 1f);
            }
            catch
            {
                BarkTint = Color.white;
                HomesteadPlugin.Log.LogWarning("Sakura: BarkTint invalid, using 1,1,1");
            }

            // One atlas is built here and shared by every flower material.
            _atlas = SakuraTextures.BlossomAtlas(4.8f);
            // Bark textures are derived from the vanilla bark texture when possible; with no bark
            // source, or when VanillaBark reports failure, both come from the SakuraTextures
            // generators instead.
            if (_barkSrc == null ||
                !SakuraTextures.VanillaBark(_barkSrc.mainTexture, null, 0, 77, out _barkTex, out _barkNormal))
            {
                _barkTex = SakuraTextures.BarkTexture();
                _barkNormal = SakuraTextures.BarkNormal(0.9f);
            }
            // Flat normal texture
            _flatNormal = new Texture2D(4, 4, TextureFormat.RGBA32, false, true) { name = "sakura_flat_n" };
            var flat = new Color[16];
            for (int i = 0; i < 16; i++) flat[i] = new Color(0.5f, 0.5f, 1f, 1f);
            _flatNormal.SetPixels(flat);
            _flatNormal.Apply(false);

            // Pot gets a slight gloss of 0.05, soil none.
            _potMat = CloneSimple(basePiece, SakuraTextures.PotTexture(), "sakura_pot", 0.05f);
            _soilMat = CloneSimple(basePiece, SakuraTextures.SoilTexture(), "sakura_soil", 0f);

            // Petal material: copy of the leaf particle material with the petal texture.
            if (_petalTemplate != null)
            {
                // The template renderer's shared material is copied, so the vanilla material stays
                // unchanged; with no renderer or no material, _petalMat stays null and no petals
                // are built.
                var pr = _petalTemplate.GetComponent<ParticleSystemRenderer>();
                Material petalBase = pr != null ? pr.sharedMaterial : null;
                if (petalBase != null)
                {
                    _petalMat = new Material(petalBase) { name = "sakura_petal" };
                    _petalMat.mainTexture = SakuraArt.PetalTexture()
                        .ToTexture(true, TextureWrapMode.Clamp, FilterMode.Bilinear);
                    Sanitize(_petalMat);
                }
            }
        }

        /// <summary>
        /// Returns the cached pair for an id, or builds it once from the bark and leaf sources.
        /// BuildVisual always passes model 0's height, so every variant of a piece shares one pair.
        /// Example: height 4 gives SwayBase max(0.05, 1.68) = 1.68 and _Height max(0.8, 5) = 5;
        /// height 0.1 gives SwayBase 0.05 and _Height 0.8.
        /// </summary>
        private static TreeMats GetTreeMats(string id, float height)
        {
            if (TreeMatsById.TryGetValue(id, out var tm))
            {
                return tm;
            }

            tm = new TreeMats();

            if (_barkSrc != null)
            {
                // Each piece gets its own bark copy with BarkTint as the main color, so tints and
                // sway values can differ per id.
                tm.Bark = new Material(_barkSrc) { name = "sakura_bark_" + id };
                tm.Bark.mainTexture = _barkTex;
                tm.Bark.color = BarkTint;
                // The bark normal is set only where the shader has _BumpMap, while the _NORMALMAP
                // keyword follows whether a bark normal exists at all.
                if (tm.Bark.HasProperty("_BumpMap"))
                    tm.Bark.SetTexture("_BumpMap", _barkNormal);
                Sanitize(tm.Bark);
                if (_barkNormal != null) tm.Bark.EnableKeyword("_NORMALMAP");
            }

            if (_leafSrc != null)
            {
                // Flowers use the leaf shader with the blossom atlas; the shader's normal map is
                // cleared.
                tm.Flower = new Material(_leafSrc) { name = "sakura_flowers_" + id };
                tm.Flower.mainTexture = _atlas;
                tm.Flower.color = new Color(0.90f, 0.85f, 0.87f, 1f); // muted petal pink
                if (tm.Flower.HasProperty("_BumpMap")) tm.Flower.SetTexture("_BumpMap", null);
                tm.Flower.DisableKeyword("_NORMALMAP");
                // With a _Cutoff property, atlas texels whose alpha is below 0.42 are discarded by
                // the alpha test.
                if (tm.Flower.HasProperty("_Cutoff"))
                    tm.Flower.SetFloat("_Cutoff", 0.42f);
                if (tm.Flower.HasProperty("_TwoSidedNormals"))
                    tm.Flower.SetFloat("_TwoSidedNormals", 0f);

                Sanitize(tm.Flower);
                tm.Flower.DisableKeyword("_NORMALMAP"); // no normal map: no rim lighting on the petals
            }

            // Among the Defs only piece_sakura_bonsai ends with "bonsai"; its darker tint
            // overrides the pink set above.
            if (id.EndsWith("bonsai") && tm.Flower != null)
            {
                tm.Flower.color = new Color(0.66f, 0.61f, 0.63f, 1f);
            }

            // Sway distance grows with tree height but never drops below 0.05.
            tm.SwayBase = Mathf.Max(0.05f, 0.42f * height);
            foreach (var mat in new[] { tm.Bark, tm.Flower })
            {
                if (mat == null) continue;
                if (mat.HasProperty("_Height"))
                    mat.SetFloat("_Height", Mathf.Max(0.8f, height * 1.25f));
                if (mat.HasProperty("_SwaySpeed"))
                    mat.SetFloat("_SwaySpeed", 14f);
            }

            // Cached before ApplyWindConfig runs, so the new pair gets its _SwayDistance at once;
            // ApplyWindConfig rewrites every cached pair on each call.
            TreeMatsById[id] = tm;
            ApplyWindConfig();
            return tm;
        }

        // --- Wind control -------------------------------------------------------

        /// <summary>_SwayDistance on the vegetation shader = SwayBase times the
        /// configured sway strength (0 when sway is off). Public so it can be
        /// reapplied on config change.</summary>
        public static void ApplyWindConfig()
        {
            // Example: SwayBase 1.68 and strength 0.5 give _SwayDistance 0.84; with sway off,
            // every material gets 0. Because these are the shared materials, every renderer using
            // them picks up the change.
            float strength = HomesteadPlugin.SakuraSway.Value ? HomesteadPlugin.SakuraSwayStrength.Value : 0f;
            foreach (var tm in TreeMatsById.Values)
            {
                foreach (var m in new[] { tm.Bark, tm.Flower })
                {
                    if (m != null && m.HasProperty("_SwayDistance"))
                        m.SetFloat("_SwayDistance", tm.SwayBase * strength);
                }
            }
        }

        // --- Icons --------------------------------------------------------

        /// <summary>Menu icon: a shared transparent sprite in headless mode,
        /// otherwise the embedded PNG or the drawn fallback.</summary>
        private static Sprite Icon(string file, Func<Sprite> fallback)
        {
            // Graphical runs load the PNG or the drawn fallback; headless runs create one 2x2
            // sprite and return it for every piece.
            if (!_headless) return LoadIcon(file, fallback);
            if (_headlessIcon == null)
            {
                _headlessIcon = Sprite.Create(new Texture2D(2, 2, TextureFormat.RGBA32, false),
                    new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f));
            }
            return _headlessIcon;
        }

        /// <summary>Graphical run only: real PNG icon or rendered fallback.</summary>
        private static Sprite LoadIcon(string file, Func<Sprite> fallback)
        {
            // Each manifest resource whose name ends with file (case-insensitive) is tried in
            // turn; the first one that decodes becomes the sprite.
            try
            {
                var asm = typeof(SakuraPieces).Assembly;
                foreach (string res in asm.GetManifestResourceNames())
                {
                    if (!res.EndsWith(file, StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream stream = asm.GetManifestResourceStream(res))
                    {
                        // Reads until the buffer is full or the stream reports no more bytes; a
                        // short read leaves the rest of the buffer zero.
                        byte[] data = new byte[stream.Length];
                        int got = 0;
                        while (got < data.Length)
                        {
                            int n = stream.Read(data, got, data.Length - got);
                            if (n <= 0) break;
                            got += n;
                        }
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // The ImageConversion.LoadImage(Texture2D, byte[]) overload is looked up
                        // by reflection and invoked; a missing method or a false result falls
                        // through to the warning.
                        var m = typeof(ImageConversion).GetMethod("LoadImage",
                            new[] { typeof(Texture2D), typeof(byte[]) });
                        // On success LoadImage has resized the texture to the image, and the
                        // sprite covers all of it with a centred pivot at 100 pixels per unit.
                        if (m != null && (bool)m.Invoke(null, new object[] { tex, data }))
                            return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                                 new Vector2(0.5f, 0.5f), 100f);
                        HomesteadPlugin.Log.LogWarning("Sakura icon " + file + ": LoadImage "
                            + (m == null ? "overload not found" : "returned false")
                            + " - drawn fallback");
                    }
                }
            }
            catch (Exception e)
            {
                HomesteadPlugin.Log.LogWarning("Sakura icon " + file + ": " + e.Message);
            }
            // Reached when no resource matched, every decode failed, or an exception occurred.
            return fallback();
        }

        // --- Helpers ------------------------------------------------------

        /// <summary>First material matching the predicate among the shared materials
        /// of a prefab.</summary>
        private static Material FindMaterial(GameObject go, Func<Material, bool> match)
        {
            // Walks every renderer including inactive ones and returns the first non-null shared
            // material the predicate accepts, in renderer and slot order; a null object or no
            // match gives null.
            if (go == null) return null;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                {
                    if (m != null && match(m)) return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Parented without keeping world position, so pos is relative to parent; the layer is set
        /// at creation.
        /// </summary>
        private static GameObject Child(Transform parent, string name, Vector3 pos, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            return go;
        }

        // --- Per-piece assembly ----------------------------------------------

        private static void Add(Piece floorPiece, WearNTear floorWnt, Def def)
        {
            // Model 0 is required; missing later variants fall back to model 0 in Assemble.
            ModelData[] md = SakuraData.Get(def.Id);
            if (md == null || md[0] == null)
            { HomesteadPlugin.Log.LogError("Sakura: no data for " + def.Id); return; }

            ConfigEntry<string> cost = def.Cost();
            string name = def.Id;
            // StripPrimitive then removes any renderer, mesh filter and collider on this root, so
            // only the children built by Assemble are visible and solid.
            GameObject root = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            root.layer = _layerPiece;
            StripPrimitive(root);

            // Persistent, not distant
            ZNetView znv = root.GetComponent<ZNetView>();
            // The network view is marked persistent and not distant.
            if (znv != null)
            {
                znv.m_persistent = true;
                znv.m_distant = false;
            }

            Assemble(root, def, md);

            // Wood material, burnable, no fragments; the flags turn off giving support and roof
            // and support wear for these pieces.
            WearNTear wnt = root.AddComponent<WearNTear>();
            wnt.m_health = def.Health;
            wnt.m_materialType = WearNTear.MaterialType.Wood;
            wnt.m_supports = false;
            wnt.m_noRoofWear = true;
            wnt.m_noSupportWear = true;
            wnt.m_autoCreateFragments = false;
            wnt.m_burnable = true;
            // Destroyed, hit and switch effects are shared by reference with wood_floor when it
            // was found.
            if (floorWnt != null)
            {
                wnt.m_destroyedEffect = floorWnt.m_destroyedEffect;
                wnt.m_hitEffect = floorWnt.m_hitEffect;
                wnt.m_switchEffect = floorWnt.m_switchEffect;
            }

            Piece piece = root.AddComponent<Piece>();
            // The place effect comes from Beech_Sapling, else from wood_floor, else stays unset.
            GameObject saplingPrefab = PrefabManager.Instance.GetPrefab("Beech_Sapling");
            Piece saplingPiece = saplingPrefab != null ? saplingPrefab.GetComponent<Piece>() : null;
            if (saplingPiece != null)
                piece.m_placeEffect = saplingPiece.m_placeEffect;
            else if (floorPiece != null)
                piece.m_placeEffect = floorPiece.m_placeEffect;
            List<RequirementConfig> rc = new List<RequirementConfig>();
            // If parsing the configured cost returns null, the entry's default value is parsed
            // instead. Each item and amount becomes a requirement with no per-level amount and
            // recover set to true.
            foreach (var kv in RecipeUtil.Parse(cost.Value, name)
                               ?? RecipeUtil.Parse((string)cost.DefaultValue, name))
                rc.Add(new RequirementConfig(kv.Key, kv.Value, 0, true));
            // Ground-only placement: trees can no longer end up hanging in the air.
            piece.m_groundOnly = true;
            // Together with m_groundOnly, placement stays on the ground.
            piece.m_clipGround = true;

            // Name and description are "$" localization tokens; the piece goes into the Cultivator
            // table, Misc category, with no crafting station. Enabled is read once, here, from
            // SakuraEnabled, and this icon may later be replaced by RenderIcons.
            var pc = new PieceConfig
            {
                Name = "$" + name,
                Description = "$" + name + "_desc",
                PieceTable = PieceTables.Cultivator,
                Category = PieceCategories.Misc,
                CraftingStation = "",
                Icon = Icon(def.IconFile, def.IconFallback),
                Enabled = HomesteadPlugin.SakuraEnabled.Value,
                AllowedInDungeons = false,
                Requirements = rc.ToArray(),
            };
            PieceManager.Instance.AddPiece(new CustomPiece(root, false, pc));
            // Recorded only after AddPiece, so Entries holds just the pieces actually handed to
            // PieceManager.
            Entries.Add(new Entry { Id = name, Cost = cost, Prefab = root });
        }

        /// <summary>Removes the renderers, mesh filters and colliders on the
        /// prefab root; Assemble builds the real parts below it.</summary>
        private static void StripPrimitive(GameObject go)
        {
            // DestroyImmediate removes the components right away instead of at frame end, while
            // the prefab is still being set up.
            foreach (Renderer r in go.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(r);
            foreach (MeshFilter m in go.GetComponents<MeshFilter>())
                UnityEngine.Object.DestroyImmediate(m);
            foreach (Collider c in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
        }

        // ==================================================================
        // Assembly:
        //   * one child per level, only the first active;
        //   * each with colliders, visual (graphical run) and petal particles;
        //   * SakuraVisuals component switches variants + petal particles.
        // ==================================================================

        private static void Assemble(GameObject root, Def def, ModelData[] models)
        {
            // SakuraVisuals receives arrays indexed by variant; a petals entry stays null in
            // headless runs or without a petal template.
            var visuals = root.AddComponent<SakuraVisuals>();

            GameObject[] variants = new GameObject[SakuraData.VariantCount];
            ParticleSystem[] petals = new ParticleSystem[SakuraData.VariantCount];

            // Low quality: only the coarse mesh.
            bool lowQuality = !HomesteadPlugin.SakuraCards.Value;
            for (int i = 0; i < variants.Length; i++)
            {
                // A missing variant model falls back to model 0, so every level child exists.
                ModelData md = models[i] ?? models[0];

                // Level child at the root origin
                GameObject vr = Child(root.transform, "V" + i, Vector3.zero, _layerPiece);
                // Only V0 is active in the prefab; SakuraVisuals switches levels later.
                vr.SetActive(i == 0);

                BuildColliders(vr, md, def.Bonsai);

                if (!_headless)
                {
                    BuildVisual(vr, def, md, models[0], lowQuality);
                    // The emitter sits at PetalY, raised 0.2 for the bonsai to follow its raised
                    // tree root. The box spans 80% of the crown radius in x and z with a floor of
                    // 0.3 and is 0.3 high; CrownRadius 2 gives 1.6, and 0.25 gives 0.3.
                    petals[i] = MakePetals(vr.transform,
                        new Vector3(0f, md.PetalY + (def.Bonsai ? 0.2f : 0f), 0f),
                        new Vector3(Mathf.Max(0.3f, md.CrownRadius * 0.8f), 0.3f,
                                    Mathf.Max(0.3f, md.CrownRadius * 0.8f)),
                        def.PetalSize);
                }

                variants[i] = vr;
            }

            visuals.Variants = variants;
            visuals.PetalSystems = petals;
            visuals.ScaleMin = def.ScaleMin;
            visuals.ScaleMax = def.ScaleMax;
            visuals.PetalRate = def.PetalRate;
        }

        /// <summary>Colliders of one level: a physical collider on the piece
        /// layer (box for the bonsai pot, upright trunk capsule otherwise) and
        /// a hover sphere in the crown on the piece_nonsolid layer.</summary>
        private static void BuildColliders(GameObject vr, ModelData md, bool bonsai)
        {
            // Physical parts go on the piece layer; the hover sphere goes on piece_nonsolid, or
            // layer 0 if that name is unknown.
            GameObject phys = Child(vr.transform, "Colliders", Vector3.zero, _layerPiece);
            GameObject hov = Child(vr.transform, "CrownHover", Vector3.zero,
                                   Mathf.Max(0, LayerMask.NameToLayer("piece_nonsolid")));

            if (bonsai)
            {
                BoxCollider blk = phys.AddComponent<BoxCollider>();
                // The pot box is 0.82 x 0.34 x 0.58 and centred at half its height, so its bottom
                // rests at y = 0.
                blk.size = new Vector3(0.82f, 0.34f, 0.58f);
                blk.center = new Vector3(0f, 0.17f, 0f);

                SphereCollider sp = hov.AddComponent<SphereCollider>();
                sp.radius = 0.34f;
                sp.center = new Vector3(0f, 0.65f, 0f); // crown foliage interior
            }
            else
            {
                // Trunk height is clamped to 0.8..3.2, so a 5 m trunk gets a 3.2 m capsule centred
                // at 1.6 with its base at the origin. Direction 1 is the Y axis.
                float th = Mathf.Clamp(md.TrunkHeight, 0.8f, 3.2f);
                CapsuleCollider capsule = phys.AddComponent<CapsuleCollider>();
                capsule.direction = 1;
                capsule.radius = Mathf.Clamp(md.TrunkRadius, 0.08f, 0.6f);
                capsule.height = th;
                capsule.center = new Vector3(0f, th * 0.5f, 0f);

                SphereCollider sp = hov.AddComponent<SphereCollider>();
                // The hover sphere radius is at least 0.4, centred at the model's crown height.
                sp.radius = Mathf.Max(0.4f, md.HoverRadius);
                sp.center = new Vector3(0f, md.CrownCenterY, 0f);
            }
        }

        /// <summary>One mesh from one or more parts (own submeshes).
        /// Tangents are required by the vegetation shader.</summary>
        private static Mesh MakeMesh(string name, params MeshPart[] parts)
        {
            // Concatenates the parts' vertices and shifts each part's triangle indices by its
            // vertex offset, giving one submesh per part so submesh i uses material slot i.
            // Example: a 1000-vertex bark plus a 500-vertex flower part give 1500 vertices, with
            // flower indices raised by 1000.
            int total = 0;
            foreach (var p in parts) total += p.VertexCount;
            var vs = new Vector3[total];
            var ns = new Vector3[total];
            var us = new Vector2[total];
            var m = new Mesh { name = name };
            // 16-bit indices cannot address more than 65535 vertices, so large totals switch to
            // 32-bit.
            if (total > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            int off = 0;
            var subs = new List<int[]>();
            foreach (var p in parts)
            {
                Array.Copy(p.V, 0, vs, off, p.VertexCount);
                Array.Copy(p.N, 0, ns, off, p.VertexCount);
                Array.Copy(p.UV, 0, us, off, p.VertexCount);
                var t = new int[p.T.Length];
                for (int i = 0; i < t.Length; i++) t[i] = p.T[i] + off;
                subs.Add(t);
                off += p.VertexCount;
            }
            m.vertices = vs;
            m.normals = ns;
            m.uv = us;
            m.subMeshCount = parts.Length;
            for (int i = 0; i < subs.Count; i++) m.SetTriangles(subs[i], i);
            m.RecalculateBounds();
            // Tangents are computed after normals and UVs are set, since they are built from both.
            m.RecalculateTangents();
            // UploadMeshData(false) keeps the CPU copy of the mesh readable.
            m.UploadMeshData(false);
            return m;
        }

        /// <summary>
        /// First part with the given kind and LOD, or null. The callers use kind 0 for bark, 1 for
        /// flowers, 2 for pot and 3 for soil.
        /// </summary>
        private static MeshPart Find(ModelData md, byte kind, int lod)
        {
            foreach (var p in md.Parts)
                if (p.Kind == kind && p.Lod == lod) return p;
            return null;
        }

        private static void BuildVisual(GameObject vr, Def def, ModelData md, ModelData first, bool lowQuality)
        {
            // Materials come from the cache keyed by piece id, using model 0's height for every
            // variant.
            TreeMats tm = GetTreeMats(def.Id, first.Height);

            // Root for the tree meshes; the bonsai tree sits 0.2 m up, on top of the pot.
            GameObject treeRoot = def.Bonsai
                ? Child(vr.transform, "Tree", new Vector3(0f, 0.2f, 0f), _layerPiece)
                : vr;

            var visibleList = new List<Renderer[]>();

            // Full quality shows LOD 0 down to 10% screen height, then LOD 1 down to 3%, and is
            // culled below that; the bonsai uses 12% and 4%. Distances are indexed by built level,
            // so a skipped LOD 0 hands its threshold to the LOD 1 mesh.
            int[] lodIx = lowQuality ? new[] { 1 } : new[] { 0, 1 };
            float[] dists = lowQuality ? new[] { 0.03f } : new[] { 0.1f, 0.03f };
            if (def.Bonsai) dists = lowQuality ? new[] { 0.04f } : new[] { 0.12f, 0.04f };

            for (int k = 0; k < lodIx.Length; k++)
            {
                MeshPart bark = Find(md, 0, lodIx[k]);
                MeshPart flow = Find(md, 1, lodIx[k]);
                // A level without a bark part is skipped entirely, even when flowers exist.
                if (bark == null) continue;

                GameObject lod = Child(treeRoot.transform, "Lod" + k, Vector3.zero, _layerPiece);
                var mats = new List<Material>();
                var parts = new List<MeshPart> { bark };
                mats.Add(tm.Bark);
                if (flow != null) { parts.Add(flow); mats.Add(tm.Flower); }

                var mf = lod.AddComponent<MeshFilter>();
                mf.sharedMesh = MakeMesh(md.Id + "_v" + md.Variant + "_lod" + lodIx[k],
                                         parts.ToArray());
                var mr = lod.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats.ToArray();
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
                // Each LOD level holds exactly one renderer.
                visibleList.Add(new[] { (Renderer)mr });
            }
            if (visibleList.Count > 0)
            {
                // The LOD group sits on treeRoot: the "Tree" child for the bonsai, otherwise the
                // level object itself.
                var group = treeRoot.AddComponent<LODGroup>();
                var arr = new LOD[visibleList.Count];
                for (int i = 0; i < arr.Length; i++)
                    arr[i] = new LOD(dists[i], visibleList[i]);
                group.SetLODs(arr);
                group.fadeMode = LODFadeMode.CrossFade;
                group.animateCrossFading = true;
                // Bounds into the LODGroup (not on the child renderers)
                group.RecalculateBounds();
            }

            if (def.Bonsai)
            {
                // Pot and soil come from model 0's LOD 0 only. Each mesh is built once and shared
                // by every bonsai level, and it is attached to the level object, so it is neither
                // raised by 0.2 nor part of the LOD group.
                MeshPart pot = Find(first, 2, 0);
                MeshPart soil = Find(first, 3, 0);
                if (pot != null)
                {
                    if (_potMesh == null) _potMesh = MakeMesh("sakura_pot", pot);
                    AddStatic(vr, "Pot", _potMesh, _potMat);
                }
                if (soil != null)
                {
                    if (_soilMesh == null) _soilMesh = MakeMesh("sakura_soil", soil);
                    AddStatic(vr, "Soil", _soilMesh, _soilMat);
                }
            }
        }

        /// <summary>
        /// Adds a child with a shared mesh and material, casting and receiving shadows.
        /// </summary>
        private static void AddStatic(GameObject vr, string name, Mesh mesh, Material mat)
        {
            GameObject go = Child(vr.transform, name, Vector3.zero, _layerPiece);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            mr.receiveShadows = true;
        }

        // --- Icons, config ----------------------------------------------------

        /// <summary>Icons in the same style as all custom pieces: render the
        /// isometric view of the built prefab via RenderManager. The PNG or
        /// drawn icons stay as the rendering-failure fallback only.
        /// Graphical run only.</summary>
        public static void RenderIcons()
        {
            // Renders each registered prefab at 128x128 from the isometric angle, without the
            // render cache. A null result or an exception leaves the icon set at registration in
            // place, and one failing piece does not stop the others.
            if (_headless) return; // no graphics, no rendering
            if (Entries.Count == 0) return; // registration did not produce anything
            foreach (Entry e in Entries)
            {
                try
                {
                    var req = new RenderManager.RenderRequest(e.Prefab)
                    {
                        Width = 128,
                        Height = 128,
                        Rotation = RenderManager.IsometricRotation,
                        FieldOfView = 0.5f,
                        ParticleSimulationTime = -1f,
                        UseCache = false,
                    };
                    Sprite icon = RenderManager.Instance.Render(req);
                    // The rendered sprite goes straight onto the prefab's Piece.
                    var piece = e.Prefab != null ? e.Prefab.GetComponent<Piece>() : null;
                    if (piece != null && icon != null)
                    {
                        piece.m_icon = icon;
                        HomesteadPlugin.Log.LogInfo("Sakura: icon rendered from prefab " + e.Id);
                    }
                    else
                    {
                        HomesteadPlugin.Log.LogWarning("Sakura: icon render returned nothing for "
                            + e.Id + " (fallback PNG stays)");
                    }
                }
                catch (Exception ex)
                {
                    HomesteadPlugin.Log.LogWarning("Sakura: icon render failed for " + e.Id
                        + ": " + ex.Message);
                }
            }
        }

        /// <summary>Config change: applies the new costs to the registered
        /// piece prefabs once the ObjectDB is loaded.</summary>
        public static void ApplyCosts()
        {
            // Returns early when nothing is registered or the ObjectDB has no items yet. A null
            // result from RecipeUtil.Build keeps the previous requirements; unlike Add, there is
            // no fallback to the default cost.
            if (Entries.Count == 0 || ObjectDB.instance == null
                || ObjectDB.instance.m_items.Count == 0) return;
            foreach (Entry e in Entries)
            {
                Piece piece = e.Prefab != null ? e.Prefab.GetComponent<Piece>() : null;
                if (piece == null) continue;
                Piece.Requirement[] req = RecipeUtil.Build(e.Cost.Value, e.Id);
                if (req != null) piece.m_resources = req;
            }
        }

        // --- Shader sanitation for pieces ------------------------------------

        /// <summary>Forest shader copies carry emission/detail setups that glow in
        /// pieces; all textures and intensities of the known setups off.</summary>
        private static void Sanitize(Material m)
        {
            // Clears emission, moss, metal, parallax, occlusion and detail textures, blacks out
            // emission colors and zeroes moss and metal floats. Only properties the shader has are
            // touched, while the three keywords are disabled in every case.
            foreach (var prop in new[] { "_EmissiveTex", "_EmissionMap", "_MossTex",
                                         "_MetalTex", "_MetallicGlossMap", "_ParallaxMap",
                                         "_OcclusionMap", "_DetailMask", "_DetailAlbedoMap",
                                         "_DetailNormalMap" })
            {
                if (m.HasProperty(prop)) m.SetTexture(prop, null);
            }
            foreach (var col in new[] { "_EmissionColor", "_EmisColor" })
            {
                if (m.HasProperty(col)) m.SetColor(col, Color.black);
            }
            foreach (var f in new[] { "_MossAlpha", "_MossBlend", "_USEMETALMAP", "_Metallic" })
            {
                if (m.HasProperty(f)) m.SetFloat(f, 0f);
            }
            m.DisableKeyword("_EMISSION");
            m.DisableKeyword("_METALLICGLOSSMAP");
            m.DisableKeyword("_PARALLAXMAP");
        }

        /// <summary>Clone of a base material with replaced texture and explicit values
        /// (no normal map, noise or ripple from the base material).</summary>
        private static Material CloneSimple(Material baseMat, Texture2D tex,
                                             string name, float gloss)
        {
            // Copies the base, sets the texture with a white color, removes the normal map, sets
            // gloss and smoothness to the given value, zeroes noise and ripple, then sanitizes.
            var m = new Material(baseMat) { name = name };
            m.mainTexture = tex;
            m.color = Color.white;
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            m.DisableKeyword("_NORMALMAP");
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", gloss);
            if (m.HasProperty("_ValueNoise")) m.SetFloat("_ValueNoise", 0f);
            if (m.HasProperty("_ValueNoiseVertex")) m.SetFloat("_ValueNoiseVertex", 0f);
            if (m.HasProperty("_RippleDistance")) m.SetFloat("_RippleDistance", 0f);
            m.DisableKeyword("_VALUENOISEVERTEX_ON");
            Sanitize(m);
            return m;
        }

        // --- Petals ----------------------------------------------------

        private static ParticleSystem MakePetals(Transform parent, Vector3 localPos,
                                                 Vector3 box, float size)
        {
            // Returns null without a template or petal material; Assemble stores that null for the
            // level.
            if (_petalTemplate == null || _petalMat == null) return null;
            // Instantiated under the level and reset to a local identity transform, then made
            // active whatever the template's state was.
            GameObject go = UnityEngine.Object.Instantiate(_petalTemplate, parent);
            go.name = "Petals";
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            go.SetActive(true);

            // All petal objects on the 'effect' layer.
            foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
                tr.gameObject.layer = Mathf.Max(0, LayerMask.NameToLayer("effect"));

            // Stop and clear the cloned system before reconfiguring it.
            var ps = go.GetComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            // Play-on-awake is off, so nothing in this setup starts the emission.
            main.playOnAwake = false;
            main.duration = 5f;
            // Petals live 8 to 13 s at 1.5 per second with a cap of 6, so the cap is reached after
            // about 4 s; after that new petals appear only as old ones expire.
            main.startLifetime = new ParticleSystem.MinMaxCurve(8f, 13f);
            main.startSpeed = 0f;
            // Size ranges from size to 1.6 x size; the large tree's 0.04 gives 0.04 to 0.064.
            main.startSize = new ParticleSystem.MinMaxCurve(size, size * 1.6f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.283f);
            // World simulation space keeps emitted petals in place when the tree object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 6;
            main.scalingMode = ParticleSystemScalingMode.Shape; // particles do NOT grow with the tree scale
            main.gravityModifier = 0.05f;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.88f, 0.9f, 1f), new Color(0.97f, 0.72f, 0.8f, 1f));

            var em = ps.emission;
            em.rateOverTime = 1.5f; // only a few petals at a time

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = box;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // In world space petals drift toward +x, slightly either way in z, and fall at 0.12 to
            // 0.35 m/s plus a weak gravity of 0.05.
            vel.x = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.35f, -0.12f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.3f);

            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.35f;
            noise.scrollSpeed = 0.3f;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in over the first 12% of a petal's lifetime and fades out over the last
            // 25%, so petals neither pop in nor pop out.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                        new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            // Turn off the template's collision, sub emitters, lights and trails.
            var coll = ps.collision;
            coll.enabled = false;
            var sub = ps.subEmitters;
            sub.enabled = false;
            var lights = ps.lights;
            lights.enabled = false;
            var trails = ps.trails;
            trails.enabled = false;

            var r = go.GetComponent<ParticleSystemRenderer>();
            // All petals use the shared petal material and neither cast nor receive shadows.
            r.sharedMaterial = _petalMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            return ps;
        }

    }
}
