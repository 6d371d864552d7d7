// Stand-in for the game (Valheim): the vanilla prefab catalogue (items, trophies, weapons, the Hammer and its pieces,
// stations, creatures, effects and status effects) as plain data with plausible stats.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

// Create() builds the catalogue once; ZNetScene.Awake and ObjectDB.Awake both call it, so it is complete
// whichever wakes first. The prefabs are active objects under an inactive root: they never wake, and an
// Instantiate of one gives a live object at the scene root.
public static class VanillaPrefabs
{
    public static readonly List<GameObject> Prefabs = new List<GameObject>();
    public static readonly List<Recipe> Recipes = new List<Recipe>();
    public static readonly List<StatusEffect> StatusEffects = new List<StatusEffect>();
    private static GameObject s_root;

    public static GameObject Get(string name) => Prefabs.Find(p => p.name == name);

    private const string Materials =
        "Wood Stone Flint Resin RoundLog:Core_wood FineWood ElderBark:Ancient_bark YggdrasilWood Blackwood:Ashwood " +
        "LeatherScraps DeerHide TrollHide WolfPelt LoxPelt ScaleHide AskHide:Asksvin_hide HardAntler GreydwarfEye " +
        "SurtlingCore AncientSeed Amber AmberPearl Coal Copper Tin Bronze Iron IronScrap:Scrap_iron Silver BlackMetal " +
        "BlackMetalScrap Crystal Obsidian FreezeGland WolfFang DragonTear Chain WitheredBone BoneFragments Root Guck " +
        "Entrails Needle LinenThread Flax Barley Tar YagluthDrop:Torn_spirit Carapace Eitr:Refined_eitr Sap BlackMarble " +
        "BlackCore Softtissue:Soft_tissue Wisp MoltenCore CelestialFeather CharredBone Grausten ProustitePowder MorgenHeart";

    private const string Trophies =
        "Eikthyr Boar Deer Neck Greydwarf GreydwarfBrute GreydwarfShaman TheElder ForestTroll Skeleton Bonemass Draugr " +
        "DraugrElite Abomination Wolf Fenring Hatchling SGolem FrostTroll DragonQueen Goblin GoblinBrute GoblinShaman " +
        "GoblinKing Lox Seeker SeekerBrute SeekerQueen Gjall Asksvin CharredMelee CharredMage Morgen Fader";

