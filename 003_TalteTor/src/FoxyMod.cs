using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TalteTor
{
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
        public int Deadline;
        /// <summary>
        /// Finish sends effect_ended only if a reply was already sent.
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
        /// durationSec is clamped to minSec..maxSec. maxMs is also the cap for later extensions.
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
            // Before starting, this reports the full planned duration.
            get { return started ? Math.Max(0, endsAt - Clock()) : durationMs; }
        }

        /// <summary>El tiempo que vale es el de juego. Las subclases pueden dar el suyo.</summary>
        protected virtual int Clock() { return Game.GameTime; }

        protected abstract int Begin(FoxyMod mod);
        protected abstract void Restore(FoxyMod mod);
        protected virtual void Update(FoxyMod mod, int now) {}
        protected virtual Dictionary<string, object> StartData() { return new Dictionary<string, object>(); }

        public override bool Step(FoxyMod mod)
        {
            if (Ended) return true;
            if (!started)
            {
                // Begin returns 0 to retry next tick, a negative value if it already ended on its
                // own, and a positive value if it started.
                int began = Begin(mod);
                if (began == 0) return false;    // todavia no puede empezar
                // A null reason means Finish sends no effect_ended.
                if (began < 0) { Finish(mod, null); return true; }  // empezo y termino solo
                started = true;
                // endsAt is set only once Begin succeeds, so ticks spent waiting do not use up the
                // duration.
                endsAt = Clock() + durationMs;
                Dictionary<string, object> data = StartData() ?? new Dictionary<string, object>();
                data["durationSec"] = durationMs / 1000;
                mod.Reply(this, data);
            }
            int now = Clock();
            if (now >= endsAt) { Finish(mod, "done"); return true; }
            Update(mod, now);
            // Update may call Finish, so Ended is returned rather than false.
            return Ended;
        }

        protected void Finish(FoxyMod mod, string reason)
        {
            // Makes Finish idempotent, so Restore runs at most once.
            if (Ended) return;
            Ended = true;
            try { Restore(mod); }
            catch (Exception ex) { mod.LogError(Req.Cmd + " (restaurar)", ex); }
            if (reason != null && Replied) mod.EffectEnded(this, reason);
        }

        public void Stop(FoxyMod mod, string reason) { Finish(mod, reason); }
        public override void Cancel(FoxyMod mod) { Finish(mod, null); }

        public override bool TryExtend(FoxyMod mod, Request r, out int addedMs)
        {
            addedMs = 0;
            if (Ended) return false;
            // The extension defaults to the current planned duration, clamped to 1..max. Example:
            // 30 s planned with a 60 s max adds 30 s.
            int sec = FoxyJson.Int(r.Params, "durationSec", durationMs / 1000, 1, maxMs / 1000);
            int add = sec * 1000;
            // Before start, the total duration is capped at maxMs. addedMs may be 0 and the call
            // still returns true.
            if (!started) { int old = durationMs; durationMs = Math.Min(durationMs + add, maxMs); addedMs = durationMs - old; return true; }
            int now = Clock(), oldEnd = endsAt;
            // After start, remaining time never exceeds maxMs. Example: max 60 s with 10 s left,
            // adding 60 s gives now+60000 and addedMs 50000.
            endsAt = Math.Min(endsAt + add, now + maxMs);
            addedMs = Math.Max(0, endsAt - oldEnd);
            return true;
        }
    }

    /// <summary>
    /// Carga asincrona de un modelo con plazo duro POR MODELO.
    /// </summary>
    public sealed class ModelLoader
    {
        public const int TimeoutMs = 2000;

        public Model Model;
        bool released;
        public bool Keep;       // Release() no libera el modelo
        int requestedAt = -1;

        public ModelLoader(Model m) { Model = m; }
        public bool Valid { get { return Model.IsInCdImage && Model.IsValid; } }
        public bool TimedOut
        {
            // Uses real time, not game time, so pauses count toward the timeout.
            get { return requestedAt != -1 && Environment.TickCount - requestedAt > TimeoutMs; }
        }
        public bool Ready()
        {
            if (Model.IsLoaded) return true;
            // The timeout runs from the first Ready call, not from construction.
            if (requestedAt == -1) requestedAt = Environment.TickCount;
            Model.Request();
            return false;
        }
        public void Release()
        {
            // Releases at most once, and never when Keep is set.
            if (released || Keep) return;
            released = true;
            try { if (Model.IsInCdImage && Model.IsValid) Model.MarkAsNoLongerNeeded(); } catch {}
        }
    }
}
