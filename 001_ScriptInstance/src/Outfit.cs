/*
 * Holds an outfit as plain integer data: fifteen slots, head through ears, each stored in three
 * parallel fields: the bare name, then suffixed t, then suffixed p.
 */
namespace ScriptInstance
{
    /// <summary>
    /// As a struct with only public fields, it is copied whole on assignment, and unset fields stay
    /// zero.
    /// </summary>
    struct Outfit
    {

        public int head;
        public int beard;
        public int hair;
        public int torso;
        public int legs;
        public int hands;
        public int foot;
        public int accessory;
        public int accessory2;
        public int decal;
        public int torsoextra;
        public int eyes;
        public int hat;
        public int glasses;
        public int ears;

        /// <summary>
        /// Same fifteen slots in the same order, suffixed t; a new slot needs a field in all three
        /// groups.
        /// </summary>
        public int headt;
        public int beardt;
        public int hairt;
        public int torsot;
        public int legst;
        public int handst;
        public int foott;
        public int accessoryt;
        public int accessory2t;
        public int decalt;
        public int torsoextrat;
        public int eyest;
        public int hatt;
        public int glassest;
        public int earst;

        /// <summary>
        /// Third parallel group, suffixed p, same slot order.
        /// </summary>
        public int headp;
        public int beardp;
        public int hairp;
        public int torsop;
        public int legsp;
        public int handsp;
        public int footp;
        public int accessoryp;
        public int accessory2p;
        public int decalp;
        public int torsoextrap;
        public int eyesp;
        public int hatp;
        public int glassesp;
        public int earsp;
    }
}
