using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Norns.Tests;

// src/lang/English.json against every text key the plug-in asks for, every shipped catalogue against
// English, and every Loc.F text against the arguments its call passes.
public class TextCatalogueTests
{
    static readonly string Root = FindRoot();
    static readonly string Source = string.Join("\n", Directory.GetFiles(Path.Combine(Root, "src"), "*.cs")
        .OrderBy(f => f, StringComparer.Ordinal).Select(File.ReadAllText));
    // Read with Loc's own parser, so the file is also known to be in the form Loc accepts.
    static readonly Dictionary<string, string> English = Catalogue("English");

    // A whole key in a string literal: a key prefix, and neither a piece joined with + nor interpolated.
    static readonly Regex KeyLiteral = new(@"(?<![+$]\s*)""((?:ui|msg|rune|spell|status|marker|item|piece|creature|boss|biome|class|spec|passive|resource)_[a-z0-9_]*[a-z0-9])""(?!\s*\+)");
    // Prefab names that happen to share a key prefix.
    static readonly string[] PrefabNames = { "piece_norns_runesmith", "piece_norns_shrine", "piece_groundtorch_wood" };

    [Fact]
    public void EveryLiteralKeyIsInEnglish() =>
        AssertAllPresent(KeyLiteral.Matches(Source).Select(m => m.Groups[1].Value).Except(PrefabNames));

    [Fact]
    public void EveryBuiltKeyIsInEnglish() => AssertAllPresent(BuiltKeys());

    [Fact]
    public void EveryShippedCatalogueHasEnglishKeysAndPlaceholders()
    {
        var misfits = new List<string>();
        foreach (string language in Loc.ShippedLanguages)
        {
            Dictionary<string, string> catalogue = Catalogue(language);
            misfits.AddRange(English.Keys.Except(catalogue.Keys).Concat(catalogue.Keys.Except(English.Keys)).Select(key => $"{language}: key {key}"));
            foreach (KeyValuePair<string, string> text in catalogue)
                if (English.TryGetValue(text.Key, out string english) && Placeholders(text.Value) != Placeholders(english))
                    misfits.Add($"{language}: {text.Key}: {text.Value}");
        }
        Assert.Empty(misfits);
    }

    [Fact]
    public void PlaceholdersFitTheArgumentsOfTheirCalls()
    {
        var misfits = new List<string>();
        foreach (Match call in Regex.Matches(Source, @"Loc\.(?:F|Formatted)\("))
        {
            List<string> args = Arguments(Source, call.Index + call.Length);
            // A key built at run time is checked below through its roster.
            if (args[0].Contains('+') || args[0].Contains('$')) continue;
            // Every literal in the key argument, so that both keys of a ?: are checked.
            foreach (Match key in Regex.Matches(args[0], @"""(\w+)"""))
                Check(key.Groups[1].Value, args.Count - 1, misfits);
        }
        foreach (RuneDefinition rune in RuneCatalog.All)
            Check($"rune_{rune.Id}_effect", rune.EffectArgs.Length, misfits);
        // MageClass.DescribeSpecializedBolt passes one argument, the damage.
        foreach (Spell bolt in new[] { MageSpecializations.VoidBolt, MageSpecializations.BloodBolt })
            Check($"spell_{bolt.Id}_desc", 1, misfits);
        Assert.Empty(misfits);
    }

