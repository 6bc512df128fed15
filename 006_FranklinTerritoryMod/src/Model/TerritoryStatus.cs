/*
 * Ownership state of a territory: enemy-held, contested, or held by Franklin.
 */
namespace FranklinTerritoryMod.Model
{
    public enum TerritoryStatus { Enemy, Contested, Franklin }
}
