using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using Font = GTA.UI.Font;

namespace TalteTor {
	/// <summary>
	/// Mega rampa: el jugador baja en coche por la rampa y salta; se mide la distancia desde el
	/// despegue hasta donde cae. Si llega a la meta gana y la meta sube para el siguiente.
	/// El coche se reusa mientras sea del mismo modelo; los viewers eligen el próximo y le dan impulso.
	/// </summary>
	public sealed class MegaRampGame : RoundGame {
		public override string Id {get{ return "megaramp"; }}
		public override string Title {get{ return "Mega rampa"; }}
		protected override int DefaultSec {get{return 300;}}
		protected override bool TimerWins {get{return false;}}
		protected override bool CleanOnWin {get{return false;}}
		/// <summary>
		/// Percent of the goal reached by the best jump, capped at 100; the Max(1, …) guards
		/// against division by zero. Example: best 450 m with goal 600 m gives 75.
		/// </summary>
		protected override int Progress {get{ return Math.Min(100, bestM * 100 / Math.Max(1, goalM)); }}

		/// <summary>La rampa, la meta y los obstáculos.</summary>
		public readonly KothGame Ramp = new KothGame();

		const int BaseBoostKmh = 160;
		/// <summary>Espera entre pedidos de coche.</summary>
		const int CarRetryMs  = 8000;
		const int OutOfCarMs  = 5000;
		int goalM = 600;
		int baseGoal = 600;
		int goalStep = 100;
		int extraBoost;
		int bestM;
		int lastM;        // último intento, lo de arriba es el récord
		int liveM;
		int carAskedAt;
		public override void SetCar(Vehicle v) { car = v; carFor = attemptModel; carSetAt = Environment.TickCount; Paint(v); }
		static readonly int[] Paints = {27, 28, 29, 35, 36, 38, 88, 89, 92, 53, 55, 64, 70, 73, 71, 145, 135, 137, 111, 120, 138, 140, 37};
		int lastPaint = -1;
		/// <summary>Pinta el coche de un color al azar, distinto del anterior.</summary>
		void Paint(Vehicle v) {
			try {
				if (v == null || !v.Exists()) return;
				int c;
				// Rerolls until the colour differs from the last one. This only ends because the
				// table holds more than one distinct value.
				do { c = MegaRampGame.Paints[FoxyMod.Rnd.Next(MegaRampGame.Paints.Length)]; } while (c == lastPaint);
				lastPaint = c;
				Function.Call(Hash.SET_VEHICLE_COLOURS, v.Handle, c, c);
			} catch {}
		}
		protected override void OnWin(FoxyMod mod, Ped me) {
			EndSlow();
			Ramp.ClearObstacles();
			// The goal climbs by goalStep after each win and stops at 5000 m. With goalStep 0 it
			// never moves. Example: 600 becomes 700.
			if (goalStep > 0 && goalM < 5000) {
				goalM = Math.Min(5000, goalM + goalStep);
				mod.FeedLine(Title, "Nueva meta: " + goalM + " m");
			}
		}
		/// <summary>
		/// extraBoost is already held to -120..340 by AddBoost, so 160 plus that stays within
		/// 40..500. The clamp only matters if those constants change.
		/// </summary>
		int BoostKmh { get { return Math.Max(40, Math.Min(500, BaseBoostKmh + extraBoost)); } }

		/// <summary>Quién mandó el último impulso: sólo se muestra.</summary>
		string lastBoostBy = "";
		/// <summary>Quién dio el impulso del récord: queda en pantalla.</summary>
		string recordBy = "";
		int recordM;
		public void NoteBooster(string user) {
			string u = FoxyText.Clean(user ?? "", 24);
			if (u.Length > 0) lastBoostBy = u;
		}

		// Intento en curso
		string pendingModel;      // el próximo coche, lo que eligió el viewer
		string pendingLabel;
		public override string CarModelName { get { return attemptModel ?? (plainCar ? "zentorno" : "vigilante"); } }
		/// <summary>Si el vigilante desaparece dos veces seguidas recién creado, se deja de pedir y se usa zentorno.</summary>
		bool plainCar;
		int carSetAt;
		int vanished;
		string attemptModel;
		string attemptLabel;
		string carFor;            // el coche que hay ahora es de este modelo: no se reutiliza otro
		/// <summary>
		/// A car picked by a viewer falls back to zentorno. The default car falls back to zentorno
		/// until plainCar is set; after that zentorno is already the primary, so there is no
		/// fallback.
		/// </summary>
		public override string CarFallbackModel { get { return attemptModel != null ? "zentorno" : (plainCar ? null : "zentorno"); } }
		public override Vector3 CarSpot { get { return Ramp.StartSpot + new Vector3(0f, 0f, 1.2f); } }
		public override float CarHeading { get { return Ramp.HeadingDeg; } }
		public override bool CarOnGround {get{ return false;}}
		protected override Vehicle RoundCar {get{ return car;}}

