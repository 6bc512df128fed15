/*
 * Plain record of one faction: the id territories refer to by FactionId, its display name, its map
 * color, and its ped model name.
 */
using System.Drawing;

namespace FranklinTerritoryMod.Model
{
    public sealed class FactionDefinition
    {
        public string Id;
        public string Name;
        public Color Color;
        public string PedModel;

        public FactionDefinition(string id, string name, Color color, string pedModel)
        {
            Id = id;
            Name = name;
            Color = color;
            PedModel = pedModel;
        }
    }
}
