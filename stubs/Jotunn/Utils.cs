// Replacement for the Jotunn modding library: asset loading helpers and the network compatibility attribute.
using System;
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        // Jotunn compares mod versions between client and server; the host runs a single peer.
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundle(string bundlePath) => AssetBundle.LoadFromFile(bundlePath);

        // Null when the file is absent. The stand-in engine decodes no images, so a present file
        // gives a sprite over a blank texture named after the file.
        public static Sprite LoadSpriteFromFile(string spritePath)
        {
            if (!File.Exists(spritePath)) return null;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileNameWithoutExtension(spritePath) };
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
