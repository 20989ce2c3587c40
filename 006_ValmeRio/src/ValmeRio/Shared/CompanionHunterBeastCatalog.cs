/*
 * Sorts monster runtime paths into beast categories stored as flag values that can be combined,
 * and tells whether a path matches the categories a caller has chosen. Every lookup first goes
 * through NormalizePath, which trims the input and drops a trailing all-digit "@" suffix. The
 * result is then looked up case-insensitively in the fixed path table ByPath. TypeIds turns the
 * flags found for a path back into category ids, in the order of Types. IsSelectedBeast works the
 * other way: it folds caller-supplied ids into one flag set through TypeById and tests that set
 * for overlap. All tables are built once during static initialization, and TypeById needs Types to
 * be filled in first.
 */
namespace ValmeRio.Shared;

/// <summary>
/// Every member is static. The lookup tables are assigned once by field and property initializers,
/// and no member here writes to them afterwards. Static initializers run in the order they appear,
/// so Types and AllTypeIds are filled before TypeById at the bottom reads Types. ByPath depends on
/// nothing else. If any initializer throws, such as ToDictionary on a repeated id, the type fails
/// to initialize, and every later use of the class fails with a TypeInitializationException.
/// </summary>
public static class CompanionHunterBeastCatalog
{
    /// <summary>
    /// Public long constant that no member of this class reads; it takes no part in lookups. As a
    /// const it is copied into calling assemblies at compile time, so after changing it those
    /// callers must be rebuilt or they keep the old value.
    /// </summary>
    public const long SourceIndexLength = 139_143_351L;
    /// <summary>
    /// A raw tick count kept as a constant next to SourceIndexLength. Nothing in this class reads,
    /// converts or checks it, so editing it has no effect on any lookup here. Like any const, it is
    /// baked into callers when they compile.
    /// </summary>
    public const long SourceIndexLastWriteUtcTicks = 639_234_166_963_033_223L;
    /// <summary>
    /// Reads ByPath.Count on each call instead of caching it, so it always agrees with the table.
    /// ByPath compares keys with OrdinalIgnoreCase and is filled through the indexer. Two entries
    /// that differ only in letter case, or that repeat verbatim, therefore collapse into one key
    /// and count once.
    /// </summary>
    public static int BeastPathCount => ByPath.Count;

    /// <summary>
    /// Ordered list of the categories a caller can select. Each entry pairs a lowercase id, a
    /// second string that nothing in this class reads, and one flag value. This order is the order
    /// in which TypeIds and AllTypeIds report ids, so reordering entries changes their output. Ids
    /// must be unique, because TypeById is built from this list with ToDictionary and a repeated id
    /// would throw during type initialization. Ids are matched case-sensitively when callers select
    /// types, so "mammal" is accepted and "Mammal" is not.
    /// </summary>
    public static IReadOnlyList<CompanionHunterBeastTypeDefinition> Types { get; } = new[]
    {
        new CompanionHunterBeastTypeDefinition("amphibian", "Amphibian", CompanionHunterBeastType.Amphibian),
        new CompanionHunterBeastTypeDefinition("avian", "Avian", CompanionHunterBeastType.Avian),
        new CompanionHunterBeastTypeDefinition("crustacean", "Crustacean", CompanionHunterBeastType.Crustacean),
        new CompanionHunterBeastTypeDefinition("feline", "Feline", CompanionHunterBeastType.Feline),
        new CompanionHunterBeastTypeDefinition("mammal", "Mammal", CompanionHunterBeastType.Mammal),
        new CompanionHunterBeastTypeDefinition("primate", "Primate", CompanionHunterBeastType.Primate),
        new CompanionHunterBeastTypeDefinition("reptile", "Reptile", CompanionHunterBeastType.Reptile),
        new CompanionHunterBeastTypeDefinition("rodent", "Rodent", CompanionHunterBeastType.Rodent),
        new CompanionHunterBeastTypeDefinition("other", "Other Beast", CompanionHunterBeastType.Other)
    };

    /// <summary>
    /// Snapshot of every id in Types, in the same order: nine entries, from "amphibian" to "other".
    /// It is computed once at type initialization. It works only because it appears after Types. If
    /// it were moved above Types, Types would still be null when Select runs and the class would
    /// fail to initialize. Later callers get the same array on every access.
    /// </summary>
    public static IReadOnlyList<string> AllTypeIds { get; } = Types.Select(definition => definition.Id).ToArray();