		static readonly string[] KindNames = {"bike", "bus", "truck", "tank", "monster", "sport", "scooter", "heavy"};
		static readonly string[] KindLabels = {"Moto", "Bus", "Camión", "Tanque", "Monster truck", "Deportivo", "Motoneta", "Maquinaria"};
		static readonly string[][] KindModels = {
			new string[] {"bati", "akuma", "sanchez", "hakuchou", "pcj", "double"},
			new string[] {"bus", "coach", "airbus"},
			new string[] {"phantom", "hauler", "packer", "mule", "pounder"},
			new string[] {"rhino"},
			new string[] {"monster", "marshall"},
			new string[] {"adder", "t20", "zentorno", "entityxf", "turismor", "infernus"},
			new string[] {"faggio", "faggio2"},
			new string[] {"dump", "bulldozer", "mixer", "tiptruck"}
		};

		/// <summary>Elige el coche del próximo intento: un modelo concreto o uno al azar del tipo pedido.</summary>
		public string QueueCar(FoxyMod mod, Dictionary<string, object> p, string user) {
			Random rnd = FoxyMod.Rnd;
			string m = FoxyJson.Str(p, "model", "").ToLowerInvariant();
			string label;
			if (m.Length > 0) {
				if (m.Length > 24) return null;
				// Solo letras, números y guion bajo; un modelo que no existe se descarta acá.
				foreach (char c in m) if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_') return null;
				if (!VehicleExists(m)) return null;
				label = m;
			} else {
				string kind = FoxyJson.Str(p, "kind", "random").ToLowerInvariant();
				int ki = Array.IndexOf(KindNames, kind);
				// An unknown kind, including the default "random", picks a random category.
				if (ki < 0) ki = rnd.Next(KindNames.Length);
				List<string> ok = new List<string>();
				foreach (string name in KindModels[ki]) if (VehicleExists(name)) ok.Add(name);
				// If no model of the category exists in this game, the request is dropped and the
				// current pending pick is kept.
				if (ok.Count == 0) return null;
				m = ok[rnd.Next(ok.Count)];
				label = KindLabels[ki];
			}
			pendingModel = m;
			pendingLabel = label;
			string who = FoxyText.Clean(user ?? "", 24);
			mod.FeedLine(who.Length > 0 ? who : Title, "Próximo salto: " + label);
			return label;
		}
		/// <summary>Empuje extra para el intento sin bajar de la velocidad que ya trae el coche.</summary>
		public bool Turbo(FoxyMod mod, Ped me, int kmh, string user) {
			// Solo vale si el jugador va en el coche del intento.
			Vehicle cur = FoxyMod.CurVeh(me);
			if (car == null || !car.Exists() || car.IsDead || cur == null || cur.Handle != car.Handle) return false;
			// car.Speed is in m/s, so the requested km/h is divided by 3.6 and the result is
			// capped at 140 m/s. Example: 30 m/s plus 100 km/h gives about 57.8 m/s.
			float speed = Math.Min(140f, Math.Max(0f, car.Speed) + kmh / 3.6f);
			Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, car.Handle, speed);
			try {
				// Only vehicles that have a rocket boost fire it. A failure here is logged, but
				// the speed push above has already been applied.
				if (Function.Call<bool>(Hash._HAS_VEHICLE_ROCKET_BOOST, car.Handle))
					Function.Call(Hash._SET_VEHICLE_ROCKET_BOOST_ACTIVE, car.Handle, true);
			} catch (Exception ex) { mod.LogError("megaramp (cohete)", ex); }
			NoteBooster(user);
			return true;
		}

		void AskCar(FoxyMod mod) {
			carAskedAt = Environment.TickCount;
			// Moving the timestamp back one retry interval makes the car check in RoundTick fire
			// again on the next tick.
			if (mod.EffectsBlocked) { carAskedAt -= CarRetryMs; return; } // con seguridad/fantasma igual deja pendiente; se reintenta sola
			// No se pide otro si ya hay uno pendiente.
			if (mod.RoundCarPending()) return;
			mod.RunInternal("round_car", new Dictionary<string, object>(), "");
		}

