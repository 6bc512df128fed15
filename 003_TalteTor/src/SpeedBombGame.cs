/*
 * Runs a timed round in which the player must keep a car above a minimum speed. Each tick,
 * RoundTick first drops any expired limit offset, then requests the car every 8s until SetCar
 * supplies one. After that it checks for a lost car, time spent out of the car, arming, and
 * continuous time below the limit, and calls Boom on failure. Once boomed, later ticks keep
 * calling Boom with the stored cause. DrawExtra and FillState read the kmh, armed and Limit values
 * that RoundTick updates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using Font = GTA.UI.Font;

namespace TalteTor {
	/// <summary>
	/// Bomba de velocidad: el coche explota si te quedás por debajo de los km/h mínimos durante
	/// 1.5s seguidos. La donación de velocidad le suma km al límite por un rato.
	/// Los primeros 15s son gratis para arrancar; también explota si te bajás un rato o si te
	/// quedás sin coche. No arranca hasta que aparezca el coche.
	/// </summary>
	public sealed class SpeedBombGame : RoundGame {
		public override string Id {get{ return "speedbomb"; }}
		public override string Title {get{ return "Bomba de velocidad"; }}
		protected override int DefaultSec {get{return 180;}}
		protected override bool CleanOnWin {get{ return false;}}

		static readonly Vector3 StartAt = new Vector3(300f, 190f, 104f);
		const int ArmAfterMs  = 15000;
		const int BelowLimitMs = 1500;
		const int OutOfCarMs  = 6000;
		int baseKmh = 60;
		int offsetKmh;
		int offsetUntil;
		const int CarRetryMs  = 8000;
		int armStart;
		public override string CarModelName { get { return "zentorno"; } }
		public override Vector3 CarSpot { get { return StartAt + new Vector3(0f, 0f, 1f); } }
		public override float CarHeading {get{ return 90f;}}
		protected override Vehicle RoundCar {get{ return car;}}
		int belowFor;
		int outFor;
		bool armed;
		bool boomed;
		int boomAt;
		float kmh;
		int carAskedAt;
		Vehicle car;

		// Mientras no haya coche, el jugador queda anclado en el punto de salida.
		protected override bool HasAnchor(out Vector3 at) { at = StartAt; return car == null; }
		protected override void Reanchor(Ped me) { MoveTo(me, StartAt + new Vector3(0f, 0f, 1f), 90f, true, 1200); }

		/// <summary>
		/// Clamps base plus offset to 20..200 km/h; for example, a base of 60 with an offset of
		/// -100 gives -40, which becomes 20.
		/// </summary>
		int Limit { get { return Math.Max(20, Math.Min(200, baseKmh + offsetKmh)); } }

		protected override void Configure(Dictionary<string, object> p) {
			baseKmh = FoxyJson.Int(p, "minKmh", 60, 20, 160);
		}

		protected override void BeginRound(FoxyMod mod, Ped me) {
			car = null;
			armed = false;
			boomed = false;
			offsetKmh = 0;
			belowFor = 0;
			outFor = 0;
			Reanchor(me);
			AskCar(mod);
		}

		void AskCar(FoxyMod mod) {
			carAskedAt = Environment.TickCount;
			// The grace period restarts with every request, and SetCar restarts it again, so the
			// 15s count from the car's arrival.
			armStart = carAskedAt;
			// Moving carAskedAt back by CarRetryMs makes the 8s check in RoundTick pass on the
			// very next tick.
			if (mod.EffectsBlocked) { carAskedAt -= CarRetryMs; return; } // con seguridad/fantasma igual deja pendiente; se reintenta sola
			mod.RunInternal("round_car", new Dictionary<string, object>(), "");
		}

		public override void SetCar(Vehicle v) { car = v; armStart = Environment.TickCount; }

		public void ChangeLimit(int delta, int sec) {
			offsetKmh = Math.Max(-100, Math.Min(100, offsetKmh + delta));
			// Each call adds to the current offset, clamped to ±100, and restarts the expiry
			// window, replacing the previous deadline.
			offsetUntil = Environment.TickCount + sec * 1000;
		}

		void Boom(FoxyMod mod, Ped me, int now, string cause, string text) {
			if (!boomed) {
				boomed = true;
				boomAt = now;
				deathCause = cause;
				mod.ShowSign("¡BOOM!", text, 4000);
			} else if (now - boomAt < 1000) {
				return; // después de la primera, como mucho una explosión por segundo
			}
			boomAt = now;
			if (car != null && car.Exists()) { try { car.Explode(); } catch {} }
			mod.TimeUpKill(me, "speedbomb_boom");
		}

		protected override void RoundTick(FoxyMod mod, Ped me, int now, int dt) {
			// Comparing by subtraction keeps the expiry correct when TickCount wraps past
			// int.MaxValue.
			if (offsetKmh != 0 && now - offsetUntil >= 0) offsetKmh = 0;
			if (car == null) {
				// The now < carAskedAt case covers a tick count that wrapped and would otherwise
				// block a retry.
				if (now - carAskedAt >= CarRetryMs || now < carAskedAt) AskCar(mod);
				RunTimer(mod, me, now, dt, true);
				return;
			}
			// The sign appears only on the first Boom, so these repeat calls pass empty text; Boom
			// then limits them to one explosion and kill per second.
			if (boomed) { Boom(mod, me, now, deathCause, ""); return; }
			if (!car.Exists() || car.IsDead) { Boom(mod, me, now, "car_lost", "Te quedaste sin coche"); return; }
			Vehicle mine = FoxyMod.CurVeh(me);
			if (mine == null || mine.Handle != car.Handle) {
				outFor += dt;
				// Zeroing kmh makes the HUD show 0 km/h and the "get in" prompt while outFor is
				// nonzero.
				kmh = 0f;
				if (outFor >= OutOfCarMs) { Boom(mod, me, now, "left_car", "Te bajaste del coche"); return; }
				RunTimer(mod, me, now, dt, true);
				return;
			}
			outFor = 0;
			kmh = car.Speed * 3.6f;
			if (!armed) {
				// Arms at whichever comes first; for example, driving at 40 with a limit of 60
				// arms 15000 ms after the car arrived.
				if (kmh >= Limit || now - armStart >= ArmAfterMs) { armed = true; mod.FeedLine(Title, "¡Bomba armada!"); }
				RunTimer(mod, me, now, dt, true);
				return;
			}
			if (kmh < Limit) {
				belowFor += dt;
				// Any tick at or above the limit resets belowFor, so the 1.5s must be unbroken;
				// with dt = 500, three ticks in a row trigger the explosion.
				if (belowFor >= BelowLimitMs) { Boom(mod, me, now, "speed", "Bajaste de " + Limit + " km/h"); return; }
			} else {
				belowFor = 0;
			}
			RunTimer(mod, me, now, dt, false);
		}

		protected override void DrawExtra(int now) {
			bool bad = armed && kmh < Limit;
			// Integer division by 150 alternates every 150 ms, so the readout blinks while armed
			// and too slow.
			if (bad && now / 150 % 2 != 0) return;
			bigText.Caption = (int)kmh + " km/h";
			bigText.Color = bad ? Color.FromArgb(255, 255, 60, 60) : Color.FromArgb(255, 80, 230, 110);
			bigText.Position = new PointF(640f, 90f);
			bigText.Draw();
			hudText.Caption = outFor > 0 ? "¡SÚBETE AL COCHE!" : armed ? "MÍNIMO " + Limit + " km/h" : "ACELERA: la bomba se arma a " + Limit + " km/h";
			hudText.Scale = 0.45f;
			hudText.Position = new PointF(640f, 150f);
			hudText.Draw();
		}

		protected override string StateSig() { return armed + "|" + Limit; }
		protected override void FillState(Dictionary<string, object> d) { d["armed"] = armed; d["minKmh"] = Limit; }
	}
}
