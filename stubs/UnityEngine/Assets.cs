// Stand-in for the Unity engine: textures with a real pixel buffer, sprites, curves and asset bundles.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public partial class Texture2D : Texture
    {
        private Color[] _pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color[width * height];
        }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4) { name = "UnityWhite" }; _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return _white;
            }
        }

        // Coordinates wrap or clamp as wrapMode says; (0, 0) is the bottom-left pixel.
        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp) { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            else { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            return y * width + x;
        }
        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        /// <summary>
        /// Both Apply overloads do nothing: GetPixel and GetPixels read the buffer directly, while
        /// Unity needs Apply to upload the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// pivot and pixelsPerUnit are ignored and the sprite takes the texture's name, while Unity
        /// uses them for the sprite's pivot and world size.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, name = texture != null ? texture.name : "" };
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public partial class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    // There is no bundle format here: an absent file gives null, as in Unity; a present file gives an empty bundle.
    public partial class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => new string[0];
        public void Unload(bool unloadAllLoadedObjects) => destroyed = true;
    }
}