		protected override bool HasAnchor(out Vector3 at) { at = Ramp.StartSpot; return true; }
		protected override void Reanchor(Ped me) { MoveTo(me, CarSpot + new Vector3(0f, 0f, 0.3f), Ramp.HeadingDeg, false, 900); }
		protected override void Configure(Dictionary<string, object> p) {
			// goalM and baseGoal both start at 600 m and are limited to 100..5000. goalStep is
			// limited to 0..1000.
			baseGoal = goalM = FoxyJson.Int(p, "goalM", 600, 100, 5000);
			goalStep = FoxyJson.Int(p, "goalStep", 100, 0, 1000);
			slowOn = FoxyJson.Bool(p, "slowmo", true);
			// Clears any car picked in a previous round, so the round starts with the default
			// model.
			attemptLabel = pendingModel = pendingLabel = attemptModel = null;
		}
		protected override void OnStop(FoxyMod mod, Ped me) {
			EndSlow();
			RemoveGoalBlip();
			Ramp.Destroy();
			car = null;
			carFor = null;
		}

		public void AddBoost(int delta) { extraBoost = Math.Max(-120, Math.Min(340, extraBoost + delta)); }

		Blip goalBlip;
		void RemoveGoalBlip() { if (goalBlip != null) { try { if (goalBlip.Exists()) goalBlip.Delete(); } catch {} } goalBlip = null; }
		void ShowGoal(FoxyMod mod) {
			try {
				Ramp.SetGoalLine(goalM);
				RemoveGoalBlip();
				goalBlip = World.CreateBlip(Ramp.GoalPoint(goalM));
				if (goalBlip != null) {
					goalBlip.Sprite = BlipSprite.RaceFinish;
					goalBlip.Color = (BlipColor)66;
					goalBlip.Scale = 1.1f;
					goalBlip.Name = "Meta de la Mega rampa";
				}
			} catch (Exception ex) { mod.LogError("megaramp (meta)", ex); }
		}

		/// <summary>Cámara lenta al despegar: escala 0.35 durante 1.2s.</summary>
		bool slowOn = true;
		const int SlowMs = 1200; // ~1.2s de juego
		const float SlowScale = 0.35f;
		int slowUntil;          // 0 = no está en cámara lenta
		/// <summary>
		/// Resets the time scale only if this game's slow motion is running.
		/// </summary>
		void EndSlow() { if (slowUntil == 0) return; slowUntil = 0; Function.Call(Hash.SET_TIME_SCALE, 1f); }
		public void SlowWatch() { // cada cuadro: si el juego ya no está activo o pasó el tiempo, vuelve la velocidad normal
			if (slowUntil == 0) return;
			// Comparing a tick difference against zero keeps working when Environment.TickCount
			// wraps past int.MaxValue.
			if (!Active || Environment.TickCount - slowUntil >= 0) { EndSlow(); return; }
			// Reapplied every frame for as long as the window lasts.
			Function.Call(Hash.SET_TIME_SCALE, SlowScale);
		}
		protected override void OnDeath(FoxyMod mod, Ped me) { EndSlow(); }

		/// <summary>Comprueba que el modelo exista y sea un vehículo antes de aceptar el pedido.</summary>
		static bool VehicleExists(string name) { var mi = new Model(name); return mi.IsInCdImage && mi.IsValid && mi.IsVehicle; }

		protected override void BeginRound(FoxyMod mod, Ped me) {
			extraBoost = 0;
			lastBoostBy = "";
			bestM = lastM = 0;
			car = null;
			carFor = null;
			ShowGoal(mod);
			NewAttempt(mod, me);
		}

		void NewAttempt(FoxyMod mod, Ped me) {
			launched = false;
			liveM = 0;
			outFor = 0;
			resetAt = 0;
			stillFor = 0;
			EndSlow();
			mod.EndJail(Id);
			attemptModel = pendingModel;
			attemptLabel = pendingLabel;
			pendingModel = pendingLabel = null;
			// Null attemptModel matches null carFor, so the default car is kept between attempts
			// as well.
			bool reuse = car != null && car.Exists() && !car.IsDead && (attemptModel ?? "") == (carFor ?? "");
			if (reuse) {
				car.Repair();
				Paint(car);
				Vehicle cur = FoxyMod.CurVeh(me);
				if (cur == null || cur.Handle != car.Handle) me.SetIntoVehicle(car, VehicleSeat.Driver);
			} else {
				// The old car is removed and the player ejected before Reanchor moves the player
				// back to the start.
				mod.DeleteRoundCar(me, car);
				mod.EjectPlayer(me);
			}
			Reanchor(me);
			if (!reuse) {
				// A null car makes RoundTick keep requesting a new one every CarRetryMs.
				car = null;
				AskCar(mod);
			}
		}