    /// <summary>
    /// Normalizes the path before the lookup. So "Metadata/Monsters/Wolves/Wolf1@12" and "
    /// metadata/monsters/wolves/wolf1 " both hit the Wolf1 entry and yield Mammal. A null or blank
    /// path becomes the empty string, which is not a key, so the method returns false instead of
    /// throwing. On a miss the out value is default(CompanionHunterBeastType), so callers should
    /// branch on the return value rather than inspect the flags.
    /// </summary>
    public static bool TryGetTypes(string? runtimePath, out CompanionHunterBeastType types) =>
        ByPath.TryGetValue(NormalizePath(runtimePath), out types);

    /// <summary>
    /// Tells whether a path is a known beast whose categories overlap the caller's selection. A
    /// null selection means no filter. An empty selection, or one with no recognized ids, matches
    /// nothing. Example: "Metadata/Monsters/Monkeys/MonkeyJungle" is stored as Mammal | Primate.
    /// The selection ["primate", "avian"] folds to Primate | Avian, shares Primate, and returns
    /// true, while ["avian"] returns false. The selection is enumerated at most once and is not
    /// kept after the call.
    /// </summary>
    public static bool IsSelectedBeast(string? runtimePath, IEnumerable<string>? selectedTypeIds)
    {
        // An unknown or blank path is rejected before the selection is even looked at. So a null
        // selection, which otherwise accepts everything, cannot make a monster missing from ByPath
        // count as selected. A lazily built selection sequence is never enumerated in this case.
        if (!TryGetTypes(runtimePath, out var types))
            return false;
        // Null stands for "no filter". Every path found in ByPath passes, whatever its flags,
        // including paths stored only as Other.
        if (selectedTypeIds == null)
            return true;

        // The set starts from None and grows by bitwise OR, so repeated ids change nothing:
        // ["mammal", "mammal"] gives the same set as ["mammal"]. Id order in the selection does
        // not matter either.
        var selected = CompanionHunterBeastType.None;
        // Each id is handled on its own. Unknown or blank ids are skipped rather than failing the
        // whole call, so ["mammal", "dragon"] behaves exactly like ["mammal"].
        foreach (var id in selectedTypeIds)
        {
            // The blank check also keeps null entries away from TypeById, whose TryGetValue would
            // throw on a null key. The lookup is ordinal and case-sensitive, and ids are not
            // trimmed, so "Mammal" and " mammal" are silently ignored rather than matched to
            // "mammal".
            if (!string.IsNullOrWhiteSpace(id) && TypeById.TryGetValue(id, out var type))
                selected |= type;
        }

        // The first test makes a selection that recognized nothing return false. This differs from
        // the null case above: [] and ["dragon"] both reject every path. The second test passes
        // when the two sets share at least one flag. A path stored as Mammal | Rodent is therefore
        // selected by ["rodent"] alone, without "mammal".
        return selected != CompanionHunterBeastType.None && (types & selected) != CompanionHunterBeastType.None;
    }

    /// <summary>
    /// Lists the category ids a known path belongs to, or an empty array when the path is unknown.
    /// Example: "Metadata/Monsters/LeagueRitual/DemonFaction/DemonRat" is stored as Mammal | Rodent
    /// and yields ["mammal", "rodent"]. The ids come out in Types order, not in the order the flags
    /// were written in ByPath. For a known path, a new array is built on every call.
    /// </summary>
    public static IReadOnlyList<string> TypeIds(string? runtimePath)
    {
        // Array.Empty hands back a shared, cached empty array. Unknown paths therefore cost no
        // allocation, and callers always get a list with Count 0, never null.
        if (!TryGetTypes(runtimePath, out var types))
            return Array.Empty<string>();

        // Walks Types rather than the bits of the path's flags. So only categories defined in
        // Types can appear, and the result follows Types order. A definition is kept when its flag
        // shares any bit with the path's flags. Adding a new category therefore needs an entry in
        // Types before TypeIds can report it.
        return Types
            .Where(definition => (types & definition.Type) != CompanionHunterBeastType.None)
            .Select(definition => definition.Id)
            .ToArray();
    }

    public static string NormalizePath(string? runtimePath)
    {
        // A null input becomes the empty string here, which keeps the rest of the method free of
        // null checks. Trimming happens once, before the suffix check. So "Wolf1 @3" loses the
        // suffix but keeps the inner space and becomes "Wolf1 ", which matches no key.
        var value = runtimePath?.Trim() ?? string.Empty;
        // Only the last '@' is considered, and the method makes a single pass. "A@1@2" loses "@2"
        // and keeps "A@1"; the remaining suffix is not stripped again.
        var atIndex = value.LastIndexOf('@');
        // Each condition guards the next, thanks to short-circuit evaluation. atIndex > 0 rejects
        // a missing '@' (-1) and an '@' at the very start, which would otherwise leave an empty
        // path. atIndex + 1 < value.Length requires at least one character after the '@'. Without
        // it, IndexOfAnyExceptInRange on the empty span would return -1, and "Wolf1@" would be cut
        // to "Wolf1". The range check accepts only the characters '0' through '9', so other
        // Unicode digits, a sign or a space keep the suffix.
        if (atIndex > 0 && atIndex + 1 < value.Length &&
            value.AsSpan(atIndex + 1).IndexOfAnyExceptInRange('0', '9') < 0)
            value = value[..atIndex];

        // Returns the trimmed string even when no suffix was removed, so NormalizePath(" X ") is
        // "X" and NormalizePath(null) is "".
        return value;
    }

