using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;
using Font = GTA.UI.Font;

namespace TalteTor {
	/// <summary>
	/// Base de los juegos por rondas (Mega rampa, Bomba de velocidad): el reloj de la ronda, el ancla donde espera el
	/// jugador, el coche de la ronda (lo trae el comando interno round_car), la muerte, la victoria, el HUD y los eventos
	/// de estado. FoxyMod la arranca con Start y los parámetros del comando, y le hace Tick cada cuadro.
	/// </summary>
	public abstract class RoundGame {
		public abstract string Id {get;}
		public abstract string Title {get;}
		/// <summary>Duración de la ronda si el comando no trae timeLimitSec.</summary>
		protected abstract int DefaultSec {get;}
		/// <summary>Al acabarse el tiempo: true gana el jugador; false la ronda termina sin más.</summary>
		protected virtual bool TimerWins {get{return true;}}
		/// <summary>Al ganar: true termina y limpia; false festeja y empieza otra ronda.</summary>
		protected virtual bool CleanOnWin {get{return true;}}
		/// <summary>Por defecto, cuánto del tiempo de la ronda ya pasó, en %.</summary>
		protected virtual int Progress {get{ return limitMs > 0 ? (limitMs - leftMs) * 100 / limitMs : 0; }}

		public abstract void SetCar(Vehicle v);
		public abstract string CarModelName {get;}
		/// <summary>El coche que se pide si el de la ronda no existe o no carga; null = ninguno.</summary>
		public virtual string CarFallbackModel {get{return null;}}
		public abstract Vector3 CarSpot {get;}
		public abstract float CarHeading {get;}
		public virtual bool CarOnGround {get{return true;}}
		protected abstract Vehicle RoundCar {get;}
		/// <summary>El coche de la ronda, o null.</summary>
		public Vehicle Car {get{ return RoundCar; }}

		protected abstract bool HasAnchor(out Vector3 at);
		protected abstract void Reanchor(Ped me);
		protected abstract void Configure(Dictionary<string, object> p);
		protected abstract void BeginRound(FoxyMod mod, Ped me);
		protected abstract void RoundTick(FoxyMod mod, Ped me, int now, int dt);
		protected abstract void DrawExtra(int now);
		protected abstract string StateSig();
		protected abstract void FillState(Dictionary<string, object> d);
		protected virtual void OnStop(FoxyMod mod, Ped me) {}
		protected virtual void OnWin(FoxyMod mod, Ped me) {}
		protected virtual void OnDeath(FoxyMod mod, Ped me) {}

		const int CelebrateMs = 5000;
		/// <summary>Mientras no hay coche, el jugador no se aleja del ancla más que esto.</summary>
		const float AnchorM = 15f;

		public bool Active {get; private set;}
		public int Wins, Losses;
		protected TextElement hudText = new TextElement("", PointF.Empty, 0.4f, Color.White, Font.ChaletLondon, Alignment.Center, true, true);
		protected TextElement bigText = new TextElement("", PointF.Empty, 1.6f, Color.White, Font.Pricedown, Alignment.Center, true, true);
		/// <summary>Hasta cuándo sigue congelado el jugador tras MoveTo; 0 = no está congelado.</summary>
		protected int unfreezeAt;
		/// <summary>Por qué lo mató la ronda (la subclase lo pone antes de matarlo); null = murió por otra cosa.</summary>
		protected string deathCause;
		int limitMs, leftMs, lastTick, lastStateAt, celebrateUntil;
		bool dead, snapGround, returnHigh;
		Entity frozenEnt;
		string lastSig = "";
		Vector3 returnPos;
		float returnHeading;

		/// <summary>Empieza la ronda, o la vuelve a empezar si ya estaba activa.</summary>
		public void Start(FoxyMod mod, Ped me, Dictionary<string, object> p) {
			// A dónde vuelve el jugador al terminar: sólo al empezar, no al repetir.
			if (!Active) { returnPos = FoxyMod.PosOf(me); returnHeading = me.Heading; returnHigh = FoxyMod.HighUp(me); }
			// 0 = sin límite de tiempo.
			limitMs = FoxyJson.Int(p, "timeLimitSec", DefaultSec, 0, 7200) * 1000;
			Configure(p);
			Active = true;
			Wins = Losses = 0;
			NewRound(mod, me);
		}

		void NewRound(FoxyMod mod, Ped me) {
			mod.DeleteRoundCar(me, RoundCar);
			leftMs = limitMs;
			dead = false;
			deathCause = null;
			celebrateUntil = 0;
			lastSig = "";
			BeginRound(mod, me);
		}

