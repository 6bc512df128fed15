/*
 * Tracks nearby explosive projectiles and, when an explosion is seen around one, opens the shared
 * shrapnel window at its position. Each tick it asks the game whether a projectile of each type in
 * Setup.ProjectileWeapons is within 150 units of the player, and keeps its handle and position. It
 * then adds the matching entity to a tracked list. Every tracked projectile is tested against
 * every explosion type, and a hit writes Setup.projPOS and restarts Setup.projShrapnelTimer for
 * the Shrapnel script.
 */
using GTA;
using GTA.Native;
using GTA.Math;
using GTA.UI;
using System;
using System.Collections.Generic;

public class ProjectileShrapnel : Script
{
    /// <summary>
    /// Last position and handle reported by the native; kept across weapon types and ticks, so the
    /// entity search below uses the latest values found.
    /// </summary>
    Vector3 projPOS;
    int projHash;

    List<Entity> projectiles = new List<Entity>();
    /// <summary>
    /// Removals are gathered here and applied after the loops, because removing from projectiles
    /// while iterating it would throw.
    /// </summary>
    List<Entity> projectilesToDelete = new List<Entity>();
    public ProjectileShrapnel()
    {
        Tick += new EventHandler(ProjectileShrapnelTick);
    }
    void ProjectileShrapnelTick (object sender, EventArgs e)
    {
        foreach (Setup.ProjectileWeapons WEAPON in System.Enum.GetValues(typeof(Setup.ProjectileWeapons)))
        {
            bool inRange = Function.Call<bool>(Hash.IS_PROJECTILE_TYPE_WITHIN_DISTANCE, Game.Player.Character.Position.X, Game.Player.Character.Position.Y, Game.Player.Character.Position.Z, WEAPON, 150F, true);
            if (inRange)
            {
                OutputArgument Position = new OutputArgument();
                OutputArgument Handle = new OutputArgument();
                Function.Call(Hash.GET_PROJECTILE_OF_PROJECTILE_TYPE_WITHIN_DISTANCE, Game.Player.Character, WEAPON, 150F, Position, Handle, false);
                this.projHash = Handle.GetResult<int>();
                this.projPOS = Position.GetResult<Vector3>();
            }
            foreach (Entity projectile in World.GetNearbyEntities(this.projPOS, 1F))
            {
                if (projectiles.Contains(projectile) == false)
                {
                    // Keeps only the entity whose hash code equals the stored handle, excluding
                    // the player's held weapon object and anything attached to the player.
                    if (projectile.GetHashCode() == this.projHash)
                    {
                        if (projectile != Game.Player.Character.Weapons.CurrentWeaponObject)
                        {
                            if (!projectile.IsAttachedTo(Game.Player.Character))
                            {
                                projectiles.Add(projectile);
                            }
                        }
                    }
                }
            }
        }

        foreach (Setup.Explosions Explosion in System.Enum.GetValues(typeof(Setup.Explosions)))
        {
            foreach (Entity Projectile in projectiles)
            {
                bool Explosion_Check = Function.Call<bool>(Hash.IS_EXPLOSION_IN_SPHERE, Explosion, Projectile.Position.X, Projectile.Position.Y, Projectile.Position.Z, 2F);
                if (Explosion_Check)
                {
                    Setup.projPOS = Projectile.Position;
                    Setup.projShrapnelTimer.Reset();
                    Setup.projShrapnelTimer.Start();
                    projectilesToDelete.Add(Projectile);
                }
                // Projectiles that no longer exist are dropped so the list does not keep dead
                // entities.
                if (Projectile.Exists() == false)
                {
                    projectilesToDelete.Add(Projectile);
                }
            }
        }

        foreach (Entity projectile in projectilesToDelete)
        {
            projectiles.Remove(projectile);
        }
        // Clears the removal list so the next tick starts empty.
        projectilesToDelete.RemoveRange(0, projectilesToDelete.Count);
    }
}
