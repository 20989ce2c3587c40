namespace TorraLix.Offsets.Reading;

/// <summary>
/// Fixed offsets and names of the area's entity layer: the entity maps and the local-player vector
/// of the area instance, the entity's id and its by-name component lookup, and the fields the
/// entity readers take from each component. The entity's details pointer, metadata path and
/// component-pointer array are the ones of <see cref="GameHelperInventoryOffsets"/>. The values
/// are this build's placeholders, like the other offsets the code does not give.
/// </summary>
public static class AreaEntityOffsets
{
    // Area instance: three std::map<uint id, Entity*> headers (head node, size) side by side, the
    // live list first, then the high-id map and the sleeping-entity map; and the local players.
    public const int EntityListOffset = 0x380;
    public const int HighIdEntityMapDelta = 0x10;
    public const int SleepingEntityMapDelta = 0x20;
    public const int MaxAreaEntities = 0x10000;

    /// <summary>std::vector&lt;Entity*&gt; of the local players, slot 1 first.</summary>
    public const int LocalPlayerVectorOffset = 0x400;
    public const int MaxLocalPlayers = 4;

    // std::map node: left, parent, right, colour byte, is-nil byte, then the entity id and the entity.
    public const int MapNodeLeftOffset = 0x0;
    public const int MapNodeParentOffset = 0x8;
    public const int MapNodeRightOffset = 0x10;
    public const int MapNodeIsNilOffset = 0x19;
    public const int MapNodeKeyOffset = 0x20;
    public const int MapNodeValueOffset = 0x28;
    public const int MapNodeSize = 0x30;

    // Entity: its id; details + this offset hold a std::vector of 16-byte lookup entries
    // (char* component name, int32 index into the entity's component-pointer array).
    public const int EntityIdOffset = 0x80;
    public const int EntityDetailsComponentLookupOffset = 0x28;
    public const int ComponentLookupEntrySize = 16;
    public const int ComponentLookupIndexOffset = 8;
    public const int MaxComponents = 64;
    public const int MaxComponentNameLength = 64;

    public const string CharacterPathPrefix = "Metadata/Characters/";
    public const string ItemPathPrefix = "Metadata/Items/";

    public const string PositionedComponentName = "Positioned";
    public const string RenderComponentName = "Render";
    public const string TargetableComponentName = "Targetable";
    public const string LifeComponentName = "Life";
    public const string PlayerComponentName = "Player";
    public const string ActorComponentName = "Actor";
    public const string ObjectMagicPropertiesComponentName = "ObjectMagicProperties";
    public const string QualityComponentName = "Quality";
    public const string ItemBaseComponentName = "Base";
    public const string WorldItemComponentName = "WorldItem";

    // Positioned: grid position (2 floats) and the reaction byte (1 = friendly).
    public const int PositionedGridOffset = 0x80;
    public const int PositionedReactionOffset = 0x70;
    public const byte FriendlyReaction = 1;

    // Render: world position (3 floats).
    public const int RenderWorldPositionOffset = 0x90;

    public const int TargetableFlagOffset = 0x30;

    // Life: three vitals, each int32 current then int32 maximum.
    public const int LifeHealthOffset = 0x100;
    public const int LifeManaOffset = 0x110;
    public const int LifeEnergyShieldOffset = 0x120;

    // Player: character name (std::wstring) and level byte.
    public const int PlayerNameOffset = 0x160;
    public const int PlayerLevelOffset = 0x180;
    public const int MaxCharacterLevel = 100;

    /// <summary>int32 rarity 0..3 of a monster's magic-properties component.</summary>
    public const int ObjectMagicPropertiesRarityOffset = 0x148;

    public const int QualityValueOffset = 0x18;
    public const int MaxQuality = 100;

    // Actor: begin/end of its skill pointers; each skill holds its bar slot and its internal id.
    public const int ActorSkillsVectorOffset = 0x20;
    public const int SkillBarSlotOffset = 0x10;
    public const int SkillInternalIdOffset = 0x20;

    // WorldItem: the inner item entity and the local player the item is allocated to (0 = anyone).
    public const int WorldItemInnerItemOffset = 0x28;
    public const int WorldItemAllocatedToOffset = 0x30;

    // Base component of an item: the window handed on as probe bytes, with the item's property
    // description (std::wstring, one property per line) inside it.
    public const int ItemDataProbeLength = 0x60;
    public const int PropertyDescriptionOffset = 0x40;
    public const int MaxPropertyDescriptionLength = 2048;

    /// <summary>int32 backpack maximum inside the 44-byte stack asset.</summary>
    public const int StackAssetBackpackMaximumOffset = 40;
    public const int StackAssetLength = 44;
}