		bool launched;
		Vector3 launchAt;
		Vehicle car;

		/// <summary>Tiempo fuera del coche en el intento.</summary>
		int outFor;
		/// <summary>Tiempo casi quieto después del salto: a los 2s se da por aterrizado.</summary>
		int stillFor;

		int resetAt;            // pausa final del intento: te muestra el salto antes de repartir de nuevo

		protected override void RoundTick(FoxyMod mod, Ped me, int now, int dt) {
			// Pausa de final de intento: el tiempo corre, no hay jugador ni coche.
			if (resetAt != 0) {
				if (RunTimer(mod, me, now, dt, false)) return;
				if (now - resetAt >= 0) NewAttempt(mod, me);
				return;
			}
			// Sin coche todavía: se vuelve a pedir cada 8s.
			if (car == null) {
				// now < carAskedAt triggers a new request when the tick count has wrapped.
				if (now - carAskedAt >= CarRetryMs || now < carAskedAt) AskCar(mod);
				RunTimer(mod, me, now, dt, true); return;
			}
			if (!car.Exists()) {
				// Si el vigilante aparece y desaparece dos veces seguidas, no existe en este juego.
				if (!plainCar && carFor == null && now - carSetAt < 30000 && (++vanished) >= 2) {
					plainCar = true;
					mod.Log("megaramp: el vigilante desaparece en este juego, se usa zentorno");
				}
				NewAttempt(mod, me);
				return;
			}
			if (RunTimer(mod, me, now, dt, false)) return;

			Vector3 pos = FoxyMod.PosOf(me);
			Vector3 from = pos - Ramp.SlopeStart;
			// Horizontal distance along the ramp direction; height is ignored.
			float along = from.X * Ramp.Forward.X + from.Y * Ramp.Forward.Y;

			// Antes del salto
			if (!launched) {
				Vehicle veh = FoxyMod.CurVeh(me);
				bool inCar = veh != null && veh.Handle == car.Handle;
				outFor = inCar ? 0 : outFor + dt;
				// Expected height of the ramp surface at this point. More than 8 m below it counts
				// as having fallen off.
				float rampZ = Ramp.SlopeStart.Z + Math.Max(0f, along) * Ramp.RampTan;
				// Fuera del coche demasiado tiempo, en el agua o caído de la rampa: se repite el intento.
				if (outFor >= OutOfCarMs || me.IsInWater || (unfreezeAt == 0 && pos.Z < rampZ - 8f)) { mod.FeedLine(Title, "Otra vez desde arriba"); NewAttempt(mod, me); return; }
				// Hay otro coche pedido y todavía no arrancó: se cambia ya.
				if (pendingModel != null && unfreezeAt == 0 && along < 15f) { NewAttempt(mod, me); return; }
				if (along >= Ramp.RampHoriz) {
					// Al final de la rampa despega: el impulso no baja la velocidad que ya trae.
					if (inCar) {
						launched = true;
						launchAt = pos;
						// The push never lowers the current speed: it takes the larger of the car
						// speed and the boost converted to m/s.
						float spd = Math.Max(car.Speed, BoostKmh / 3.6f);
						Vector3 fv = car.ForwardVector;
						// A car facing sideways or backward at the lip gets no push.
						if (fv.X * Ramp.Forward.X + fv.Y * Ramp.Forward.Y > 0.3f) Function.Call(Hash.SET_VEHICLE_FORWARD_SPEED, car.Handle, spd);
						// slowUntil 0 means "off", so a deadline that lands exactly on 0 is stored
						// as 1.
						if (slowOn) { slowUntil = Environment.TickCount + SlowMs; if (slowUntil == 0) slowUntil = 1; Function.Call(Hash.SET_TIME_SCALE, SlowScale); }
					}
				}
				return;
			}

			// En el vuelo
			Vehicle cur = FoxyMod.CurVeh(me);
			bool still = cur != null && car.Exists() && cur.Handle == car.Handle;
			outFor = still ? 0 : outFor + dt;
			// Distance is only updated while the player is in the car, so a bail-out keeps the
			// last in-car value.
			if (still) liveM = (int)pos.DistanceTo2D(launchAt);
			// Se termina al salir del coche, caer al agua o muy abajo, o al quedar quieto 2s.
			bool lost = outFor >= 500 || me.IsInWater || pos.Z < 4f;
			if (!lost) { stillFor = FoxyMod.Mover(me).Speed < 1f ? stillFor + dt : 0; if (stillFor < 2000) return; }

			lastM = liveM;
			if (lastM > bestM) bestM = lastM;
			mod.Event("megaramp_jump", new Dictionary<string, object>{ {"meters", lastM}, {"best", bestM}, {"goal", goalM} });
			// recordM is not reset in BeginRound, so the record carries across rounds. The first
			// record (prev 0) is not announced.
			if (lastM > recordM) {
				int prev = recordM;
				recordM = lastM;
				recordBy = lastBoostBy;
				mod.Event("megaramp_record", new Dictionary<string, object>{ {"meters", recordM}, {"by", recordBy}, {"previous", prev} });
				string who = recordBy.Length > 0 ? " - impulso de " + recordBy : "";
				// A record that also reaches the goal gets only a feed line, because Win follows.
				if (prev > 0 && lastM < goalM) mod.ShowSign("¡NUEVO RÉCORD!", recordM + " m" + who, 4000);
				else if (prev > 0)             mod.FeedLine(Title, "¡Nuevo récord! " + recordM + " m" + who);
			}
			if (lastM >= goalM) { Win(mod, me, now); return; }
			mod.FeedLine(Title, lastM + " m (meta " + goalM + " m)");
			// Leaves a 1.5 s pause before the next attempt; 0 means no pause, so a computed 0
			// becomes 1.
			resetAt = now + 1500;
			if (resetAt == 0) resetAt = 1;
		}

