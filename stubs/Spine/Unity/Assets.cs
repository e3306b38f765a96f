// Spine stand-in: the atlas and skeleton data assets. Their state is in serialized fields (set by
// CreateRuntimeInstance or loaded from a .asset file); atlas and skeleton data are read lazily from them.
using System;
using System.IO;
using UnityEngine;

namespace Spine.Unity {
    public abstract class AtlasAssetBase : ScriptableObject {
        public abstract Material PrimaryMaterial { get; }
        public abstract void Clear();
        public abstract Atlas GetAtlas();
    }

    public class SpineAtlasAsset : AtlasAssetBase {
        public TextAsset atlasFile;
        public Material[] materials = new Material[0];
        [NonSerialized] Atlas atlas;

        public override Material PrimaryMaterial => materials != null && materials.Length > 0 ? materials[0] : null;

        /// <summary>One material per atlas page, copied from materialPropertySource with the texture whose name is
        /// the page's file name without extension; throws ArgumentException when a page has no texture.</summary>
        public static SpineAtlasAsset CreateRuntimeInstance(TextAsset atlasText, Texture2D[] textures, Material materialPropertySource, bool initialize) {
            if (atlasText == null) throw new ArgumentNullException(nameof(atlasText));
            var pages = new Atlas(new StringReader(atlasText.text), "", null).pages;
            var mats = new Material[pages.Count];
            for (int i = 0; i < pages.Count; i++) {
                string name = Path.GetFileNameWithoutExtension(pages[i].name);
                Texture2D tex = Array.Find(textures ?? new Texture2D[0], t => t != null && t.name == name);
                if (tex == null) throw new ArgumentException("Texture not found for atlas page: " + pages[i].name, nameof(textures));
                mats[i] = new Material(materialPropertySource) { mainTexture = tex, name = name };
            }
            var asset = CreateInstance<SpineAtlasAsset>();
            asset.atlasFile = atlasText;
            asset.materials = mats;
            if (initialize) asset.GetAtlas();
            return asset;
        }

        public override void Clear() => atlas = null;

        /// <summary>Null without an atlas file, materials or pages.</summary>
        public override Atlas GetAtlas() {
            if (atlas != null) return atlas;
            if (atlasFile == null || materials == null || materials.Length == 0) return null;
            var read = new Atlas(new StringReader(atlasFile.text), "", new MaterialsTextureLoader(materials));
            if (read.pages.Count == 0) return null;
            return atlas = read;
        }

        /// <summary>Gives each page the material whose texture has the page's name (else the one at its index).</summary>
        class MaterialsTextureLoader : TextureLoader {
            readonly Material[] materials;
            int index;
            public MaterialsTextureLoader(Material[] materials) { this.materials = materials; }
            public void Load(AtlasPage page, string path) {
                string name = Path.GetFileNameWithoutExtension(path);
                Material m = Array.Find(materials, x => x != null && x.mainTexture != null && x.mainTexture.name == name);
                if (m == null && index < materials.Length) m = materials[index];
                index++;
                page.rendererObject = m;
                if (m != null && m.mainTexture != null && page.width == 0) { page.width = m.mainTexture.width; page.height = m.mainTexture.height; }
            }
            public void Unload(object texture) { }
        }
    }

    public class SkeletonDataAsset : ScriptableObject {
        public AtlasAssetBase[] atlasAssets = new AtlasAssetBase[0];
        public float scale = 0.01f;
        public TextAsset skeletonJSON;
        [NonSerialized] SkeletonData skeletonData;

        public static SkeletonDataAsset CreateRuntimeInstance(TextAsset skeletonDataFile, AtlasAssetBase atlasAsset, bool initialize, float scale = 0.01f) {
            var asset = CreateInstance<SkeletonDataAsset>();
            asset.skeletonJSON = skeletonDataFile;
            asset.atlasAssets = new[] { atlasAsset };
            asset.scale = scale;
            if (initialize) asset.GetSkeletonData(true);
            return asset;
        }

        public void Clear() => skeletonData = null;

        /// <summary>Reads the JSON once and keeps it; null (logged unless quiet) when it cannot be read.</summary>
        public SkeletonData GetSkeletonData(bool quiet) {
            if (skeletonData != null) return skeletonData;
            if (skeletonJSON == null) {
                if (!quiet) Debug.LogError("Skeleton JSON file not set for SkeletonData asset: " + name);
                return null;
            }
            try {
                SkeletonData data = SkeletonJson.Read(skeletonJSON.text, scale);
                data.Name = skeletonJSON.name;
                return skeletonData = data;
            } catch (Exception ex) {
                if (!quiet) Debug.LogError("Error reading skeleton JSON file for SkeletonData asset: " + name + "\n" + ex.Message);
                return null;
            }
        }
    }
}
