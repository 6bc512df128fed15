using System;
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace TalteTor
{
    // carcel: el jugador se baja del vehiculo y queda congelado donde esta; si algo lo mueve, vuelve
    // a su sitio. EndJail (minijuegos) la termina antes con su motivo; Cancel y Stop lo sueltan.
    public sealed class JailEffect : TimedEffect
    {
        private Ped held;
        private Vector3 at;

        public JailEffect(Dictionary<string, object> p) : base(p, 20, 5, 60) {}

        protected override int Begin(FoxyMod mod)
        {
            held = mod.Player();
            if (held == null)
            {
                mod.Fail(Req, "player_unavailable", "Jugador no disponible");
                return -1;
            }
            mod.EjectPlayer(held);
            at = held.Position;
            Function.Call(Hash.FREEZE_ENTITY_POSITION, held.Handle, true);
            return 1;
        }

        protected override void Update(FoxyMod mod, int now)
        {
            // A mas de 1 m de su sitio (lo saco algo del juego) se le devuelve.
            if (held.Exists() && held.Position.DistanceTo(at) > 1f)
                Function.Call(Hash.SET_ENTITY_COORDS, held.Handle, at.X, at.Y, at.Z, false, false, false, false);
        }

        protected override void Restore(FoxyMod mod)
        {
            if (held != null && held.Exists()) Function.Call(Hash.FREEZE_ENTITY_POSITION, held.Handle, false);
        }
    }

    // efecto al aire libre: sin jugador o en un interior falla al empezar; si no, Start lo pone en marcha.
    public abstract class OutdoorEffect : TimedEffect
    {
        protected OutdoorEffect(Dictionary<string, object> p, int defSec, int minSec, int maxSec) : base(p, defSec, minSec, maxSec) {}

        protected override int Begin(FoxyMod mod)
        {
            Ped player = mod.Player();
            if (player == null)
            {
                mod.Fail(Req, "player_unavailable", "Jugador no disponible");
                return -1;
            }
            if (mod.InInterior(player))
            {
                mod.Fail(Req, "interior", "El jugador esta en un interior");
                return -1;
            }
            return Start(mod, player);
        }

        protected virtual int Start(FoxyMod mod, Ped player) { return 1; }
        protected override void Restore(FoxyMod mod) {}
    }

    // terremoto: la camara tiembla (la sacudida se comparte con drunk por CamShakeEnded y Reapply)
    // y cada medio segundo sacude los vehiculos y peds de alrededor del jugador.
    public sealed class EarthquakeEffect : OutdoorEffect
    {
        private const float Radius = 40f;
        private readonly float intensity;
        private int lastJolt;

        public EarthquakeEffect(Dictionary<string, object> p) : base(p, 10, 3, 30)
        {
            intensity = FoxyJson.Float(p, "intensity", 1.5f, 0.3f, 3f);
        }

        public override bool UsesCamShake { get { return true; } }

        protected override int Start(FoxyMod mod, Ped player)
        {
            Reapply(mod);
            return 1;
        }

        public override void Reapply(FoxyMod mod)
        {
            Function.Call(Hash.SHAKE_GAMEPLAY_CAM, "ROAD_VIBRATION_SHAKE", intensity);
        }

        protected override void Update(FoxyMod mod, int now)
        {
            if (now - lastJolt < 500) return;
            lastJolt = now;
            Ped player = mod.Player();
            if (player == null) return;
            Random rng = FoxyMod.Rnd;
            foreach (Entity e in World.GetNearbyEntities(FoxyMod.PosOf(player), Radius))
            {
                // El jugador a pie ya tiembla con la camara; los props no.
                if (e is Prop || e.Handle == player.Handle) continue;
                if (e is Ped) Function.Call(Hash.SET_PED_TO_RAGDOLL, e.Handle, 800, 800, 0, false, false, false);
                // Un tiron de hasta 2 m/s a cada lado y 1.5 hacia arriba, por la intensidad.
                Vector3 v = e.Velocity + new Vector3(((float)rng.NextDouble() * 2 - 1) * 2f,
                    ((float)rng.NextDouble() * 2 - 1) * 2f, 1.5f) * intensity;
                Function.Call(Hash.SET_ENTITY_VELOCITY, e.Handle, v.X, v.Y, v.Z);
            }
        }

        protected override void Restore(FoxyMod mod)
        {
            if (started) mod.CamShakeEnded(this);
        }
    }

    // agujero negro: un punto 25 m delante del jugador y 8 m en alto atrae a los peds, vehiculos y
    // props sueltos de alrededor (los congelados no se mueven), mas rapido cuanto mas cerca. Al
    // jugador no, salvo dentro de su vehiculo.
    public sealed class BlackHoleEffect : OutdoorEffect
    {
        private const float Radius = 60f, Pull = 12f;
        private Vector3 center;

        public BlackHoleEffect(Dictionary<string, object> p) : base(p, 10, 3, 30) {}

        protected override int Start(FoxyMod mod, Ped player)
        {
            Vector3 fwd = player.ForwardVector; fwd.Z = 0;
            if (fwd.Length() < 0.01f) fwd = new Vector3(0, 1, 0);
            fwd.Normalize();
            center = FoxyMod.PosOf(player) + fwd * 25f + new Vector3(0, 0, 8f);
            return 1;
        }

        protected override void Update(FoxyMod mod, int now)
        {
            Ped player = mod.Player();
            foreach (Entity e in World.GetNearbyEntities(center, Radius))
            {
                if (player != null && e.Handle == player.Handle) continue;
                Vector3 d = center - e.Position;
                float dist = d.Length();
                if (dist < 1f) continue;
                d.Normalize();
                if (e is Ped) Function.Call(Hash.SET_PED_TO_RAGDOLL, e.Handle, 1000, 1000, 0, false, false, false);
                // 12 m/s en el borde, hasta 36 junto al centro.
                Vector3 v = d * (Pull * (3f - 2f * dist / Radius));
                Function.Call(Hash.SET_ENTITY_VELOCITY, e.Handle, v.X, v.Y, v.Z);
            }
            // una esfera negra de 3 m en el centro
            Function.Call(Hash.DRAW_MARKER, 28, center.X, center.Y, center.Z, 0f, 0f, 0f, 0f, 0f, 0f,
                3f, 3f, 3f, 0, 0, 0, 230, false, false, 2, false, 0, 0, false);
        }

    }

    // lluvia de meteoritos: perSecond impactos por segundo en el suelo alrededor del jugador, entre 8
    // y 40 m de el, dentro del tope de explosiones del mod (sin sitio, se prueba en el siguiente tick).
    public sealed class MeteorShowerEffect : OutdoorEffect
    {
        private const int Rocket = 4;
        private readonly float perSecond;
        private int lastHit;

        public MeteorShowerEffect(Dictionary<string, object> p) : base(p, 10, 3, 30)
        {
            perSecond = FoxyJson.Float(p, "perSecond", 2.0f, 0.5f, 4.0f);
        }

        protected override void Update(FoxyMod mod, int now)
        {
            if (now - lastHit < (int)(1000.0f / perSecond)) return;
            Ped player = mod.Player();
            if (player == null || !mod.TryExplosion()) return;
            lastHit = now;
            Random rng = FoxyMod.Rnd;
            double ang = rng.NextDouble() * 2 * Math.PI;
            float dist = 8f + (float)rng.NextDouble() * 32f;
            Vector3 at = FoxyMod.PosOf(player) + new Vector3((float)Math.Cos(ang) * dist, (float)Math.Sin(ang) * dist, 0f);
            // El suelo bajo el punto; 0 es que no dio con nada y se queda a la altura del jugador.
            float gz = World.GetGroundHeight(at + new Vector3(0, 0, 50f));
            if (gz != 0f) at.Z = gz;
            Function.Call(Hash.ADD_EXPLOSION, at.X, at.Y, at.Z, Rocket, 1.0f, true, false, 0.5f, false);
        }

    }
}
