/*
 * Spell icon textures are loaded from image files in an art/spells folder beside the executing
 * assembly and cached by stem name. Named does the disk lookup and records both loaded textures
 * and failed stems, so a given stem is read from disk once unless its cached texture later becomes
 * null. StatusNamed wraps that same texture in a centered Sprite and keeps its own cache for
 * status-effect use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Norns
{
    public static class SpellIcons
    {
        private static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> StatusCache = new Dictionary<string, Sprite>();
        private static readonly HashSet<string> Missing = new HashSet<string>();
        /// <summary>
        /// Tried in this order, and the first file that exists and decodes wins, so icon.png
        /// shadows icon.jpg.
        /// </summary>
        private static readonly string[] Extensions = new[] { ".png", ".jpg", ".jpeg" };

        public static Texture2D For(Spell spell)
        {
            return spell == null ? null : Named(spell.Icon);
        }

        public static Texture2D Named(string stem)
        {
            if (string.IsNullOrEmpty(stem))
                return null;
            Texture2D cached;
            // The null check also catches a texture Unity has destroyed, which falls through and
            // is loaded again.
            if (Cache.TryGetValue(stem, out cached) && cached != null)
                return cached;
            // Stems that failed before return null at once, because nothing in this class removes
            // entries from Missing.
            if (Missing.Contains(stem))
                return null;

            try
            {
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir))
                    return null;
                // Le icone sono file immagine nella cartella art/spells accanto alla dll.
                string folder = Path.Combine(dir, "art", "spells");
                foreach (var ext in Extensions)
                {
                    string p = Path.Combine(folder, stem + ext);
                    if (!File.Exists(p))
                        continue;
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ClassArt.TryLoadImage(tex, File.ReadAllBytes(p)))
                    {
                        // A file that fails to decode has its texture destroyed, and the next
                        // extension is tried instead of giving up.
                        UnityEngine.Object.Destroy(tex);
                        continue;
                    }
                    tex.wrapMode = TextureWrapMode.Clamp;
                    tex.filterMode = FilterMode.Bilinear;
                    // HideAndDontSave keeps the texture out of the hierarchy and out of scene
                    // saves and unloads, so the cache entry stays valid.
                    tex.hideFlags = HideFlags.HideAndDontSave;
                    Cache[stem] = tex;
                    Plugin.Log.LogInfo("Icona abilita caricata: " + p);
                    return tex;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Icona '" + stem + "' non caricata: " + ex.Message);
            }
            // Reached both when no extension matched and after an exception, so either case is
            // remembered as missing.
            Missing.Add(stem);
            return null;
        }

        public static Sprite StatusFor(Spell spell)
        {
            return spell == null ? null : StatusNamed(spell.Icon);
        }

        public static Sprite StatusNamed(string stem)
        {
            if (string.IsNullOrEmpty(stem))
                return null;

            Sprite cached;
            if (StatusCache.TryGetValue(stem, out cached) && cached != null)
                return cached;

            // Usa la stessa texture cacheata delle icone pannello: l'effetto di stato non crea
            // una seconda texture.
            var texture = Named(stem);
            if (texture == null)
                return null;

            // The rect covers the whole texture, the pivot is its center and the scale is 100
            // pixels per unit, so a 64x64 icon becomes a 0.64-unit sprite.
            var sprite = Sprite.Create(
                texture,
                new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f),
                100f);
            sprite.name = "norns_status_" + stem;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            StatusCache[stem] = sprite;
            return sprite;
        }
    }
}