    public static void Create()
    {
        if (s_root != null) return;
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        Object.DontDestroyOnLoad(s_root);

        foreach (string entry in Materials.Split(' '))
        {
            string[] parts = entry.Split(':');
            string display = parts.Length > 1 ? parts[1].Replace('_', ' ') : Words(parts[0]);
            bool metal = Array.IndexOf(new[] { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal" }, parts[0]) >= 0;
            Item(parts[0], display, ItemDrop.ItemData.ItemType.Material, metal ? 1f : 0.5f, metal ? 30 : 50);
        }
        foreach (string creature in Trophies.Split(' '))
            Item("Trophy" + creature, Words(creature) + " trophy", ItemDrop.ItemData.ItemType.Trophy, 1f, 20);

        Word("KEY_Use", "E");
        Word("msg_blocked", "Something blocks the way");
        Word("msg_blockedbyboss", "A boss is near, the way is blocked");
        Word("msg_noteleport", "You cannot teleport carrying that");

        CreateStatusEffects();
        CreateEffects();
        CreatePieces();
        CreateTools();
        CreateCreatures();
    }

    private static string Words(string camel)
    {
        string spaced = Regex.Replace(camel, "(?<=[a-z])(?=[A-Z])", " ");
        return spaced.Substring(0, 1) + spaced.Substring(1).ToLowerInvariant();
    }

    private static GameObject Prefab(string name, string layer = null)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        int index = layer != null ? LayerMask.NameToLayer(layer) : -1;
        if (index >= 0) go.layer = index;
        Prefabs.Add(go);
        return go;
    }

    // A mesh child (a named primitive mesh) with its renderer, optionally with a box collider of its size.
    private static GameObject Visual(GameObject parent, string name, string mesh, Vector3 size, Vector3 center, bool collider)
    {
        GameObject go = new GameObject(name);
        go.layer = parent.layer;
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = center;
        go.transform.localScale = size;
        // The mesh carries only a name and has no vertices, so nothing is drawn, unlike Unity's
        // built-in primitives or the game's modelled prefabs.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = mesh };
        go.AddComponent<MeshRenderer>();
        if (collider) go.AddComponent<BoxCollider>();
        return go;
    }

    private static string Word(string token, string text)
    {
        Localization.instance.AddWord(token, text);
        return "$" + token;
    }

    private static ItemDrop Item(string name, string display, ItemDrop.ItemData.ItemType type, float weight, int stack)
    {
        GameObject go = Prefab(name, "item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = Word("item_" + name.ToLowerInvariant(), display);
        shared.m_description = Word("item_" + name.ToLowerInvariant() + "_description", display + ".");
        shared.m_itemType = type;
        shared.m_weight = weight;
        shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        Visual(go, "model", "Cube", Vector3.one * 0.3f, new Vector3(0f, 0.15f, 0f), true);
        return drop;
    }

    private static Attack Swing(string animation, float stamina, float eitr, float range, Attack.AttackType type = Attack.AttackType.Horizontal) =>
        new Attack { m_attackType = type, m_attackAnimation = animation, m_attackStamina = stamina, m_attackEitr = eitr, m_attackRange = range };

    private static ItemDrop Weapon(string name, string display, ItemDrop.ItemData.ItemType type, Skills.SkillType skill,
        HitData.DamageTypes damage, HitData.DamageTypes perLevel, Attack attack, Attack secondary, float weight, float length)
    {
        ItemDrop drop = Item(name, display, type, weight, 1);
        Object.DestroyImmediate(drop.transform.Find("model").gameObject);
        GameObject attach = new GameObject("attach");
        attach.transform.SetParent(drop.transform, false);
        Visual(attach, "mesh", "Cylinder", new Vector3(0.08f, length, 0.08f), new Vector3(0f, length / 2f, 0f), false);
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_skillType = skill;
        shared.m_damages = damage;
        shared.m_damagesPerLevel = perLevel;
        shared.m_attack = attack;
        shared.m_secondaryAttack = secondary;
        shared.m_maxQuality = 4;
        shared.m_useDurability = true;
        shared.m_maxDurability = 200f;
        shared.m_durabilityPerLevel = 50f;
        drop.m_itemData.m_durability = shared.m_maxDurability;
        return drop;
    }

    private static Piece.Requirement[] Needs(params object[] pairs)
    {
        var list = new List<Piece.Requirement>();
        for (int i = 0; i < pairs.Length; i += 2)
            list.Add(new Piece.Requirement { m_resItem = Get((string)pairs[i]).GetComponent<ItemDrop>(), m_amount = (int)pairs[i + 1], m_amountPerLevel = Math.Max(1, (int)pairs[i + 1] / 2) });
        return list.ToArray();
    }

    private static void AddRecipe(ItemDrop item, CraftingStation station, int level, Piece.Requirement[] resources)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item.name;
        recipe.m_item = item;
        recipe.m_craftingStation = station;
        recipe.m_repairStation = station;
        recipe.m_minStationLevel = level;
        recipe.m_resources = resources;
        Recipes.Add(recipe);
    }

    private static HitData.DamageTypes Dmg(float blunt = 0f, float slash = 0f, float pierce = 0f, float chop = 0f,
        float fire = 0f, float frost = 0f, float lightning = 0f) =>
        new HitData.DamageTypes { m_blunt = blunt, m_slash = slash, m_pierce = pierce, m_chop = chop, m_fire = fire, m_frost = frost, m_lightning = lightning };

    private static void CreateStatusEffects()
    {
        SE("Burning", "Burning", 5f, 1f, -3f, 0f);
        SE("Frost", "Frozen", 5f, 0f, 0f, -0.5f);
        SE("Poison", "Poisoned", 10f, 1f, -2f, 0f);
        SE("Lightning", "Shocked", 2f, 0f, 0f, -0.2f);
        SE("Spirit", "Spirit damage", 3f, 1f, -2f, 0f);
        SE("Wet", "Wet", 60f, 0f, 0f, 0f).m_staminaRegenMultiplier = 0.85f;
    }

    private static SE_Stats SE(string name, string display, float ttl, float tick, float healthPerTick, float speed)
    {
        SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = name;
        se.m_name = Word("se_" + name.ToLowerInvariant() + "_name", display);
        se.m_nameHash = name.GetStableHashCode();
        se.m_ttl = ttl;
        se.m_tickInterval = tick;
        se.m_healthPerTick = healthPerTick;
        se.m_speedModifier = speed;
        StatusEffects.Add(se);
        return se;
    }

    // Visual effects carry a particle system; sound effects a ZSFX that prints "[audio] name" when it wakes.
    private static void CreateEffects()
    {
        foreach (string fx in new[] { "fx_DvergerMage_Ice_hit", "fx_DvergerMage_Nova_ring", "fx_Fader_Fissure_Prespawn", "fx_GP_Activation",
            "fx_chainlightning_hit", "fx_fenring_icenova", "fx_fireball_staff_explosion", "fx_goblinking_meteor_hit", "fx_shield_start" })
            Prefab(fx).AddComponent<ParticleSystem>();
        foreach (string sfx in new[] { "sfx_OpenPortal", "sfx_dverger_ice_aoe_start", "sfx_fader_spawn_meteor_ambience",
            "sfx_fader_spawn_meteor_arrival", "sfx_firestaff_launch", "sfx_imp_fireball_explode", "sfx_leech_attack_hit",
            "sfx_shieldgenerator_startup", "sfx_skull_summon_skeleton", "sfx_staff_lightning_fire" })
            Prefab(sfx).AddComponent<ZSFX>().m_clipName = sfx;
    }

    private static CraftingStation s_workbench, s_forge;
    private static PieceTable s_hammerTable;

    private static Piece MakePiece(string name, string display, CraftingStation station, Vector3 size, params object[] needs)
    {
        GameObject go = Prefab(name, "piece");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        string token = name.StartsWith("piece_") ? name : "piece_" + name.ToLowerInvariant();
        piece.m_name = Word(token, display);
        piece.m_description = Word(token + "_description", display + ".");
        piece.m_craftingStation = station;
        piece.m_resources = Needs(needs);
        go.AddComponent<WearNTear>();
        Visual(go, "model", "Cube", size, new Vector3(0f, size.y / 2f, 0f), true);
        if (s_hammerTable != null) s_hammerTable.m_pieces.Add(go);
        return piece;
    }

    private static CraftingStation Station(Piece piece, float range)
    {
        CraftingStation station = piece.gameObject.AddComponent<CraftingStation>();
        station.m_name = piece.m_name;
        station.m_rangeBuild = range;
        return station;
    }

    private static void CreatePieces()
    {
        s_hammerTable = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
        s_workbench = Station(MakePiece("piece_workbench", "Workbench", null, new Vector3(2f, 1f, 1f), "Wood", 10), 20f);
        s_forge = Station(MakePiece("forge", "Forge", s_workbench, new Vector3(2f, 2f, 2f), "Stone", 4, "Coal", 4, "Wood", 10, "Copper", 6), 20f);
        MakePiece("stone_floor_2x2", "Stone floor 2x2", s_workbench, new Vector3(2f, 0.5f, 2f), "Stone", 6);
        MakePiece("piece_groundtorch_wood", "Standing wood torch", s_workbench, new Vector3(0.3f, 1.6f, 0.3f), "Wood", 2, "Resin", 2);
        MakePiece("darkwood_pole4", "Darkwood pole", s_workbench, new Vector3(0.25f, 4f, 0.25f), "FineWood", 2);
        Piece portal = MakePiece("portal_wood", "Portal", s_workbench, new Vector3(3f, 3.5f, 0.6f), "FineWood", 20, "GreydwarfEye", 10, "SurtlingCore", 2);
        portal.gameObject.AddComponent<TeleportWorld>();
        GameObject trigger = new GameObject("TELEPORT");
        trigger.transform.SetParent(portal.transform, false);
        trigger.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        trigger.AddComponent<BoxCollider>().isTrigger = true;
        trigger.AddComponent<TeleportWorldTrigger>();

        GameObject stone = Prefab("BossStone_TheElder", "static_solid");
        Visual(stone, "model", "Cube", new Vector3(1.5f, 3f, 1f), new Vector3(0f, 1.5f, 0f), true);
    }

    private static void CreateTools()
    {
        ItemDrop hammer = Weapon("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, Skills.SkillType.Clubs, Dmg(blunt: 4f), default,
            null, null, 2f, 0.6f);
        hammer.m_itemData.m_shared.m_buildPieces = s_hammerTable;
        AddRecipe(hammer, null, 1, Needs("Wood", 3, "Stone", 2));

        ItemDrop club = Weapon("Club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs,
            Dmg(blunt: 12f), Dmg(blunt: 3f), Swing("swing_club", 6f, 0f, 2f), Swing("swing_club", 12f, 0f, 2f), 2f, 0.9f);
        AddRecipe(club, null, 1, Needs("Wood", 6));
        ItemDrop axe = Weapon("AxeStone", "Stone axe", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes,
            Dmg(slash: 10f, chop: 15f), Dmg(slash: 3f, chop: 3f), Swing("swing_axe", 8f, 0f, 2.2f), null, 2f, 0.9f);
        AddRecipe(axe, s_workbench, 1, Needs("Wood", 5, "Stone", 4));
        ItemDrop battleaxe = Weapon("Battleaxe", "Battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes,
            Dmg(slash: 70f, chop: 40f), Dmg(slash: 6f), Swing("battleaxe", 20f, 0f, 2.8f), Swing("battleaxe_secondary", 30f, 0f, 2.8f), 4f, 1.8f);
        AddRecipe(battleaxe, s_forge, 3, Needs("ElderBark", 35, "Iron", 30, "LeatherScraps", 6));

        Weapon("StaffFireball", "Staff of embers", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic,
            Dmg(blunt: 10f, fire: 85f), Dmg(fire: 5f), Swing("staff_fireball", 0f, 35f, 30f, Attack.AttackType.Projectile), null, 2f, 2f);
        Weapon("StaffIceShards", "Staff of frost", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic,
            Dmg(pierce: 6f, frost: 12f), Dmg(frost: 1f), Swing("staff_rapidfire", 0f, 5f, 25f, Attack.AttackType.Projectile), null, 2f, 2f);
        Weapon("StaffLightning", "Dundr", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.ElementalMagic,
            Dmg(lightning: 40f), Dmg(lightning: 4f), Swing("staff_lightning", 0f, 30f, 30f, Attack.AttackType.Projectile), null, 2f, 2f);
    }

    private static void CreateCreatures()
    {
        GameObject player = Prefab("Player", "player");
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>().mass = 60f;
        player.AddComponent<ZSyncAnimation>();
        player.AddComponent<VisEquipment>();
        player.AddComponent<Skills>();
        player.AddComponent<Player>();
        Visual(player, "model", "Capsule", new Vector3(1f, 1.8f, 1f), new Vector3(0f, 0.9f, 0f), false);

        Creature("Boar", "Boar", Character.Faction.ForestMonsters, 10f, 8f, "LeatherScraps", "TrophyBoar");
        Creature("Deer", "Deer", Character.Faction.AnimalsVeg, 10f, 0f, "DeerHide", "TrophyDeer");
        Creature("Neck", "Neck", Character.Faction.ForestMonsters, 5f, 6f, "Entrails", "TrophyNeck");
        Creature("Greyling", "Greyling", Character.Faction.ForestMonsters, 20f, 6f, "Resin", null);
        Creature("Greydwarf", "Greydwarf", Character.Faction.ForestMonsters, 40f, 14f, "GreydwarfEye", "TrophyGreydwarf");
        Creature("Troll", "Troll", Character.Faction.ForestMonsters, 600f, 70f, "TrollHide", "TrophyForestTroll").m_attackRange = 3f;
        Creature("Skeleton", "Skeleton", Character.Faction.Undead, 40f, 25f, "BoneFragments", "TrophySkeleton");
        Creature("Skeleton_Friendly", "Skeleton", Character.Faction.PlayerSpawned, 40f, 25f, null, null).gameObject.AddComponent<Tameable>();
        Creature("Draugr", "Draugr", Character.Faction.Undead, 100f, 40f, "Entrails", "TrophyDraugr");
        Creature("Wolf", "Wolf", Character.Faction.MountainMonsters, 80f, 30f, "WolfPelt", "TrophyWolf");
        Creature("Goblin", "Fuling", Character.Faction.PlainsMonsters, 175f, 50f, "Flax", "TrophyGoblin");
        Creature("Lox", "Lox", Character.Faction.PlainsMonsters, 1000f, 80f, "LoxPelt", "TrophyLox").m_attackRange = 2.5f;
        Creature("Seeker", "Seeker", Character.Faction.MistlandsMonsters, 200f, 60f, "Carapace", "TrophySeeker");
        MonsterAI eikthyr = Creature("Eikthyr", "Eikthyr", Character.Faction.Boss, 500f, 20f, "HardAntler", "TrophyEikthyr");
        eikthyr.GetComponent<Character>().m_boss = true;
        eikthyr.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_eikthyr";
    }

    private static MonsterAI Creature(string name, string display, Character.Faction faction, float health, float damage, string drop, string trophy)
    {
        GameObject go = Prefab(name, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>().mass = health >= 500f ? 200f : 60f;
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>();
        // Every creature here gets Humanoid and MonsterAI; in the game, Deer is a plain Character
        // driven by AnimalAI.
        Humanoid character = go.AddComponent<Humanoid>();
        character.m_name = Word("enemy_" + name.ToLowerInvariant(), display);
        character.m_faction = faction;
        character.m_health = health;
        if (health >= 500f) { character.m_height = 3f; character.m_radius = 1f; }
        MonsterAI ai = go.AddComponent<MonsterAI>();
        ai.m_attackDamage = damage;
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        if (drop != null) drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(drop), m_amountMin = 1, m_amountMax = 2 });
        // Every trophy here drops one time in ten, Eikthyr's included; in the game, a boss always
        // drops its trophy.
        if (trophy != null) drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get(trophy), m_chance = 0.1f });
        Visual(go, "model", "Capsule", new Vector3(character.m_radius * 2f, character.m_height, character.m_radius * 2f),
            new Vector3(0f, character.m_height / 2f, 0f), false);
        return ai;
    }
}

// A sound effect: prints "[audio] clip" when it wakes (the game's ZSFX plays its clip on awake).
public class ZSFX : MonoBehaviour
{
    public string m_clipName = "";

    private void Awake() => Console.WriteLine("[audio] " + m_clipName);
}
