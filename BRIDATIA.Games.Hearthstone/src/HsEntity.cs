/*
 * Holds one entity's card id, controller, zone and created flag, all changeable; only Id is fixed
 * after initialisation.
 */
namespace BRIDATIA.Games.Hearthstone;

/// <summary>
/// A Power.log entity.
/// </summary>
public sealed class HsEntity
{
    public int      Id         { get; init; }
    public string?  CardId     { get; set; }
    public int      Controller { get; set; }
    public HsZone   Zone       { get; set; }
    public bool     Created    { get; set; }
}
