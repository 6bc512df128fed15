/*
 * Runs the mod inside the game thread: each tick it reads the player's state, lets the gate turn
 * queued requests into jobs, steps those jobs, sends periodic status, expires spawned entities,
 * advances the minigames and draws the feed, sign and name tags. A command either gets an
 * immediate answer or becomes a Job whose Step is called every tick until it returns true, and a
 * timed effect that is already running is lengthened instead of duplicated. Results go back
 * through the server, while requests without an Id, which come from inside the mod, are only
 * logged. The tracked list holds every entity the mod spawned, keeps per-category caps and deletes
 * them on expiry, cleanup or abort.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace TalteTor
{
    /// <summary>
    /// Bookkeeping for one spawned entity. ExpiresAt is a TickCount deadline where 0 means never,
    /// Pinned entries are skipped by MakeRoom, and a Hostile entry only becomes removable once
    /// ReportedDead is set.
    /// </summary>
    public sealed class Tracked
    {
        public Entity Ent;
        public string Kind;
        public string Category;
        public string Label;
        public string Owner;
        public int ExpiresAt;
        public Blip Blip;
        public bool ReportedDead;
        public bool Pinned;
        public bool Hostile;
        public float TagZ;
        public Entity Extra;
        public bool Melee;
        public int AiAt;
        public int AiMode;
        public int AiIdleAt;
        public bool DriveBy;
        public bool DriveByDriver;
        public int DriveByAt;
        public bool CrewCar;
        public string Nick;
    }

    /// <summary>
    /// One feed line; Draw drops it once TickCount passes Until.
    /// </summary>
    public sealed class FeedItem
    {
        public string Text;
        public int Born;
        public int Until;
    }

    /// <summary>
    /// Un comando en vuelo. Los efectos con duracion traen TryExtend propio;
    /// los de un solo paso heredan el de la base.
    /// </summary>
    public abstract class Job
    {
        public Request Req;
        /// <summary>
        /// TickCount by which the job must be finished. StartRequest sets it and an extension
        /// pushes it back; once it passes, StepJobs cancels the job.
        /// </summary>
        public int Deadline;
        /// <summary>
        /// Set by FoxyMod.Reply. A job that never replied gets a failure result when it is
        /// cancelled, times out or throws.
        /// </summary>
        public bool Replied;
        public bool Ended;

        /// <summary>true = terminado; false = se vuelve a llamar en el siguiente tick.</summary>
        public abstract bool Step(FoxyMod mod);

        public virtual bool IsTimed { get { return false; } }
        public virtual bool UsesCamShake { get { return false; } }
        public virtual int RemainingMs { get { return 0; } }
        public virtual void Cancel(FoxyMod mod) {}

        /// <summary>Solo los efectos con duracion lo implementan.</summary>
        public virtual bool TryExtend(FoxyMod mod, Request r, out int addedMs)
        {
            addedMs = 0; return false;
        }

        /// <summary>Vuelve a aplicar el efecto si hace falta. Por defecto no hace nada.</summary>
        public virtual void Reapply(FoxyMod mod) {}
    }

    /// <summary>
    /// Efecto con duracion, con tope. El tiempo se mide con <see cref="Clock"/>,
    /// que por defecto es el tiempo de juego.
    /// </summary>
    public abstract class TimedEffect : Job
    {
        protected int durationMs;
        protected readonly int maxMs;
        protected int endsAt;
        protected bool started;

        /// <summary>
        /// The duration comes from durationSec through FoxyJson.Int with defSec as default and
        /// minSec..maxSec as bounds, kept in milliseconds. maxMs is the ceiling that TryExtend
        /// respects.
        /// </summary>
        protected TimedEffect(Dictionary<string, object> p, int defSec, int minSec, int maxSec)
        {
            durationMs = FoxyJson.Int(p, "durationSec", defSec, minSec, maxSec) * 1000;
            maxMs = maxSec * 1000;
        }

        public override bool IsTimed { get { return true; } }
        public bool IsRunning { get { return started && !Ended; } }
        public override int RemainingMs
        {
            // Before starting, this reports the whole configured duration; afterwards it reports
            // the time left until endsAt, never below zero.
            get { return started ? Math.Max(0, endsAt - Clock()) : durationMs; }
        }

        /// <summary>El tiempo que vale es el de juego. Las subclases pueden dar el suyo.</summary>
        protected virtual int Clock() { return Game.GameTime; }

        protected abstract int Begin(FoxyMod mod);
        protected abstract void Restore(FoxyMod mod);
        protected virtual void Update(FoxyMod mod, int now) {}
        protected virtual Dictionary<string, object> StartData() { return new Dictionary<string, object>(); }

        /// <summary>
        /// Begin returns 0 to be retried next tick, a negative value if the effect already ran to
        /// completion, and a positive value once it is running. Only then is the success reply
        /// sent.
        /// </summary>
        public override bool Step(FoxyMod mod)
        {
            if (Ended) return true;
            if (!started)
            {
                int began = Begin(mod);
                if (began == 0) return false;    // todavia no puede empezar
                if (began < 0) { Finish(mod, null); return true; }  // empezo y termino solo
                started = true;
                // endsAt is fixed when the effect really starts, so ticks spent waiting in Begin
                // do not shorten it.
                endsAt = Clock() + durationMs;
                Dictionary<string, object> data = StartData() ?? new Dictionary<string, object>();
                data["durationSec"] = durationMs / 1000;
                mod.Reply(this, data);
            }
            int now = Clock();
            // Reaching endsAt ends the effect with "done", which the client hears as effect_ended.
            if (now >= endsAt) { Finish(mod, "done"); return true; }
            Update(mod, now);
            // Update may call Finish on its own, so Ended decides whether the job is over.
            return Ended;
        }

        protected void Finish(FoxyMod mod, string reason)
        {
            // The guard makes Finish run once, so Stop, Cancel and the natural end never call
            // Restore twice.
            if (Ended) return;
            Ended = true;
            try { Restore(mod); }
            catch (Exception ex) { mod.LogError(Req.Cmd + " (restaurar)", ex); }
            // effect_ended is sent only when the start reply went out and a reason is given;
            // Cancel passes null, so the client hears nothing more.
            if (reason != null && Replied) mod.EffectEnded(this, reason);
        }

        public void Stop(FoxyMod mod, string reason) { Finish(mod, reason); }
        public override void Cancel(FoxyMod mod) { Finish(mod, null); }

        public override bool TryExtend(FoxyMod mod, Request r, out int addedMs)
        {
            addedMs = 0;
            if (Ended) return false;
            // The extra time is the new request's durationSec, which defaults to the current
            // duration. Example: 20 s left, max 60 s, request for 50 s. endsAt would move to
            // now+70 s but is capped at now+60 s, so addedMs is 40000.
            int sec = FoxyJson.Int(r.Params, "durationSec", durationMs / 1000, 1, maxMs / 1000);
            int add = sec * 1000;
            // Not started yet: only the stored duration grows, up to maxMs, and addedMs reports
            // what was really added.
            if (!started) { int old = durationMs; durationMs = Math.Min(durationMs + add, maxMs); addedMs = durationMs - old; return true; }
            int now = Clock(), oldEnd = endsAt;
            endsAt = Math.Min(endsAt + add, now + maxMs);
            // Clamped at zero so callers never shorten the job's Deadline.
            addedMs = Math.Max(0, endsAt - oldEnd);
            return true;
        }
    }

    /// <summary>
    /// Carga asincrona de un modelo con plazo duro POR MODELO.
    /// </summary>
    public sealed class ModelLoader
    {
        /// <summary>
        /// Milliseconds since the first Ready call after which TimedOut turns true.
        /// </summary>
        public const int TimeoutMs = 2000;

        public Model Model;
        bool released;
        public bool Keep;       // Release() no libera el modelo
        /// <summary>
        /// -1 means Ready has not been called yet, so TimedOut stays false.
        /// </summary>
        int requestedAt = -1;

        public ModelLoader(Model m) { Model = m; }
        public bool Valid { get { return Model.IsInCdImage && Model.IsValid; } }
        public bool TimedOut
        {
            get { return requestedAt != -1 && Environment.TickCount - requestedAt > TimeoutMs; }
        }
        /// <summary>
        /// Meant to be polled each tick: returns true once the model is loaded; otherwise it notes
        /// the first request time and asks the game again.
        /// </summary>
        public bool Ready()
        {
            if (Model.IsLoaded) return true;
            if (requestedAt == -1) requestedAt = Environment.TickCount;
            Model.Request();
            return false;
        }
        /// <summary>
        /// Runs only once per loader. Keep leaves the model loaded, and any error while releasing
        /// is ignored.
        /// </summary>
        public void Release()
        {
            if (released || Keep) return;
            released = true;
            try { if (Model.IsInCdImage && Model.IsValid) Model.MarkAsNoLongerNeeded(); } catch {}
        }
    }

    /// <summary>
    /// El script del mod: abre el servidor local con los ajustes de scripts/TalteTor.ini, convierte cada comando en
    /// un trabajo (Job) y, en el hilo del juego, hace tick de los trabajos, de lo que creo y de los minijuegos.
    /// </summary>
    public sealed class FoxyMod : Script
    {
        /// <summary>
        /// One shared generator for the whole script.
        /// </summary>
        public static readonly Random Rnd = new Random();
        const string Version = "1.0";
        static readonly string IniPath = Path.Combine("scripts", "TalteTor.ini");
        static readonly string LogPath = Path.Combine("scripts", "TalteTor.log");
        /// <summary>Comandos que se arrancan por tick, y trabajos a la vez como mucho.</summary>
        const int MaxStartPerTick = 4, MaxJobs = 40;
        /// <summary>Lo que un trabajo puede pasarse de su duracion antes de darlo por colgado.</summary>
        const int JobMaxMs = 60000;
        /// <summary>
        /// Feed lines stay on screen for FeedMs; past MaxFeed lines, the oldest is dropped.
        /// </summary>
        const int FeedMs = 6000, MaxFeed = 5;
        /// <summary>
        /// Per-category caps used by MakeRoom, and the explosion budget that TryExplosion counts
        /// per second.
        /// </summary>
        const int MaxVehicles = 30, MaxPeds = 40, MaxProps = 150, MaxExplosionsPerSecond = 8;

        public readonly KothGame Koth = new KothGame();
        public readonly ChiliadGame Chiliad = new ChiliadGame();
        public readonly MegaRampGame MegaRamp = new MegaRampGame();
        public readonly SpeedBombGame SpeedBomb = new SpeedBombGame();
        /// <summary>El modo dios del propio mod (tecla del ini): el jugador sigue invencible y los juegos no lo matan.</summary>
        public bool GodMode { get; private set; }
        /// <summary>Seguridad/fantasma (tecla del ini): no empieza ningun efecto; ping, status y cleanup siguen.</summary>
        public bool EffectsBlocked { get; private set; }
        /// <summary>
        /// Refreshed at the start of each tick; its values are the state names FoxyPolicy
        /// understands.
        /// </summary>
        public string PlayerState { get; private set; }

        readonly FoxyServer server;
        readonly FoxyGate gate = new FoxyGate();
        readonly List<Job> jobs = new List<Job>();
        readonly List<Tracked> tracked = new List<Tracked>();
        readonly List<FeedItem> feed = new List<FeedItem>();
        readonly Keys godKey, blockKey;
        readonly TextElement feedText = new TextElement("", PointF.Empty, 0.4f, Color.White, GTA.UI.Font.ChaletLondon, Alignment.Left, true, true);
        readonly TextElement signTitle = new TextElement("", new PointF(640f, 200f), 1.4f, Color.FromArgb(255, 0xFF, 170, 30), GTA.UI.Font.Pricedown, Alignment.Center, true, true);
        readonly TextElement signText = new TextElement("", new PointF(640f, 270f), 0.6f, Color.White, GTA.UI.Font.ChaletLondon, Alignment.Center, true, true);
        readonly TextElement tagText = new TextElement("", PointF.Empty, 0.35f, Color.White, GTA.UI.Font.ChaletLondon, Alignment.Center, true, true);
        /// <summary>
        /// signUntil, statusAt and explosionsAt hold TickCount values and are compared by
        /// subtraction.
        /// </summary>
        int signUntil, statusAt, explosionsAt, explosions;

        /// <summary>
        /// Port, token and keys come from the ini with defaults. A failed Start is logged and shown
        /// in the feed, but the tick and key handlers are still registered.
        /// </summary>
        public FoxyMod()
        {
            PlayerState = "loading";
            ScriptSettings ini = ScriptSettings.Load(IniPath);
            int port = ini.GetValue("Servidor", "Puerto", 47123);
            godKey = ini.GetValue("Teclas", "ModoDios", Keys.F9);
            blockKey = ini.GetValue("Teclas", "BloquearEfectos", Keys.F10);
            server = new FoxyServer(port, ini.GetValue("Servidor", "Token", ""), Version, FoxyPolicy.Commands);
            server.GameVersion = Game.Version.ToString();
            try { server.Start(); FeedLine("TalteTor", "Escuchando en 127.0.0.1:" + port); }
            catch (Exception ex) { LogError("servidor", ex); FeedLine("TalteTor", "No se pudo abrir el puerto " + port); }
            FeedLine("TalteTor", godKey + ": modo dios, " + blockKey + ": bloquear efectos");
            SpawnRampJob.PreloadRamps();
            Tick += OnTick;
            KeyDown += OnKeyDown;
            Aborted += OnAborted;
        }

        /// <summary>
        /// The order matters. The state is read before Pump so the gate judges the current state,
        /// and Pump runs before StepJobs so a job started now gets its first Step in this same
        /// tick.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            int now = Environment.TickCount;
            PlayerState = ReadPlayerState();
            // Con los efectos bloqueados la puerta solo deja pasar ping, status y cleanup; lo demas espera o falla
            // como ella diga (con el estado "blocked").
            gate.Pump(server.Inbox, EffectsBlocked ? "blocked" : PlayerState, MaxStartPerTick,
                () => jobs.Count < MaxJobs, StartRequest, Fail);
            StepJobs(now);
            // Status is pushed every StatusEveryMs; Send drops it while no client is
            // authenticated.
            if (now - statusAt >= FoxyServer.StatusEveryMs)
            {
                statusAt = now;
                server.Send(StatusData(new Dictionary<string, object> { { "type", "status" } }));
            }
            // Las cuadrillas (atacantes, bandas, aliados) siguen a lo suyo; cada muerte se avisa antes de que caduque.
            CrewAi.Tick(this, now);
            // Iterates over a copy because Untrack changes the list. Entities that vanished or
            // passed ExpiresAt are removed and deleted; 0 means they never expire.
            foreach (Tracked t in tracked.ToArray())
                if (!t.Ent.Exists() || (t.ExpiresAt != 0 && now - t.ExpiresAt >= 0)) Untrack(t.Ent, true);
            // Los relojes de los juegos son de tiempo real.
            Koth.Tick(this, now);
            Chiliad.Tick(this, now);
            // At most one round game counts as active; MegaRamp wins if both report active.
            RoundGame round = ActiveRound;
            if (round != null) round.Tick(this, now);
            MegaRamp.SlowWatch();
            Draw(now);
        }

        /// <summary>
        /// Checks run in priority order and the first match wins, so a dead player on a loading
        /// screen reports "dead". "ok" means none applied.
        /// </summary>
        string ReadPlayerState()
        {
            Ped me = Player();
            int pl = Game.Player.Handle;
            if (me == null || me.IsDead) return "dead";
            if (Function.Call<bool>(Hash.IS_PLAYER_BEING_ARRESTED, pl, true)) return "arrested";
            if (Function.Call<bool>(Hash.GET_IS_LOADING_SCREEN_ACTIVE) || !Function.Call<bool>(Hash.IS_SCREEN_FADED_IN)) return "loading";
            if (Function.Call<bool>(Hash.IS_PAUSE_MENU_ACTIVE)) return "paused";
            if (Function.Call<bool>(Hash.IS_CUTSCENE_PLAYING)) return "cutscene";
            if (Function.Call<bool>(Hash.IS_PLAYER_SWITCH_IN_PROGRESS)) return "switching";
            if (!Function.Call<bool>(Hash.IS_PLAYER_CONTROL_ON, pl)) return "no_control";
            return "ok";
        }

        /// <summary>
        /// An exception while building the job fails the request with "error"; a null job means
        /// NewJob already answered or refused.
        /// </summary>
        void StartRequest(Request r)
        {
            Job job = null;
            try { job = NewJob(r, Player()); }
            catch (Exception ex) { LogError(r.Cmd, ex); Fail(r, "error", ex.Message); }
            if (job == null) return;
            job.Req = r;
            // Deadline = now + remaining duration + JobMaxMs. A 30 s effect gets 90 s; a job
            // without duration gets 60 s.
            job.Deadline = Environment.TickCount + job.RemainingMs + JobMaxMs;
            jobs.Add(job);
        }

        /// <summary>
        /// El reparto de los comandos: cada uno da el trabajo que lo lleva a cabo, o contesta aqui mismo (Answer,
        /// Refuse) y da null. Un comando nuevo es un case mas.
        /// </summary>
        Job NewJob(Request r, Ped me)
        {
            Dictionary<string, object> p = r.Params;
            // Un efecto con duracion que ya corre se alarga (y su plazo con el) en vez de empezar otro.
            Job same = jobs.Find(j => j.IsTimed && !j.Ended && j.Req.Cmd == r.Cmd);
            int added;
            if (same != null && same.TryExtend(this, r, out added))
            {
                // The Deadline moves with the extension so StepJobs does not time the job out
                // early.
                same.Deadline += added;
                return Answer(r, new Dictionary<string, object> { { "addedSec", added / 1000 }, { "remainingSec", same.RemainingMs / 1000 } });
            }
            switch (r.Cmd)
            {
                case "ping": return Answer(r, new Dictionary<string, object> { { "pong", true } });
                case "status": return Answer(r, StatusData(new Dictionary<string, object>()));
                case "cleanup":
                {
                    // Cancels every job and deletes every tracked entity; deleted counts only
                    // those that still existed.
                    int cancelled = CancelJobs(j => true, r.Cmd), deleted = 0;
                    foreach (Tracked t in tracked.ToArray()) { if (t.Ent.Exists()) deleted++; Untrack(t.Ent, true); }
                    return Answer(r, new Dictionary<string, object> { { "cancelled", cancelled }, { "deleted", deleted } });
                }
                case "announce":
                {
                    string text = FoxyText.Clean(FoxyJson.Str(p, "text", ""), 120);
                    if (text.Length == 0) return Refuse(r, "bad_params", "Falta el texto del anuncio");
                    // An empty user name shows as "Anuncio".
                    string who = r.User.Length > 0 ? r.User : "Anuncio";
                    ShowSign(who, text, 5000);
                    FeedLine(who, text);
                    return Answer(r, new Dictionary<string, object> { { "text", text } });
                }

                case "koth_start": return new KothStartJob();
                case "koth_obstacles": return new KothObstaclesJob(false);
                case "koth_stop": case "koth_reset": case "koth_tp_top":
                    // koth_stop cancels a pending KothStartJob before the Active check, so a stop
                    // aborts a start in progress even though it is then refused.
                    if (r.Cmd == "koth_stop") CancelJobs(j => j is KothStartJob, r.Cmd);
                    if (!Koth.Active) return Refuse(r, "koth_off", "El Rey de la colina no esta activo");
                    if (r.Cmd == "koth_stop") { EndJail(r.Cmd); Koth.Stop(me); }
                    else if (r.Cmd == "koth_reset") Koth.ResetScores();
                    else { BeforeMinigameMove(r.Cmd); Koth.TeleportTop(me); }
                    return Answer(r, Koth.StateData());

                case "chiliad_start":
                    // Every other game and its builds end first, then jail and pending teleports
                    // are cleared before the player is moved.
                    EndGames(r.Cmd, me, Chiliad);
                    BeforeMinigameMove(r.Cmd);
                    Chiliad.Start(me, p);
                    return Answer(r, Chiliad.StateData());
                case "chiliad_stop": case "chiliad_reset": case "chiliad_tp_start": case "chiliad_tp_finish":
                    if (!Chiliad.Active) return Refuse(r, "not_active", "El reto del Chiliad no esta activo");
                    if (r.Cmd == "chiliad_stop") { EndJail(r.Cmd); Chiliad.Stop(me); }
                    else if (r.Cmd == "chiliad_reset") Chiliad.ResetScores();
                    else if (r.Cmd == "chiliad_tp_start") { BeforeMinigameMove(r.Cmd); Chiliad.TeleportStart(me); }
                    else { BeforeMinigameMove(r.Cmd); Chiliad.TeleportSummit(me); }
                    return Answer(r, Chiliad.StateData());

                case "megaramp_start": return new MegaRampStartJob();
                case "megaramp_obstacles": return new KothObstaclesJob(true);
                case "megaramp_stop": case "megaramp_boost": case "megaramp_car": case "megaramp_turbo":
                    // Like koth_stop: pending Mega ramp builds are cancelled even when the game is
                    // not active yet.
                    if (r.Cmd == "megaramp_stop") CancelRoundBuilds(r.Cmd, null);
                    if (!MegaRamp.Active) return Refuse(r, "not_active", "La Mega rampa no esta activa");
                    if (r.Cmd == "megaramp_stop") MegaRamp.Stop(this, me);
                    else if (r.Cmd == "megaramp_boost") { MegaRamp.AddBoost(FoxyJson.Int(p, "kmh", 20, -120, 340)); MegaRamp.NoteBooster(r.User); }
                    else if (r.Cmd == "megaramp_car")
                    {
                        // QueueCar returns null when the requested model does not exist.
                        if (MegaRamp.QueueCar(this, p, r.User) == null) return Refuse(r, "bad_model", "Ese vehiculo no existe");
                    }
                    else if (!MegaRamp.Turbo(this, me, FoxyJson.Int(p, "kmh", 100, 10, 300), r.User))
                        return Refuse(r, "no_vehicle", "El jugador no va en el coche de la Mega rampa");
                    return Answer(r, MegaRamp.StateData());

                case "speedbomb_start":
                    EndGames(r.Cmd, me, SpeedBomb);
                    BeforeMinigameMove(r.Cmd);
                    SpeedBomb.Start(this, me, p);
                    return Answer(r, SpeedBomb.StateData());
                case "speedbomb_stop": case "speedbomb_limit":
                    if (!SpeedBomb.Active) return Refuse(r, "not_active", "La Bomba de velocidad no esta activa");
                    if (r.Cmd == "speedbomb_stop") SpeedBomb.Stop(this, me);
                    else SpeedBomb.ChangeLimit(FoxyJson.Int(p, "kmh", 10, -100, 100), FoxyJson.Int(p, "durationSec", 30, 1, 600));
                    return Answer(r, SpeedBomb.StateData());

                case "invincible": return new InvincibleEffect(p);
                case "super_jump": return new SuperJumpEffect(p);
                case "slow_motion": return new SlowMotionEffect(p);
                case "drunk": return new DrunkEffect(p);
                case "fireworks": return new FireworksEffect(p);
                case "jail": return new JailEffect(p);
                case "earthquake": return new EarthquakeEffect(p);
                case "black_hole": return new BlackHoleEffect(p);
                case "meteor_shower": return new MeteorShowerEffect(p);
                case "truck_crash": return new TruckCrashJob(p, r.User);
                case "ramp_vehicles": return new RampVehiclesJob(p, r.User);
                case "log_rain": return new LogRainJob(p, r.User);
                case "random_teleport": return new RandomTeleportJob(p);
                case "npc_to_pig": return new NpcToPigJob(p, r.User);
                case "spawn_vehicle": return new SpawnVehicleJob(p, r.User);
                case "spawn_ramp": return new SpawnRampJob(p, r.User);

                // Al jugador y a su vehiculo, aqui mismo.
                case "heal":
                    me.Health = me.MaxHealth;
                    me.Armor = 100;
                    return Answer(r, new Dictionary<string, object> { { "health", me.Health }, { "armor", me.Armor } });
                case "set_wanted": case "max_wanted": case "clear_wanted":
                {
                    // max_wanted gives 5 and clear_wanted gives 0; set_wanted reads level within
                    // 0..5, defaulting to 1.
                    int level = r.Cmd == "max_wanted" ? 5 : r.Cmd == "clear_wanted" ? 0 : FoxyJson.Int(p, "level", 1, 0, 5);
                    Game.Player.WantedLevel = level;
                    return Answer(r, new Dictionary<string, object> { { "level", level } });
                }
                case "kill_player":
                    TimeUpKill(me, r.Cmd);
                    // killed reports whether the player is dead right after the call; under
                    // GodMode it stays false.
                    return Answer(r, new Dictionary<string, object> { { "killed", me.IsDead } });
                case "ragdoll":
                {
                    // The same duration feeds both the ragdoll minimum and maximum time.
                    int ms = FoxyJson.Int(p, "durationSec", 3, 1, 10) * 1000;
                    Function.Call(Hash.SET_PED_TO_RAGDOLL, me.Handle, ms, ms, 0, false, false, false);
                    return Answer(r, new Dictionary<string, object> { { "durationSec", ms / 1000 } });
                }
                case "give_weapon":
                {
                    string name = FoxyJson.Str(p, "weapon", "Pistol");
                    WeaponHash w;
                    // Unknown names are refused, and the echoed name is cleaned and cut to 30
                    // characters.
                    if (!WeaponByName(name, out w))
                        return Refuse(r, "bad_weapon", "Arma desconocida: " + FoxyText.Clean(name, 30));
                    int ammo = FoxyJson.Int(p, "ammo", 250, 1, 9999);
                    me.Weapons.Give(w, ammo, true, true);
                    return Answer(r, new Dictionary<string, object> { { "weapon", w.ToString() }, { "ammo", ammo } });
                }
                case "remove_weapons":
                    me.Weapons.RemoveAll();
                    return Answer(r, new Dictionary<string, object>());
                case "break_vehicle": case "delete_player_vehicle":
                {
                    Vehicle v = CurVeh(me);
                    if (v == null) return Refuse(r, "no_vehicle", "El jugador no va en un vehiculo");
                    string name = Game.GetLocalizedString(v.DisplayName);
                    // When the localized lookup gives nothing or "NULL", the raw display name is
                    // used instead.
                    if (string.IsNullOrEmpty(name) || name == "NULL") name = v.DisplayName;
                    if (r.Cmd == "break_vehicle") Wreck.Apply(v, this); else DeleteRoundCar(me, v);
                    return Answer(r, new Dictionary<string, object> { { "name", FoxyText.Clean(name, 30) } });
                }
                case "break_vehicles": case "explode_vehicles":
                {
                    // Los de alrededor, no el del jugador; las explosiones, dentro de su tope.
                    Vehicle cur = CurVeh(me);
                    int n = 0;
                    bool capped = false;
                    foreach (Vehicle v in World.GetNearbyVehicles(PosOf(me), FoxyJson.Float(p, "radius", 40f, 5f, 100f)))
                    {
                        // The player's own vehicle and already wrecked vehicles are skipped.
                        if (v.IsDead || (cur != null && v.Handle == cur.Handle)) continue;
                        if (r.Cmd == "break_vehicles") Wreck.Apply(v, this);
                        else if (TryExplosion()) v.Explode();
                        else { capped = true; break; }
                        n++;
                    }
                    // Refused only when nothing at all happened; a partly capped run still answers
                    // with its count.
                    if (capped && n == 0) return Refuse(r, "budget", "Limite de explosiones por segundo alcanzado");
                    if (n == 0) return Refuse(r, "no_targets", "No habia vehiculos cerca");
                    return Answer(r, new Dictionary<string, object> { { "count", n } });
                }

                case "spawn_attackers": case "monkey_killers": case "ballas_squad": case "ballas_car": case "gang_allies":
                    return new CrewJob(r.Cmd, p, r.User);

                // Interno (RunInternal): no esta en la lista del servidor.
                case "round_car":
                    // Only RunInternal produces this command; without a running round it is
                    // refused.
                    if (ActiveRound == null) return Refuse(r, "not_active", "No hay ninguna ronda activa");
                    return new RoundCarJob(ActiveRound);

                case "survive_start": case "survive_stop": case "fivestars_start": case "fivestars_stop":
                case "parkour_start": case "parkour_stop": case "parkour_back": case "parkour_skip":
                case "zombies_start": case "zombies_stop": case "gangwar_start": case "gangwar_stop": case "minigame_time":
                    // These names are in the server's command list, so they pass validation and
                    // are refused here.
                    return Refuse(r, "unsupported", "Este minijuego no viene en esta version del mod: " + r.Cmd);
                default:
                    return Refuse(r, "unsupported", "Comando aun no disponible en esta version del mod: " + r.Cmd);
            }
        }

        void StepJobs(int now)
        {
            // Iterates over a copy because Step can start or cancel other jobs.
            foreach (Job job in jobs.ToArray())
            {
                // Otro trabajo pudo cancelarlo en este mismo tick.
                if (!jobs.Contains(job)) continue;
                bool done = true;
                try
                {
                    // Within the deadline the job steps. Past it, an unreplied request fails with
                    // timeout and the job is cancelled; done stays true, so it is removed.
                    if (now - job.Deadline <= 0) done = job.Step(this);
                    else
                    {
                        if (!job.Replied) Fail(job.Req, "timeout", "El comando tardo demasiado");
                        job.Cancel(this);
                    }
                }
                catch (Exception ex)
                {
                    LogError(job.Req.Cmd, ex);
                    if (!job.Replied) Fail(job.Req, "error", ex.Message);
                    try { job.Cancel(this); } catch { }
                }
                if (done) jobs.Remove(job);
            }
        }

        /// <summary>Cancela los trabajos elegidos: el que no contesto falla con cancelled, el efecto en curso termina.</summary>
        int CancelJobs(Predicate<Job> which, string reason)
        {
            int n = 0;
            // Each job is removed before its Cancel or Stop runs, so nested cancels do not handle
            // it twice. Returns how many matched.
            foreach (Job j in jobs.ToArray())
            {
                if (!which(j)) continue;
                jobs.Remove(j);
                n++;
                TimedEffect t = j as TimedEffect;
                // A running timed effect that already replied ends with "cancelled", so the client
                // receives effect_ended instead of a result.
                if (t != null && j.Replied) { t.Stop(this, "cancelled"); continue; }
                if (!j.Replied) Fail(j.Req, "cancelled", "Cancelado por " + reason);
                j.Cancel(this);
            }
            return n;
        }

        /// <summary>El estado del jugador con su texto, los trabajos en curso y lo que espera, en d.</summary>
        Dictionary<string, object> StatusData(Dictionary<string, object> d)
        {
            d["state"] = PlayerState;
            d["text"] = FoxyPolicy.StateText(PlayerState);
            // Lists the command names of every job still in the list, including ones waiting to
            // start.
            d["jobs"] = jobs.ConvertAll(j => j.Req.Cmd);
            d["deferred"] = gate.DeferredCount;
            d["blocked"] = EffectsBlocked;
            return d;
        }

        /// <summary>Contesta bien a la peticion (las internas no tienen cliente) y da null, para NewJob.</summary>
        Job Answer(Request r, Dictionary<string, object> data)
        {
            // Internal requests have no Id, so nothing is sent; returns null so NewJob can return
            // it directly.
            if (r.Id != null) server.Send(FoxyServer.ResultOk(r.Id, data));
            return null;
        }

        Job Refuse(Request r, string code, string message)
        {
            Fail(r, code, message);
            return null;
        }

        public void Reply(Job job, Dictionary<string, object> data)
        {
            // Replied is set before sending so later failure paths know a result already went out.
            job.Replied = true;
            Answer(job.Req, data);
        }

        public void Fail(Request r, string code, string message, string reason = null)
        {
            // With no client Id, the failure only goes to the log file.
            if (r.Id != null) server.Send(FoxyServer.ResultFail(r.Id, code, message, reason));
            else Log(r.Cmd + ": " + code + " - " + message);
        }

        public void EffectEnded(Job job, string reason)
        {
            // Only requests that came from a client get an effect_ended message.
            if (job.Req.Id != null)
                server.Send(new Dictionary<string, object> { { "type", "effect_ended" }, { "id", job.Req.Id }, { "reason", reason } });
        }

        public void Event(string name, Dictionary<string, object> data)
        {
            server.Send(new Dictionary<string, object> { { "type", "event" }, { "name", name }, { "data", data } });
        }

        /// <summary>Arranca un comando propio del mod, sin cliente ni puerta.</summary>
        public void RunInternal(string cmd, Dictionary<string, object> p, string user)
        {
            // Internal requests skip the gate, so the player's state and the effects block are not
            // checked, and they have no Id or timeout.
            Request r = new Request();
            r.Cmd = cmd; r.Params = p ?? new Dictionary<string, object>(); r.User = user ?? "";
            StartRequest(r);
        }

        public bool RoundCarPending() { return jobs.Exists(j => j is RoundCarJob); }

        public RoundGame ActiveRound
        {
            // Mega ramp is checked before the speed bomb.
            get { return MegaRamp.Active ? (RoundGame)MegaRamp : SpeedBomb.Active ? SpeedBomb : null; }
        }

        public bool EsCocheDeLaBomba(Vehicle v)
        {
            // Compared by handle, since the wrappers may be different objects for the same
            // vehicle.
            return v != null && SpeedBomb.Active && SpeedBomb.Car != null && SpeedBomb.Car.Handle == v.Handle;
        }

        /// <summary>
        /// Called by MegaRampStartJob when its build is ready; the reply adds the ramp model and
        /// piece count to the game state.
        /// </summary>
        public void BeginMegaRamp(MegaRampStartJob job, Ped me)
        {
            BeforeMinigameMove(job.Req.Cmd);
            MegaRamp.Start(this, me, job.Req.Params);
            Dictionary<string, object> d = MegaRamp.StateData();
            d["model"] = MegaRamp.Ramp.ModelName; d["pieces"] = MegaRamp.Ramp.PieceCount;
            Reply(job, d);
        }

        /// <summary>Saca al jugador del coche (si va dentro) y lo borra.</summary>
        public void DeleteRoundCar(Ped me, Vehicle car)
        {
            if (car == null || !car.Exists()) return;
            Vehicle cur = CurVeh(me);
            // If the player is inside, they are ejected before the vehicle is deleted.
            if (cur != null && cur.Handle == car.Handle) EjectPlayer(me);
            Untrack(car, true);
        }

        public void EjectPlayer(Ped me)
        {
            if (me != null && me.IsInVehicle()) Function.Call(Hash.CLEAR_PED_TASKS_IMMEDIATELY, me.Handle);
        }

        /// <summary>Solo una rampa a la vez: termina las rondas, menos except.</summary>
        public void CancelRounds(Ped me, RoundGame except)
        {
            // Stops every active round game except the one passed in; null stops them all.
            foreach (RoundGame g in new RoundGame[] { MegaRamp, SpeedBomb })
                if (g != except && g.Active) g.Stop(this, me);
        }

        public void CancelRoundBuilds(string reason, Job except)
        {
            CancelJobs(j => j is MegaRampStartJob && j != except, reason);
        }

        public void ClearForGame(string reason, Ped me, RoundGame game) { EndGames(reason, me, game); }

        /// <summary>Antes de empezar un juego se terminan los demas (keep sigue) y lo que se construia para ellos.</summary>
        void EndGames(string reason, Ped me, object keep)
        {
            EndJail(reason);
            // Koth only stops when active, while Chiliad.Stop is called either way.
            if (keep != Koth) { CancelJobs(j => j is KothStartJob, reason); if (Koth.Active) Koth.Stop(me); }
            if (keep != Chiliad) Chiliad.Stop(me);
            if (keep != MegaRamp) CancelRoundBuilds(reason, null);
            CancelRounds(me, keep as RoundGame);
        }

        /// <summary>La carcel en curso acaba con este motivo en su effect_ended; la que aun no contesto se cancela.</summary>
        public void EndJail(string reason)
        {
            // Running jails end with the given reason in their effect_ended. The CancelJobs that
            // follows removes them without a second Restore, because Finish already ran, and fails
            // jails that never replied.
            jobs.FindAll(j => j is JailEffect && j.Replied).ForEach(j => ((JailEffect)j).Stop(this, reason));
            CancelJobs(j => j.Req.Cmd == "jail", reason);
        }

        /// <summary>Justo antes de llevar al jugador a un minijuego: fuera de la carcel y sin teleport a medias.</summary>
        public void BeforeMinigameMove(string reason)
        {
            // Cancels jail and random teleport jobs so neither moves the player after the minigame
            // has placed them.
            CancelJobs(j => j.Req.Cmd == "jail" || j is RandomTeleportJob, reason);
        }

        /// <summary>Mata al jugador por una regla del juego, salvo con el modo dios del mod.</summary>
        public void TimeUpKill(Ped me, string cause)
        {
            if (me == null || me.IsDead || GodMode) return;
            // The game's invincibility flag is cleared first so setting health to zero actually
            // kills the player.
            Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, false);
            me.Health = 0;
        }

        /// <summary>Al acabar un efecto que sacude la camara: sigue el de otro trabajo que la sacuda, o se para.</summary>
        public void CamShakeEnded(Job job)
        {
            // Another running job that shakes the camera reapplies its own shake; only when none
            // is left is shaking stopped.
            Job other = jobs.Find(j => j != job && j.UsesCamShake && !j.Ended);
            if (other != null) other.Reapply(this);
            else Function.Call(Hash.STOP_GAMEPLAY_CAM_SHAKING, true);
        }

        /// <summary>Tope de explosiones por segundo; con false, quien llama lo reintenta mas tarde.</summary>
        public bool TryExplosion()
        {
            int now = Environment.TickCount;
            // The count resets once a full second has passed since the window began; the 9th call
            // inside one window returns false.
            if (now - explosionsAt >= 1000) { explosionsAt = now; explosions = 0; }
            return ++explosions <= MaxExplosionsPerSecond;
        }

        public Ped Player()
        {
            Ped p = Game.Player.Character;
            // Returns null when the character does not exist, which callers treat as no player.
            return p != null && p.Exists() ? p : null;
        }

        public bool InInterior(Ped p)
        {
            Vector3 at = PosOf(p);
            // A nonzero interior id at the player's position means they are indoors.
            return Function.Call<int>(Hash.GET_INTERIOR_AT_COORDS, at.X, at.Y, at.Z) != 0;
        }

        // El nombre del arma es el de WeaponHash (pistol, rpg, microsmg...), sin mayusculas que valgan.
        public static bool WeaponByName(string name, out WeaponHash w)
        {
            // TryParse also accepts numbers, so IsDefined rejects numeric text that matches no
            // weapon.
            return Enum.TryParse(name, true, out w) && Enum.IsDefined(typeof(WeaponHash), w);
        }

        public static Vehicle CurVeh(Ped p) { return p != null && p.IsInVehicle() ? p.CurrentVehicle : null; }

        /// <summary>Lo que se mueve al teletransportar: su vehiculo, o el jugador a pie.</summary>
        public static Entity Mover(Ped p) { return (Entity)CurVeh(p) ?? p; }

        /// <summary>
        /// Position of the vehicle if the player is in one, otherwise of the player.
        /// </summary>
        public static Vector3 PosOf(Ped p) { return Mover(p).Position; }

        public static bool HighUp(Ped p)
        {
            // Measured on the vehicle when driving; more than 30 m above ground counts as high.
            return Function.Call<float>(Hash.GET_ENTITY_HEIGHT_ABOVE_GROUND, Mover(p).Handle) > 30f;
        }

        public static void ParachuteIfHigh(Ped p, bool high)
        {
            if (high && p != null) p.Weapons.Give((WeaponHash)0xFBAB5776u, 1, false, true); // paracaidas
        }

        /// <summary>La caja del modelo: Y es el largo, X el ancho y Z el alto.</summary>
        public static void ModelBox(Model m, out Vector3 min, out Vector3 max)
        {
            // The model's min and max corners come back through native output arguments.
            OutputArgument a = new OutputArgument(), b = new OutputArgument();
            Function.Call(Hash.GET_MODEL_DIMENSIONS, m.Hash, a, b);
            min = a.GetResult<Vector3>();
            max = b.GetResult<Vector3>();
        }

        public IEnumerable<Tracked> Tracked { get { return tracked; } }

        /// <summary>Lo que el mod creo; se borra al acabarse lifeMs (0 = nunca). pinned no lo quitan el tope ni un reemplazo.</summary>
        public Tracked Track(Entity e, string kind, string label, string owner, int lifeMs, bool pinned = false)
        {
            // Tracking the same entity again reuses its entry and overwrites kind, label, owner,
            // expiry and pin. Category follows the entity type. Caps are not checked here;
            // MakeRoom does that.
            Tracked t = FindTracked(e);
            if (t == null) { t = new Tracked(); t.Ent = e; tracked.Add(t); }
            t.Kind = kind;
            t.Category = e is Vehicle ? "vehicle" : e is Ped ? "ped" : "prop";
            t.Label = label;
            t.Owner = owner;
            t.ExpiresAt = lifeMs > 0 ? Environment.TickCount + lifeMs : 0;
            t.Pinned = pinned;
            return t;
        }

        public void Untrack(Entity e, bool delete)
        {
            // The entry and its blip go away; the entity is deleted only when asked, even if it
            // was never tracked.
            Tracked t = FindTracked(e);
            if (t != null)
            {
                tracked.Remove(t);
                if (t.Blip != null && t.Blip.Exists()) t.Blip.Delete();
            }
            if (delete && e != null && e.Exists()) e.Delete();
        }

        public Tracked FindTracked(Entity e)
        {
            // Matched by handle, since different wrappers can point at the same entity.
            return e == null ? null : tracked.Find(t => t.Ent.Handle == e.Handle);
        }

        /// <summary>Hay sitio en la categoria si no esta en su tope, o si se puede quitar lo mas viejo que no este fijo (un atacante, solo muerto).</summary>
        public bool MakeRoom(string category)
        {
            // The oldest removable entry is the first in list order, as Track appends. Example: 40
            // peds where the first is pinned, the second a live hostile and the third plain: the
            // third is deleted.
            int max = category == "vehicle" ? MaxVehicles : category == "ped" ? MaxPeds : MaxProps;
            List<Tracked> mine = tracked.FindAll(t => t.Category == category);
            if (mine.Count < max) return true;
            Tracked old = mine.Find(t => !t.Pinned && (!t.Hostile || t.ReportedDead));
            if (old == null) return false;
            Untrack(old.Ent, true);
            return true;
        }

        public void FeedLine(string title, string text)
        {
            int now = Environment.TickCount;
            // Each line lives FeedMs from now; adding a sixth drops the oldest.
            feed.Add(new FeedItem { Text = title + ": " + text, Born = now, Until = now + FeedMs });
            if (feed.Count > MaxFeed) feed.RemoveAt(0);
        }

        public void ShowSign(string title, string subtitle, int ms)
        {
            signTitle.Caption = title;
            signText.Caption = subtitle;
            signUntil = Environment.TickCount + ms;
        }

        void Draw(int now)
        {
            // Expired lines go first, so the remaining ones stack from the top without gaps.
            feed.RemoveAll(f => now - f.Until >= 0);
            for (int i = 0; i < feed.Count; i++)
            {
                feedText.Caption = feed[i].Text;
                feedText.Position = new PointF(30f, 420f + i * 26f);
                feedText.Draw();
            }
            // The sign shows until signUntil; each ShowSign call replaces the previous text and
            // time.
            if (now - signUntil < 0) { signTitle.Draw(); signText.Draw(); }
            foreach (Tracked t in tracked)
            {
                // El apodo de un pandillero va en lugar de la etiqueta.
                string tag = t.Nick ?? t.Label;
                if (string.IsNullOrEmpty(tag) || !t.Ent.Exists()) continue;
                // TagZ lifts the tag above the entity's origin; an empty screen point is skipped.
                PointF at = GTA.UI.Screen.WorldToScreen(t.Ent.Position + new Vector3(0f, 0f, t.TagZ));
                if (at.IsEmpty) continue;
                tagText.Caption = tag;
                tagText.Position = at;
                tagText.Draw();
            }
        }

        public void Log(string line)
        {
            // Log write failures are ignored so logging never breaks a tick.
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("HH:mm:ss ") + line + Environment.NewLine); } catch { }
        }

        public void LogError(string where, Exception ex) { Log("ERROR en " + where + ": " + ex); }

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == godKey)
            {
                // Pressing the key toggles the mod's god mode and the game's invincibility flag
                // together.
                GodMode = !GodMode;
                Function.Call(Hash.SET_PLAYER_INVINCIBLE, Game.Player.Handle, GodMode);
                FeedLine("TalteTor", GodMode ? "Modo dios activado" : "Modo dios desactivado");
            }
            else if (e.KeyCode == blockKey)
            {
                // Only changes the state the gate sees; jobs already running keep going.
                EffectsBlocked = !EffectsBlocked;
                FeedLine("TalteTor", EffectsBlocked ? "Efectos bloqueados" : "Efectos permitidos");
            }
        }

        void OnAborted(object sender, EventArgs e)
        {
            // Deferred requests fail first, then games, jobs and entities end. The server stops
            // last, so the failures above are queued while the client is still registered.
            gate.FailAll(Fail, "aborted", "El mod se detuvo");
            Ped me = Player();
            EndGames("aborted", me, null);
            CancelJobs(j => true, "aborted");
            foreach (Tracked t in tracked.ToArray()) Untrack(t.Ent, true);
            server.Stop();
        }
    }
}
