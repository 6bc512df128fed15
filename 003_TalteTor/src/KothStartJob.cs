using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TalteTor
{
    /// Construye la rampa del Rey de la colina (piezas + rampa de salida + bordes laterales)
    /// gradualmente por tick, sobre los modelos que realmente existen. Y opcionalmente su obstaculo.
    public sealed class KothStartJob : Job
    {
        ModelLoader loader;                 // pieza que espera al streaming en este momento
        /// <summary>
        /// Starts at -1 because it is incremented before the first lookup, so the first candidate
        /// is index 0.
        /// </summary>
        int idx = -1;                       // a la espera de ese modelo
        bool built;                         // ya se llamo Build() (sin vuelta atras)
        int obsWanted;
        ObstacleLoader obs, starts;         // cargas 3D solicitadas de obstaculos y rampas de salida (una cada una por tick)
        public override bool Step(FoxyMod mod)
        {
            GTA.Ped pl = mod.Player();
            if (pl == null || pl.IsDead) { mod.Fail(Req, "player_unavailable", "Jugador muerto o no disponible"); Cancel(mod); return true; }
            // No meter rampa por medio de una mision en curso
            if (GTA.Native.Function.Call<bool>(GTA.Native.Hash.GET_MISSION_FLAG)
                && !FoxyJson.Bool(Req.Params, "allowInMission", false))
            { mod.Fail(Req, "in_mission", "Hay una mision activa"); Cancel(mod); return true; }

            KothGame g = mod.Koth;
            // Carga con respaldo: se prueba cada modelo de pieza hasta que uno cargue
            while (!built)
            {
                // A new candidate is chosen only after the previous one timed out or UseModel
                // refused it. Models not in the CD image, or not valid, are skipped without
                // loading.
                if (loader == null)
                {
                    idx++;
                    while (idx < KothGame.SegModels.Length)
                    {
                        Model c = new GTA.Model(KothGame.SegModels[idx]);
                        if (c.IsInCdImage && c.IsValid) { loader = new ModelLoader(c); break; }
                        idx++;
                    }
                    // Every candidate is exhausted. No loader is held here, so no Cancel is
                    // needed.
                    if (loader == null) { mod.Fail(Req, "bad_model", "Ningun modelo de pieza para la rampa"); return true; }
                }
                if (!loader.Ready())
                {
                    if (!loader.TimedOut) return false;           // aun descargando (streaming asincrono)
                    loader.Release(); loader = null; continue;    // no salio a tiempo: probar con el siguiente
                }
                if (!g.UseModel(loader.Model, KothGame.SegModels[idx])) { loader.Release(); loader = null; continue; }
                break;                                            // modelo elegido
            }
            if (!built)
            {
                // Vuelta al spawn: esta vez la memoria de la vuelta anterior (recordada en ella)
                if (mod.Chiliad.Active)
                {
                    g.InheritReturn(mod.Chiliad.ReturnPos, mod.Chiliad.ReturnHeading, mod.Chiliad.ReturnHigh);
                    mod.Chiliad.Cancel(pl);
                }
                mod.CancelRoundBuilds("koth_start", null);
                if (mod.ActiveRound != null)
                {
                    mod.EndJail("koth_start");
                }
                // Solo una rampa a la vez: limpieza completa antes de construir
                mod.CancelRounds(pl, null);
                // Captured before Build so the catch knows whether a previous round's player must
                // be returned.
                bool wasActive = g.Active;                    // reemplazo: saldria la pantalla de "fin" del anterior
                // Build con barrera: si el spawn de las piezas revienta, la carrera se desmonta sola.
                try { g.Build(pl, Req.Params); }
                catch
                {
                    try { g.Destroy(); if (wasActive) g.ReturnPlayer(pl); } catch { }
                    // Teardown errors are swallowed so that the original exception is the one
                    // rethrown.
                    throw;
                }
                // A build with zero pieces is stopped and reported as a failure, not left as an
                // empty active round.
                if (g.PieceCount == 0)                        // ninguna pieza acepto ser creada: no hay rampa
                {
                    try { mod.EndJail("koth_start"); } catch { }
                    try { g.Stop(pl); } catch { }
                    mod.Fail(Req, "spawn_failed", "El juego no creo ninguna pieza de la rampa"); Cancel(mod); return true;
                }
                // Set only after a successful build, so the loop above never runs again on later
                // ticks.
                built = true;
                // Clamped to 0 to 40. At 0 no obstacle loader is created.
                obsWanted = FoxyJson.Int(Req.Params, "obstacles", 0, 0, 40);
                if (obsWanted > 0) obs = new ObstacleLoader(KothGame.ObstacleModels);
                starts = new ObstacleLoader(KothGame.StartModels);
            }
            // Checked every tick because the round can end while models are still streaming.
            if (!g.Active) { mod.Fail(Req, "cancelled", "El Rey de la colina se termino mientras se construia"); Cancel(mod); return true; }
            // Rampa de salida y obstaculos: colas de carga (tickets del streaming, unos cuantos por tick).
            if (starts != null && !starts.Step()) return false;
            if (obs != null && !obs.Step()) return false;
            if (starts != null)
            {
                bool ok = false;
                // The first start model that BuildStart accepts wins. The fallback covers an empty
                // list or every model being refused.
                for (int i = 0; i < starts.Models.Count && !ok; i++) ok = g.BuildStart(starts.Models[i], starts.Names[i]);
                if (!ok) g.FallbackStart();                        // ningun modelo de salida existia en esta instalacion
                // Nulling starts tells Cancel the start is placed, so the ramp is no longer torn
                // down.
                starts.Release(); starts = null;
                mod.BeforeMinigameMove("koth_start");
                g.TeleportStart(pl);
            }
            int added = obs != null ? g.AddObstacles(obs.Models, obsWanted) : 0;
            if (obs != null) obs.Release();
            mod.Log("koth: rampa con " + g.ModelName + ", " + g.PieceCount + " piezas, " + g.Length + " m a " + g.Angle
                + " grados, salida con " + g.StartModelName
                + ", bordes " + g.WallCount + " de " + g.WallUp.ToString("0.0") + " m" + (g.WallTiltFailed ? " (sin inclinar)" : "")
                + ", " + added + " obstaculos");
            Dictionary<string, object> stateData = g.StateData();
            stateData["model"] = g.ModelName; stateData["pieces"] = g.PieceCount;
            stateData["length"] = (double)g.Length; stateData["angle"] = (double)g.Angle;
            mod.Reply(this, stateData);
            return true;
        }
        public override void Cancel(FoxyMod mod)
        {
            // After a reply the chosen piece model is kept. It is released only when the job ends
            // without replying.
            if (loader != null && !Replied) loader.Release();
            if (obs != null) obs.Release();
            if (starts != null) starts.Release();
            // Tears down only a ramp that was built but whose start was never placed.
            if (built && starts != null && !Replied && mod.Koth.Active)   // construida pero sin posicionar: no dejarla a medias
            {
                try { mod.EndJail("koth_start"); } catch { }
                try { mod.Koth.Stop(mod.Player()); } catch { }            // desmonta lo que se alcanzo a spawnear
            }
            starts = null; obs = null;
        }
    }
}
