/*
 * Holds a fixed, ordered list of named glyph icons, each with a category and search tags, and
 * answers exact name lookups and free-text searches over it. RadarIconCatalog builds every entry
 * through Icon, which joins the tag arguments into one space-separated string. RadarIconDefinition
 * keeps that string as Tags and also splits it again into SearchTags. Search runs each entry's
 * Matches over the whole list and keeps list order. Find does a case-insensitive exact name lookup
 * that falls back to the first entry. Several entries share a glyph, so the name, not the glyph,
 * identifies an icon.
 */
namespace ValmeRio.Shared;

/// <summary>
/// One selectable icon. Name is what Find compares against, Glyph is the text shown for it, and
/// Tags is a single space-separated string. Category and Tags have defaults, but every entry in
/// RadarIconCatalog passes both through Icon, so the "Symbols" default is not used by that list.
/// </summary>
public sealed record RadarIconDefinition(string Name, string Glyph, string Category = "Symbols", string Tags = "")
{
    /// <summary>
    /// Computed once at construction from Tags by splitting on the space character, dropping empty
    /// pieces and trimming each piece. Because Icon joins its arguments with spaces, a multi-word
    /// tag argument does not survive as one entry: Default's "built in" becomes the two tags
    /// "built" and "in". Matches does not read this list; it searches the Tags string directly.
    /// </summary>
    public IReadOnlyList<string> SearchTags { get; } = Tags.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Checks whether the icon matches a mixed search query with AND semantics.
    /// Every whitespace-separated term must match the icon name, a category,
    /// or one of the icon search tags.
    /// </summary>
    public bool Matches(string query)
    {
        // An empty, null or whitespace-only query matches every icon, so Search with such a query
        // returns the whole catalog in list order.
        if (string.IsNullOrWhiteSpace(query))
            return true;

        // Terms are split on the space character. RemoveEmptyEntries with TrimEntries discards
        // runs of spaces, so "orb  currency" gives exactly the two terms "orb" and "currency".
        var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Each term must occur as a case-insensitive substring of Name, Category or the joined
        // Tags string, which is looser than whole-word matching. For example, "orb currency"
        // matches Orb because "orb" is in its name and "currency" is in its tags "circle
        // currency". The term "ring" also matches Orb of Scouring through its name. The term "and"
        // matches every entry whose category is, for example, "Stars and symbols" or "Currency and
        // orbs".
        return terms.All(term => Name.Contains(term, StringComparison.OrdinalIgnoreCase) || Category.Contains(term, StringComparison.OrdinalIgnoreCase) || Tags.Contains(term, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>
/// Radar icon set. Number and letter symbols are included.
/// </summary>
public static class RadarIconCatalog
{
    /// <summary>
    /// Joins a variable number of tag arguments with single spaces, so Icon("Orb", "●", "Basic
    /// shapes", "circle", "currency") yields the Tags string "circle currency". With no tag
    /// arguments the joined string is empty and SearchTags becomes an empty list.
    /// </summary>
    private static RadarIconDefinition Icon(string name, string glyph, string category, params string[] tags)
        => new(name, glyph, category, string.Join(' ', tags));

    /// <summary>
    /// Compares names with OrdinalIgnoreCase, so "mirror of kalandra" finds "Mirror of Kalandra",
    /// and returns the first match in list order. Matching is exact, unlike Search: "Mirror" finds
    /// the Mirror entry, never Mirror of Kalandra. When nothing matches, it returns All[0], the
    /// Default entry, instead of null, so callers always get a definition. This includes an unknown
    /// name and a null name, since String.Equals returns false for a null argument.
    /// </summary>
    public static RadarIconDefinition Find(string name)
        => All.FirstOrDefault(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>
    /// Filters with RadarIconDefinition.Matches and copies the result into a new array in catalog
    /// order. A query that no entry satisfies yields an empty array, not the default icon. For
    /// example, "greek" returns the six entries from Lambda to Pi in their list order.
    /// </summary>
    public static IReadOnlyList<RadarIconDefinition> Search(string query)
        => All.Where(item => item.Matches(query)).ToArray();

    /// <summary>
    /// The first entry has to stay first because Find returns All[0] for any unmatched name.
    /// Entries of one category are spread through the list rather than kept together, so a position
    /// says nothing about category. Several glyphs repeat, for example "●" for Orb, Circle and
    /// Bomb, and "◇" for Default and Hollow Diamond. The "Currency and orbs" entries all carry the
    /// tag "poe", and that term appears in no other name, category or tag, so searching "poe"
    /// selects exactly that group.
    /// </summary>
    public static IReadOnlyList<RadarIconDefinition> All { get; } =
    [
        Icon("Default", "◇", "Basic shapes", "restore", "built in", "original"),
        Icon("Diamond", "◆", "Basic shapes", "gem", "rhombus"), Icon("Orb", "●", "Basic shapes", "circle", "currency"), Icon("Coin", "◉", "Basic shapes", "currency", "round"),
        Icon("Star", "★", "Stars and symbols", "favourite"), Icon("Sparkle", "✦", "Stars and symbols", "shine"), Icon("Crown", "♛", "Equipment and objects", "royal", "regal"), Icon("Rune", "⌘", "Stars and symbols", "magic"),
        Icon("Gem", "⬢", "Equipment and objects", "jewel", "hexagon"), Icon("Ring", "◎", "Equipment and objects", "jewellery", "circle"), Icon("Hexagon", "⬡", "Basic shapes", "six"), Icon("Triangle", "▲", "Basic shapes", "three"),
        Icon("Square", "■", "Basic shapes", "four"), Icon("Circle", "●", "Basic shapes", "round"), Icon("Skull", "☠", "Creatures", "death", "boss"), Icon("Flame", "♨", "Elements and nature", "fire"),
        Icon("Lightning", "ϟ", "Elements and nature", "shock", "electric"), Icon("Droplet", "♦", "Elements and nature", "water"), Icon("Shield", "⬟", "Equipment and objects", "armour", "defence"), Icon("Sword", "†", "Equipment and objects", "weapon", "attack"),
        Icon("Key", "⚿", "Equipment and objects", "unlock"), Icon("Scroll", "▤", "Equipment and objects", "paper"), Icon("Flask", "⚗", "Equipment and objects", "potion"), Icon("Chest", "▣", "Equipment and objects", "box", "loot"),
        Icon("Portal", "◌", "Arrows and navigation", "transition", "exit"), Icon("Target", "⊙", "Arrows and navigation", "aim"), Icon("Flag", "⚑", "Arrows and navigation", "checkpoint"), Icon("Cross", "✚", "Stars and symbols", "plus"),
        Icon("Exclamation", "!", "Stars and symbols", "warning"), Icon("Mirror", "◈", "Equipment and objects", "reflection"), Icon("Sun", "☀", "Elements and nature", "light"), Icon("Moon", "☾", "Elements and nature", "night"),
        Icon("Comet", "☄", "Elements and nature", "meteor"), Icon("Snowflake", "❄", "Elements and nature", "cold", "ice"), Icon("Flower", "✿", "Elements and nature", "nature"), Icon("Rose", "❁", "Elements and nature", "flower"),
        Icon("Heart", "♥", "Stars and symbols", "life"), Icon("Spade", "♠", "Stars and symbols", "card"), Icon("Club", "♣", "Stars and symbols", "card"), Icon("Music", "♫", "Stars and symbols", "note"),
        Icon("Bell", "♢", "Equipment and objects", "alert"), Icon("Anchor", "⚓", "Equipment and objects", "ship"), Icon("Wheel", "☸", "Equipment and objects", "gear"), Icon("Trident", "Ψ", "Equipment and objects", "weapon"),
        Icon("Hammer", "⚒", "Equipment and objects", "weapon", "craft"), Icon("Pickaxe", "⛏", "Equipment and objects", "mine"), Icon("Scales", "⚖", "Equipment and objects", "balance"), Icon("Compass", "✥", "Arrows and navigation", "direction"),
        Icon("Map", "▧", "Arrows and navigation", "world"), Icon("Book", "▥", "Equipment and objects", "tome"), Icon("Page", "▱", "Equipment and objects", "paper"), Icon("Envelope", "✉", "Equipment and objects", "mail"),
        Icon("Hourglass", "⌛", "Equipment and objects", "time"), Icon("Clock", "◷", "Equipment and objects", "time"), Icon("Eye", "◉", "Creatures", "vision"), Icon("Mask", "◒", "Creatures", "face"),
        Icon("Ghost", "♙", "Creatures", "spirit"), Icon("Paw", "♣", "Creatures", "animal"), Icon("Bird", "➹", "Creatures", "animal"), Icon("Fish", "➟", "Creatures", "animal"),
        Icon("Dragon", "§", "Creatures", "beast"), Icon("Wolf", "W", "Creatures", "animal"), Icon("Cat", "C", "Creatures", "animal"), Icon("Snake", "S", "Creatures", "animal"),
        Icon("Spider", "✣", "Creatures", "animal"), Icon("Bee", "✤", "Creatures", "animal"), Icon("Leaf", "❧", "Elements and nature", "plant"), Icon("Tree", "♜", "Elements and nature", "plant"),
        Icon("Mountain", "▲", "Elements and nature", "terrain"), Icon("Wave", "≈", "Elements and nature", "water"), Icon("Vortex", "◙", "Elements and nature", "swirl"), Icon("Spiral", "@", "Elements and nature", "swirl"),
        Icon("Infinity", "∞", "Stars and symbols", "endless"), Icon("Chain", "∞", "Equipment and objects", "link"), Icon("Link", "⌁", "Equipment and objects", "chain"), Icon("Knot", "⌘", "Equipment and objects", "chain"),
        Icon("Plus", "+", "Stars and symbols", "add"), Icon("Minus", "−", "Stars and symbols", "remove"), Icon("Check", "✓", "Stars and symbols", "done"), Icon("X Mark", "✕", "Stars and symbols", "close"),
        Icon("Question", "?", "Stars and symbols", "help"), Icon("Info", "i", "Stars and symbols", "information"), Icon("Up Arrow", "↑", "Arrows and navigation", "north"), Icon("Down Arrow", "↓", "Arrows and navigation", "south"),
        Icon("Left Arrow", "←", "Arrows and navigation", "west"), Icon("Right Arrow", "→", "Arrows and navigation", "east"), Icon("Double Arrow", "↔", "Arrows and navigation", "both"), Icon("Chevron", "❯", "Arrows and navigation", "right"),
        Icon("Pin", "⌖", "Arrows and navigation", "location"), Icon("Beacon", "⌾", "Arrows and navigation", "signal"), Icon("Radar", "◍", "Arrows and navigation", "map"), Icon("Burst", "✹", "Stars and symbols", "explosion"),
        Icon("Asterisk", "✱", "Stars and symbols", "star"), Icon("Four Point", "✧", "Stars and symbols", "star"), Icon("Eight Point", "✴", "Stars and symbols", "star"), Icon("Twelve Point", "✺", "Stars and symbols", "star"),
        Icon("Gear", "⚙", "Equipment and objects", "settings"), Icon("Atom", "⚛", "Stars and symbols", "science"), Icon("Radiation", "☢", "Stars and symbols", "hazard"), Icon("Biohazard", "☣", "Stars and symbols", "hazard"),
        Icon("Peace", "☮", "Stars and symbols", "symbol"), Icon("Yin Yang", "☯", "Stars and symbols", "balance"), Icon("Lambda", "λ", "Letters and numbers", "greek"), Icon("Omega", "Ω", "Letters and numbers", "greek"),
        Icon("Alpha", "α", "Letters and numbers", "greek"), Icon("Delta", "Δ", "Letters and numbers", "greek"), Icon("Sigma", "Σ", "Letters and numbers", "greek"), Icon("Pi", "π", "Letters and numbers", "greek"),
        Icon("One", "1", "Letters and numbers", "number"), Icon("Two", "2", "Letters and numbers", "number"), Icon("Three", "3", "Letters and numbers", "number"), Icon("Four", "4", "Letters and numbers", "number"),
        Icon("Hollow Diamond", "◇", "Basic shapes", "outline", "gem"), Icon("Hollow Circle", "○", "Basic shapes", "outline", "round"), Icon("Bullseye", "◉", "Basic shapes", "target", "round"), Icon("Dotted Circle", "◌", "Basic shapes", "outline", "round"),
        Icon("Half Circle", "◐", "Basic shapes", "half", "round"), Icon("Quarter Circle", "◔", "Basic shapes", "quarter", "round"), Icon("Hollow Square", "□", "Basic shapes", "outline", "box"), Icon("Small Square", "▪", "Basic shapes", "box"),
        Icon("Hollow Triangle", "△", "Basic shapes", "outline", "three"), Icon("Down Triangle", "▼", "Basic shapes", "down", "three"), Icon("Pentagon", "⬟", "Basic shapes", "five"), Icon("Octagon", "⯃", "Basic shapes", "eight"),
        Icon("Double Diamond", "❖", "Basic shapes", "gem"), Icon("Crossed Circle", "⊗", "Basic shapes", "cancel", "round"), Icon("Circled Plus", "⊕", "Basic shapes", "add", "round"), Icon("Circled Minus", "⊖", "Basic shapes", "remove", "round"),
        Icon("White Star", "☆", "Stars and symbols", "outline", "favourite"), Icon("Black Sparkle", "✧", "Stars and symbols", "shine"), Icon("Heavy Sparkle", "✵", "Stars and symbols", "shine"), Icon("Flared Star", "✷", "Stars and symbols", "shine"),
        Icon("Outlined Burst", "✾", "Stars and symbols", "flower", "shine"), Icon("Fleur", "⚜", "Stars and symbols", "royal"), Icon("Justice", "⚖", "Stars and symbols", "law", "balance"), Icon("Warning", "⚠", "Stars and symbols", "alert", "danger"),
        Icon("Medical", "⚕", "Stars and symbols", "heal", "life"), Icon("Helmet", "♟", "Equipment and objects", "armour", "head"), Icon("Bow", "➶", "Equipment and objects", "weapon", "arrow"), Icon("Axe", "⚒", "Equipment and objects", "weapon", "chop"),
        Icon("Spear", "↟", "Equipment and objects", "weapon", "polearm"), Icon("Staff", "⚚", "Equipment and objects", "weapon", "magic"), Icon("Wand", "✣", "Equipment and objects", "weapon", "magic"), Icon("Anvil", "⊓", "Equipment and objects", "craft", "forge"),
        Icon("Chalice", "♜", "Equipment and objects", "cup", "relic"), Icon("Bottle", "♙", "Equipment and objects", "flask", "potion"), Icon("Lock", "▣", "Equipment and objects", "closed", "secure"), Icon("Unlock", "▢", "Equipment and objects", "open", "key"),
        Icon("Bag", "▰", "Equipment and objects", "loot", "inventory"), Icon("Crystal", "♢", "Equipment and objects", "gem", "shard"), Icon("Tablet", "▤", "Equipment and objects", "relic", "stone"), Icon("Door", "▯", "Equipment and objects", "transition", "entrance"),
        Icon("Gate", "Π", "Equipment and objects", "transition", "entrance"), Icon("Torch", "⚶", "Equipment and objects", "fire", "light"), Icon("Bomb", "●", "Equipment and objects", "explosion", "expedition"), Icon("Cloud", "☁", "Elements and nature", "weather"),
        Icon("Rain", "☂", "Elements and nature", "weather", "water"), Icon("Wind", "≋", "Elements and nature", "air"), Icon("Eclipse", "◑", "Elements and nature", "sun", "moon"), Icon("Earth", "⊕", "Elements and nature", "ground"),
        Icon("Volcano", "♨", "Elements and nature", "fire", "mountain"), Icon("Nebula", "※", "Elements and nature", "space", "stars"), Icon("Butterfly", "Ƹ", "Creatures", "insect", "wings"), Icon("Bat", "⌃", "Creatures", "wings", "night"),
        Icon("Owl", "◉", "Creatures", "bird", "eyes"), Icon("Stag", "¥", "Creatures", "animal", "horns"), Icon("Claw", "≻", "Creatures", "beast", "scratch"), Icon("Rabbit", "⋔", "Creatures", "animal"),
        Icon("Serpent", "∿", "Creatures", "snake", "animal"), Icon("Bug", "¤", "Creatures", "insect"), Icon("Home", "⌂", "Arrows and navigation", "house", "town"), Icon("North Star", "✥", "Arrows and navigation", "compass", "north"),
        Icon("Destination", "⌾", "Arrows and navigation", "target", "location"), Icon("Turn Left", "↰", "Arrows and navigation", "direction"), Icon("Turn Right", "↱", "Arrows and navigation", "direction"), Icon("Return", "↶", "Arrows and navigation", "back"),
        Icon("Forward", "↷", "Arrows and navigation", "next"), Icon("Stairs Up", "⌁", "Arrows and navigation", "level", "up"), Icon("Stairs Down", "≋", "Arrows and navigation", "level", "down"), Icon("Expand", "↗", "Arrows and navigation", "out"),
        Icon("Contract", "↙", "Arrows and navigation", "in"), Icon("Five", "5", "Letters and numbers", "number"), Icon("Six", "6", "Letters and numbers", "number"), Icon("Seven", "7", "Letters and numbers", "number"),
        Icon("Eight", "8", "Letters and numbers", "number"), Icon("Nine", "9", "Letters and numbers", "number"), Icon("Zero", "0", "Letters and numbers", "number"), Icon("Letter A", "A", "Letters and numbers", "alphabet"),
        Icon("Letter B", "B", "Letters and numbers", "alphabet"), Icon("Letter X", "X", "Letters and numbers", "alphabet"), Icon("Letter Z", "Z", "Letters and numbers", "alphabet"),
        Icon("Divine Orb", "✥", "Currency and orbs", "poe", "currency", "divine"), Icon("Chaos Orb", "☯", "Currency and orbs", "poe", "currency", "chaos"),
        Icon("Exalted Orb", "✺", "Currency and orbs", "poe", "currency", "exalted"), Icon("Vaal Orb", "V", "Currency and orbs", "poe", "currency", "vaal"),
        Icon("Regal Orb", "♛", "Currency and orbs", "poe", "currency", "regal"), Icon("Orb of Alchemy", "⚗", "Currency and orbs", "poe", "currency", "alchemy"),
        Icon("Orb of Chance", "?", "Currency and orbs", "poe", "currency", "chance"), Icon("Orb of Annulment", "⊘", "Currency and orbs", "poe", "currency", "annul"),
        Icon("Mirror of Kalandra", "◈", "Currency and orbs", "poe", "currency", "mirror", "kalandra"), Icon("Orb of Transmutation", "T", "Currency and orbs", "poe", "currency", "transmutation"),
        Icon("Orb of Augmentation", "+", "Currency and orbs", "poe", "currency", "augmentation"), Icon("Orb of Alteration", "⇄", "Currency and orbs", "poe", "currency", "alteration"),
        Icon("Jeweller's Orb", "⬡", "Currency and orbs", "poe", "currency", "jeweller", "socket"), Icon("Orb of Fusing", "∞", "Currency and orbs", "poe", "currency", "fusing", "link"),
        Icon("Chromatic Orb", "◉", "Currency and orbs", "poe", "currency", "chromatic", "colour"), Icon("Orb of Scouring", "✕", "Currency and orbs", "poe", "currency", "scouring"),
        Icon("Orb of Regret", "↶", "Currency and orbs", "poe", "currency", "regret"), Icon("Artificer's Orb", "⚒", "Currency and orbs", "poe", "currency", "artificer"),
        Icon("Glassblower's Bauble", "⚗", "Currency and orbs", "poe", "currency", "bauble", "flask"), Icon("Gemcutter's Prism", "⬢", "Currency and orbs", "poe", "currency", "gcp", "gem")
    ];
}
