/// <summary>
/// Turns an area identifier and a grid of terrain tile names into a list of map markers for the
/// quest tiles it recognises. Build narrows the Definitions table to the rules for one area and
/// scans the grid in row-major order. It groups the matching tiles by tile name and asks
/// RepresentativePoint for one tile origin per group. KindOf then turns each rule's icon id into a
/// marker kind. Every member is static, and nothing is kept between calls except the read-only
/// table and the constants. Coordinates are in cells, and a tile spans CellsPerTile cells on each
/// axis.
/// </summary>
internal static class QuestMapMarkers
{
    /// <summary>
    /// Width and height of one tile in cells. Build multiplies a tile's column and row by this
    /// value to get the tile's origin, then adds half of it to reach the centre. A tile in column 3
    /// starts at X 69, and its marker sits at X 80.5.
    /// </summary>
    public const int CellsPerTile = 23;
    /// <summary>
    /// KindOf maps this id and IconExit to their own marker kinds. Every other id falls to the
    /// feature kind.
    /// </summary>
    public const int IconBossArena = 119;
    public const int IconExit = 122;
    /// <summary>
    /// KindOf does not name this value. It reaches QuestFeature through the default arm, as any id
    /// missing from the switch would.
    /// </summary>
    public const int IconQuestFeature = 125;