		/// <summary>Termina la ronda: quita su coche, limpia lo suyo y devuelve al jugador a donde estaba.</summary>
		public void Stop(FoxyMod mod, Ped me) {
			if (!Active) return;
			Active = false;
			Unfreeze();
			mod.DeleteRoundCar(me, RoundCar);
			OnStop(mod, me);
			if (me == null || me.IsDead) return;
			Entity mover = FoxyMod.Mover(me);
			Function.Call(Hash.REQUEST_COLLISION_AT_COORD, returnPos.X, returnPos.Y, returnPos.Z);
			Function.Call(Hash.SET_ENTITY_COORDS, mover.Handle, returnPos.X, returnPos.Y, returnPos.Z + 0.5f, false, false, false, false);
			mover.Heading = returnHeading;
			FoxyMod.ParachuteIfHigh(me, returnHigh);
		}

		/// <summary>Cada cuadro, con now = Environment.TickCount.</summary>
		public void Tick(FoxyMod mod, int now) {
			if (!Active) return;
			// Como en los otros juegos: un salto de cuadro cuenta 200 ms como mucho; el primero, o un reloj que vuelve atrás, 0.
			int dt = lastTick == 0 || now < lastTick ? 0 : Math.Min(200, now - lastTick);
			lastTick = now;
			if (unfreezeAt != 0 && now - unfreezeAt >= 0) Unfreeze();
			Ped me = mod.Player();
			if (me == null) return;
			if (me.IsDead) {
				// Una vez por muerte: la ronda se pierde, y al reaparecer empieza otra.
				if (!dead) {
					dead = true;
					Losses++;
					OnDeath(mod, me);
					Dictionary<string, object> d = StateData();
					d["cause"] = deathCause ?? "death";
					mod.Event(Id + "_death", d);
				}
				return;
			}
			if (dead) {
				if (mod.PlayerState != "ok") return;
				NewRound(mod, me);
			}
			if (celebrateUntil != 0) {
				if (now - celebrateUntil < 0) { DrawHud(now); return; }
				NewRound(mod, me);
			}
			Vector3 at;
			Vehicle car = RoundCar;
			// Sin coche todavía, el jugador espera en el ancla.
			if (unfreezeAt == 0 && (car == null || !car.Exists()) && HasAnchor(out at) && FoxyMod.PosOf(me).DistanceTo2D(at) > AnchorM) Reanchor(me);
			RoundTick(mod, me, now, dt);
			if (!Active) return;
			DrawHud(now);
			SendState(mod, now);
		}

		/// <summary>
		/// Descuenta el tiempo de la ronda: hold lo para, y tampoco corre con el jugador congelado. true = la ronda
		/// terminó en este cuadro y quien llama vuelve.
		/// </summary>
		protected bool RunTimer(FoxyMod mod, Ped me, int now, int dt, bool hold) {
			if (limitMs <= 0) return false;
			if (!hold && unfreezeAt == 0) leftMs -= dt;
			if (leftMs > 0) return false;
			leftMs = 0;
			if (TimerWins) { Win(mod, me, now); return true; }
			mod.Event(Id + "_timeout", StateData());
			mod.ShowSign("¡SE ACABÓ EL TIEMPO!", Title, 4000);
			Stop(mod, me);
			return true;
		}

		protected void Win(FoxyMod mod, Ped me, int now) {
			Wins++;
			mod.Event(Id + "_win", StateData());
			mod.ShowSign("¡GANASTE!", Title + " - victoria " + Wins, 4500);
			OnWin(mod, me);
			if (CleanOnWin) { Stop(mod, me); return; }
			// Se festeja un rato y empieza otra ronda; 0 quiere decir "sin festejo", así que un plazo en 0 pasa a 1.
			celebrateUntil = now + CelebrateMs;
			if (celebrateUntil == 0) celebrateUntil = 1;
		}

		/// <summary>Lleva al jugador (o a su coche) a un punto, congelado freezeMs; con ground, al soltarlo se apoya en el suelo.</summary>
		protected void MoveTo(Ped me, Vector3 at, float heading, bool ground, int freezeMs) {
			if (me == null || me.IsDead) return;
			Unfreeze();
			Entity mover = FoxyMod.Mover(me);
			Function.Call(Hash.REQUEST_COLLISION_AT_COORD, at.X, at.Y, at.Z);
			Function.Call(Hash.SET_ENTITY_VELOCITY, mover.Handle, 0f, 0f, 0f);
			Function.Call(Hash.SET_ENTITY_COORDS, mover.Handle, at.X, at.Y, at.Z, false, false, false, false);
			mover.Heading = heading;
			Function.Call(Hash.FREEZE_ENTITY_POSITION, mover.Handle, true);
			frozenEnt = mover;
			snapGround = ground;
			unfreezeAt = Environment.TickCount + freezeMs;
			if (unfreezeAt == 0) unfreezeAt = 1;
		}