    /// <summary>
    /// Table from exact runtime path to its category flags, the data behind TryGetTypes,
    /// IsSelectedBeast, TypeIds and BeastPathCount. Keys are whole paths compared with
    /// OrdinalIgnoreCase. There is no prefix or folder matching, so a deeper path under a listed
    /// folder is not found, and a path written with backslashes also misses. A value may combine
    /// flags, as in Mammal | Primate. The initializer uses the indexer, so a repeated key,
    /// including one that differs only in case, silently replaces the earlier value instead of
    /// throwing.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CompanionHunterBeastType> ByPath = new Dictionary<string, CompanionHunterBeastType>(StringComparer.OrdinalIgnoreCase)
    {
        ["Metadata/Monsters/AntCarrierMonster/AntCarrier"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ArmadilloDemon/ArmadilloDemon"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ArmadilloDemon/Runemarked/ArmadilloDemonRunemarked"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/AscendancyBatMonster/AscendancyBat"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/BaneSapling/BaneSapling"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Baron/BaronBossHumanFormWolf"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Baron/BaronBossHumanFormWolfMap"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Baron/BaronWerewolfProwlerSummon"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Baron/BaronWerewolfSummon"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Bird/MutantBird"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird/MutantBirdDog"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBird2"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBird2Map"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBird2Minion1"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBird2Minion2"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBird2NOUltimatum"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBird2Standalone"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBirdDog2_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBirdDog2_Minion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Bird2/MutantBirdDog2_Standalone"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/BloodChieftain/MonkeyChiefJungle"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/BloodFeverKarui/BloodFeverBoar"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/BoneCultists/BoneCultists_Beast/BoneCultistBeast"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/BoneCultists/BoneCultists_Beast/Runemarked/BoneCultistBeastRunemarked"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/BrainWorm/DuneLurker_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/BrainWorm/DuneLurkerSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/BrainWorm/DuneLurkerStrongbox"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/BrambleHulk/BrambleHulk1"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Breach/Monsters/FingersBat/FingersBat"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Breach/Monsters/FingersBat/FingersBatEmerge"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/BrineMaiden/BrineMaiden"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/BrineMaiden/BrineMaidenClamEncounter"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/CarrionWing/CarrionWing_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/CaveDweller/CaveDweller"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CaveDweller/CaveDwellerSanctumTrial__"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CaveDweller/CaveDwellerStrongbox"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChaosGodGorilla/ChaosGodGorilla_"] = CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/ChaosGodGorilla/ChaosGodGorillaInterlude"] = CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/ChaosGodGorilla/ChaosGodGorillaStrongbox"] = CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/ChaosGodJaguar/ChaosGodJaguar_"] = CompanionHunterBeastType.Feline,
        ["Metadata/Monsters/ChaosGodJaguar/ChaosGodJaguarStrongbox"] = CompanionHunterBeastType.Feline,
        ["Metadata/Monsters/ChaosGodOwlBoss/ChaosGodOwlBoss__"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodOwlBoss/ChaosGodOwlBoss__Standalone"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodOwlBoss/ChaosGodOwlBossMAP_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodOwlBoss/ChaosGodOwlBossMinion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodOwlBoss/IcyOwlBoss"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodOwlBoss/IcyOwlBossMap"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodOwlBoss/IcyOwlBossMinion1"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodOwlBoss/IcyOwlBossMinion2"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodOwlBoss/IcyOwlBossStandalone"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodRangedFodder/ChaosGodRangedFodder_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChaosGodRangedFodder/ChaosGodRangedFodderStrongbox"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChaosGodTriceratops/ChaosGodTriceratops_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodTriceratops/ChaosGodTriceratopsStrongbox"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChaosGodTriHeadBat/ChaosGodTri-headBat_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChaosGodTriHeadBat/ChaosGodTri-headBatInterlude"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChaosGodTriHeadBat/ChaosGodTri-headBatStrongbox"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChawMongrel/ChawMongrel"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChawMongrel/ChawMongrelLeash"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChawMongrel/ChawMongrelLeashBoss"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ChimeraWetlandsBoss/ChimeraWetlandsBoss"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChimeraWetlandsBoss/ChimeraWetlandsBossMinion1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChimeraWetlandsBoss/ChimeraWetlandsBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChimeraWetlandsBoss/ChimeraWetlandsBossSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ChimeraWetlandsBoss/ChimeraWetlandsBossSTANDALONEExpedition"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CompanionBear/CompanionBearPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Companions/SpiritVessel"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ConstrictorCorpse/ConstrictorCorpse"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/ConstrictorCorpse/ConstrictorCorpseRanged_"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/CrabMonsters/CrabCoconut"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/Crow/CrowCarrion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/CrowBell/CrowBellBoss_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CrowBell/CrowBellBossEnragedMap_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CrowBell/CrowBellBossEnragedSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CrowBell/CrowBellBossMap_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CrowBell/CrowBellBossMinion1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CrowBell/CrowBellBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/CrowBell/CrowBellBossSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Daemon/RavenousSwarmPlayer/RavenousSwarmPlayerSummoned"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DeepDwellerBoss/Runemarked/SpikedDwellerRunemarked"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/DeepDwellerBoss/SpikedDweller"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/DemonSpiders/BlackStrider"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/BlackStrider/Runemarked/BlackStriderRunemarked"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/BlackStriderEmerge"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/BlackStriderEmergeInterlude"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/BlackStriderEmergeSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/BlackStriderSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/MeleeSpider"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/MeleeSpiderEmergeDrop_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/MeleeSpiderSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/DemonSpiders/SpiderSabre"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ElectricStingray/ElectricStingray_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ElectricStingray/Runemarked/ElectricStingrayRunemarked"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ElephantRhino/ElephantRhino"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/EtchedBeetles/LargeEtchedBeetle_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/LargeEtchedBeetleBoss"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/LargeEtchedBeetleBossMinion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/LargeEtchedBeetleSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/LargeEtchedBeetleStrongbox"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/MediumEtchedBeetleArmouredDull"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/MediumEtchedBeetleArmouredTuskWide"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/MediumEtchedBeetleArmouredTuskWideSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/MediumEtchedBeetleSummon"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/SmallEtchedBeetleArmoured"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/SmallEtchedBeetleArmouredDull"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/SmallEtchedBeetleArmouredDullSanctumScorpionBoss"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/EtchedBeetles/SmallEtchedBeetleArmouredSanctumTrial_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/FallenGods/FallenGodMinibossStagMinion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/FaridunLizards/FaridunLizard_"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/FaridunLizards/FaridunLizard_Armoured_"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/FaridunLizards/FaridunLizardStrongbox"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/Frog/PaleFrog1"] = CompanionHunterBeastType.Amphibian,
        ["Metadata/Monsters/GiantStarfish/GiantStarfish_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GiantUglyToad/GiantUglyToadExplode_"] = CompanionHunterBeastType.Amphibian,
        ["Metadata/Monsters/Goblins/Beast/ArenaBeastBoss"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/ArenaBeastBossMAP_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/ArenaBeastBossMinion1_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/ArenaBeastBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/ArenaBeastBossMinion3"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/ArenaBeastBossMinion4"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/ArenaBeastBossSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/FireBeastBoss/FireBeastBoss"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/FireBeastBoss/FireBeastBossMAP__"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/FireBeastBoss/FireBeastBossMinion1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/FireBeastBoss/FireBeastBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/FireBeastBoss/FireBeastBossSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Goblins/Beast/GoblinTamedBeast"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/Goblins/Beast/GoblinTamedBeastEnslaved"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/Goblins/Beast/GoblinTamedBeastNoPassengers"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/GoreCharger/GoreCharger"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/GoreCharger/Runemarked/GoreChargerRunemarked"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/GreatWhiteOne/GreatWhiteOne"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GreatWhiteOne/GreatWhiteOneMAP_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GreatWhiteOne/GreatWhiteOneMinion1"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GreatWhiteOne/GreatWhiteOneMinion2"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GreatWhiteOne/GreatWhiteOneStandalone_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GullCarrion/GullCarrion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GullGoliath/GullGoliath_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GullGoliath/Runemarked/GullGoliathRunemarked"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GullMen/GullMen"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/GutViper/GutViper"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/HarpyMonster/GullHarpy"] = CompanionHunterBeastType.Avian,
        ["Metadata/Monsters/HarpyMonster/MagmaHarpy/MagmaHarpy"] = CompanionHunterBeastType.Avian,
        ["Metadata/Monsters/HarpyMonster/RavenHarpyPatrol"] = CompanionHunterBeastType.Avian,
        ["Metadata/Monsters/HarpyMonster/RavenHarpyShrikeIsland"] = CompanionHunterBeastType.Avian,
        ["Metadata/Monsters/Hatchling/Hatchling"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Hellhound/HellhoundPlayerSummoned"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HoneyAnt/HoneyAnt"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvae"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvaeEmerge1"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvaeEmergeSummoned1_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvaeNoSummon"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvaeRanged1"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvaeRanged1NoSummon"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvaeRanged1Spectre"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvaeRangedLandmark1"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HuhuGrub/HuhuGrubLarvaeSpectre"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/HyenaMonster/HyenaCentaurSpear"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/HyenaCentaurSpearBossMinion_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/HyenaCentaurSpearStrongbox"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/HyenaCompanionPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/HyenaMonster"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/HyenaMonsterBossMinion"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/HyenaMonsterHighAggro"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/HyenaMonsterStrongbox"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/RathbreakerBoss"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/RathbreakerBossMap"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/RathbreakerBossMinion1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/RathbreakerBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/RathbreakerBossSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/HyenaMonster/Runemarked/HyenaCentaurRunemarked"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/InsectMinion/InsectTest"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/JellfishNettler/JellyfishNettlerBig"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/JellfishNettler/JellyfishNettlerFlying"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/JellfishNettler/JellyfishNettlerSmall"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/JudgementBird"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/KaruiBoar/ExplosivePig"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/KaruiBoar/ExplosivePigOnFire"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/KaruiHulk/KaruiHulk_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/KaruiHulk/KaruiHulkStrongbox"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/KaruiSpiritTortoise/Runemarked/SpiritTortoiseRunemarked"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/KaruiSpiritTortoise/SpiritTortoise_"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/KaruiSpiritTortoise/SpiritTortoiseStrongbox"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/KaruiTuatara/KaruiTuatara_"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/KaruiTuatara/KaruiTuataraStrongbox"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/LeagueAbyss/Pit/PrimordialMonster/MonolithicSlug_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueAbyss/Pit/PrimordialMonster/MonolithicSlugStandalone_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueAncestral/AncestralJadeHulk"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueAncestral/AncestralJadeHulkTotemSpirit"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueAncestral/AncestralTurtle"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/LeagueAncestral/AncestralTurtleTotemSpirit"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/LeagueAncestral/StandaloneNgamahu/CalderaRavagerStandalone"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueAncestral/StandaloneTawhoa/Boar/TawhoaBoarStandalone"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueAncestral/StandaloneTawhoa/Tuatata/TawhoaTuataraStandalone"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/AntFaction/AntCarrierExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/AntFaction/BaneSaplingExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/AntFaction/HoneyAntExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/AntFaction/NettleAntExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/ArachnidFaction/HermitSpiderExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/ArachnidFaction/ShakariExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/CrustaceanFaction/AnglerFishParasiteExpedition"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/CrustaceanFaction/BarnacleParasiticCrabExpedition"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/CrustaceanFaction/ShellMonsterExpedition"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/Fodder/Cocoon3Expedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/Fodder/PlagueBringerExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/Fodder/PlagueNymphExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/Fodder/SwarmHostExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/Minibosses/PrimordialMiniBoss"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/ParasiteFaction/MantaRayParasiteExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/ParasiteFaction/OctopusParasiteExpedition"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/LeagueExpeditionNew/Expedition2/ParasiteFaction/ParasiteHostMonsterExpedition"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueExpeditionNew/PlayerSummoned/OctopusParasitePlayerSummoned"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/LeagueExpeditionNew/RatMonster/ExpeditionRat"] = CompanionHunterBeastType.Rodent,
        ["Metadata/Monsters/LeagueIncursionNew/AlchemyLab/ChaosGodJaguarIncursion"] = CompanionHunterBeastType.Feline,
        ["Metadata/Monsters/LeagueIncursionNew/AlchemyLab/ChaosGodRangedFodderIncursion"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueIncursionNew/AlchemyLab/ChaosGodTriHeadBatIncursion"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueIncursionNew/MiniBosses/IncursionChainedBeastBoss/ChainedBeastBoss"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueIncursionNew/MiniBosses/IncursionChainedBeastBoss/ChainedBeastBossMinion_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueIncursionNew/MiniBosses/IncursionChainedBeastBoss/ChainedBeastBossSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueIncursionNew/MiniBosses/SoulCoreQuadrillaBoss/SoulCoreQuadrilla"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueIncursionNew/MiniBosses/SoulCoreQuadrillaBoss/SoulCoreQuadrillaMinion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueIncursionNew/MiniBosses/SoulCoreQuadrillaBoss/SoulCoreQuadrillaSTANDALONE"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueIncursionNew/Thaumaturge/GoreChargerExperiment"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueIncursionNew/Thaumaturge/MonkeyExperiment"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/LeagueIncursionNew/Thaumaturge/SpittingSnakeExperiment"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/LeagueIncursionNew/ViperLegionBarracks/QuadrillaCaged"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueIncursionNew/ViperLegionBarracks/QuadrillaIncursion"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/CaveDweller_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/CaveDwellerWILDWOOD"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonBurrower"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonBurrowerWILDWOOD"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonHulk_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonHulkWILDWOOD"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonMonkey"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonRat"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Rodent,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonRatWILDWOOD"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Rodent,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonRhoa"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/DemonRhoaWILDWOOD"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/PrimordialMonster3_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DemonFaction/PrimordialMonster3WILDWOOD"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DryadFaction/DruidicFallenStag"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DryadFaction/DruidicFallenStagWILDWOOD"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DryadFaction/RootMonster/RootBehemoth"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/LeagueRitual/DryadFaction/RootMonster/RootBehemothWILDWOOD"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MantisRat/MantisRat"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/Shakari_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/ShakariDuo"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/ShakariDuoMAP_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/ShakariDuoMinion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/ShakariDuoSTANDALONE"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/ShakariMap_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/ShakariMinion1_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/ShakariMinion2"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MarakethSanctumTrial/Boss/Shakari/ShakariSTANDALONE"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MastodonBoss/MastodonBoss"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MastodonBoss/MastodonBossMAP"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MastodonBoss/MastodonBossSTANDALONE"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MineBat/MineBatDesertCave"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MineBat/MineBatDesertCaveNoEmerge"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MineBat/MineBatDesertCaveSanctumTrial_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MineBat/MineBatDesertCaveSanctumTrial_NoEmerge"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Monkeys/Bramble/BrambleMonkey1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Monkeys/MonkeyJungle"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/Monkeys/MonkeyJunglePale"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/Monkeys/MonkeyJungleTamed"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/Monkeys/MonkeyJungleTamedBossSpectator"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Primate,
        ["Metadata/Monsters/Monsters/CorpseBeetlePlayerSummoned"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MorayClanMonster/MorayClan"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Mtx/BrambleBash/BrambleBurrower"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MtxWasp/MtxWasp"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MudBurrower/BrambleBurrower"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MudBurrower/DevourerDuo/DevourerBossDuoHead"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/DevourerDuo/DevourerBossDuoHeadMAP_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/DevourerDuo/DevourerBossDuoHeadMinion"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/DevourerDuo/DevourerBossDuoHeadSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/DevourerDuo/DevourerBossDuoTailMAP_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadBoss"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadBossMAP_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadBossMAP_clone_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadBossMAP2__"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadBossMinion1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadBossSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadBossTAMED"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadTrap"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerHeadTrap2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/MudBurrowerTailBoss_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/MudBurrower/Runemarked/BurrowerRunemarked"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MudBurrower/SpiresBurrower"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MudBurrower/SpiresBurrowerSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MushroomFungus/MushroomFungus"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/MushroomFungus/MushroomFungusPurple"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/NettleAnt/NettleAnt__"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/NettleAnt/NettleAntInterlude"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/NettleAnt/NettleAntSummoned"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteHostMiniBoss/ParasiteHostBoss"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/AngerfishParasite"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/AngerfishParasiteDead"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/MantaRayParasite"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/MantaRayParasiteDead"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/OctopusParasite"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/OctopusParasiteDead"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/ParasiteMonster01"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/ParasiteMonster02"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/TurtleParasite__"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ParasiteMonsters/TurtleParasiteDead"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Parasites/FishParasite"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Parasites/FishParasiteWaterways"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Parasites/PirateFishParasite"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueBringer/PlagueBringer"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueBringer/PlagueBringerEmerge"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueBringer/PlagueBringerInterlude1"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueBringer/PlagueBringerInterlude2"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueBringer/PlagueBringerStrongbox"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueBringer/TwilightOrderPlagueBringer"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueNymph/PlagueNymph_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueNymph/PlagueNymphFoundry"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueNymph/TwilightOrderPlagueNymph"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueNymph/TwilightOrderPlagueNymphEmerge"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueSwarm/BloodDrone"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueSwarm/BloodDroneSacEmerge"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueSwarm/LargeParasiticCrab"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/PlagueSwarm/PlagueSwarm"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueSwarm/PlagueSwarmStrongbox"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PlagueSwarm/TwilightOrderPlagueSwarm"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PorcupineAnt/PorcupineAntLarge"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PorcupineAnt/PorcupineAntLargeSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PorcupineAnt/PorcupineAntMedium"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PorcupineAnt/PorcupineAntMediumSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/PorcupineAnt/PorcupineAntSmall"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ProwlerLeviathan/ProwlerLeviathan"] = CompanionHunterBeastType.Amphibian,
        ["Metadata/Monsters/Quadrilla/IcyQuadrillaBoss"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/IcyQuadrillaBossMap"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/IcyQuadrillaBossMinion1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/IcyQuadrillaBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/IcyQuadrillaBossStandalone"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/Quadrilla"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/QuadrillaBoss"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/QuadrillaBossMAP"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/QuadrillaBossMinion1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/QuadrillaBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/QuadrillaBossSTANDALONE"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/QuadrillaBossSTANDALONEExpedition"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Quadrilla/Runemarked/QuadrillaRunemarked"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/QuillCrab/QuillCrab"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/QuillCrab/QuillCrabBig"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/QuillCrab/QuillCrabBigElite"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/QuillCrab/QuillCrabBigPoison_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/QuillCrab/QuillCrabBigPoisonElite"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/QuillCrab/QuillCrabBigTropical"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/QuillCrab/QuillCrabPoison"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/QuillCrab/QuillCrabTropical"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/RabidFeralDogMonster/RabidDog"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RabidFeralDogMonster/RabidDogLargeFarmlands"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RabidFeralDogMonster/RabidDogLargeFarmlandsNoName"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RatMonster/RatMonster"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Rodent,
        ["Metadata/Monsters/RatMonster/RatMonsterPoison__"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Rodent,
        ["Metadata/Monsters/RatMonster/RatMonsterPrison"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RatMonster/RatMonsterPrisonMedium"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RatMonster/RatMonsterPrisonSmall"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RhoaPlayerSummoned/DeliriumRhoaPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RhoaPlayerSummoned/HonourGuardRhoaPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RhoaPlayerSummoned/KaruiRhoaPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RhoaPlayerSummoned/MediRhoaPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RhoaPlayerSummoned/RhoaPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RhoaPlayerSummoned/RitualRhoaPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Rhoas/Winged/WingedRhoa"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/RootedGuys/Cocoons2/Cocoons2__"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/RootedGuys/RootedGuy01/RootedGuy1____"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/RootedGuys/RootedGuy03/RootedGuy3"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/RootedGuys/RootedGuy04/RaisedBranchMonster"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/RootedGuys/RootedGuy04/RaisedBranchMonsterActive"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/RootedGuys/RootedGuy04/RaisedBranchMonsterLandmark"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/RootedGuys/RootedGuy04/RootedGuy4"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Sanctified/Spider/SanctifiedSpider"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Sanctified/Writhing/SanctifiedWrithing"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/SandLeaper02/DesertLeaper1_"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/SandLeaper02/DesertLeaper1Emerge"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/ScarecrowBeast/Runemarked/ScarecrowBeastRunemarked"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/ScarecrowBeast/ScarecrowBeast"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/SerpentHusk/SerpentHusk__"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/SerpentHusk/snakes/SerpentHuskSnake"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/ShellMonster/ShellMonster"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmerge"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmergeNoSand"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmergeNoSandSanctumTrial_"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmergeNoSandSmall"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmergePoison_"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmergePoisonInland"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmergePoisonInlandSmall"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmergePoisonSmall"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterEmergeSmall"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterGigantic"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterGiganticSpectre"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterPoison_"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterPoisonSmall"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterSanctumTrial"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/ShellMonster/ShellMonsterSmall"] = CompanionHunterBeastType.Crustacean,
        ["Metadata/Monsters/SkeletonSnake"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/SkeletonSnake/SandSkeletonSnake"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/SkeletonSnake/SkeletonSnakeSerpentCasterMinion"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/SkeletonSnake/SkeletonSnakeSerpentCasterMinionSTANDALONE"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/SnakeHulk/Runemarked/SnakeHulkRunemarked"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/SnakeHulk/SnakeHulk"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/SpiderMonkey/SpiderMonkey"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/SpiderMonkey/SpiderMonkeyTropical"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Spiker/Spiker"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Rodent,
        ["Metadata/Monsters/Spiker/Spiker3_"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Rodent,
        ["Metadata/Monsters/Spiker/Spiker3SanctumTrial__"] = CompanionHunterBeastType.Mammal | CompanionHunterBeastType.Rodent,
        ["Metadata/Monsters/SpittingSnake/SpittingSnake"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/StonebackRhoa/BrambleRhoa"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/StonebackRhoa/GoblinStonebackRhoa"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/StonebackRhoa/StonebackRhoa"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/SwarmHost/Runemarked/SwarmHostRunemarked"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/SwarmHost/SwarmHost"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Taniwha/RiverTaniwha"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/Taniwha/RiverTaniwhaEmerge"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/Taniwha/RiverTaniwhaNoJank"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/Taniwha/RiverTaniwhaTropicalIsland_"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/Taniwha/RiverTaniwhaWaterways"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/TormentedSpirits/Boar/ExplodingSpiritBoar"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TormentedSpirits/Boar/ExplodingSpiritBoarPlayer"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TormentedSpirits/Cat/SpiritOfTheCat"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TormentedSpirits/Cat/SpiritOfTheCatPlayer"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TormentedSpirits/Ox/ChargingOx"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TormentedSpirits/Primates/PrimateChieftain"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TormentedSpirits/Primates/PrimateChieftainPlayer"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TormentedSpirits/Stag/SpiritStag"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TormentedSpirits/Stag/SpiritStagPlayer"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/TwigMonsters/RaisedBranchMinion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Ultimatum/ChimeraUltimatumBoss__"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Ultimatum/ChimeraUltimatumBossMap"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Ultimatum/ChimeraUltimatumBossMinion1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Ultimatum/ChimeraUltimatumBossMinion2"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Ultimatum/ChimeraUltimatumBossStandalone"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/UniqueItemMonsters/AzmerianPackleader/PackleaderWolfMinion"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/UniqueItemMonsters/AzmerianSwarmMinion/AzmerianSwarmMinion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/UniqueItemMonsters/DoedresUndoingToad/DoedreExplodingToad"] = CompanionHunterBeastType.Amphibian,
        ["Metadata/Monsters/UniqueItemMonsters/MistRavenCompanion/MistRavenCompanion"] = CompanionHunterBeastType.Avian,
        ["Metadata/Monsters/VaalMonsters/Living/Beasts/VaalJaguar"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/VaalMonsters/Living/Minions/VaalJaguarMinion"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/VaalMonsters/Living/Minions/VaalMonkeyMinion_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/VaalMonsters/Living/Minions/VaalSnakeMinion"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/VaalMonsters/ViperNapuatzi/ViperNapuatziSnakeMinion"] = CompanionHunterBeastType.Reptile,
        ["Metadata/Monsters/VoodooKing/Critters/ExplosiveToad"] = CompanionHunterBeastType.Amphibian,
        ["Metadata/Monsters/VultureRegurgitator/VultureRegurgitator_"] = CompanionHunterBeastType.Avian,
        ["Metadata/Monsters/VultureZombie/GrimdropGrappleclawCold"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/VultureZombie/GrimdropGrappleclawLightning"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/VultureZombie/Runemarked/VultureDemonRunemarked"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/VultureZombie/VultureDemon"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/VultureZombie/VultureDemonSpectre"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/VultureZombie/VultureDemonWall"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/WereCat/TigerChimeral"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/Runemarked/WerewolfProwlerRunemarked"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/WerewolfMoonClan1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/WerewolfMoonClanHuntingGrounds"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/WerewolfPack1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/WerewolfPackHuntingGrounds"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/WerewolfPackStrongbox_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/WerewolfProwler1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/WerewolfProwlerRed1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Werewolves/WerewolfProwlerStrongbox"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/WingedCreature/Runemarked/WingedCreatureRunemarked"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/WingedCreature/WingedCreature"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/WingedCreature/WingedCreatureSanctumTrial"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/WingedFiend/CrawGull"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/WingedFiend/WingedFiend"] = CompanionHunterBeastType.Other,
        ["Metadata/Monsters/Wolves/FungalWolf1_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/IceWolfPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/RottenWolf1_"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/RottenWolfDead"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/RottenWolfHagSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/RottenWolfHagSummonedDead"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/Runemarked/WolfSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/Wolf1"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/WolfCompanionPlayerSummoned"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Wolves/WolfCompanionPlayerSummonedBloody"] = CompanionHunterBeastType.Mammal,
        ["Metadata/Monsters/Zombies/Fungal/FungalArtillery1__"] = CompanionHunterBeastType.Other
    };

    /// <summary>
    /// Reverse lookup from a category id to its flag, used only by IsSelectedBeast. It must stay
    /// below Types, because static initializers run in textual order. If it were moved above, Types
    /// would still be null, ToDictionary would throw, and the whole type would fail to initialize.
    /// StringComparer.Ordinal makes id matching case-sensitive, unlike the case-insensitive path
    /// keys in ByPath. ToDictionary also rejects a repeated id at initialization instead of keeping
    /// either value.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CompanionHunterBeastType> TypeById = Types.ToDictionary(
        definition => definition.Id,
        definition => definition.Type,
        StringComparer.Ordinal);
}
