namespace PhotoDesk.Core.Cards;

/// <summary>
/// Кому открытка.
/// </summary>
public enum Addressee
{
    /// <summary>
    /// Recipient categories; the card text depends on which one is chosen.
    /// </summary>
    Woman, Man,
    Mother, Father, Grandmother, Grandfather, Child,
    Friend, Colleague,
}