		void Unfreeze() {
			unfreezeAt = 0;
			if (frozenEnt != null && frozenEnt.Exists()) {
				Vector3 pos = frozenEnt.Position;
				// Como en el Chiliad: sólo si quedó entre 1.5 y 80 m del suelo (0 = no lo encontró).
				float g = snapGround ? World.GetGroundHeight(new Vector3(pos.X, pos.Y, pos.Z + 20f)) : 0f;
				if (g > 0f && Math.Abs(g - pos.Z) > 1.5f && Math.Abs(g - pos.Z) < 80f)
					Function.Call(Hash.SET_ENTITY_COORDS, frozenEnt.Handle, pos.X, pos.Y, g + 1f, false, false, false, false);
				Function.Call(Hash.FREEZE_ENTITY_POSITION, frozenEnt.Handle, false);
			}
			frozenEnt = null;
		}

		void DrawHud(int now) {
			// Arriba el juego y su reloj; debajo, lo de cada juego.
			int sec = (int)Math.Ceiling(leftMs / 1000.0);
			hudText.Caption = Title.ToUpperInvariant() + (limitMs > 0 ? "  " + sec / 60 + ":" + (sec % 60).ToString("00") : "");
			hudText.Scale = 0.6f;
			hudText.Color = Color.White;
			hudText.Position = new PointF(640f, 28f);
			hudText.Draw();
			DrawExtra(now);
		}

		void SendState(FoxyMod mod, int now) {
			// Como en los otros juegos: cada 250 ms como mucho si algo cambió, y cada 2 s si no.
			if (now - lastStateAt < 250 && now >= lastStateAt) return;
			string sig = StateSig() + "|" + Progress + "|" + leftMs / 1000 + "|" + Wins + "|" + Losses;
			if (sig == lastSig && now - lastStateAt < 2000 && now >= lastStateAt) return;
			lastSig = sig;
			lastStateAt = now;
			mod.Event(Id + "_state", StateData());
		}

		public Dictionary<string, object> StateData() {
			Dictionary<string, object> d = new Dictionary<string, object> {
				{"active", Active}, {"progress", Progress}, {"wins", Wins}, {"losses", Losses},
				{"timeLeftMs", limitMs > 0 ? leftMs : -1}
			};
			FillState(d);
			return d;
		}
	}

	/// <summary>
	/// Comando interno round_car: trae el coche de la ronda activa a su salida, mete al jugador al volante (el coche
	/// sale donde él espera) y se lo da a la ronda con SetCar.
	/// </summary>
	public sealed class RoundCarJob : Job {
		readonly RoundGame round;
		ModelLoader loader;
		string name;

		public RoundCarJob(RoundGame round) { this.round = round; }

		public override bool Step(FoxyMod mod) {
			Ped me = mod.Player();
			if (!round.Active) { mod.Fail(Req, "not_active", round.Title + " ya no esta activa"); Cancel(mod); return true; }
			if (me == null || me.IsDead) { mod.Fail(Req, "player_unavailable", "Jugador muerto o no disponible"); Cancel(mod); return true; }
			if (loader == null) { name = round.CarModelName; loader = new ModelLoader(new Model(name)); }
			// Un modelo que no existe o no carga pasa al de respaldo, si lo hay.
			if (!loader.Valid || (!loader.Ready() && loader.TimedOut)) {
				string fb = round.CarFallbackModel;
				loader.Release();
				if (fb != null && fb != name) { name = fb; loader = new ModelLoader(new Model(fb)); return false; }
				mod.Fail(Req, loader.Valid ? "model_timeout" : "bad_model", "El coche de la ronda no cargo: " + name);
				return true;
			}
			if (!loader.Model.IsLoaded) return false;
			Vehicle v = World.CreateVehicle(loader.Model, round.CarSpot, round.CarHeading);
			loader.Release();
			if (v == null) { mod.Fail(Req, "spawn_failed", "El juego no creo el coche de la ronda"); return true; }
			if (round.CarOnGround) v.PlaceOnGround();
			me.SetIntoVehicle(v, VehicleSeat.Driver);
			round.SetCar(v);
			mod.Reply(this, new Dictionary<string, object> { {"model", name} });
			return true;
		}

		public override void Cancel(FoxyMod mod) { if (loader != null) loader.Release(); }
	}
}