    // The keys the code puts together from its rosters and from literals passed on to a builder.
    static IEnumerable<string> BuiltKeys()
    {
        foreach (Spell spell in Spells())
            foreach (string part in new[] { "name", "flavor", "desc" }) yield return $"spell_{spell.Id}_{part}";
        foreach (RuneDefinition rune in RuneCatalog.All)
            foreach (string part in new[] { "name", "title", "flavor", "effect" }) yield return $"rune_{rune.Id}_{part}";
        // KeyOf in MageSpecializations and BerserkerSpecializations is the enum name in lower case.
        foreach (string spec in Enum.GetNames<MageSpecialization>())
            foreach (string part in new[] { "name", "short", "desc" }) yield return $"spec_mage_{spec.ToLowerInvariant()}_{part}";
        foreach (string spec in Enum.GetNames<BerserkerSpecialization>())
            foreach (string part in new[] { "name", "short", "desc" }) yield return $"spec_berserker_{spec.ToLowerInvariant()}_{part}";
        // The classes with a spell roster are the ones the class selection screen offers.
        foreach (PlayerClass cls in Enum.GetValues<PlayerClass>().Where(c => Spell.RosterFor(c).Length > 0))
            foreach (string part in new[] { "name", "tagline", "desc", "passive_line" }) yield return $"class_{cls.ToString().ToLowerInvariant()}_{part}";
        // MageStaves.AddStaff(prefab, base, "apprentice_staff", ...) gives item_<key>_name/_desc.
        foreach (Match m in Regex.Matches(Source, @"AddStaff\(\s*\w+,\s*""[^""]*"",\s*""(\w+)"""))
            foreach (string part in new[] { "name", "desc" }) yield return $"item_{m.Groups[1].Value}_{part}";
        // NecromancerClass.NewStatus(name, "withered", ...) gives status_<key>_name/_tooltip.
        foreach (Match m in Regex.Matches(Source, @"NewStatus\([^,()]+,\s*""(\w+)"""))
            foreach (string part in new[] { "name", "tooltip" }) yield return $"status_{m.Groups[1].Value}_{part}";
    }

    // Every spell the plug-in can put on the bar: the class and path rosters and the path spells.
    static IEnumerable<Spell> Spells() =>
        new[] { MageClass.Spells, BerserkerClass.Spells, VoidMageClass.Spells, BloodMageClass.Spells, NecromancerClass.Spells,
                RavagerClass.Spells, JotunnClass.Spells, WarlordClass.Spells }.SelectMany(roster => roster)
            .Concat(Enum.GetValues<MageSpecialization>().Select(MageSpecializations.SpellFor))
            .Concat(Enum.GetValues<BerserkerSpecialization>().Select(BerserkerSpecializations.SpellFor))
            .Where(spell => spell != null).Distinct();

    static void AssertAllPresent(IEnumerable<string> keys) =>
        Assert.Empty(keys.Distinct().Where(key => !English.ContainsKey(key)).OrderBy(key => key, StringComparer.Ordinal));

    // The placeholders {0}..{n-1} are all used and none beyond. With no arguments Loc.F returns the
    // text unformatted, so it must hold no braces at all.
    static void Check(string key, int argCount, List<string> misfits)
    {
        if (!English.TryGetValue(key, out string text)) return; // reported by the tests above
        var used = Regex.Matches(text.Replace("{{", "").Replace("}}", ""), @"\{(\d+)[^}]*\}")
            .Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();
        bool fits = argCount == 0
            ? text.IndexOfAny(new[] { '{', '}' }) < 0
            : used.SetEquals(Enumerable.Range(0, argCount)) && Formats(text, argCount);
        if (!fits) misfits.Add($"{key} ({argCount} argument(s)): {text}");
    }

    static bool Formats(string text, int argCount)
    {
        try { string.Format(CultureInfo.InvariantCulture, text, Enumerable.Repeat<object>(1.5f, argCount).ToArray()); return true; }
        catch (FormatException) { return false; }
    }

    // The top-level arguments of a call, read from just after its opening parenthesis.
    static List<string> Arguments(string s, int i)
    {
        var args = new List<string>();
        int depth = 0, start = i;
        for (; ; i++)
        {
            char c = s[i];
            if (c == '"') { while (s[++i] != '"') if (s[i] == '\\') i++; }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') { if (depth-- == 0) { args.Add(s[start..i]); return args; } }
            else if (c == ',' && depth == 0) { args.Add(s[start..i]); start = i + 1; }
        }
    }

    static Dictionary<string, string> Catalogue(string language) => (Dictionary<string, string>)typeof(Loc)
        .GetMethod("ParseFlatJson", BindingFlags.NonPublic | BindingFlags.Static)
        .Invoke(null, new object[] { File.ReadAllText(Path.Combine(Root, "src", "lang", language + ".json")) });

    // Every placeholder and every lone brace of a text, in order of their spelling.
    static string Placeholders(string text) =>
        string.Join(" ", Regex.Matches(text, @"\{[^{}]*\}|[{}]").Select(m => m.Value).OrderBy(v => v, StringComparer.Ordinal));

    static string FindRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file), "..", ".."));
}
