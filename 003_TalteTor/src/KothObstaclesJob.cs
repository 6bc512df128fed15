using System.Collections.Generic;
using GTA;
using GTA.Math;

namespace TalteTor
{
    /// Job unico para obstaculos y limpieza del Rey de la colina y de la Mega rampa: carga su lista de
    /// modelos (multi-model, streamingRequest por tick) y coloca `count` extra, o quita todos con {clear}.
    public sealed class KothObstaclesJob : Job
    {
        private ObstacleLoader obs;
        private readonly bool forRamp;
        private const int RampCap = 20;                        // tope propio de la rampa
        public KothObstaclesJob(bool forRamp) { this.forRamp = forRamp; }
        public override bool Step(FoxyMod mod)
        {
            KothGame g = forRamp ? mod.MegaRamp.Ramp : mod.Koth;
            // A ramp request must pass both the Mega ramp flag and its inner game being active.
            if (forRamp && !mod.MegaRamp.Active) { mod.Fail(Req, "not_active", "La Mega rampa no esta activa"); Cancel(mod); return true; }
            if (!g.Active) { mod.Fail(Req, forRamp ? "not_active" : "koth_off", forRamp ? "La Mega rampa no esta activa" : "El Rey de la colina no esta activo"); Cancel(mod); return true; }

            // Clearing returns before any loader is created, so nothing is requested and nothing
            // needs releasing.
            if (FoxyJson.Bool(Req.Params, "clear", false))                 // quitar todos, no carga nada
            {
                // Read before clearing so the reply reports how many were removed.
                int removed = g.ObstacleCount;
                g.ClearObstacles();
                mod.Reply(this, new Dictionary<string, object> { { "removed", removed }, { "name", "Obstáculos quitados" } });
                return true;
            }
            if (obs == null) obs = new ObstacleLoader(KothGame.ObstacleModels);
            // Returning false keeps the job stepping on later ticks until every model has loaded
            // or timed out.
            if (!obs.Step()) return false;                 // siguiendo descargando el bucle (tickets del motor)
            GTA.Ped me = mod.Player();
            // The ramp takes a count of 1 to 10 (default 3) with RampCap as its limit, placed
            // around the player. With no player it passes Vector3.Zero and false. The hill takes 1
            // to 20 (default 5).
            int added = forRamp ? g.AddObstacles(obs.Models, FoxyJson.Int(Req.Params, "count", 3, 1, 10), RampCap,
                                       me != null ? FoxyMod.PosOf(me) : Vector3.Zero, me != null)
                                : g.AddObstacles(obs.Models, FoxyJson.Int(Req.Params, "count", 5, 1, 20));
            obs.Release();
            mod.Reply(this, new Dictionary<string, object> { { "added", added }, { "total", g.ObstacleCount }, { "name", added + " obstáculos en la rampa" } });
            return true;
        }
        public override void Cancel(FoxyMod mod) { if (obs != null) obs.Release(); }
    }

}