    /// <summary>
    /// Rule table read by Build; each entry ties an area id and a terrain metadata path to an icon
    /// id. Only entries whose area id equals the one given to Build take part, so one path can
    /// carry different icons under different areas: GlacialTarn_Bossroom is a boss arena for
    /// MapFrozenFalls but an exit for P3_3. Within one area, paths are compared without regard to
    /// case, and if two entries share a path, the later icon wins. Each distinct matching path in
    /// an area becomes its own marker.
    /// </summary>
    public static readonly QuestMapRule[] Definitions = new[]
    {
        new QuestMapRule("MapHeadland", @"Metadata/Terrain/Desert/Gates/Ruins/ruin_ruinwall_Cv_MMMM_01.tdt", IconBossArena),
        new QuestMapRule("MapTrenches", @"Metadata/Terrain/Maps/Trenches/Tiles/mudburrow_devourertrap_01.tdt", IconBossArena),
        new QuestMapRule("MapWetlands", @"Metadata/Terrain/Maps/Wetlands/Tiles/WetlandsArena01.tdt", IconBossArena),
        new QuestMapRule("MapCanyon", @"Metadata/Terrain/Interlude/Part2/Gates/AreaTransitions/GatesEnd_01.tdt", IconBossArena),
        new QuestMapRule("MapSump", @"Metadata/Terrain/Maps/Sump/Tiles/SumpArena.tdt", IconBossArena),
        new QuestMapRule("MapSpiderWoods", @"Metadata/Terrain/Maps/SpiderWoods/Tiles/PlantBoss_02.tdt", IconBossArena),
        new QuestMapRule("MapMire", @"Metadata/Terrain/Maps/Mire/Tiles/MireArena.tdt", IconBossArena),
        new QuestMapRule("MapOasis", @"Metadata/Terrain/Desert/Oasis/Features/OasisArena01.tdt", IconBossArena),
        new QuestMapRule("MapSpring_", @"Metadata/Terrain/Maps/Spring/Tiles/SpringArena_01.tdt", IconBossArena),
        new QuestMapRule("MapCaldera", @"Metadata/Terrain/Islands/Tiles/Island/Volcano/Goblins/Features/GoblinTownArena_01.tdt", IconBossArena),
        new QuestMapRule("MapRugosa", @"Metadata/Terrain/Islands/Tiles/CoralDungeon/Features/SirenDonut_01.tdt", IconBossArena),
        new QuestMapRule("MapFlotsam", @"Metadata/Terrain/Maps/Flotsam/Tiles/Features/BossArena_02.tdt", IconBossArena),
        new QuestMapRule("MapHiddenGrotto", @"Metadata/Terrain/Islands/Tiles/CoralDungeon/Grove/Features/SirenDonut_01.tdt", IconBossArena),
        new QuestMapRule("MapSulphuricCaverns", @"Metadata/Terrain/Maps/SulphuricCaverns/Tiles/Features/SulphuricCaverns_Boss_01.tdt", IconBossArena),
        new QuestMapRule("MapVaalFactory", @"Metadata/Terrain/Dungeon/Machinarium/BossWall01.tdt", IconBossArena),
        new QuestMapRule("MapSteppe", @"Metadata/Terrain/Maps/Steppe/Tiles/SteppeArena02.tdt", IconBossArena),
        new QuestMapRule("MapSteamingSprings", @"Metadata/Terrain/Maps/SteamingSprings/Tiles/SteamingSprings_boss_01.tdt", IconBossArena),
        new QuestMapRule("MapAzmerianRanges", @"Metadata/Terrain/Interlude/Part3/P3_2/KriarVillage_Bossroom.tdt", IconBossArena),
        new QuestMapRule("MapRavine", @"Metadata/Terrain/Maps/Ravine/Tiles/RavineArena.tdt", IconBossArena),
        new QuestMapRule("MapEpitaph", @"Metadata/Terrain/Maps/Epitaph/Tiles/Feature/TombBoss_ArenaFloor.tdt", IconBossArena),
        new QuestMapRule("MapCrypt", @"Metadata/Terrain/Woods/GraveyardDungeons/Stairs/Stairs_St_01.tdt", IconBossArena),
        new QuestMapRule("MapRustbowl", @"Metadata/Terrain/Desert/UnwalkableDune/Titans/Feature/UniqueBoss01.tdt", IconBossArena),
        new QuestMapRule("MapGrimhaven", @"Metadata/Terrain/Maps/GothicCity/Tiles/TombBoss_ArenaFloor.tdt", IconBossArena),
        new QuestMapRule("MapHive", @"Metadata/Terrain/Maps/Hive/Tiles/HiveArena_01.tdt", IconBossArena),
        new QuestMapRule("MapIceCave", @"Metadata/Terrain/Interlude/Part3/P3_4/Cave_Bossroom.tdt", IconBossArena),
        new QuestMapRule("MapFrozenFalls", @"Metadata/Terrain/Interlude/Part3/P3_3/GlacialTarn_Bossroom.tdt", IconBossArena),
        new QuestMapRule("MapWaywardIsle", @"Metadata/Terrain/Maps/WaywardIsle/Tiles/BossArena_01.tdt", IconBossArena),
        new QuestMapRule("MapOrnateChambers", @"Metadata/Terrain/Interlude/Part2/P2_3/BossRoomTile.tdt", IconBossArena),
        new QuestMapRule("MapMineshaft", @"Metadata/Terrain/Desert/Foundry/Features/Foundry_Bossroom_01.tdt", IconBossArena),
        new QuestMapRule("MapWillow", @"Metadata/Terrain/Maps/Willow/Tiles/arena_flat.tdt", IconBossArena),
        new QuestMapRule("MapWillow", @"Metadata/Terrain/Maps/Willow/Tiles/arena_flat2.tdt", IconBossArena),
        new QuestMapRule("MapChannel", @"Metadata/Terrain/Maps/Channel/Tiles/CentrePattern_01.tdt", IconBossArena),
        new QuestMapRule("MapSavanna", @"Metadata/Terrain/Desert/UnwalkableDune/DunePlatform/Dune_Platform_Feature_01.tdt", IconBossArena),
        new QuestMapRule("MapRiverhold", @"Metadata/Terrain/Interlude/Part1/P1_4/Chaple_01.tdt", IconBossArena),
        new QuestMapRule("MapMarrow", @"Metadata/Terrain/Desert/CavePath/Ambush/ambush_CenterHoleLarge_01.tdt", IconBossArena),
        new QuestMapRule("MapCenotes", @"Metadata/Terrain/Maps/Cenotes/Tiles/CenotesArena01.tdt", IconBossArena),
        new QuestMapRule("MapSinkhole", @"Metadata/Terrain/Islands/Tiles/CoralDungeon/Thickwall/CoralSinkhole/Arena/YamaArena_01.tdt", IconBossArena),
        new QuestMapRule("MapFortress", @"Metadata/Terrain/Desert/BuriedCity/Features/Fortress/fortress_boss_01.tdt", IconBossArena),
        new QuestMapRule("MapBastille", @"Metadata/Terrain/Interlude/Part1/P1_5/Holten_Prison_Bossroom.tdt", IconBossArena),
        new QuestMapRule("MapBackwash", @"Metadata/Terrain/Maps/Backwash/Tiles/BackWashBossPool_01.tdt", IconBossArena),
        new QuestMapRule("MapOvergrown", @"Metadata/Terrain/Maps/Overgrown/Tiles/OvergrownRuinArena_01.tdt", IconBossArena),
        new QuestMapRule("MapForge", @"Metadata/Terrain/Maps/Forge/Tiles/Titan_Arena_01.tdt", IconBossArena),
        new QuestMapRule("MapRockpools", @"Metadata/Terrain/Maps/RockPools/Tiles/BossArena_01.tdt", IconBossArena),
        new QuestMapRule("MapExcavation", @"Metadata/Terrain/Islands/Tiles/TwilightIsland/PrecursorRuins/Arena/BossArena_Forge_PCR_01.tdt", IconBossArena),
        new QuestMapRule("MapRupture", @"Metadata/Terrain/Maps/Rupture/Tiles/arena_01.tdt", IconBossArena),
        new QuestMapRule("MapSlick", @"Metadata/Terrain/Maps/Slick/Tiles/SlickArena01.tdt", IconBossArena),
        new QuestMapRule("MapSandspit", @"Metadata/Terrain/Islands/Tiles/TropicalIsland/Features/Shark_Arena_02.tdt", IconBossArena),
        new QuestMapRule("MapCliffside", @"Metadata/Terrain/Islands/Tiles/TwilightIsland/Feature/TwilightArena.tdt", IconBossArena),
        new QuestMapRule("MapLoftySummit", @"Metadata/Terrain/Islands/Tiles/LoftySummit/Boss_Temple_01.tdt", IconBossArena),
        new QuestMapRule("MapPenitentiary", @"Metadata/Terrain/Maps/Penitentiary/Tiles/VillageArena_Garrison.tdt", IconBossArena),
        new QuestMapRule("MapStronghold", @"Metadata/Terrain/Maps/Stronghold/Tiles/OceanEdge/StrongholdArena_02.tdt", IconBossArena),
        new QuestMapRule("MapDeserted", @"Metadata/Terrain/Desert/Pillars/Base/Arena/bossroom_02.tdt", IconBossArena),
        new QuestMapRule("MapSeepage", @"Metadata/Terrain/Maps/Seepage/Tiles/SeepageArenaCenter.tdt", IconBossArena),
        new QuestMapRule("MapDecay", @"Metadata/Terrain/Woods/GrimTangle/feature/BossArena_01.tdt", IconBossArena),
        new QuestMapRule("MapBloomingField", @"Metadata/Terrain/Woods/Features_Cairns/CairnBrecon.tdt", IconBossArena),
        new QuestMapRule("MapUniqueCastaway", @"Metadata/Terrain/Islands/Tiles/Island/JourneysEnd/BossArena_JNE_01.tdt", IconBossArena),
        new QuestMapRule("MapGreenhouse", @"Metadata/Terrain/Maps/Greenhouse/Tiles/Greenhouse_Arena_01.tdt", IconBossArena),
        new QuestMapRule("MapReservoir", @"Metadata/Terrain/Maps/Reservoir/Tiles/Reservoir_boss.tdt", IconBossArena),
        new QuestMapRule("MapAridPlains", @"Metadata/Terrain/Maps/AridPlains/Tiles/Arid_Plains_Bossroom.tdt", IconBossArena),
        new QuestMapRule("MapUniqueInitialTower", @"Metadata/Terrain/Maps/Mesa/Tiles/PeakArena_01.tdt", IconBossArena),
        new QuestMapRule("MapDeforestation", @"Metadata/Terrain/Maps/Deforestation/Tiles/Deforestation_Boss_01.tdt", IconBossArena),
        new QuestMapRule("MapSlash", @"Metadata/Terrain/Maps/Slash/Tiles/Slash_boss_01.tdt", IconBossArena),
        new QuestMapRule("MapMothersoul_Male_Quest", @"Metadata/Terrain/Maps/Mothersoul/Tiles/Male/Features/Forge/Precursor_Forge.tdt", IconBossArena),
        new QuestMapRule("MapMothersoul_Female_Quest", @"Metadata/Terrain/Maps/Mothersoul/Tiles/Female/Features/Forge/Precursor_Forge.tdt", IconBossArena),
        new QuestMapRule("MapMothersoul_Male", @"Metadata/Terrain/Maps/Mothersoul/Tiles/Male/Features/Forge/Precursor_Forge.tdt", IconBossArena),
        new QuestMapRule("MapMothersoul_Female", @"Metadata/Terrain/Maps/Mothersoul/Tiles/Female/Features/Forge/Precursor_Forge.tdt", IconBossArena),
        new QuestMapRule("MapSnowfall", @"Metadata/Terrain/Maps/Snowfall/Tiles/Snowfall_boss_01.tdt", IconBossArena),
        new QuestMapRule("MapUberBoss_JadeCitadel", @"Metadata/Terrain/Islands/Tiles/BloodFever/Features/ArenaCombined/ArenaCombined_01.tdt", IconBossArena),
        new QuestMapRule("MapSunTemple", @"Metadata/Terrain/Dungeon/Ziggurat/ziggurat_outerwall_end_stairsup_01.tdt", IconBossArena),
        new QuestMapRule("MapSunTemple", @"Metadata/Terrain/Dungeon/Ziggurat/ziggurat_outerwall_end_stairsup_02.tdt", IconBossArena),
        new QuestMapRule("MapSunTemple", @"Metadata/Terrain/Maps/SunTemple/ZigguratArena_Flip.tdt", IconBossArena),
        new QuestMapRule("MapSwampTower", @"Metadata/Terrain/Maps/SwampTower/Tiles/Mid_Exterior/SwampTower_OuterWallEnd_StairsUp_01.tdt", IconBossArena),
        new QuestMapRule("MapSwampTower", @"Metadata/Terrain/Maps/SwampTower/Tiles/Lower_Exterior/SwampTower_BasementOuterWall_EndStairsUp_02.tdt", IconBossArena),
        new QuestMapRule("MapSwampTower", @"Metadata/Terrain/Maps/SwampTower/Tiles/CentrePillar_02.tdt", IconBossArena),
        new QuestMapRule("MapAugury", @"Metadata/Terrain/Jungle/SnakePit/MapAugury/AuguryArena.tdt", IconBossArena),
        new QuestMapRule("MapSanctuary", @"Metadata/Terrain/Maps/Sanctuary/Tiles/BossRoomTile.tdt", IconBossArena),
        new QuestMapRule("MapPlantation", @"Metadata/Terrain/Maps/Plantation/Tiles/Plantaton_Boss_01.tdt", IconBossArena),
        new QuestMapRule("MapNecropolis", @"Metadata/Terrain/Maps/Necropolis/Tiles/Boss_ArenaFloor.tdt", IconBossArena),
        new QuestMapRule("MapAlpineRidge", @"Metadata/Terrain/Maps/AlpineRidge/tiles/Features/Boss_room_01.tdt", IconBossArena),

        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/AreaTransitions/FallenTreeSlash_out.tdt", IconExit),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/AreaTransitions/FallenTreeWoods_out.tdt", IconExit),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/AreaTransitions/FallenTreeSlash_in.tdt", IconExit),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/AreaTransitions/FallenTreeAreaTransition_out.tdt", IconExit),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/AreaTransitions/Clearfell_OldForest_Transition_01.tdt", IconExit),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/Slash/HagWitchArena_01.tdt", IconBossArena),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/Slash/HagWitchArena_02.tdt", IconBossArena),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/Slash/HagWitchArena_03.tdt", IconBossArena),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/Slash/HagWitchArena_04.tdt", IconBossArena),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/Slash/HagWitchArena_05.tdt", IconBossArena),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/Slash/HagWitchArena_06.tdt", IconBossArena),
        new QuestMapRule("G1_2", @"Metadata/Terrain/Woods/Slash/HagWitchArena_07.tdt", IconBossArena),
        new QuestMapRule("G1_3", @"Metadata/Terrain/Woods/Mudburrow/Curve/curve_Cc_v01_03.tdt", IconBossArena),
        new QuestMapRule("G1_4", @"Metadata/Terrain/Woods/AreaTransitions/OldForestToGrimTangle_02_metatile.tdt", IconExit),
        new QuestMapRule("G1_4", @"Metadata/Terrain/Woods/GrimTangle/areatransitions/GrimtangleTransitionDown_02.tdt", IconBossArena),
        new QuestMapRule("G1_4", @"Metadata/Terrain/Woods/AreaTransitions/redvale_transition_02_oldforest.tdt", IconExit),
        new QuestMapRule("G1_6", @"Metadata/Terrain/Woods/GrimTangle/areatransitions/GrimtangleTransitionUp_02.tdt", IconExit),
        new QuestMapRule("G1_7", @"Metadata/Terrain/Woods/Graveyard/Feature/mausoleum_01.tdt", IconExit),
        new QuestMapRule("G1_7", @"Metadata/Terrain/Woods/Graveyard/Feature/tomb_02.tdt", IconExit),
        new QuestMapRule("G1_7", @"Metadata/Terrain/Woods/Graveyard/Feature/tomb_01.tdt", IconExit),
        new QuestMapRule("G1_7", @"Metadata/Terrain/Woods/Graveyard/Feature/GraveyardArena.tdt", IconExit),
        new QuestMapRule("G1_8", @"Metadata/Terrain/Woods/GraveyardDungeons/Feature/MausoleumBoss_ArenaFloor.tdt", IconBossArena),
        new QuestMapRule("G1_9", @"Metadata/Terrain/Woods/GraveyardDungeons/Feature/TombBoss_ArenaFloor.tdt", IconBossArena),
        new QuestMapRule("G1_11", @"Metadata/Terrain/Woods/Features_Cairns/CairnBrecon.tdt", IconBossArena),
        new QuestMapRule("G1_11", @"Metadata/Terrain/Woods/AreaTransitions/CanopyRoadTransition_01.tdt", IconExit),
        new QuestMapRule("G1_12", @"Metadata/Terrain/Woods/Canopy/Features/CanopyArena.tdt", IconBossArena),
        new QuestMapRule("G1_13_1", @"Metadata/Terrain/Woods/Village/RoadFields/Feature/RoadVillage_Areatransition.tdt", IconExit),
        new QuestMapRule("G1_13_1", @"Metadata/Terrain/Woods/Village/RoadFields/Feature/YurtUna_01.tdt", IconBossArena),
        new QuestMapRule("G1_13_2", @"Metadata/Terrain/Woods/Village/Huts/VillageArena_02.tdt", IconExit),
        new QuestMapRule("G1_14", @"Metadata/Terrain/Woods/Manor/CourtyardFeatures/Manor_GrandEntrance_Transition_01.tdt", IconExit),
        new QuestMapRule("G1_15", @"Metadata/Terrain/Woods/Manor/Features/Chapel_boss_01.tdt", IconBossArena),
        new QuestMapRule("G1_15", @"Metadata/Terrain/Woods/Manor/Interior/Features/ThickWall_StairsDown_Cc_01.tdt", IconExit),
        new QuestMapRule("G1_15", @"Metadata/Terrain/Woods/Manor/Features/ArenaTop_01.tdt", IconExit),

        new QuestMapRule("G2_1", @"Metadata/Terrain/Desert/TraidingTown/TradingTownRearCart_01.tdt", IconExit),
        new QuestMapRule("G2_1", @"Metadata/Terrain/Desert/UnwalkableDune/DunePlatform/Dune_Platform_Feature_01.tdt", IconBossArena),
        new QuestMapRule("G2_10_1", @"Metadata/Terrain/Desert/Quarry/Features/MiningShaftCrane.tdt", IconExit),
        new QuestMapRule("G2_10_2", @"Metadata/Terrain/Desert/Foundry/Features/Foundry_Bossroom_01.tdt", IconBossArena),
        new QuestMapRule("G2_2", @"Metadata/Terrain/Desert/CavePath/Features/Thickwall_Cave_Entrance.tdt", IconExit),
        new QuestMapRule("G2_2", @"Metadata/Terrain/Desert/Maraketh/TraitorsPassage/TraitorsPassage_Arena_01.tdt", IconBossArena),
        new QuestMapRule("G2_3", @"Metadata/Terrain/Desert/Gates/Features/boss_arena.tdt", IconBossArena),
        new QuestMapRule("G2_3", @"Metadata/Terrain/Desert/UnwalkableBorder/Dunes/CcMM_01.tdt", IconBossArena),
        new QuestMapRule("G2_6", @"Metadata/Terrain/Desert/UnwalkableDune/Titans/Feature/titan_valley_boss_01.tdt", IconQuestFeature),
        new QuestMapRule("G2_6", @"Metadata/Terrain/Desert/UnwalkableDune/Titans/Feature/TitanQuest02.tdt", IconBossArena),
        new QuestMapRule("G2_6", @"Metadata/Terrain/Desert/UnwalkableDune/Titans/Feature/TitanQuest01.tdt", IconBossArena),
        new QuestMapRule("G2_6", @"Metadata/Terrain/Desert/UnwalkableDune/Titans/Feature/TitanQuest03.tdt", IconBossArena),
        new QuestMapRule("G2_6", @"Metadata/Terrain/Desert/UnwalkableDune/Titans/Feature/GrottoExit01.tdt", IconExit),
        new QuestMapRule("G2_7", @"Metadata/Terrain/Desert/CaveTitans/Features/Titan_Arena_01.tdt", IconBossArena),

        new QuestMapRule("G2_4_1", @"Metadata/Terrain/Desert/BuriedCity/Features/Keth_Stairs_RuinEntrance.tdt", IconExit),
        new QuestMapRule("G2_4_1", @"Metadata/Terrain/Desert/BuriedCity/Features/QueenKabalaRoom_01_meta01.tdt", IconBossArena),
        new QuestMapRule("G2_4_2", @"Metadata/Terrain/Desert/Maraketh/Features/Thickwall_StairsDown_01.tdt", IconExit),
        new QuestMapRule("G2_4_3", @"Metadata/Terrain/Desert/Maraketh/Features/Thickwall_BossTransition_01.tdt", IconExit),
        new QuestMapRule("G2_5_1", @"Metadata/Terrain/Desert/Badlands/Features/AreaTransition_BadlandsToPits_01.tdt", IconExit),
        new QuestMapRule("G2_5_2", @"Metadata/Terrain/Desert/Badlands/Features/MastodonArena_01.tdt", IconBossArena),
        new QuestMapRule("G2_8", @"Metadata/Terrain/Desert/Pillars/Base/PillarBaseWide_StairsUp_01.tdt", IconExit),
        new QuestMapRule("G2_9_1", @"Metadata/Terrain/Desert/Pillars/Upper/PillarUpper_StairsUp_01.tdt", IconExit),
        new QuestMapRule("G2_9_2", @"Metadata/Terrain/Desert/Pillars/Tops/PillarTopWide_Shrine_01.tdt", IconBossArena),
        new QuestMapRule("G2_9_2", @"Metadata/Terrain/Desert/Pillars/Tops/PillarArena.tdt", IconBossArena),
        new QuestMapRule("G2_12_1", @"Metadata/Terrain/Desert/FarudinCarts/SmallCart/SmallCartEnd_St_01_nooverlay.tdt", IconExit),
        new QuestMapRule("G2_12_2", @"Metadata/Terrain/Desert/FarudinCarts/Features/DreadnoughtArena_03.tdt", IconBossArena),

        new QuestMapRule("G3_1", @"Metadata/Terrain/Jungle/SandsweptMarsh/marsh_exit.tdt", IconExit),
        new QuestMapRule("G3_3", @"Metadata/Terrain/Jungle/JungleExterior/Feature/Jungle_WaterwayAltar_01.tdt", IconBossArena),
        new QuestMapRule("G3_3", @"Metadata/Terrain/Jungle/JungleExterior/AreaTransitions/JungleDepths_to_SnakePit.tdt", IconExit),
        new QuestMapRule("G3_3", @"Metadata/Terrain/Jungle/JungleExterior/AreaTransitions/JungleToWaterways_01_reverse.tdt", IconExit),
        new QuestMapRule("G3_2_1", @"Metadata/Terrain/Jungle/JungleExterior/Bog/AreaTransition/EntranceBog_02.tdt", IconQuestFeature),
        new QuestMapRule("G3_2_1", @"Metadata/Terrain/Jungle/JungleExterior/AreaTransitions/JungleDepths_to_ChimeralWetlands.tdt", IconExit),
        new QuestMapRule("G3_7", @"Metadata/Terrain/Jungle/JungleExterior/Bog/Features/BurningWitchArena.tdt", IconBossArena),
        new QuestMapRule("G3_5", @"Metadata/Terrain/Jungle/JungleExterior/AreaTransitions/Observatory_Entrance_01.tdt", IconExit),
        new QuestMapRule("G3_6_1", @"Metadata/Terrain/Dungeon/NextFeatures/dungeon_door_thin_boss.tdt", IconBossArena),
        new QuestMapRule("G3_6_1", @"Metadata/Terrain/Dungeon/NextFeatures/Machinarium_Entrance_02.tdt", IconExit),
        new QuestMapRule("G3_6_2", @"Metadata/Terrain/Dungeon/Machinarium/BossWall01.tdt", IconBossArena),
        new QuestMapRule("G3_6_2", @"Metadata/Terrain/Jungle/VaalInterior/VaalGenerator/VaalGenerator.tdt", IconQuestFeature),
        new QuestMapRule("G3_2_2", @"Metadata/Terrain/Jungle/JungleExterior/Feature/Jungle_WaterwaysLever_01.tdt", IconBossArena),
        new QuestMapRule("G3_8", @"Metadata/Terrain/Jungle/AreaTransitions/SunkenCityPresent/jungle_pyramid_entrance_atziri_03.tdt", IconExit),
        new QuestMapRule("G3_11", @"Metadata/Terrain/Jungle/Aggorat/Outerwall/AggoratOuterArena_Present_02.tdt", IconQuestFeature),
        new QuestMapRule("G3_11", @"Metadata/Terrain/Jungle/Aggorat/Features/AggoratArena_01.tdt", IconBossArena),
        new QuestMapRule("G3_12", @"Metadata/Terrain/Dungeon/Ziggurat/ziggurat_outerwall_end_stairsup_02.tdt", IconExit),
        new QuestMapRule("G3_12", @"Metadata/Terrain/Dungeon/Ziggurat/ziggurat_outerwall_end_stairsup_01.tdt", IconExit),
        new QuestMapRule("G3_14", @"Metadata/Terrain/Jungle/AreaTransitions/SunkenCity/jungle_pyramid_entrance_atziri_01_metatile.tdt", IconExit),
        new QuestMapRule("G3_16", @"Metadata/Terrain/Jungle/Aggorat/Outerwall/AggoratOuterArena_02.tdt", IconBossArena),
        new QuestMapRule("G3_16", @"Metadata/Terrain/Jungle/Aggorat/Features/DoryanisSanctumEntrance_01.tdt", IconExit),
        new QuestMapRule("G3_17", @"Metadata/Terrain/Dungeon/DoryanisSanctum/Features/Doryani_Arena_01.tdt", IconBossArena),

        new QuestMapRule("G4_1_1", @"Metadata/Terrain/Islands/Tiles/Island/Volcano/Goblins/Features/GoblinTownArena_01.tdt", IconBossArena),
        new QuestMapRule("G4_1_1", @"Metadata/Terrain/Islands/Tiles/Island/Volcano/Goblins/Features/GoblinMinesEntrance_01.tdt", IconExit),
        new QuestMapRule("G4_1_2", @"Metadata/Terrain/Islands/Tiles/CoralDungeon/Features/GoblinCaveArena/GoblinCaveArena_01.tdt", IconBossArena),

        new QuestMapRule("G4_4_1", @"Metadata/Terrain/Islands/Tiles/CoralDungeon/Thickwall/CoralSinkhole/Arena/SudokuArena_03.tdt", IconBossArena),
        new QuestMapRule("G4_4_1", @"Metadata/Terrain/Islands/Tiles/CoralDungeon/Features/Spiral_Eighths/Sinkhole_Spiral_QuarterHeight_WalkableHalf_01.tdt", IconExit),
        new QuestMapRule("G4_4_2", @"Metadata/Terrain/Islands/Tiles/CoralDungeon/Thickwall/CoralSinkhole/Arena/YamaArena_01.tdt", IconBossArena),
        new QuestMapRule("G4_2_2", @"Metadata/Terrain/Islands/Tiles/Island/JourneysEnd/BossArena_02.tdt", IconBossArena),
        new QuestMapRule("G4_3_2", @"Metadata/Terrain/Islands/Tiles/CoralDungeon/Features/SirenDonut_01.tdt", IconBossArena),
        new QuestMapRule("G4_7", @"Metadata/Terrain/Islands/Tiles/Island/ShrikeIsland/ShrikeIslandArena.tdt", IconBossArena),
        new QuestMapRule("G4_3_1", @"Metadata/Terrain/Islands/Tiles/TropicalIsland/Features/Shark_Arena_02.tdt", IconBossArena),
        new QuestMapRule("G4_5_1", @"Metadata/Terrain/Islands/Tiles/Prison/Features/dungeon_prison_entrance_down_v01_01.tdt", IconExit),
        new QuestMapRule("G4_5_1", @"Metadata/Terrain/Islands/Tiles/Prison/Features/dungeon_prison_chapel_01.tdt", IconBossArena),
        new QuestMapRule("G4_5_2", @"Metadata/Terrain/Islands/Tiles/Prison/Features/LowerPrison/PrisonerArena01.tdt", IconBossArena),
        new QuestMapRule("G4_10", @"Metadata/Terrain/Islands/Tiles/TwilightIsland/PrecursorRuins/Arena/BossArena_Forge_PCR_01.tdt", IconBossArena),
        new QuestMapRule("G4_11_2", @"Metadata/Terrain/Islands/Tiles/BloodFever/Features/ArenaCombined/ArenaCombined_01.tdt", IconBossArena),

        new QuestMapRule("P1_2", @"Metadata/Terrain/Maps/UniqueMegalith/Tiles/RitualClearing02.tdt", IconBossArena),
        new QuestMapRule("P1_5", @"Metadata/Terrain/Interlude/Part1/P1_5/Holten_Prison_Bossroom.tdt", IconBossArena),
        new QuestMapRule("P1_6", @"Metadata/Terrain/Maps/Derelict/Tiles/StairsUp_01.tdt", IconExit),
        new QuestMapRule("P1_6", @"Metadata/Terrain/Maps/Derelict/Tiles/HoltenBossStairsDown_01.tdt", IconExit),
        new QuestMapRule("P1_6", @"Metadata/Terrain/Maps/Derelict/Tiles/Holton_Bossroom.tdt", IconBossArena),
        new QuestMapRule("P2_1", @"Metadata/Terrain/Interlude/Part2/P2_1/forge_entrance.tdt", IconBossArena),
        new QuestMapRule("P2_1", @"Metadata/Terrain/Interlude/Part2/P2_1/Salt_Waste_Bossroom.tdt", IconBossArena),
        new QuestMapRule("P2_3", @"Metadata/Terrain/Interlude/Part2/P2_3/BossRoomTile.tdt", IconBossArena),
        new QuestMapRule("P2_5", @"Metadata/Terrain/Interlude/Part2/Gates/AreaTransitions/GatesEnd_01.tdt", IconBossArena),
        new QuestMapRule("P2_6", @"Metadata/Terrain/Maps/SevenWaters/Tiles/Feature/Arena_Transition_01.tdt", IconBossArena),
        new QuestMapRule("P2_7", @"Metadata/Terrain/Interlude/Part2/P2_7/Qimah_bossroom.tdt", IconBossArena),
        new QuestMapRule("P3_2", @"Metadata/Terrain/Interlude/Part3/P3_2/KriarVillage_Bossroom.tdt", IconBossArena),
        new QuestMapRule("P3_3", @"Metadata/Terrain/Interlude/Part3/P3_3/GlacialTarn_Bossroom.tdt", IconExit),
        new QuestMapRule("P3_3", @"Metadata/Terrain/Maps/FrozenFalls/Tiles/Cove_01.tdt", IconBossArena),
        new QuestMapRule("P3_6", @"Metadata/Terrain/Interlude/Part3/P3_6/Ravine_Bossroom.tdt", IconBossArena),
        new QuestMapRule("P3_7", @"Metadata/Terrain/Interlude/Part3/P3_7/BloodVault_Bossroom.tdt", IconBossArena),
        new QuestMapRule("P3_4", @"Metadata/Terrain/Interlude/Part3/P3_4/Cave_Bossroom.tdt", IconBossArena),
    };

    /// <summary>
    /// Returns the point of the list that lies closest to the list's mean, not the mean itself. The
    /// result is therefore always one of the given tile origins, even when the points are spread
    /// out or surround an empty middle. An empty list yields (-1, -1).
    /// </summary>
    public static (int X, int Y) RepresentativePoint(IReadOnlyList<(int X, int Y)> points)
    {
        // Without this guard, the divisions below would divide by zero and points[0] would throw.
        if (points.Count == 0)
            return (-1, -1);

        // The sums are kept in double so the mean keeps its fraction. With int arithmetic, (0,0)
        // and (23,0) would average to X 11 instead of 11.5.
        double centroidX = 0, centroidY = 0;
        foreach (var point in points)
        {
            centroidX += point.X;
            centroidY += point.Y;
        }
        // This gives the mean origin. For (0,0), (23,0) and (23,23) the mean is about (15.33,
        // 7.67), which lies on no tile; the second loop exists to snap it to a real point.
        centroidX /= points.Count;
        centroidY /= points.Count;

        // Seeded with the first point and double.MaxValue, so the first comparison always
        // succeeds. After that, best changes only for a strictly closer point.
        var best = points[0];
        double bestDistance = double.MaxValue;
        foreach (var point in points)
        {
            double dx = point.X - centroidX;
            double dy = point.Y - centroidY;
            // Squared distance is enough for ranking, because squaring keeps the order of
            // non-negative lengths. No square root is needed.
            double distance = dx * dx + dy * dy;
            // The strict comparison gives ties to the earliest point. For (0,0) and (46,0) the
            // mean is (23,0), both points are 529 away, and (0,0) is kept. In the three-point
            // example above, (23,0) wins at about 117.6 against roughly 293.9 for the other two.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = point;
            }
        }

        // The returned point always belongs to the input list, so it sits on a multiple of
        // CellsPerTile when the input does.
        return best;
    }

    /// <summary>
    /// Converts a rule's icon id into a marker kind. Only the boss-arena and exit ids get their own
    /// kinds. Any other value, including IconQuestFeature and ids used nowhere in Definitions,
    /// yields QuestFeature.
    /// </summary>
    public static TerrainPlacementKind KindOf(int iconId) => iconId switch
    {
        IconBossArena => TerrainPlacementKind.QuestBossArena,
        IconExit => TerrainPlacementKind.QuestExit,
        _ => TerrainPlacementKind.QuestFeature,
    };

    /// <summary>
    /// Builds the markers for one area from a flat grid of tile names, where index i holds the tile
    /// at column i % columns and row i / columns. matchedTiles counts every grid entry that matched
    /// a rule for the area, including entries whose group the bounds check later drops. Marker ids
    /// are negative and follow the order in which each name first appears in the grid.
    /// </summary>
    public static List<TerrainPlacementMarker> Build(string areaId, string[] tileNames, int columns, int rows, out int matchedTiles)
    {
        var markers = new List<TerrainPlacementMarker>();
        // Assigned before any early return, because an out parameter must be set on every path out
        // of the method.
        matchedTiles = 0;
        // Unusable input returns an empty list with matchedTiles 0. Entries beyond columns * rows
        // are never read, so a longer array is accepted. A shorter one is rejected here, which
        // keeps the scan below inside the array.
        if (string.IsNullOrEmpty(areaId) || columns <= 0 || rows <= 0 || tileNames.Length < columns * rows)
            return markers;

        // Maps each path to its icon for this area only. The case-insensitive comparer lets a grid
        // name match a rule path regardless of letter case.
        var rulesByMetadata = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The whole table is scanned on every call; nothing is cached between calls.
        foreach (var rule in Definitions)
            if (rule.AreaId == areaId)
                rulesByMetadata[rule.TerrainMetadata] = rule.IconId;
        // An area with no rules returns here, before the grid is read.
        if (rulesByMetadata.Count == 0)
            return markers;

        // Groups matched tiles by name, not by adjacency. Every tile with the same name falls into
        // one group wherever it lies on the grid, so it yields at most one marker. Names that
        // differ only in letter case share a group, because this dictionary also ignores case.
        var rawComponents = new Dictionary<string, (int IconId, List<(int X, int Y)> Cells)>(StringComparer.OrdinalIgnoreCase);
        // Records each name when it first appears, so markers and their ids follow row-major grid
        // order. Enumerating the dictionary itself carries no ordering guarantee.
        var order = new List<string>();
        for (int i = 0; i < columns * rows; i++)
        {
            string name = tileNames[i];
            // Null entries are skipped before the lookup, since a dictionary lookup with a null
            // key throws.
            if (name == null || !rulesByMetadata.TryGetValue(name, out int icon))
                continue;
            // Counted per matching grid entry before grouping. Three tiles with one name add 3
            // here but still produce a single marker.
            matchedTiles++;
            // Converts the flat index into the tile's top-left cell. With 10 columns, index 23 is
            // column 3 and row 2, which gives (69, 46).
            var cell = (i % columns * CellsPerTile, i / columns * CellsPerTile);
            // Tuples are value types, so entry is a copy. Its Cells list, however, is the same
            // object as the one in the stored tuple, so adding to entry.Cells below updates the
            // dictionary without writing the tuple back.
            if (!rawComponents.TryGetValue(name, out var entry))
            {
                // The icon is taken from the first matching tile of a name. Later tiles of that
                // name resolve to the same icon through the same lookup, so nothing is lost.
                entry = (icon, new List<(int X, int Y)>());
                rawComponents[name] = entry;
                order.Add(name);
            }
            // Cells are stored in scan order. cells[0] is therefore the group's first tile in
            // row-major order, and the G4_10 step relies on that.
            entry.Cells.Add(cell);
        }

        // serial grows only when a marker is actually added, so groups dropped by the bounds check
        // leave no gap in the ids.
        int serial = 0;
        foreach (var name in order)
        {
            // cells always holds at least one point, because a group is created only when a tile
            // matches.
            var (icon, cells) = rawComponents[name];
            // The group's position is the tile origin nearest the mean of all its tiles' origins.
            var (gx, gy) = RepresentativePoint(cells);
            // Adjustment applied for area G4_10 alone, after the representative point is chosen.
            // It moves the point 300 cells along one axis. The shifted point can fall outside the
            // grid and then be dropped by the check below.
            if (areaId == "G4_10")
            {
                // cells[0] lies on the smallest row any group tile occupies, so this counts the
                // group's tiles on that row. For example, 25 matching tiles along one row give 25.
                int firstRowTiles = cells.Count(p => p.Y == cells[0].Y);
                // Fewer than 20 tiles on that row add 300 to Y; 20 or more add 300 to X. 300 cells
                // is just over 13 tiles of 23 cells.
                if (firstRowTiles < 20) gy += 300; else gx += 300;
            }
            // Both coordinates must lie inside the grid, so the (-1, -1) empty result is dropped. An
            // unshifted tile never reaches the upper limits, since its largest origin is
            // (columns - 1) * 23, so those checks only reject shifted points.
            if (gx < 0 || gy < 0 || gx >= columns * CellsPerTile || gy >= rows * CellsPerTile)
                continue;
            // Ids start at -1000 and step down: the first marker gets -1000 and the second -1001.
            // The position is the chosen origin plus 11.5 cells on each axis, the centre of the
            // tile, so origin (69, 46) gives (80.5, 57.5). The matched tile name is passed along
            // with the kind.
            markers.Add(new TerrainPlacementMarker(
                -(1000 + serial++),
                KindOf(icon),
                name,
                gx + CellsPerTile / 2.0,
                gy + CellsPerTile / 2.0));
        }
        // The list is empty when nothing matched. Otherwise it holds one marker per surviving
        // group, in the order of each name's first appearance on the grid.
        return markers;
    }
}
