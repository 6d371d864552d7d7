/*
 * Keeps a fixed, in-memory list of rune definitions for the Mage and Berserker classes. It serves
 * them by id, by class, and through localized boss and biome labels indexed by tier. The list is
 * built on first use by Build, which every public rune accessor calls first. Build runs the Mage
 * builder, then the Berserker builder, then sets each definition's BossKey from its tier and
 * indexes it by Id. Material requirements are plain prefab-name strings, so the catalog can be
 * listed before the item database exists. SharedDataFor and ItemDisplayName resolve those names
 * against the ObjectDB on demand, caching hits and warning once per unresolved name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Norns
{
    // Costruzione del catalogo cablato – 42 rune (7 tier × 3 rune per classe: 2 Minori + 1 Maggiore).
    // Le definizioni sono dato puro (cost-gating monster-drop-gated) e non dipendono da Unity:
    // la risoluzione dei materiali avviene a runtime contro l'ObjectDB, con tollerante fallback.
    public static class RuneCatalog
    {
        // Chiavi di prestigio (Tier 1–7) — una sola fonte di verità; BossKey è derivato da qui.
        private static readonly string[] TierKeys =
        {
            null, "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader",
        };

        /// <summary>
        /// TierKeys and TierBossKeys have eight slots so a tier number indexes them directly. Slot
        /// 0 is null because the tiers in use run from 1 up to this value.
        /// </summary>
        public const int ImplementedTiers = 7;

        /// <summary>
        /// Localization keys for each tier's boss, read only through BossNameForTier, which falls
        /// back to "boss_unknown" outside 1 to 7. The index lines up with TierKeys, so tier 4 gives
        /// "boss_moder" here and "defeated_dragon" there, and tier 0 or 8 gives "boss_unknown".
        /// </summary>
        private static readonly string[] TierBossKeys =
        {
            null, "boss_eikthyr", "boss_elder", "boss_bonemass",
            "boss_moder", "boss_yagluth", "boss_queen", "boss_fader",
        };

        // nome localizzato del boss del tier
        public static string BossNameForTier(int tier) =>
            Loc.T(tier >= 1 && tier < TierBossKeys.Length ? TierBossKeys[tier] : "boss_unknown");

        // nome localizzato del bioma del tier
        public static string BiomeForTier(int tier) => tier switch
        {
            1 => Loc.T("biome_meadows"),
            2 => Loc.T("biome_blackforest"),
            3 => Loc.T("biome_swamp"),
            4 => Loc.T("biome_mountain"),
            5 => Loc.T("biome_plains"),
            6 => Loc.T("biome_mistlands"),
            7 => Loc.T("biome_ashlands"),
            _ => "",
        };

        // cache dei dati condivisi ObjectDB per prefab; i prefab mancanti vengono segnalati una sola volta.
        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> SharedCache = new Dictionary<string, ItemDrop.ItemData.SharedData>();
        /// <summary>
        /// Nothing clears this set, so a prefab warns at most once per process however often it
        /// fails again. Unresolved names are never put in SharedCache, so every later call asks the
        /// ObjectDB again and caches the data once it appears.
        /// </summary>
        private static readonly HashSet<string> MissingItems = new HashSet<string>();
        /// <summary>
        /// Null until Build runs. Build treats this null test as its only "already built" flag, and
        /// All hands out this same array on every call.
        /// </summary>
        private static RuneDefinition[] _all;
        /// <summary>
        /// Maps each definition's Id to the definition, matching keys exactly through the default
        /// ordinal string comparer. Two definitions with the same Id would both stay in _all, while
        /// this map would keep only the later one.
        /// </summary>
        private static Dictionary<string, RuneDefinition> _byId;

        /// <summary>
        /// Yields definitions in build order: every Mage rune in the order AddMageRunes adds them,
        /// then every Berserker rune, not sorted by tier. Callers get the shared array, so a write
        /// to it or to a definition is seen by every other caller.
        /// </summary>
        public static RuneDefinition[] All
        {
            get
            {
                // Build has to run before the read, or the first access would return null.
                Build();
                return _all;
            }
        }

        /// <summary>
        /// Returns null for a null or empty id and for any id not in the catalog, so callers test
        /// the result rather than catch exceptions. "mage_kenaz" hits, but "Mage_Kenaz" misses
        /// because keys are compared exactly.
        /// </summary>
        public static RuneDefinition ById(string id)
        {
            Build();
            // The empty check runs before TryGetValue because a null key makes a Dictionary throw
            // ArgumentNullException.
            return string.IsNullOrEmpty(id) ? null : (_byId.TryGetValue(id, out RuneDefinition d) ? d : null);
        }

        /// <summary>
        /// Collects one class's runes into a new list on each call, so callers may reorder or trim
        /// it freely. The definitions in it are still the shared catalog objects. A class with no
        /// runes yields an empty list.
        /// </summary>
        public static List<RuneDefinition> ForClass(PlayerClass cls)
        {
            Build();
            var list = new List<RuneDefinition>();
            foreach (RuneDefinition d in _all)
            {
                if (d.Class == cls)
                {
                    list.Add(d);
                }
            }

            // Sorts by ascending tier, then by descending Rank value (b is compared against a),
            // then by ordinal Id. Within a tier the two Minors tie on rank and fall back to Id, so
            // for Mage tier 1 "mage_fehu" comes before "mage_raidho". Whether the Major comes
            // before or after them depends on the enum's numeric values. Ids are unique, so the
            // comparison never ties, and the unstable List.Sort still gives the same order each
            // time.
            list.Sort((a, b) => a.Tier != b.Tier ? a.Tier.CompareTo(b.Tier) : a.Rank != b.Rank ? b.Rank.CompareTo(a.Rank) : string.CompareOrdinal(a.Id, b.Id));
            return list;
        }

        // ---- Risoluzione ObjectDB ----
        public static ItemDrop.ItemData.SharedData SharedDataFor(string prefab)
        {
            // A null or empty name returns null at once, without touching the cache or the warning
            // set.
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            // Only non-null data is ever written to the cache, so a hit returns here without any
            // ObjectDB lookup.
            if (SharedCache.TryGetValue(prefab, out ItemDrop.ItemData.SharedData cached) && cached != null)
            {
                return cached;
            }

            // While the ObjectDB doesn't exist yet, this returns null without logging and without
            // marking the name missing. The same name then resolves normally on a later call once
            // the database is up.
            if (ObjectDB.instance == null)
            {
                return null;
            }

            // Any link in this chain can be absent: an unknown prefab, a prefab without an
            // ItemDrop component, or an ItemDrop without item data all end with sd null.
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData sd = drop != null && drop.m_itemData != null ? drop.m_itemData.m_shared : null;
            if (sd == null)
            {
                // HashSet.Add returns true only the first time a name goes in, which limits the
                // warning to one per prefab.
                if (MissingItems.Add(prefab))
                {
                    Plugin.Log.LogWarning("Materiale di una runa non risolto nell'ObjectDB: " + prefab);
                }

                return null;
            }

            // Stores a reference to the game's shared data object, so later calls for this prefab
            // return that same object.
            SharedCache[prefab] = sd;
            return sd;
        }

        /// <summary>
        /// Turns a material prefab name into player-facing text. If the prefab can't be resolved,
        /// or its item has no name token, the raw prefab name comes back, so "Stone" shows as
        /// "Stone" before the ObjectDB loads. Otherwise the item's name token goes through the
        /// game's Localization when it exists. Without it, the token is returned untranslated.
        /// </summary>
        public static string ItemDisplayName(string prefab)
        {
            ItemDrop.ItemData.SharedData sd = SharedDataFor(prefab);
            if (sd == null || string.IsNullOrEmpty(sd.m_name))
            {
                return prefab;
            }

            return Localization.instance != null ? Localization.instance.Localize(sd.m_name) : sd.m_name;
        }

        /// <summary>
        /// Fills _all and _byId once; each later call stops at the null test. It never touches the
        /// ObjectDB, so it works at any point in the game's startup.
        /// </summary>
        private static void Build()
        {
            if (_all != null)
            {
                return;
            }

            var runes = new List<RuneDefinition>();
            // The order of these two calls fixes the order of All. ForClass re-sorts its result,
            // so it doesn't depend on this order.
            AddMageRunes(runes);
            AddBerserkerRunes(runes);
            _all = runes.ToArray();
            _byId = new Dictionary<string, RuneDefinition>();
            foreach (RuneDefinition d in _all)
            {
                // BossKey is set here from the tier, so TierKeys stays the one table for boss
                // gating; tier 3 gives "defeated_bonemass". A tier of 0 would leave BossKey null,
                // and a tier below 0 or above 7 would throw IndexOutOfRangeException here.
                d.BossKey = TierKeys[d.Tier];
                // The indexer assignment, unlike Add, overwrites a repeated Id instead of
                // throwing.
                _byId[d.Id] = d;
            }
        }

        // ---- Mago ----
        private static void AddMageRunes(List<RuneDefinition> runes)
        {
            // Each entry gives four material requirements as prefab name and count, with a trophy
            // of count 1 first, and then its effect. In both builders the Major of each tier sets
            // Major and EffectArgs and no Modifiers or Rider. Each Minor sets either Modifiers or
            // a Rider, never both. Prefab names are checked against the game only when
            // SharedDataFor resolves them.
            runes.Add(new RuneDefinition                                                     // ᚲ Kenaz — Tier 1 Maggiore
            {
                Id = "mage_kenaz", Class = PlayerClass.Mage, Rank = RuneRank.Major, Tier = 1, Glyph = RuneGlyph.Kenaz,
                Major = RuneMajor.EmberEcho, EffectArgs = new object[] { 45f, 0.55f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyEikthyr", 1), new RuneRequirement("HardAntler", 3),
                    new RuneRequirement("Stone", 25), new RuneRequirement("Flint", 20),
                },
            });
            // Minors of tiers 1 to 3, in both classes, set a single RuneModifiers field and carry
            // no EffectArgs. From tier 4 up, every Minor carries EffectArgs.
            runes.Add(new RuneDefinition                                                     // ᚠ Fehu — Tier 1 Minore
            {
                Id = "mage_fehu", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 1, Glyph = RuneGlyph.Fehu,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyBoar", 1), new RuneRequirement("Amber", 4),
                    new RuneRequirement("Stone", 20), new RuneRequirement("Flint", 15),
                },
                Modifiers = new RuneModifiers { ResourceCost = -0.12f },
            });
            // Only CastTime is set in this initializer. The other RuneModifiers fields keep
            // whatever values the type gives them by default.
            runes.Add(new RuneDefinition                                                     // ᚱ Raidho — Tier 1 Minore
            {
                Id = "mage_raidho", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 1, Glyph = RuneGlyph.Raidho,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyDeer", 1), new RuneRequirement("DeerHide", 8),
                    new RuneRequirement("Wood", 30), new RuneRequirement("LeatherScraps", 10),
                },
                Modifiers = new RuneModifiers { CastTime = -0.10f },
            });
            // The requirement list is identical to berserker_naudiz, the Berserker tier 2 Major;
            // only the major effect and its argument differ.
            runes.Add(new RuneDefinition                                                     // ᛃ Jera — Tier 2 Maggiore
            {
                Id = "mage_jera", Class = PlayerClass.Mage, Rank = RuneRank.Major, Tier = 2, Glyph = RuneGlyph.Jera,
                Major = RuneMajor.WaningCycle, EffectArgs = new object[] { 1.2f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyTheElder", 1), new RuneRequirement("AncientSeed", 2),
                    new RuneRequirement("ElderBark", 25), new RuneRequirement("SurtlingCore", 5),
                },
            });
            runes.Add(new RuneDefinition                                                     // ᚨ Ansuz — Tier 2 Minore
            {
                Id = "mage_ansuz", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 2, Glyph = RuneGlyph.Ansuz,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyGreydwarfShaman", 1), new RuneRequirement("GreydwarfEye", 30),
                    new RuneRequirement("Resin", 25), new RuneRequirement("AmberPearl", 2),
                },
                Modifiers = new RuneModifiers { EitrRegen = 0.18f },
            });
            runes.Add(new RuneDefinition                                                     // ᛒ Berkanan — Tier 2 Minore
            {
                Id = "mage_berkanan", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 2, Glyph = RuneGlyph.Berkanan,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyForestTroll", 1), new RuneRequirement("TrollHide", 8),
                    new RuneRequirement("ElderBark", 20), new RuneRequirement("Coal", 20),
                },
                Modifiers = new RuneModifiers { AbilityDamage = 0.09f },
            });
            // The second argument is computed from RuneEffects.YewWardReduction times 100, so it
            // follows any change to that constant; a reduction of 0.2 would show up here as 20.
            // The first value, 2.5, is a plain literal.
            runes.Add(new RuneDefinition                                                     // ᛇ Eihwaz — Tier 3 Maggiore
            {
                Id = "mage_eihwaz", Class = PlayerClass.Mage, Rank = RuneRank.Major, Tier = 3, Glyph = RuneGlyph.Eihwaz,
                Major = RuneMajor.YewWard, EffectArgs = new object[] { 2.5f, RuneEffects.YewWardReduction * 100f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyBonemass", 1), new RuneRequirement("WitheredBone", 5),
                    new RuneRequirement("Guck", 20), new RuneRequirement("Iron", 8),
                },
            });
            // Armor is 12 here and 14 on berserker_othala, while every other modifier value set in
            // this file lies between -1 and 1.
            runes.Add(new RuneDefinition                                                     // ᛉ Algiz — Tier 3 Minore
            {
                Id = "mage_algiz", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 3, Glyph = RuneGlyph.Algiz,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyDraugrElite", 1), new RuneRequirement("Chain", 2),
                    new RuneRequirement("BoneFragments", 40), new RuneRequirement("IronScrap", 15),
                },
                Modifiers = new RuneModifiers { Armor = 12f },
            });
            runes.Add(new RuneDefinition                                                     // ᚺ Hagalaz — Tier 3 Minore
            {
                Id = "mage_hagalaz", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 3, Glyph = RuneGlyph.Hagalaz,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyAbomination", 1), new RuneRequirement("Root", 8),
                    new RuneRequirement("Guck", 15), new RuneRequirement("Iron", 6),
                },
                Modifiers = new RuneModifiers { Radius = 0.08f },
            });
            // Same pattern as mage_eihwaz, but the scaled RuneEffects constant sits in the first
            // slot and the literal 4 in the second.
            runes.Add(new RuneDefinition                                                     // ᛁ Isaz — Tier 4 Maggiore
            {
                Id = "mage_isaz", Class = PlayerClass.Mage, Rank = RuneRank.Major, Tier = 4, Glyph = RuneGlyph.Isaz,
                Major = RuneMajor.RimeChain, EffectArgs = new object[] { RuneEffects.RimeChainSlow * 100f, 4f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyDragonQueen", 1), new RuneRequirement("DragonTear", 2),
                    new RuneRequirement("Crystal", 10), new RuneRequirement("FreezeGland", 10),
                },
            });
            // Rider Minors carry EffectArgs of 9, which equals Fraction 0.09 times 100. Nothing in
            // this file ties the two together, so editing Fraction leaves this 9 unchanged.
            runes.Add(new RuneDefinition                                                     // ᛚ Laguz — Tier 4 Minore
            {
                Id = "mage_laguz", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 4, Glyph = RuneGlyph.Laguz,
                EffectArgs = new object[] { 9f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyFenring", 1), new RuneRequirement("FreezeGland", 12),
                    new RuneRequirement("Crystal", 8), new RuneRequirement("Silver", 6),
                },
                Rider = new RuneRider { Element = RuneElement.Frost, Scope = RuneRiderScope.Ability, Fraction = 0.09f },
            });
            // Same shape as mage_laguz, differing only in element and materials; both use Ability
            // scope like every Mage rider.
            runes.Add(new RuneDefinition                                                     // ᛋ Sowilo — Tier 4 Minore
            {
                Id = "mage_sowilo", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 4, Glyph = RuneGlyph.Sowilo,
                EffectArgs = new object[] { 9f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyHatchling", 1), new RuneRequirement("Obsidian", 20),
                    new RuneRequirement("Silver", 6), new RuneRequirement("WolfPelt", 6),
                },
                Rider = new RuneRider { Element = RuneElement.Fire, Scope = RuneRiderScope.Ability, Fraction = 0.09f },
            });
            runes.Add(new RuneDefinition                                                     // ᛞ Dagaz — Tier 5 Maggiore
            {
                Id = "mage_dagaz", Class = PlayerClass.Mage, Rank = RuneRank.Major, Tier = 5, Glyph = RuneGlyph.Dagaz,
                Major = RuneMajor.Dawnbreak, EffectArgs = new object[] { 8f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyGoblinKing", 1), new RuneRequirement("YagluthDrop", 2),
                    new RuneRequirement("BlackMetal", 10), new RuneRequirement("LinenThread", 15),
                },
            });
            // Conditional Minor: the first argument, 14, is AbilityDamage 0.14 times 100, held as
            // a separate literal. The second argument is 50 on every LowHealth rune, 75 on every
            // HighHealth rune and 60 on every HighFury rune in this catalog.
            runes.Add(new RuneDefinition                                                     // ᚷ Gebo — Tier 5 Minore
            {
                Id = "mage_gebo", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 5, Glyph = RuneGlyph.Gebo,
                Condition = RuneCondition.LowHealth, EffectArgs = new object[] { 14f, 50f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyGoblinShaman", 1), new RuneRequirement("Needle", 15),
                    new RuneRequirement("Barley", 20), new RuneRequirement("BlackMetal", 8),
                },
                Modifiers = new RuneModifiers { AbilityDamage = 0.14f },
            });
            // The first argument, 16, matches the size of IncomingDamage -0.16 without its sign;
            // the same pairing recurs on berserker_berkanan and berserker_ehwaz.
            runes.Add(new RuneDefinition                                                     // ᚹ Wunjo — Tier 5 Minore
            {
                Id = "mage_wunjo", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 5, Glyph = RuneGlyph.Wunjo,
                Condition = RuneCondition.LowHealth, EffectArgs = new object[] { 16f, 50f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyLox", 1), new RuneRequirement("LoxPelt", 8),
                    new RuneRequirement("Flax", 25), new RuneRequirement("Tar", 15),
                },
                Modifiers = new RuneModifiers { IncomingDamage = -0.16f },
            });
            // This argument is the int 3, not a float. A boxed int can only be unboxed as int, so
            // reading this slot with a float cast throws InvalidCastException. berserker_perthro
            // uses the same major with the same int.
            runes.Add(new RuneDefinition                                                     // ᛈ Perthro — Tier 6 Maggiore
            {
                Id = "mage_perthro", Class = PlayerClass.Mage, Rank = RuneRank.Major, Tier = 6, Glyph = RuneGlyph.Perthro,
                Major = RuneMajor.TheCup, EffectArgs = new object[] { 3 },
                Requirements = new[]
                {
                    new RuneRequirement("TrophySeekerQueen", 1), new RuneRequirement("Carapace", 15),
                    new RuneRequirement("Eitr", 10), new RuneRequirement("BlackMarble", 20),
                },
            });
            // HighHealth is the condition on both Mage tier 6 Minors; their Berserker counterparts
            // use HighFury instead.
            runes.Add(new RuneDefinition                                                     // ᛖ Ehwaz — Tier 6 Minore
            {
                Id = "mage_ehwaz", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 6, Glyph = RuneGlyph.Ehwaz,
                Condition = RuneCondition.HighHealth, EffectArgs = new object[] { 14f, 75f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophySeeker", 1), new RuneRequirement("Carapace", 12),
                    new RuneRequirement("Wisp", 10), new RuneRequirement("YggdrasilWood", 15),
                },
                Modifiers = new RuneModifiers { AbilityDamage = 0.14f },
            });
            // The first argument, 20, is the size of CastTime -0.20, twice mage_raidho's -0.10.
            runes.Add(new RuneDefinition                                                     // ᛗ Mannaz — Tier 6 Minore
            {
                Id = "mage_mannaz", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 6, Glyph = RuneGlyph.Mannaz,
                Condition = RuneCondition.HighHealth, EffectArgs = new object[] { 20f, 75f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyGjall", 1), new RuneRequirement("Sap", 15),
                    new RuneRequirement("BlackCore", 2), new RuneRequirement("Softtissue", 10),
                },
                Modifiers = new RuneModifiers { CastTime = -0.20f },
            });
            // SeedOfEmbers with 3 and 180 is also the Berserker tier 7 Major. That entry replaces
            // ProustitePowder with CharredBone in its third requirement.
            runes.Add(new RuneDefinition                                                     // ᛜ Ingwaz — Tier 7 Maggiore
            {
                Id = "mage_ingwaz", Class = PlayerClass.Mage, Rank = RuneRank.Major, Tier = 7, Glyph = RuneGlyph.Ingwaz,
                Major = RuneMajor.SeedOfEmbers, EffectArgs = new object[] { 3f, 180f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyFader", 1), new RuneRequirement("CelestialFeather", 2),
                    new RuneRequirement("ProustitePowder", 15), new RuneRequirement("Grausten", 25),
                },
            });
            // The Thurisaz glyph also appears on berserker_thurisaz, which is a Major there.
            // Glyphs repeat across classes, so the Id, not the Glyph, identifies a rune.
            runes.Add(new RuneDefinition                                                     // ᚦ Thurisaz — Tier 7 Minore
            {
                Id = "mage_thurisaz", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 7, Glyph = RuneGlyph.Thurisaz,
                EffectArgs = new object[] { 9f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyCharredMage", 1), new RuneRequirement("ProustitePowder", 20),
                    new RuneRequirement("CharredBone", 20), new RuneRequirement("MoltenCore", 4),
                },
                Rider = new RuneRider { Element = RuneElement.Lightning, Scope = RuneRiderScope.Ability, Fraction = 0.09f },
            });
            // The last Mage entry, so it ends the Mage block of All; the Berserker runes follow
            // immediately.
            runes.Add(new RuneDefinition                                                     // ᚾ Naudiz — Tier 7 Minore
            {
                Id = "mage_naudiz", Class = PlayerClass.Mage, Rank = RuneRank.Minor, Tier = 7, Glyph = RuneGlyph.Naudiz,
                EffectArgs = new object[] { 9f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyMorgen", 1), new RuneRequirement("MorgenHeart", 2),
                    new RuneRequirement("Blackwood", 20), new RuneRequirement("AskHide", 10),
                },
                Rider = new RuneRider { Element = RuneElement.Poison, Scope = RuneRiderScope.Ability, Fraction = 0.09f },
            });
        }

        // ---- Berserker ----
        private static void AddBerserkerRunes(List<RuneDefinition> runes)
        {
            // This tier 1 Major asks for the same four materials as mage_kenaz, and the Berserker
            // tier 2 and 3 Majors likewise match their Mage counterparts. From tier 4 on, the
            // Majors' materials differ. EffectArgs starts with the int 4 followed by floats, so
            // each slot must be unboxed as its own type.
            runes.Add(new RuneDefinition                                                     // ᚦ Thurisaz (Tier 1 Maggiore)
            {
                Id = "berserker_thurisaz", Class = PlayerClass.Berserker, Rank = RuneRank.Major, Tier = 1, Glyph = RuneGlyph.Thurisaz,
                Major = RuneMajor.Thornstrike, EffectArgs = new object[] { 4, 45f, 3.2f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyEikthyr", 1), new RuneRequirement("HardAntler", 3),
                    new RuneRequirement("Stone", 25), new RuneRequirement("Flint", 20),
                },
            });
            // Fury-related fields (FuryGain here, FuryDecay on berserker_isaz) appear only on
            // Berserker runes in this catalog.
            runes.Add(new RuneDefinition                                                     // ᚠ Fehu (Tier 1 Minore)
            {
                Id = "berserker_fehu", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 1, Glyph = RuneGlyph.Fehu,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyBoar", 1), new RuneRequirement("DeerHide", 10),
                    new RuneRequirement("Stone", 20), new RuneRequirement("LeatherScraps", 12),
                },
                Modifiers = new RuneModifiers { FuryGain = 0.12f },
            });
            runes.Add(new RuneDefinition                                                     // ᛋ Sowilo (Tier 1 Minore)
            {
                Id = "berserker_sowilo", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 1, Glyph = RuneGlyph.Sowilo,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyDeer", 1), new RuneRequirement("Amber", 3),
                    new RuneRequirement("Flint", 18), new RuneRequirement("Wood", 30),
                },
                Modifiers = new RuneModifiers { MeleeDamage = 0.08f },
            });
            // Mixes two literal arguments with RuneEffects.BornOfNeedMitigation times 100 in the
            // third slot, as mage_eihwaz does with its constant.
            runes.Add(new RuneDefinition                                                     // ᚾ Naudiz (Tier 2 Maggiore)
            {
                Id = "berserker_naudiz", Class = PlayerClass.Berserker, Rank = RuneRank.Major, Tier = 2, Glyph = RuneGlyph.Naudiz,
                Major = RuneMajor.BornOfNeed, EffectArgs = new object[] { 40f, 25f, RuneEffects.BornOfNeedMitigation * 100f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyTheElder", 1), new RuneRequirement("AncientSeed", 2),
                    new RuneRequirement("ElderBark", 25), new RuneRequirement("SurtlingCore", 5),
                },
            });
            runes.Add(new RuneDefinition                                                     // ᛁ Isaz (Tier 2 Minore)
            {
                Id = "berserker_isaz", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 2, Glyph = RuneGlyph.Isaz,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyForestTroll", 1), new RuneRequirement("TrollHide", 10),
                    new RuneRequirement("RoundLog", 20), new RuneRequirement("Coal", 20),
                },
                Modifiers = new RuneModifiers { FuryDecay = -0.35f },
            });
            runes.Add(new RuneDefinition                                                     // ᚹ Wunjo (Tier 2 Minore)
            {
                Id = "berserker_wunjo", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 2, Glyph = RuneGlyph.Wunjo,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyGreydwarfBrute", 1), new RuneRequirement("ElderBark", 20),
                    new RuneRequirement("Resin", 25), new RuneRequirement("Bronze", 4),
                },
                Modifiers = new RuneModifiers { HealthRegen = 0.25f },
            });
            // The first argument tracks RuneEffects.TyrsBargainDiscount times 100, and the second
            // is the literal 4.
            runes.Add(new RuneDefinition                                                     // ᛏ Tiwaz (Tier 3 Maggiore)
            {
                Id = "berserker_tiwaz", Class = PlayerClass.Berserker, Rank = RuneRank.Major, Tier = 3, Glyph = RuneGlyph.Tiwaz,
                Major = RuneMajor.TyrsBargain, EffectArgs = new object[] { RuneEffects.TyrsBargainDiscount * 100f, 4f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyBonemass", 1), new RuneRequirement("WitheredBone", 5),
                    new RuneRequirement("Guck", 20), new RuneRequirement("Iron", 8),
                },
            });
            runes.Add(new RuneDefinition                                                     // ᛟ Othala (Tier 3 Minore)
            {
                Id = "berserker_othala", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 3, Glyph = RuneGlyph.Othala,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyAbomination", 1), new RuneRequirement("Root", 10),
                    new RuneRequirement("IronScrap", 20), new RuneRequirement("BoneFragments", 30),
                },
                Modifiers = new RuneModifiers { Armor = 14f },
            });
            runes.Add(new RuneDefinition                                                     // ᛗ Mannaz (Tier 3 Minore)
            {
                Id = "berserker_mannaz", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 3, Glyph = RuneGlyph.Mannaz,
                Requirements = new[]
                {
                    new RuneRequirement("TrophyDraugrElite", 1), new RuneRequirement("Chain", 2),
                    new RuneRequirement("Entrails", 15), new RuneRequirement("Iron", 6),
                },
                Modifiers = new RuneModifiers { Cooldown = -0.10f },
            });
            runes.Add(new RuneDefinition                                                     // ᚺ Hagalaz (Tier 4 Maggiore)
            {
                Id = "berserker_hagalaz", Class = PlayerClass.Berserker, Rank = RuneRank.Major, Tier = 4, Glyph = RuneGlyph.Hagalaz,
                Major = RuneMajor.Hailbound, EffectArgs = new object[] { 1f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyDragonQueen", 1), new RuneRequirement("DragonTear", 2),
                    new RuneRequirement("Obsidian", 25), new RuneRequirement("Silver", 10),
                },
            });
            // In both classes, the tier 4 and tier 7 Minors are elemental riders, and the tier 5
            // and 6 Minors are conditional modifiers. Berserker riders use Melee scope where the
            // Mage ones use Ability.
            runes.Add(new RuneDefinition                                                     // ᛚ Laguz (Tier 4 Minore)
            {
                Id = "berserker_laguz", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 4, Glyph = RuneGlyph.Laguz,
                EffectArgs = new object[] { 9f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyFrostTroll", 1), new RuneRequirement("FreezeGland", 12),
                    new RuneRequirement("WolfFang", 8), new RuneRequirement("Obsidian", 15),
                },
                Rider = new RuneRider { Element = RuneElement.Frost, Scope = RuneRiderScope.Melee, Fraction = 0.09f },
            });
            // Blunt is used as a rider element only here; every other rider element is Frost,
            // Fire, Lightning or Poison.
            runes.Add(new RuneDefinition                                                     // ᛇ Eihwaz (Tier 4 Minore)
            {
                Id = "berserker_eihwaz", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 4, Glyph = RuneGlyph.Eihwaz,
                EffectArgs = new object[] { 9f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophySGolem", 1), new RuneRequirement("Obsidian", 25),
                    new RuneRequirement("Silver", 8), new RuneRequirement("WolfPelt", 8),
                },
                Rider = new RuneRider { Element = RuneElement.Blunt, Scope = RuneRiderScope.Melee, Fraction = 0.09f },
            });
            runes.Add(new RuneDefinition                                                     // ᚲ Kenaz (Tier 5 Maggiore)
            {
                Id = "berserker_kenaz", Class = PlayerClass.Berserker, Rank = RuneRank.Major, Tier = 5, Glyph = RuneGlyph.Kenaz,
                Major = RuneMajor.Pyre, EffectArgs = new object[] { 90f, 4f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyGoblinKing", 1), new RuneRequirement("YagluthDrop", 2),
                    new RuneRequirement("BlackMetal", 12), new RuneRequirement("Tar", 20),
                },
            });
            // Same arguments, 14 and 50, as mage_gebo. Here the 14 matches MeleeDamage 0.14
            // instead of AbilityDamage.
            runes.Add(new RuneDefinition                                                     // ᚱ Raidho (Tier 5 Minore)
            {
                Id = "berserker_raidho", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 5, Glyph = RuneGlyph.Raidho,
                Condition = RuneCondition.LowHealth, EffectArgs = new object[] { 14f, 50f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyGoblinBrute", 1), new RuneRequirement("BlackMetalScrap", 25),
                    new RuneRequirement("LoxPelt", 8), new RuneRequirement("Needle", 12),
                },
                Modifiers = new RuneModifiers { MeleeDamage = 0.14f },
            });
            runes.Add(new RuneDefinition                                                     // ᛒ Berkanan (Tier 5 Minore)
            {
                Id = "berserker_berkanan", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 5, Glyph = RuneGlyph.Berkanan,
                Condition = RuneCondition.LowHealth, EffectArgs = new object[] { 16f, 50f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyLox", 1), new RuneRequirement("LoxPelt", 10),
                    new RuneRequirement("Tar", 20), new RuneRequirement("BlackMetal", 8),
                },
                Modifiers = new RuneModifiers { IncomingDamage = -0.16f },
            });
            // Same major and argument as mage_perthro, but with a larger Carapace count and a
            // smaller Eitr count.
            runes.Add(new RuneDefinition                                                     // ᛈ Perthro (Tier 6 Maggiore)
            {
                Id = "berserker_perthro", Class = PlayerClass.Berserker, Rank = RuneRank.Major, Tier = 6, Glyph = RuneGlyph.Perthro,
                Major = RuneMajor.TheCup, EffectArgs = new object[] { 3 },
                Requirements = new[]
                {
                    new RuneRequirement("TrophySeekerQueen", 1), new RuneRequirement("Carapace", 18),
                    new RuneRequirement("BlackMarble", 20), new RuneRequirement("Eitr", 8),
                },
            });
            // HighFury with a second argument of 60 appears only on the two Berserker tier 6
            // Minors.
            runes.Add(new RuneDefinition                                                     // ᚨ Ansuz (Tier 6 Minore)
            {
                Id = "berserker_ansuz", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 6, Glyph = RuneGlyph.Ansuz,
                Condition = RuneCondition.HighFury, EffectArgs = new object[] { 14f, 60f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophySeekerBrute", 1), new RuneRequirement("Carapace", 15),
                    new RuneRequirement("YggdrasilWood", 15), new RuneRequirement("Sap", 12),
                },
                Modifiers = new RuneModifiers { MeleeDamage = 0.14f },
            });
            runes.Add(new RuneDefinition                                                     // ᛖ Ehwaz (Tier 6 Minore)
            {
                Id = "berserker_ehwaz", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 6, Glyph = RuneGlyph.Ehwaz,
                Condition = RuneCondition.HighFury, EffectArgs = new object[] { 16f, 60f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyGjall", 1), new RuneRequirement("Softtissue", 12),
                    new RuneRequirement("BlackMarble", 15), new RuneRequirement("Wisp", 8),
                },
                Modifiers = new RuneModifiers { IncomingDamage = -0.16f },
            });
            runes.Add(new RuneDefinition                                                     // ᛜ Ingwaz (Tier 7 Maggiore)
            {
                Id = "berserker_ingwaz", Class = PlayerClass.Berserker, Rank = RuneRank.Major, Tier = 7, Glyph = RuneGlyph.Ingwaz,
                Major = RuneMajor.SeedOfEmbers, EffectArgs = new object[] { 3f, 180f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyFader", 1), new RuneRequirement("CelestialFeather", 2),
                    new RuneRequirement("CharredBone", 30), new RuneRequirement("Grausten", 25),
                },
            });
            // In ForClass this Minor comes before berserker_jera within tier 7, because
            // "berserker_gebo" sorts first by ordinal Id.
            runes.Add(new RuneDefinition                                                     // ᚷ Gebo (Tier 7 Minore)
            {
                Id = "berserker_gebo", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 7, Glyph = RuneGlyph.Gebo,
                EffectArgs = new object[] { 9f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyCharredMelee", 1), new RuneRequirement("MoltenCore", 4),
                    new RuneRequirement("CharredBone", 25), new RuneRequirement("AskHide", 12),
                },
                Rider = new RuneRider { Element = RuneElement.Fire, Scope = RuneRiderScope.Melee, Fraction = 0.09f },
            });
            // The last entry built, so it is the final element of All. It mirrors mage_naudiz's
            // Poison rider at the same 0.09 Fraction, but with Melee scope.
            runes.Add(new RuneDefinition                                                     // ᛃ Jera (Tier 7 Minore)
            {
                Id = "berserker_jera", Class = PlayerClass.Berserker, Rank = RuneRank.Minor, Tier = 7, Glyph = RuneGlyph.Jera,
                EffectArgs = new object[] { 9f },
                Requirements = new[]
                {
                    new RuneRequirement("TrophyAsksvin", 1), new RuneRequirement("AskHide", 15),
                    new RuneRequirement("ScaleHide", 12), new RuneRequirement("Blackwood", 20),
                },
                Rider = new RuneRider { Element = RuneElement.Poison, Scope = RuneRiderScope.Melee, Fraction = 0.09f },
            });
        }
    }
}
