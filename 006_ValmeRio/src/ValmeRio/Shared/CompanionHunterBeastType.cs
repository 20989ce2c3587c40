namespace ValmeRio.Shared;

/// <summary>
/// Beast families. Each family is its own bit, so a beast of several families combines them with |.
/// </summary>
[Flags]
public enum CompanionHunterBeastType
{
    None = 0,
    Amphibian = 1,
    Avian = 2,
    Crustacean = 4,
    Feline = 8,
    Mammal = 16,
    Primate = 32,
    Reptile = 64,
    Rodent = 128,
    Other = 256,
}
