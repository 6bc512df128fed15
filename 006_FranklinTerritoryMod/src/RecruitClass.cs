/*
 * Lists the three classes a recruit can belong to.
 */
namespace FranklinTerritoryMod
{
    public enum RecruitClass { Assault, Heavy, Sniper }
}
