// Stand-in for the game (Valheim): world state (biomes, global keys, pause, player profile), the HUD and message
// output, the camera, effects and the localization table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private const float ZoneSize = 64f;
    private static readonly Dictionary<(int, int), Biome> s_zoneBiomes = new Dictionary<(int, int), Biome>();

    private static (int, int) Zone(Vector3 point) =>
        (Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    // The biome of the 64 m zone around point: Meadows unless the host set another there.
    public static Biome FindBiome(Vector3 point) => s_zoneBiomes.TryGetValue(Zone(point), out Biome biome) ? biome : Biome.Meadows;

    // Host-facing (`biome NAME`): makes the zone around point that biome.
    public static void SetBiome(Vector3 point, Biome biome) => s_zoneBiomes[Zone(point)] = biome;
}

public enum GlobalKeys { NoPortals, NoBossPortals, activeBosses }

// World keys such as "defeated_eikthyr", kept lower-case; a key may carry a value after a space
// ("activeBosses 1").
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void SetGlobalKey(string name)
    {
        string[] parts = name.Trim().Split(new[] { ' ' }, 2);
        m_globalKeysValues[parts[0].ToLowerInvariant()] = parts.Length > 1 ? parts[1] : "";
    }

    public void RemoveGlobalKey(string name) => m_globalKeysValues.Remove(name.Trim().ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeysValues.ContainsKey(name.ToLowerInvariant());
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());

    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        if (!m_globalKeysValues.TryGetValue(key.ToString().ToLowerInvariant(), out string text)) return false;
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return true;
    }
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    private void Awake() => instance = this;
    public string GetBossEvent() => null;
}

public enum PlayerStatType { PortalsUsed }

public class PlayerProfile
{
    private Vector3? m_customSpawnPoint;
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint ?? Vector3.zero;
    // Host-facing (`bed`): the bed spawn point.
    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;

    public void IncrementStat(PlayerStatType stat, float amount = 1f) =>
        m_playerStats[stat] = (m_playerStats.TryGetValue(stat, out float v) ? v : 0f) + amount;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private static bool s_paused;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public bool WaitingForRespawn() => false;
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile.IncrementStat(stat, amount);

    // The game's clock stops while paused (Time.timeScale 0).
    public static void Pause()
    {
        s_paused = true;
        Time.timeScale = 0f;
    }

    public static void Unpause()
    {
        s_paused = false;
        Time.timeScale = 1f;
    }

    public static bool IsPaused() => s_paused;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // Prints the localized message as "[msg] text".
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        Console.WriteLine("[msg] " + (amount > 0 ? shown + " x" + amount : shown));
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

// The game's word table: Localize replaces each $token that has a word and leaves the others.
// Results are cached until EvictAll or a language change.
public class Localization
{
    public class WordCache : Dictionary<string, string>
    {
        public void EvictAll() => Clear();
    }

    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public static event Action OnLanguageChange;

    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");
    private string m_language = "English";
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    public WordCache m_cache = new WordCache();

    public string GetSelectedLanguage() => m_language;

    // Host-facing (`lang NAME`): selects the language and raises OnLanguageChange.
    public void SetLanguage(string language)
    {
        m_language = language;
        m_cache.EvictAll();
        OnLanguageChange?.Invoke();
    }

    // key is given without its '$'.
    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        if (m_cache.TryGetValue(text, out string cached)) return cached;
        string result = Token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
        m_cache[text] = result;
        return result;
    }
}
