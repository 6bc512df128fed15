// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): GTA.Model, over the plain world's own list of models.
using System;
using System.Collections.Generic;
using System.Globalization;
using GTA.Math;

namespace GTA
{
    /// <summary>A model by name. It is in the game when the plain world's list has it; it is loaded from Request until released.</summary>
    public struct Model
    {
        /// <summary>Kind, then width (X), length (Y) and height (Z) in metres, then the models of that kind and size.</summary>
        static readonly string[] catalog =
        {
            "car 2 4.6 1.4 sultan buffalo dominator felon oracle tailgater asea blista panto issi2 futo premier rebel adder zentorno t20 "
                + "osiris entityxf turismor infernus cheetah vacca bullet voltic reaper fmj italigtb nero tempesta x80proto elegy2 "
                + "carbonizzare comet2 coquette jester massacro feltzer2 banshee ninef sultanrs kuruma",
            "car 2.3 5.2 1.9 baller baller2 cavalcade cavalcade2 granger huntley landstalker mesa patriot radi rocoto seminole serrano "
                + "dubsta dubsta2 fq2 gresley habanero xls contender vigilante stockade stockade3",
            "car 2.6 8.5 3.5 mule mule2 mule3 benson pounder phantom phantom3 hauler packer flatbed tiptruck dump bulldozer mixer rubble cutter",
            "car 2.8 12 3.6 bus coach airbus tourbus pbus rentalbus",
            "car 3.4 6 3.2 monster monster3 monster4 monster5 marshall",
            "car 3.6 9.5 3 rhino khanjali",
            "bike 0.8 2.2 1.3 bati akuma sanchez faggio faggio2 hakuchou double pcj ruffian vader nemesis bf400 daemon",
            "train 3 14 4.5 freight freightcar freightcont1 freightcont2 freightgrain tankercar metrotrain",
            "boat 3 7 3 submersible submersible2 avisa",
            "boat 14 110 18 kosatka",
            "human 0.6 0.4 1.8 player_zero a_m_y_hipster_01 g_m_y_lost_01 g_m_y_mexgoon_01 g_m_y_salvagoon_01 g_m_y_ballaeast_01 "
                + "g_m_y_ballaorig_01 g_m_y_ballasout_01 g_m_y_famca_01 g_m_y_famdnf_01 g_m_y_famfor_01",
            "animal 0.6 1.3 0.9 a_c_pig", "animal 0.6 0.5 1.3 a_c_chimp",
            "prop 1 8 1 prop_log_01 prop_log_02 prop_log_03 prop_log_aa prop_log_ab prop_log_ac prop_log_ad prop_log_ae prop_log_af",
            "prop 3 4 1 prop_mp_ramp_01", "prop 4 6 1.8 prop_mp_ramp_02", "prop 5 9 2.8 prop_mp_ramp_03",
            "prop 12 20 1 stt_prop_stunt_track_straight",
            "prop 10 20 10 stt_prop_stunt_bblock_xl3",
            "prop 8 8 4 stt_prop_stunt_bblock_lrg1 stt_prop_stunt_bblock_lrg2 stt_prop_stunt_bblock_lrg3",
            "prop 4 4 2 stt_prop_stunt_bblock_mdm1 stt_prop_stunt_bblock_mdm2 stt_prop_stunt_bblock_mdm3",
            "prop 2.5 12 2.6 prop_container_01a", "prop 2.5 6 2.6 prop_container_05a",
            "prop 0.6 3 1.2 prop_mp_barrier_02b prop_mp_conc_barrier_01", "prop 0.5 2.5 1.2 prop_barrier_work05",
            "prop 1.5 1.5 1 prop_offroad_tyres02", "prop 1.5 2 1.2 prop_haybale_03",
            "prop 0.5 0.5 1 prop_mp_cone_01 prop_roadcone01a",
        };
        static readonly Dictionary<string, string> kinds = new Dictionary<string, string>();
        static readonly Dictionary<string, Vector3> sizes = new Dictionary<string, Vector3>();
        static readonly Dictionary<int, string> byHash = new Dictionary<int, string>();

        static Model()
        {
            foreach (string line in catalog)
            {
                string[] w = line.Split(' ');
                float[] size = Array.ConvertAll(w, x => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0);
                for (int i = 4; i < w.Length; i++)
                {
                    kinds[w[i]] = w[0];
                    sizes[w[i]] = new Vector3(size[1], size[2], size[3]);
                    byHash[HashOf(w[i])] = w[i];
                }
            }
        }

        readonly string name;

        public Model(string name) { this.name = name?.ToLowerInvariant(); }

        /// <summary>The model of a hash the natives get, default when the world has none.</summary>
        internal static Model Of(object hash) { return byHash.TryGetValue(Convert.ToInt32(hash), out string n) ? new Model(n) : default(Model); }

        internal static int HashOf(string s)
        {
            uint h = 0;
            foreach (char c in s) { h += c; h += h << 10; h ^= h >> 6; }
            h += h << 3; h ^= h >> 11; h += h << 15;
            return unchecked((int)h);
        }

        internal string Kind { get { return name != null && kinds.TryGetValue(name, out string k) ? k : null; } }
        /// <summary>Width, length and height of the model's box, which is centred on the entity's position.</summary>
        internal Vector3 Size { get { return name != null && sizes.TryGetValue(name, out Vector3 v) ? v : new Vector3(); } }
        internal bool IsPed { get { return Kind == "human" || Kind == "animal"; } }
        internal bool IsProp { get { return Kind == "prop"; } }

        public int Hash { get { return name == null ? 0 : HashOf(name); } }
        /// <summary>
        /// Both checks pass only for names in this catalog, so any game model not listed counts as
        /// invalid here and CreateVehicle, CreatePed and CreateProp return null for it; the game
        /// knows every model it ships.
        /// </summary>
        public bool IsInCdImage { get { return Kind != null; } }
        public bool IsValid { get { return Kind != null; } }
        public bool IsVehicle { get { return Kind == "car" || Kind == "bike" || Kind == "train" || Kind == "boat"; } }
        public bool IsLoaded { get { return name != null && World.loadedModels.Contains(name); } }

        /// <summary>
        /// Loads at once here, so IsLoaded is true right after Request; the game streams a
        /// requested model in over later frames, so scripts there poll IsLoaded, often with Wait.
        /// </summary>
        public void Request() { if (IsValid) World.loadedModels.Add(name); }
        public void MarkAsNoLongerNeeded() { if (name != null) World.loadedModels.Remove(name); }

        public override string ToString() { return name ?? ""; }
    }
}
