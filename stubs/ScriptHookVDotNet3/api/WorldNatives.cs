// Stand-in for ScriptHookVDotNet v3 (GTA V script host API): the natives, each answered from the world by a handler in this table.
using System;
using System.Collections.Generic;
using System.Linq;
using GTA.Math;
using GTA.Native;

namespace GTA
{
    public static partial class World
    {
        /// <summary>
        /// The handler of each native gets the arguments as the script passed them (entities as handles) and returns the
        /// native's result; a native that is not in the table does nothing and answers default.
        /// </summary>
        internal static readonly Dictionary<Hash, Func<object[], object>> Natives = new Dictionary<Hash, Func<object[], object>>
        {
            // (x, y, z, projectile weapon, radius, owned by the player)
            [Hash.IS_PROJECTILE_TYPE_WITHIN_DISTANCE] = a => Projectiles(a[3], At(a, 0), F(a[4]), (bool)a[5] ? player.Character : null).Any(),
            // (ped, projectile weapon, distance, out position, out handle, p5): a projectile of the ped's within distance of it
            [Hash.GET_PROJECTILE_OF_PROJECTILE_TYPE_WITHIN_DISTANCE] = a =>
            {
                Ped ped = Find((int)a[0]) as Ped;
                Prop p = ped == null ? null : Projectiles(a[1], ped.Position, F(a[2]), ped).FirstOrDefault();
                if (p == null) return false;
                ((OutputArgument)a[3]).Result = p.Position;
                ((OutputArgument)a[4]).Result = p.Handle;
                return true;
            },
            // (explosion type, x, y, z, radius)
            [Hash.IS_EXPLOSION_IN_SPHERE] = a => explosions.Exists(e => e.Type == Convert.ToInt32(a[0])
                && Environment.TickCount - e.Time < ExplosionTime && e.Position.DistanceTo(At(a, 1)) <= F(a[4])),
        };

        static float F(object value) { return Convert.ToSingle(value); }
        static Vector3 At(object[] a, int i) { return new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2])); }

        /// <summary>The projectiles of a weapon within radius of a point, of one owner or of anyone (owner null).</summary>
        static IEnumerable<Prop> Projectiles(object weapon, Vector3 position, float radius, Ped owner)
        {
            uint hash = (uint)Convert.ToInt64(weapon);
            return entities.OfType<Prop>().Where(p => (uint)p.ProjectileOf == hash && p.ProjectileOf != 0
                && (owner == null || p.Owner == owner) && p.Position.DistanceTo(position) <= radius);
        }
    }
}
