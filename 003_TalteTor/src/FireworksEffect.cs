/*
 * Launches random firework bursts around the player at a fixed rate. Start requests a particle
 * asset and sets the ptfx flag if it loads. Update then fires a coloured particle burst and an
 * explosion at each interval, and Restore releases the asset if it was ever requested.
 */
using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TalteTor
{
    public sealed class FireworksEffect : OutdoorEffect
    {
        private const string Asset = "scr_indep_fireworks";
        private static readonly string[] Bursts = {
            "scr_indep_firework_trailburst", "scr_indep_firework_starburst",
            "scr_indep_firework_shotburst"
        };
        private readonly float perSecond;
        private int lastBurst, bursts;
        private bool ptfx;
        private int requestedAt = -1;

        public FireworksEffect(Dictionary<string, object> p) : base(p, 10, 3, 30)
        {
            // Rate in bursts per second, read with default 2.0 and bounds 0.5 and 4.0 given to
            // FoxyJson.Float.
            perSecond = FoxyJson.Float(p, "perSecond", 2.0f, 0.5f, 4.0f);
        }

        protected override int Start(FoxyMod mod, Ped player)
        {
            // Stamped only on the first call, so the 2000 ms timeout counts from the first request
            // and does not restart on later calls.
            if (requestedAt == -1) requestedAt = Environment.TickCount;
            Function.Call(Hash.REQUEST_NAMED_PTFX_ASSET, Asset);
            if (Function.Call<bool>(Hash.HAS_NAMED_PTFX_ASSET_LOADED, Asset))
            {
                ptfx = true;
                return 1;
            }
            // If the asset is still not loaded after two seconds, Start returns 1 and the effect
            // runs with explosions only; until then it returns 0.
            return Environment.TickCount - requestedAt >= 2000 ? 1 : 0;
        }

        protected override void Update(FoxyMod mod, int now)
        {
            // At 2 per second the gap is (int)(1000 / 2) = 500 ms; at 3 it truncates to 333 ms.
            if (now - lastBurst < (int)(1000.0f / perSecond)) return;
            lastBurst = now;
            Ped player = mod.Player();
            if (player == null) return;
            Random rng = FoxyMod.Rnd;
            // Horizontal offsets fall within ±20 units of the player, and the height is 18 to 35
            // units above.
            Vector3 st = player.Position + new Vector3(
                ((float)rng.NextDouble() * 2 - 1) * 20.0f,
                ((float)rng.NextDouble() * 2 - 1) * 20.0f,
                18.0f + (float)rng.NextDouble() * 17.0f);
            if (ptfx)
            {
                Function.Call(Hash.USE_PARTICLE_FX_ASSET, Asset);
                // The red, green and blue channels each get an independent random value in [0, 1).
                Function.Call(Hash.SET_PARTICLE_FX_NON_LOOPED_COLOUR,
                    (float)rng.NextDouble(), (float)rng.NextDouble(),
                    (float)rng.NextDouble());
                Function.Call<bool>(Hash.START_PARTICLE_FX_NON_LOOPED_AT_COORD,
                    Bursts[rng.Next(Bursts.Length)], st.X, st.Y, st.Z,
                    0.0f, 0.0f, 0.0f, 1.5f, false, false, false);
            }
            Function.Call(Hash.ADD_EXPLOSION, st.X, st.Y, st.Z,
                38, 0.0f, true, ptfx, 0.0f, true);
            bursts++;
        }

        protected override void Restore(FoxyMod mod)
        {
            // Skipped when Start never ran, so an asset that was never requested is not removed.
            if (requestedAt != -1) Function.Call(Hash.REMOVE_NAMED_PTFX_ASSET, Asset);
        }

        protected override Dictionary<string, object> StartData()
        {
            var d = new Dictionary<string, object>();
            // Reports whether the particle asset loaded in time.
            d["particles"] = ptfx;
            return d;
        }
    }
}
