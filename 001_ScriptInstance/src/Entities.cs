/*
 * Defines two plain data holders with public fields filled by their constructors: a timer entry
 * keyed by an integer id, and a weapon entry holding a weapon hash with its ammo, clip and
 * equipped state.
 */
using GTA;
using GTA.Native;
using GTA.UI;
using CrowdControl.Common;
using ConnectorType = CrowdControl.Common.ConnectorType;

namespace ScriptInstance
{
    public class TimerEntry
    {
        public int id;
        public string code;
        public int dur;
        /// <summary>
        /// The constructor does not set this flag, so each new entry starts unpaused.
        /// </summary>
        public bool paused = false;

        public TimerEntry(int i, string c, int d)
        {
            id = i;
            code = c;
            dur = d;
        }
    };
    
    public class WeaponEntry
    {
        public WeaponHash hash;
        public int ammo;
        public int clip;
        public bool equipped;

        public WeaponEntry(WeaponHash h, int a, int c, bool e)
        {
            hash = h;
            ammo = a;
            clip = c;
            equipped = e;
        }
    };

}
