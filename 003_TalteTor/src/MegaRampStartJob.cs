using System.Collections.Generic;
using GTA;
using GTA.Native;
using GTA.Math;

namespace TalteTor {
	/// <summary>
	/// Arma la mega rampa en el tick del script, paso a paso (cargar los modelos y fabricar
	/// las piezas de golpe congela el juego). Step devuelve false hasta estar lista.
	/// </summary>
	public sealed class MegaRampStartJob : Job {
		int idx = -1;
		ModelLoader loader;
		bool built;
		ObstacleLoader starts;

		public override bool Step(FoxyMod mod) {
			Ped me = mod.Player();
			if (me == null || me.IsDead) { mod.Fail(Req, "player_unavailable", "Jugador muerto o no disponible"); Cancel(mod); return true; }
			if (Function.Call<bool>(Hash.GET_MISSION_FLAG) && !FoxyJson.Bool(Req.Params, "allowInMission", false)) { mod.Fail(Req, "in_mission", "Hay una mision activa"); Cancel(mod); return true; }
			KothGame r = mod.MegaRamp.Ramp;
			// Tries the segment models in order, across ticks. A model that times out loading, or
			// that UseModel rejects, is released and the next one is tried.
			while (!built) {
				if (loader == null) {
					idx++;
					while (idx < KothGame.SegModels.Length) {
						Model pm = new Model(KothGame.SegModels[idx]);
						if (pm.IsInCdImage && pm.IsValid) { loader = new ModelLoader(pm); break; }
						idx++;
					}
					// Fails once every segment model has been tried without success.
					if (loader == null) { mod.Fail(Req, "bad_model", "Ningun modelo de pieza para la rampa"); return true; }
				}
				if (!loader.Ready()) {
					if (!loader.TimedOut) return false;
					loader.Release(); loader = null; // ese no carga: el siguiente
					continue;
				}
				if (r.UseModel(loader.Model, KothGame.SegModels[idx])) {
					mod.ClearForGame("megaramp_start", me, mod.MegaRamp);
					Dictionary<string, object> p = new Dictionary<string, object>();
					p["angle"] = 22.0;
					p["length"] = 320.0;
					p["width"] = 24.0;
					p["noHill"] = true;   // sin colinas: la pista tiene que ser lisa
					p["walls"] = false;   // sin paredes
					// A build exception tears down the ramp and the game before rethrowing.
					try { r.Build(me, p); } catch { try { r.Destroy(); } catch {} if (mod.MegaRamp.Active) { try { mod.MegaRamp.Stop(mod, me); } catch {} } throw; }
					// Zero pieces means nothing spawned. Everything is undone, the loader is
					// released, and the request fails.
					if (r.PieceCount == 0) { try { r.Destroy(); } catch {} if (mod.MegaRamp.Active) { try { mod.EndJail("megaramp_start"); } catch {} try { mod.MegaRamp.Stop(mod, me); } catch {} } if (loader != null) { loader.Release(); loader = null; } mod.Fail(Req, "spawn_failed", "El juego no creo ninguna pieza de la rampa"); Cancel(mod); return true; }
					built = true;
					starts = new ObstacleLoader(KothGame.StartModels);
				} else {
					loader.Release(); // carga y no crea: el siguiente
					loader = null;
				}
			}
			// Después de armada: la pieza de arranque es opcional; si ninguna sirve, se usa la de respaldo.
			if (!starts.Step()) return false;
			bool ok = false;
			// The first start model that builds is used.
			for (int i = 0; i < starts.Models.Count && !ok; i++) ok = r.BuildStart(starts.Models[i], starts.Names[i]);
			if (!ok) r.FallbackStart();
			starts.Release(); starts = null;
			mod.BeginMegaRamp(this, me);
			return true;
		}

		public override void Cancel(FoxyMod mod) {
			if (loader != null && !Replied) loader.Release();
			if (starts != null) { starts.Release(); starts = null; }
			// Once a reply is sent the ramp belongs to the running game and is left alone.
			if (!built || Replied) return;
			if (mod.MegaRamp.Active) {
				try { mod.MegaRamp.Stop(mod, mod.Player()); } catch {} // limpia también la rampa y el coche
			} else {
				try { mod.MegaRamp.Ramp.Destroy(); } catch {} // no se logró arrancar
			}
		}
	}
}
