/*
 * Runs a climb-to-the-summit challenge. Start records where the player was, teleports them to the
 * chosen start facing the peak and puts a routed blip on the summit. Tick runs every frame: it
 * measures straight-line progress, runs a capture countdown while the player stands on the summit
 * and a travel countdown otherwise, and turns deaths, wins and timeouts into counters, HUD drawing
 * and FoxyMod events. Each teleport freezes the moved entity for 1.5 s, and Tick later calls
 * Unfreeze to set it on the ground and release it. Stop takes the player back to the recorded
 * spot; Cancel only clears the blip and unfreezes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace TalteTor
{
    /// <summary>Reto: desde el sitio elegido hay que llegar a la cima del Monte Chiliad y aguantar ahí la cuenta atrás;
    /// si mueres empiezas otra vez desde ese mismo sitio.</summary>
    public sealed class ChiliadGame
    {
        // Sitios de salida del reto, y la cima.
        static readonly Vector3 SandyPos    = new Vector3(1747f, 3273f, 41.1f);
        static readonly Vector3 LsiaPos     = new Vector3(-1034.6f, -2733.6f, 13.8f);
        static readonly Vector3 PaletoPos   = new Vector3(-247.8f, 6331.5f, 32.4f);
        static readonly Vector3 VinewoodPos = new Vector3(300f, 190f, 104f);
        static readonly Vector3 TrailPos    = new Vector3(-745f, 5594f, 42f);
        static readonly Vector3 FarPos      = new Vector3(486.4f, -3339.7f, 6.1f);
        static readonly Vector3 SummitPos   = new Vector3(501.8f, 5604.5f, 797.9f);
        /// <summary>
        /// Horizontal radius around SummitPos; Tick also requires a height above SummitPos.Z - 6
        /// before it counts the player as on top.
        /// </summary>
        const float SummitRadius = 10f;
        /// <summary>
        /// StartHeading is recomputed in Start from the chosen start toward SummitPos.
        /// </summary>
        Vector3 StartPos = VinewoodPos; // Vinewood Sign
        float StartHeading;
        const int CelebrateMs = 5000;

        public bool Active;
        public bool RespawnHospital;
        public int Progress, Best, Wins, Losses, Attempt;
        bool allowVehicles, capturing, paused, waitingRespawn, celebrating, onTop, vehicleWarned;
        /// <summary>
        /// unfreezeAt and lastTick use 0 to mean "nothing pending" and "no previous frame", so real
        /// timestamps of 0 are avoided or treated as such.
        /// </summary>
        int captureLeft, outSince, celebrateUntil, unfreezeAt, lastTick, lastStateAt, lastKick;
        public int CaptureMs = 5000;
        /// <summary>
        /// A limit of 0 disables the travel countdown, its warnings and its HUD line.
        /// </summary>
        int timeLimitMs = 15 * 60000; // 0 = sin límite
        int timeLeft;           // se descuenta mientras no estás capturando
        bool warned60, warned30, timedOut;
        int timedOutAt;
        TextElement timerText;
        string lastSig = "";
        /// <summary>
        /// Set by each teleport before freezing; Unfreeze uses it as the height above the entity
        /// from which the ground is probed.
        /// </summary>
        float probeUp = 20f; // cuánto arriba del destino se busca el suelo al descongelar
        Vector3 returnPos;   // a dónde vuelves al terminar el reto
        float returnHeading;
        TextElement hudText, bigText;
        ContainerElement hudBox;
        Blip summitBlip;     // marcador del pico, mientras el reto está activo
        bool returnHigh;                     // estabas en lo alto antes de empezar
        /// <summary>
        /// Entity frozen by the last MoveTo, released by Unfreeze or by a later MoveTo that moves a
        /// different entity.
        /// </summary>
        Entity frozenEnt;

        public ChiliadGame()
        {
            hudText = new TextElement("", PointF.Empty, 0.4f, Color.White, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center, true, true);
            bigText = new TextElement("", PointF.Empty, 1.6f, Color.FromArgb(255, 255, 170, 30), GTA.UI.Font.Pricedown, GTA.UI.Alignment.Center, true, true);
            hudBox = new ContainerElement(PointF.Empty, new SizeF(10f, 10f), Color.Black);
            timerText = new TextElement("", PointF.Empty, 0.6f, Color.White, GTA.UI.Font.ChaletLondon, GTA.UI.Alignment.Center, true, true);
        }

        /// <summary>
        /// Starts a fresh travel countdown and re-arms the 60 s and 30 s warnings and the one-shot
        /// timeout.
        /// </summary>
        void ResetTimer() { timeLeft = timeLimitMs; warned60 = false; warned30 = false; timedOut = false; }

        /// <summary>
        /// Called once, on the frame the travel countdown first reaches zero; Tick repeats only the
        /// kill afterwards.
        /// </summary>
        void TimeOut(FoxyMod mod, Ped me)
        {
            mod.Event("chiliad_timeout", new Dictionary<string, object> { { "progress", Progress }, { "inVehicle", me.IsInVehicle() } });
            mod.ShowSign("¡SE ACABÓ EL TIEMPO!", "Reto del Chiliad", 4000);
            mod.TimeUpKill(me, "chiliad_timeout");
        }

        public void Start(Ped me, Dictionary<string, object> p)
        {
            allowVehicles = FoxyJson.Bool(p, "allowVehicles", true);
            // Seconds are read with a default of 10 and bounds 1 and 30, then turned into
            // milliseconds, so the capture lasts 1 to 30 s.
            CaptureMs = FoxyJson.Int(p, "captureSec", 10, 1, 30) * 1000;
            // La cuenta atrás también cubre el viaje a la cima (por defecto 15 min). timeLimitSec=0 la desactiva.
            int tls = FoxyJson.Int(p, "timeLimitSec", -1, -1, 7200);
            // timeLimitSec takes precedence when it is 0 or more: timeLimitSec=90 gives 90000 ms,
            // while a missing key reads as -1 and falls back to timeLimitMin, default 15, giving
            // 900000 ms.
            timeLimitMs = tls >= 0 ? tls * 1000 : FoxyJson.Int(p, "timeLimitMin", 15, 0, 120) * 60000;
            ResetTimer();
            // "hospital" = al morir reapareces en el hospital más cercano y sigues desde ahí; cualquier otro
            // valor vuelves a la salida.
            RespawnHospital = FoxyJson.Str(p, "respawn", "start").ToLowerInvariant() == "hospital";
            string startP = FoxyJson.Str(p, "start", "vinewood").ToLowerInvariant();
            // Any start name not listed, including the default, selects the Vinewood position.
            StartPos = startP == "lsia" ? LsiaPos : startP == "paleto" ? PaletoPos : startP == "sandy" ? SandyPos
                     : startP == "trail" ? TrailPos : startP == "far" ? FarPos : VinewoodPos;
            Vector3 toPeak = SummitPos - StartPos;
            // Heading in degrees with 0 along +Y: a peak due north (dx=0, dy>0) gives 0, a peak
            // due east (dx>0, dy=0) gives Atan2(-dx, 0) = -90.
            StartHeading = (float)(Math.Atan2(-toPeak.X, toPeak.Y) * 180.0 / Math.PI); // mira hacia el pico
            // Restarting while already active keeps the first recorded return point, so Stop still
            // takes the player back to where they were before the challenge.
            if (!Active) { returnPos = FoxyMod.PosOf(me); returnHeading = me.Heading; returnHigh = FoxyMod.HighUp(me); } // sólo al ir al reto
            Active = true;
            // Starting again clears every counter, not only the current attempt.
            Progress = Best = 0; Wins = Losses = Attempt = 0;
            capturing = paused = celebrating = waitingRespawn = vehicleWarned = false;
            lastSig = "";
            TeleportStart(me);
            ShowSummitBlip();
        }

        void ShowSummitBlip()
        {
            // Clearing first means repeated calls, such as after each win, leave a single summit
            // blip.
            RemoveSummitBlip();
            summitBlip = World.CreateBlip(SummitPos);
            if (summitBlip == null) { return; }
            summitBlip.Sprite = BlipSprite.Race;
            summitBlip.Color = GTA.BlipColor.Yellow3;
            summitBlip.Scale = 1.1f;
            summitBlip.Name = "Cima del Chiliad";
            summitBlip.ShowRoute = true;
        }

        void RemoveSummitBlip()
        {
            // Errors while deleting are ignored, and the reference is dropped either way.
            if (summitBlip != null) { try { if (summitBlip.Exists()) { summitBlip.Delete(); } } catch { } }
            summitBlip = null;
        }

        public void Stop(Ped me)
        {
            // An inactive challenge has no return point to restore, so Stop does nothing.
            if (!Active) { return; }
            Active = false;
            RemoveSummitBlip();
            // Releases any freeze from the last teleport before the return move, which is itself
            // not frozen.
            Unfreeze(me);
            // A dead player is left where they are; only the blip and the freeze are cleared.
            if (me == null || me.IsDead) { return; }
            Entity mover = FoxyMod.Mover(me);
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, returnPos.X, returnPos.Y, returnPos.Z);
            // Placed 0.5 m above the recorded position.
            Function.Call(Hash.SET_ENTITY_COORDS, mover.Handle, returnPos.X, returnPos.Y, returnPos.Z + 0.5f, false, false, false, false);
            mover.Heading = returnHeading;
            // Si estabas en lo alto al empezar, vuelves con paracaídas.
            FoxyMod.ParachuteIfHigh(me, returnHigh);
        }

        /// <summary>
        /// Leaves Active, the timer and the current position untouched.
        /// </summary>
        public void ResetScores() { Wins = Losses = Attempt = 0; Best = Progress = 0; lastSig = ""; }

        /// <summary>Estaba en lo alto al empezar el reto.</summary>
        public bool ReturnHigh { get { return returnHigh; } }
        public Vector3 ReturnPos { get { return returnPos; } }
        public float ReturnHeading { get { return returnHeading; } }

        public void Cancel(Ped me)
        {
            Active = false;
            RemoveSummitBlip();
            Unfreeze(me);
        }

        /// <summary>
        /// Moves whatever FoxyMod.Mover returns for the player, stops it, turns it and freezes it;
        /// Tick unfreezes it 1.5 s later through Unfreeze, and the travel clock stays stopped until
        /// then.
        /// </summary>
        void MoveTo(Ped me, Vector3 at, float heading)
        {
            Entity mover = FoxyMod.Mover(me);
            Function.Call(Hash.REQUEST_COLLISION_AT_COORD, at.X, at.Y, at.Z);
            Function.Call(Hash.SET_ENTITY_VELOCITY, mover.Handle, 0f, 0f, 0f);
            Function.Call(Hash.SET_ENTITY_COORDS, mover.Handle, at.X, at.Y, at.Z, false, false, false, false);
            mover.Heading = heading;
            // Descongela la entidad anterior si ya no es la que se mueve.
            if (frozenEnt != null && frozenEnt.Exists() && frozenEnt.Handle != mover.Handle)
            {
                Function.Call(Hash.FREEZE_ENTITY_POSITION, frozenEnt.Handle, false);
            }
            Function.Call(Hash.FREEZE_ENTITY_POSITION, mover.Handle, true);
            frozenEnt = mover;
            unfreezeAt = Environment.TickCount + 1500;
            // TickCount can wrap, and 0 would read as "no unfreeze pending", so it is bumped to 1.
            if (unfreezeAt == 0) { unfreezeAt = 1; }
        }

        public void TeleportSummit(Ped me)
        {
            if (me == null || me.IsDead) { return; }
            probeUp = 20f;
            // Lands 13 m east of the summit, outside the 10 m SummitRadius, so capture does not
            // start on arrival.
            MoveTo(me, SummitPos + new Vector3(13f, 0f, 1f), 90f);
        }

        /// <summary>Vuelve al sitio de salida y reinicia el progreso.</summary>
        public void TeleportStart(Ped me)
        {
            if (me == null || me.IsDead) { return; }
            // At the LSIA start the ground probe begins only 2 m above the entity instead of 20.
            probeUp = StartPos == LsiaPos ? 2f : 20f;
            MoveTo(me, StartPos + new Vector3(0f, 0f, 1f), StartHeading);
            // Each trip to the start begins a new attempt: progress, best mark and any capture are
            // cleared.
            Progress = Best = 0; capturing = paused = false;
        }

        void Unfreeze(Ped me)
        {
            // Only a pending freeze is handled; calling it again after release does nothing.
            if (unfreezeAt == 0) { return; }
            unfreezeAt = 0;
            // Antes de descongelar, ajusta la altura al suelo si quedó lejos de él.
            if (frozenEnt != null && frozenEnt.Exists())
            {
                Vector3 pos = frozenEnt.Position;
                float ground = World.GetGroundHeight(new Vector3(pos.X, pos.Y, pos.Z + probeUp));
                // Snaps only when a ground height above 0 is found and the gap is between 1.5 and
                // 80 m: an entity at z=50 over ground at 45 is moved to 46, while one 0.5 m above
                // the ground stays put.
                if (ground > 0f && Math.Abs(ground - pos.Z) > 1.5f && Math.Abs(ground - pos.Z) < 80f)
                {
                    Function.Call(Hash.SET_ENTITY_COORDS, frozenEnt.Handle, pos.X, pos.Y, ground + 1f, false, false, false, false);
                }
            }
            if (frozenEnt != null && frozenEnt.Exists()) { Function.Call(Hash.FREEZE_ENTITY_POSITION, frozenEnt.Handle, false); }
            if (me != null && me.Exists()) { Function.Call(Hash.FREEZE_ENTITY_POSITION, me.Handle, false); }
            frozenEnt = null;
        }

        /// <summary>
        /// Counts the win, starts a CelebrateMs celebration that Tick ends by restarting from the
        /// start.
        /// </summary>
        void Win(FoxyMod mod, int now)
        {
            Wins++; Attempt++; capturing = paused = false;
            celebrating = true; celebrateUntil = now + CelebrateMs;
            mod.Event("chiliad_win", new Dictionary<string, object> { { "wins", Wins }, { "attempt", Attempt } });
            mod.ShowSign("¡CIMA DEL CHILIAD!", "Victoria " + Wins + " - empieza otra vez", 4500);
            var rnd = FoxyMod.Rnd; // fuegos artificiales sobre la cumbre del Chiliad
            // Six effects at random points within ±15 m horizontally and 15 to 25 m above the
            // summit.
            for (int i = 0; i < 6; i++)
            {
                Vector3 fp = SummitPos + new Vector3(((float)rnd.NextDouble() * 2f - 1f) * 15f, ((float)rnd.NextDouble() * 2f - 1f) * 15f, 15f + (float)rnd.NextDouble() * 10f);
                Function.Call(Hash.ADD_EXPLOSION, fp.X, fp.Y, fp.Z, 38, 0.0f, true, false, 0.0f, true);
            }
            // An empty signature makes the next SendState send even if nothing changed, once its
            // 250 ms throttle allows.
            lastSig = "";
        }

        /// <summary>Llamar cada frame.</summary>
        public void Tick(FoxyMod mod, int now)
        {
            if (!Active) { return; }
            // Frame delta is clamped to 0..200 ms: a 16 ms frame gives 16, a 5 s hitch gives 200,
            // and the first frame or a clock going backwards gives 0.
            int dt = lastTick == 0 || now < lastTick ? 0 : Math.Min(200, now - lastTick);
            lastTick = now;
            Ped me = mod.Player();
            if (me == null) { return; }
            // Subtracting before comparing keeps the check right when TickCount wraps.
            if (unfreezeAt != 0 && now - unfreezeAt >= 0) { Unfreeze(me); }

            if (me.IsDead)
            {
                // The flag makes a death count once, not once per frame while dead.
                if (!waitingRespawn)
                {
                    waitingRespawn = true;
                    Losses++; Attempt++; capturing = paused = false;
                    mod.Event("chiliad_fall", new Dictionary<string, object> { { "cause", "death" }, { "progress", Progress }, { "attempt", Attempt }, { "losses", Losses } });
                    lastSig = "";
                }
                DrawHud(now);
                return;
            }
            if (waitingRespawn)
            {
                // Waits until FoxyMod reports the player state as "ok" before resuming.
                if (mod.PlayerState != "ok") { DrawHud(now); return; } // espera a reaparecer vivo
                waitingRespawn = false;
                // Si se acabó el tiempo, el castigo no se libra reapareciendo: vuelves a la salida.
                if (RespawnHospital && !timedOut)
                {
                    capturing = paused = false; // hospital: sigues desde donde reapareces
                    ResetTimer();
                    mod.FeedLine("Reto del Chiliad", "Sigues desde el hospital");
                }
                else
                {
                    TeleportStart(me);
                    ResetTimer(); // nuevo intento: nuevo tiempo para llegar a la cima
                }
            }

            // During the celebration progress, capture and the travel clock are all held.
            if (celebrating)
            {
                DrawHud(now);
                if (now - celebrateUntil >= 0)
                {
                    celebrating = false;
                    // Ends the celebration with a full restart: start position, new timer and a
                    // new blip.
                    mod.EndJail("chiliad_win");
                    TeleportStart(me);
                    ResetTimer();
                    ShowSummitBlip();
                    mod.FeedLine("Reto del Chiliad", "¡Otra vez desde el inicio!");
                }
                SendState(mod, now);
                return;
            }

            if (!allowVehicles && me.IsInVehicle())
            {
                // The leave-vehicle task is issued at most once per second, and the warning line
                // is shown only once per Start.
                if (now - lastKick > 1000 || now < lastKick)
                {
                    lastKick = now;
                    Function.Call(Hash.TASK_LEAVE_ANY_VEHICLE, me.Handle);
                    if (!vehicleWarned) { vehicleWarned = true; mod.FeedLine("Reto del Chiliad", "La subida es a pie"); }
                }
            }

            Vector3 pos = me.Position;
            Vector3 startVec = SummitPos - StartPos;
            float startDist = startVec.Length();
            // Progress is the share of the start-to-summit straight-line distance already covered:
            // 1000 m at the start and 250 m now gives 0.75, so 75; going farther away goes
            // negative and clamps to 0.
            float progFrac = startDist > 1f ? 1f - (SummitPos - pos).Length() / startDist : 0f;
            float ddx = pos.X - SummitPos.X, ddy = pos.Y - SummitPos.Y;
            onTop = ddx * ddx + ddy * ddy <= SummitRadius * SummitRadius && pos.Z > SummitPos.Z - 6f;

            // Off the summit progress is capped at 99, so 100 means standing on top.
            Progress = onTop ? 100 : (int)Math.Round(Math.Max(0f, Math.Min(0.99f, progFrac)) * 100f);
            if (Progress > Best) { Best = Progress; }

            if (onTop)
            {
                if (!capturing)
                {
                    capturing = true; paused = false; captureLeft = CaptureMs;
                }
                else if (paused)
                {
                    paused = false; // volvió: el contador retoma con lo que le queda
                }
                else
                {
                    // The first frame on top, or the frame returning after a pause, takes no time
                    // off; later frames subtract the clamped delta.
                    captureLeft -= dt;
                }
                if (captureLeft <= 0)
                {
                    Win(mod, now);
                    DrawHud(now);
                    SendState(mod, now);
                    return;
                }
            }
            else if (capturing)
            {
                // Leaving the summit pauses the capture; back within 2 s it resumes with what was
                // left, otherwise it is dropped and the next arrival starts from the full
                // CaptureMs.
                if (!paused) { paused = true; outSince = now; }
                else if (now - outSince > 2000) { capturing = false; paused = false; }
            }

            // Cuenta atrás para llegar a la cima: se descuenta sólo mientras no estás capturando
            if (timeLimitMs > 0 && (!capturing || paused) && unfreezeAt == 0) // no la corre un teletransporte recién hecho
            {
                timeLeft -= dt;
                // The one-minute warning is skipped when the whole limit is a minute or less.
                if (!warned60 && timeLeft <= 60000 && timeLimitMs > 60000) { warned60 = true; mod.FeedLine("Reto del Chiliad", "¡Queda 1 minuto!"); }
                if (!warned30 && timeLeft <= 30000) { warned30 = true; mod.FeedLine("Reto del Chiliad", "¡Quedan 30 segundos!"); }
                if (timeLeft <= 0)
                {
                    timeLeft = 0;
                    // The return skips the summit marker and the rest of the frame for every frame
                    // the clock sits at zero.
                    if (!timedOut) { timedOut = true; timedOutAt = now; TimeOut(mod, me); }
                    else if (now - timedOutAt >= 1000) { timedOutAt = now; mod.TimeUpKill(me, "chiliad_timeout"); } // mientras siga vivo, lo vuelve a intentar cada segundo
                    DrawHud(now);
                    SendState(mod, now);
                    return;
                }
            }

            // The summit pillar is green while the capture runs and orange otherwise.
            int pillarRed = capturing && !paused ? 40 : 255, pillarGreen = capturing && !paused ? 220 : 150;
            Function.Call(Hash.DRAW_MARKER, 1, SummitPos.X, SummitPos.Y, SummitPos.Z - 2f,
                0f, 0f, 0f, 0f, 0f, 0f, 20f, 20f, 40f, pillarRed, pillarGreen, 40, 70, false, false, 2, false, 0, 0, false);

            DrawHud(now);
            SendState(mod, now);
        }

        void DrawHud(int now)
        {
            // One ContainerElement is reused for three rectangles: the backing panel, the progress
            // bar and the best-mark line.
            hudBox.Position = new PointF(1211f, 166f); hudBox.Size = new SizeF(30f, 368f); hudBox.Color = Color.FromArgb(170, 0, 0, 0);
            hudBox.Draw();
            // The bar grows up from y=530 over 360 px: Progress 50 gives 180 px, drawn from y=350.
            float barH = 360f * Progress / 100f;
            hudBox.Position = new PointF(1215f, 530f - barH); hudBox.Size = new SizeF(22f, barH); hudBox.Color = Color.FromArgb(230, 60, 200, 90);
            hudBox.Draw();
            float bestY = 530f - 360f * Best / 100f;
            hudBox.Position = new PointF(1209f, bestY - 1.5f); hudBox.Size = new SizeF(34f, 3f); hudBox.Color = Color.White;
            hudBox.Draw();

            hudText.Caption = Progress + "%"; hudText.Scale = 0.5f; hudText.Position = new PointF(1226f, 538f);
            hudText.Draw();
            hudText.Caption = "V " + Wins + "  D " + Losses; hudText.Scale = 0.35f; hudText.Position = new PointF(1206f, 138f);
            hudText.Draw();
            if (timeLimitMs > 0 && !celebrating)
            {
                // Seconds round up: 61500 ms gives 62, shown as 1:02.
                int s = (int)Math.Ceiling(Math.Max(0, timeLeft) / 1000.0);
                bool crit = timeLeft <= 60000;
                // Under a minute the timer blinks every 400 ms, but stays steady at zero or while
                // a capture is running.
                if (!crit || timeLeft <= 0 || now / 400 % 2 == 0 || capturing && !paused)
                {
                    // "(en pausa)" marks the travel clock as stopped while the capture runs, not a
                    // paused capture.
                    timerText.Caption = "CUENTA REGRESIVA  " + (s / 60) + ":" + (s % 60).ToString("00") + (capturing && !paused ? "  (en pausa)" : "");
                    timerText.Color = crit ? Color.FromArgb(255, 255, 70, 70) : timeLeft <= 120000 ? Color.FromArgb(255, 255, 210, 60) : Color.White;
                    timerText.Position = new PointF(640f, 28f);
                    timerText.Draw();
                }
            }
            // The capture number shows steadily while running and blinks every 250 ms in red while
            // paused.
            if (capturing && (!paused || now / 250 % 2 == 0))
            {
                bigText.Caption = ((int)Math.Ceiling(Math.Max(0, captureLeft) / 1000.0)).ToString();
                bigText.Color = paused ? Color.FromArgb(255, 255, 80, 80) : Color.FromArgb(255, 255, 170, 30);
                bigText.Position = new PointF(640f, 90f);
                bigText.Draw();
            }
        }

        void SendState(FoxyMod mod, int now)
        {
            // At most one send per 250 ms; a clock going backwards lets a send through.
            if (now - lastStateAt < 250 && now >= lastStateAt) { return; }
            // Identical signatures are resent only every 2 s; the time part changes once per
            // second.
            string sig = Progress + "|" + Best + "|" + onTop + "|" + capturing + "|" + paused + "|" + Wins + "|" + Losses + "|" + (timeLeft / 1000);
            if (sig == lastSig && now - lastStateAt < 2000 && now >= lastStateAt) { return; }
            lastSig = sig; lastStateAt = now;
            mod.Event("chiliad_state", StateData());
        }

        /// <summary>
        /// countdownMs is 0 when no capture is active and timeLeftMs is -1 when there is no time
        /// limit.
        /// </summary>
        public Dictionary<string, object> StateData()
        {
            return new Dictionary<string, object> {
                { "active", Active }, { "progress", Progress }, { "best", Best }, { "onTop", onTop },
                { "capturing", capturing }, { "countdownMs", capturing ? Math.Max(0, captureLeft) : 0 },
                { "wins", Wins }, { "losses", Losses }, { "attempt", Attempt },
                { "timeLeftMs", timeLimitMs > 0 ? Math.Max(0, timeLeft) : -1 }
            };
        }
    }
}