		protected override void DrawExtra(int now) {
			// Shows the live distance while in flight, and the last attempt otherwise.
			bigText.Caption = (launched ? liveM : lastM) + " m";
			bigText.Color = Color.FromArgb(255, 80, 200, 255);
			bigText.Position = new PointF(640f, 90f);
			bigText.Draw();
			hudText.Caption = "META " + goalM + " m   -   MEJOR " + bestM + " m   -   IMPULSO " + BoostKmh + " km/h";
			hudText.Scale = 0.42f;
			hudText.Position = new PointF(640f, 150f);
			hudText.Draw();
			// Renglón chico debajo: récord y próximo coche.
			string info = recordM > 0 ? "RÉCORD " + recordM + " m" + (recordBy.Length > 0 ? " (" + recordBy + ")" : "") : "";
			string who = pendingLabel != null ? "PRÓXIMO: " + pendingLabel.ToUpperInvariant() : attemptLabel != null ? "VEHÍCULO: " + attemptLabel.ToUpperInvariant() : "";
			if (who.Length > 0) info = info.Length > 0 ? info + "   -   " + who : who;
			if (info.Length > 0) {
				hudText.Caption = info;
				hudText.Scale = 0.38f;
				hudText.Position = new PointF(640f, 176f);
				hudText.Draw();
			}
			// Marcador de la meta.
			if (Ramp.Active) {
				Vector3 g = Ramp.GoalPoint(goalM);
				Function.Call(Hash.DRAW_MARKER, 1, g.X, g.Y, g.Z - 2f, 0f, 0f, 0f, 0f, 0f, 0f, 30f, 30f, 180f, 255, 170, 30, 90, false, false, 2, false, 0, 0, false);
			}
		}

		protected override string StateSig() { return bestM + "|" + BoostKmh + "|" + launched + "|" + liveM + "|" + goalM + "|" + recordM + "|" + pendingModel + "|" + attemptModel + "|" + Ramp.ObstacleCount; }
		protected override void FillState(Dictionary<string, object> d) {
			d["best"] = bestM; d["last"] = lastM; d["goal"] = goalM; d["boostKmh"] = BoostKmh;
			d["live"] = launched ? liveM : 0; d["launched"] = launched; d["baseGoal"] = baseGoal;
			d["record"] = recordM; d["recordBy"] = recordBy;
			d["next"] = pendingLabel ?? ""; d["vehicle"] = attemptLabel ?? "";
			d["obstacles"] = Ramp.ObstacleCount;
		}
	}
}
