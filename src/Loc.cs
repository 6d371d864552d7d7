/*
 * Loads the mod's UI text from lang/{language}.json beside the DLL and serves it through T and F,
 * with English as the fallback. Register loads the files, hands each catalog to Jotunn under the
 * norns_ prefix, then subscribes to language changes. Every lookup checks the selected language,
 * taking the mod setting first and the game second. A change clears the cache, raises Revision and
 * writes every norns_ word into Valheim's Localization, along with a marker word and the derived
 * tokens from Formatted. The marker lets a later lookup detect a replaced game table and write the
 * texts again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Norns
{
    /// <summary>
    /// Testo dell'interfaccia dal proprio catalogo, diviso per lingua in lang/{lingua}.json,
    /// un file per lingua. La lingua segue l'impostazione del mod oppure quella del gioco.
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Only these languages are looked for on disk. A setting or game language outside this
        /// list gets no catalog and falls back to English.
        /// </summary>
        public static readonly string[] ShippedLanguages =
            { "English", "Italian", "French", "German", "Russian", "Chinese", "Japanese", "Korean" };
        // Lingue che richiedono un font non latino.
        private static readonly HashSet<string> NonLatinLanguages = new HashSet<string>(
            StringComparer.Ordinal)
        {
            "Russian", "Ukrainian", "Bulgarian", "Macedonian", "Serbian",
            "Chinese", "Chinese_Trad", "Japanese", "Korean",
            "Greek", "Georgian", "Hindi", "Thai"
        };

        /// <summary>
        /// Catalogs keyed by language name, holding unprefixed keys and filled by LoadAll. A
        /// language whose file is missing, empty or unreadable is absent.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Loaded =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        /// <summary>
        /// Caches T results for the active language, including the bracketed placeholder for
        /// missing keys; it is cleared whenever the language changes.
        /// </summary>
        private static readonly Dictionary<string, string> _resolved = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys already warned about, so each warning is logged at most once.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Derived tokens indexed by key plus argument text, so a repeated combination reuses one
        /// token.
        /// </summary>
        private static readonly Dictionary<string, FormattedEntry> _formattedBySignature =
            new Dictionary<string, FormattedEntry>(StringComparer.Ordinal);
        /// <summary>
        /// The same entries in creation order. The count numbers each new token, and the whole list
        /// is replayed on every republish.
        /// </summary>
        private static readonly List<FormattedEntry> _formattedEntries = new List<FormattedEntry>();

        // Prefisso dei token Norns.
        public const string TokenPrefix = "norns_";

        /// <summary>
        /// Source of _fallback, and the language reported before any language has been chosen.
        /// </summary>
        public const string FallbackLanguage = "English";

        // Sentinella: se nel motore il suo valore differisce dalla lingua attiva, i testi vanno riscritti.
        private const string ActiveMarkerKey = "active_language";

        private static Dictionary<string, string> _active;
        private static Dictionary<string, string> _fallback;
        /// <summary>
        /// Null until the first EnsureLanguage and again right after Invalidate, which forces the
        /// next check to treat the language as changed.
        /// </summary>
        private static string _activeLanguage;
        private static bool _hooked;
        /// <summary>
        /// True while PublishActiveToValheim is writing. WriteFormatted calls F, which calls T and
        /// EnsureLanguage, and that could otherwise start a second publish.
        /// </summary>
        private static bool _publishing;

        // Cambia a ogni nuovo catalogo attivo (alla sincronizzazione con la lingua del gioco).
        public static int Revision { get; private set; }

        public static string Language
        {
            // Reports English until a language is chosen, and afterwards the chosen name even if
            // no catalog exists for it.
            get { return _activeLanguage ?? FallbackLanguage; }
        }

        public static bool NeedsNonLatinFont
        {
            get { return NonLatinLanguages.Contains(Language); }
        }

        public static void Register()
        {
            // Catalogs must be loaded before they can be handed to Jotunn; event hooks come last
            // and are added once, guarded by _hooked.
            LoadAll();
            PublishToJotunn();
            Hook();
        }

        // ------------------------------ File ------------------------------

        private static void LoadAll()
        {
            string dir = LangDirectory();
            if (dir == null)
            {
                return;
            }

            foreach (string language in ShippedLanguages)
            {
                string file = Path.Combine(dir, language + ".json");
                if (!File.Exists(file))
                {
                    Plugin.Log.LogWarning("File di lingua assente: " + file);
                    continue;
                }

                try
                {
                    // A parse error throws FormatException, which is logged below and leaves that
                    // language out of Loaded.
                    Dictionary<string, string> loaded = ParseFlatJson(File.ReadAllText(file, new UTF8Encoding(false)));
                    if (loaded.Count == 0)
                    {
                        Plugin.Log.LogWarning("File di lingua vuoto: " + file);
                        continue;
                    }
                    Loaded[language] = loaded;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("File di lingua non leggibile (" + language + "): " + e.Message);
                }
            }

            // Without English, any key missing from the active catalog comes back as [key].
            Loaded.TryGetValue(FallbackLanguage, out _fallback);
            if (_fallback == null)
            {
                Plugin.Log.LogError("lang/" + FallbackLanguage + ".json non caricato: l'interfaccia mostrera le chiavi grezze.");
            }

            Plugin.Log.LogInfo("Localizzazione: " + Loaded.Count + " lingue caricate.");
        }

        private static void PublishToJotunn()
        {
            try
            {
                Jotunn.Entities.CustomLocalization mod = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
                foreach (KeyValuePair<string, Dictionary<string, string>> entry in Loaded)
                {
                    // Keys are copied with the norns_ prefix, so Jotunn sees the same token names
                    // that Token and PublishActiveToValheim use.
                    Dictionary<string, string> prefixed = new Dictionary<string, string>(entry.Value.Count, StringComparer.Ordinal);
                    foreach (KeyValuePair<string, string> word in entry.Value)
                    {
                        prefixed[TokenPrefix + word.Key] = word.Value;
                    }
                    string language = entry.Key;
                    // A local copy is needed because entry.Key is a property and cannot be passed
                    // by ref.
                    mod.AddTranslation(ref language, prefixed);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Localizzazione Jotunn non disponibile: " + e.Message);
            }
        }

        private static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;

            if (NornsConfig.Language != null)
            {
                // Both a change of the mod's language setting and the game's language change event
                // call Invalidate.
                NornsConfig.Language.SettingChanged += (sender, args) => Invalidate();
            }

            try
            {
                // If subscribing fails, a game language change is still noticed, because
                // EnsureLanguage reads the game's selected language on every T call.
                Localization.OnLanguageChange += Invalidate;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Evento di cambio lingua non agganciato: " + e.Message);
            }
        }

        /// <summary>
        /// Lets callers run the language check, and any republish it triggers, without looking up a
        /// key.
        /// </summary>
        public static void EnsureCurrent()
        {
            EnsureLanguage();
        }

        public static string T(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // The check runs before the cache read, so a language change clears _resolved first
            // and stale text is never returned.
            EnsureLanguage();

            string hit;
            if (_resolved.TryGetValue(key, out hit))
            {
                return hit;
            }

            string value = Lookup(key);
            _resolved[key] = value;
            return value;
        }

        /// <summary>
        /// Formats with the invariant culture, so decimals always use a dot. If the active
        /// translation has bad placeholders, the English pattern is tried with the same arguments;
        /// if both fail, the unformatted pattern is returned.
        /// </summary>
        public static string F(string key, params object[] args)
        {
            string pattern = T(key);
            if (args == null || args.Length == 0)
            {
                return pattern;
            }
            try
            {
                return string.Format(CultureInfo.InvariantCulture, pattern, args);
            }
            catch (FormatException)
            {
                WarnOnce(key, "Segnaposto non validi nella traduzione '" + key + "' (" + Language + ").");
            }
            // The English pattern is read straight from the catalog, bypassing the _resolved
            // cache.
            string fallback = _fallback != null && _fallback.TryGetValue(key, out fallback) ? fallback : null;
            if (fallback != null)
            {
                try { return string.Format(CultureInfo.InvariantCulture, fallback, args); }
                catch (FormatException) { WarnOnce(key + "#en", "Segnaposto non validi anche in inglese per '" + key + "'."); }
            }
            return pattern;
        }

        public static string Token(string key)
        {
            // Example: Token("msg_mountainform") gives $norns_msg_mountainform, which matches the
            // name written into the engine.
            return "$" + TokenPrefix + key;
        }

        public static bool Has(string key)
        {
            // Checks only the English catalog, so a key missing there counts as absent even if
            // another language has it.
            return !string.IsNullOrEmpty(key) && _fallback != null && _fallback.ContainsKey(key);
        }

        // ------------------- Segnaposti resi (valori variabili) -------------------
        // Ogni combinazione di chiave e argomenti riceve un token derivato proprio, scritto nel
        // motore con il testo gia formattato e riscritto a ogni cambio di lingua.
        public static string Formatted(string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }
            if (args == null || args.Length == 0)
            {
                // Without arguments the plain key token is enough, since its text is already
                // published.
                return Token(key);
            }

            // Example: Formatted("k", 5, 2.5) gives the signature k|5|2.5. A new signature takes
            // the next global number, for example k_fmt0, and later calls with the same text
            // return that same token.
            string signature = Signature(key, args);
            FormattedEntry entry;
            if (!_formattedBySignature.TryGetValue(signature, out entry))
            {
                entry = new FormattedEntry { Token = key + "_fmt" + _formattedEntries.Count.ToString(CultureInfo.InvariantCulture), Key = key, Args = args };
                _formattedBySignature[signature] = entry;
                _formattedEntries.Add(entry);
                // Written at once, with a cache eviction, so the new token resolves before the
                // next republish.
                WriteFormatted(entry, evict: true);
            }

            return Token(entry.Token);
        }

        private static string Signature(string key, object[] args)
        {
            StringBuilder sb = new StringBuilder(key);
            foreach (object a in args)
            {
                sb.Append('|');
                // Arguments are compared by their invariant string form, so 5 and 5f both become
                // "5" and share one entry.
                sb.Append(Convert.ToString(a, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // evict: svuota la cache del motore dopo la scrittura. PublishActiveToValheim la svuota
        // una sola volta alla fine, quindi qui si scrive soltanto.
        private static void WriteFormatted(FormattedEntry entry, bool evict)
        {
            Localization loc = SafeLocalization();
            if (loc == null)
            {
                return;
            }

            try
            {
                // The text is formatted through F in the current language, so each republish
                // rewrites derived tokens in the new language.
                loc.AddWord(TokenPrefix + entry.Token, F(entry.Key, entry.Args));
                if (evict)
                {
                    loc.m_cache?.EvictAll();
                }
            }
            catch (Exception e)
            {
                WarnOnce(entry.Token, "Token derivato non scritto (" + entry.Token + "): " + e.Message);
            }
        }

        private static string Lookup(string key)
        {
            string value;
            if (_active != null && _active.TryGetValue(key, out value))
            {
                return value;
            }
            if (_fallback != null && _fallback.TryGetValue(key, out value))
            {
                return value;
            }
            WarnOnce(key, "Chiave di localizzazione assente: '" + key + "'.");
            // For a key missing everywhere, the key is returned in brackets, and T caches it like
            // a real value until the language changes.
            return "[" + key + "]";
        }

        private static void EnsureLanguage()
        {
            // Runs on every T call, so the usual path costs one string comparison plus the marker
            // lookup in the engine table.
            string language = SelectedLanguage();
            if (!string.Equals(language, _activeLanguage, StringComparison.Ordinal))
            {
                _activeLanguage = language;
                // _active becomes null for a language without a catalog, and lookups then fall
                // through to English.
                Loaded.TryGetValue(language, out _active);
                _resolved.Clear();
                // Other code can compare this counter to tell that a new catalog is active.
                Revision++;
                Plugin.Log.LogInfo("Localizzazione attiva: " + language + (_active == null ? " (non tradotta, si usa l'inglese)" : string.Empty));
                // Lingua cambiata: i nostri token vanno riscritti subito nel motore.
                PublishActiveToValheim();
                return;
            }

            if (!MarkerIntact())
            {
                // Stessa lingua, ma la sentinella nel motore non corrisponde: si riscrive.
                PublishActiveToValheim();
            }
        }

        private static string SelectedLanguage()
        {
            NornsLanguage explicitLanguage = NornsConfig.Language != null ? NornsConfig.Language.Value : NornsLanguage.Auto;
            if (explicitLanguage != NornsLanguage.Auto)
            {
                // The enum name is used as the language name, so it must match a ShippedLanguages
                // entry and its file name to get a catalog.
                return explicitLanguage.ToString();
            }

            try
            {
                string selected = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
                // An empty or unreadable game language falls back to English.
                return string.IsNullOrEmpty(selected) ? FallbackLanguage : selected;
            }
            catch
            {
                return FallbackLanguage;
            }
        }

        // Scrive nel motore tutti i testi della lingua attiva, la sentinella e i token derivati.
        private static void PublishActiveToValheim()
        {
            // With no active catalog, English is written instead; with neither catalog, nothing is
            // published.
            Dictionary<string, string> catalog = _active ?? _fallback;
            if (catalog == null)
            {
                return;
            }
            if (_publishing)
            {
                // Evita la rientranza durante la scrittura.
                return;
            }

            Localization loc = SafeLocalization();
            if (loc == null)
            {
                return;
            }

            _publishing = true;
            try
            {
                foreach (KeyValuePair<string, string> word in catalog)
                {
                    loc.AddWord(TokenPrefix + word.Key, word.Value);
                }
                // The marker is written before the derived tokens, so when their F calls reach
                // EnsureLanguage the marker check already passes.
                loc.AddWord(TokenPrefix + ActiveMarkerKey, Language);
                for (int i = 0; i < _formattedEntries.Count; i++)
                {
                    WriteFormatted(_formattedEntries[i], evict: false);
                }
                // A single eviction covers the whole batch.
                loc.m_cache?.EvictAll();
                Plugin.Log.LogInfo("Testi Norns riscritti in Valheim: " + Language + " " + string.Format("({0} chiavi, {1} derivate).", catalog.Count, _formattedEntries.Count));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Testi Norns non riscritti in Valheim: " + e.Message);
            }
            finally
            {
                _publishing = false;
            }
        }

        private static Localization SafeLocalization()
        {
            try
            {
                return Localization.instance;
            }
            catch
            {
                return null;
            }
        }

        private static bool MarkerIntact()
        {
            try
            {
                Localization loc = Localization.instance;
                if (loc == null || loc.m_translations == null)
                {
                    // With no engine table there is nothing to compare, so it reports intact and
                    // no republish is attempted; the same happens when reading the table throws.
                    return true;
                }
                string found;
                return loc.m_translations.TryGetValue(TokenPrefix + ActiveMarkerKey, out found)
                    && string.Equals(found, Language, StringComparison.Ordinal);
            }
            catch
            {
                return true;
            }
        }

        private static void Invalidate()
        {
            // Clearing the name makes EnsureLanguage see a change even when the selected language
            // is the same, so the texts are always rewritten and Revision rises.
            _activeLanguage = null;
            _resolved.Clear();
            EnsureLanguage();
        }

        private static void WarnOnce(string key, string message)
        {
            // HashSet.Add returns false for a key it has already seen.
            if (!_warned.Add(key))
            {
                return;
            }
            Plugin.Log.LogWarning(message);
        }

        // Cartella lang/ accanto alla DLL.
        private static string LangDirectory()
        {
            try
            {
                // The lang folder is expected beside the executing assembly. A null result means
                // nothing is loaded and every key shows as [key].
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(dir))
                {
                    return null;
                }
                string lang = Path.Combine(dir, "lang");
                if (Directory.Exists(lang))
                {
                    return lang;
                }
                Plugin.Log.LogError("Cartella delle lingue assente: " + lang);
                return null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Cartella delle lingue non risolta: " + e.Message);
                return null;
            }
        }

        // Oggetto piatto di stringhe, nessun'altra forma: numeri, booleani, null e array
        // sono errori. Le chiavi vuote o che iniziano con '_' vengono ignorate.
        private static Dictionary<string, string> ParseFlatJson(string text)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text))
            {
                return dict;
            }

            int i = 0;
            SkipWhitespace(text, ref i);
            if (i >= text.Length || text[i] != '{')
            {
                throw new FormatException("il file deve iniziare con la parentesi graffa aperta");
            }
            i++;

            // Commas are simply skipped, so pairs may be separated by any number of commas,
            // including none, and a trailing comma is accepted.
            for (;;)
            {
                SkipWhitespace(text, ref i);
                if (i >= text.Length)
                {
                    throw new FormatException("parentesi graffa finale mancante");
                }
                if (text[i] == '}')
                {
                    break;
                }
                if (text[i] == ',')
                {
                    i++;
                    continue;
                }
                if (text[i] != '"')
                {
                    throw new FormatException("attesa una chiave fra virgolette a carattere " + i);
                }

                string key = ReadString(text, ref i);
                SkipWhitespace(text, ref i);
                if (i >= text.Length || text[i] != ':')
                {
                    throw new FormatException("due punti mancanti dopo la chiave '" + key + "'");
                }
                i++;
                SkipWhitespace(text, ref i);
                if (i >= text.Length || text[i] != '"')
                {
                    throw new FormatException("il valore di '" + key + "' deve essere una stringa");
                }
                // Only a string value reaches this point; numbers, objects, arrays and literals
                // stop the parse at the check above.
                string value = ReadString(text, ref i);

                // Chiavi vuote o con '_' iniziale: non sono testi da pubblicare.
                if (key.Length == 0 || key[0] == '_')
                {
                    continue;
                }
                // A repeated key keeps its last value, and anything after the closing brace is
                // never read.
                dict[key] = value;
            }

            return dict;
        }

        private static void SkipWhitespace(string text, ref int i)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i]))
            {
                i++;
            }
        }

        // Stringa JSON fra virgolette: \" \\ \/ \n \t \r \b \f e \uXXXX.
        private static string ReadString(string text, ref int i)
        {
            i++; // virgoletta di apertura
            StringBuilder sb = new StringBuilder();
            while (i < text.Length)
            {
                char c = text[i++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (i >= text.Length)
                {
                    // A backslash as the last character ends the loop and reaches the
                    // unterminated-string error.
                    break;
                }
                char esc = text[i++];
                switch (esc)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case '/': sb.Append('/'); break;
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    case 'u':
                        if (i + 4 > text.Length)
                        {
                            throw new FormatException("sequenza unicode troncata");
                        }
                        sb.Append((char)Convert.ToInt32(text.Substring(i, 4), 16));
                        i += 4;
                        break;
                    default:
                        throw new FormatException("escape sconosciuto: " + esc);
                }
            }
            throw new FormatException("stringa senza virgoletta di chiusura");
        }

        /// <summary>
        /// Token is the derived name without the norns_ prefix; Key and Args are passed through F
        /// again on every write.
        /// </summary>
        private sealed class FormattedEntry
        {
            public string Token;
            public string Key;
            public object[] Args;
        }
    }
}
