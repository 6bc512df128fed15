/*
 * Fires shrapnel bullets from the recorded explosion point while the shared timer window is open,
 * in random directions with random damage, and stops the timer once the window has passed.
 */
using GTA;
using GTA.Native;
using GTA.Math;
using GTA.UI;
using System;
using System.Collections.Generic;

public class Shrapnel : Script
{
    bool hasWeapon = false;
    Random random = new Random();
    public Shrapnel()
    {
        Tick += new EventHandler(ShrapnelTick);
    }
    void ShrapnelTick(object sender, EventArgs e)
    {
        // The flag is set only after a give-and-remove, so while the player holds the weapon this
        // check repeats each tick.
        if (!hasWeapon && (!Game.Player.Character.Weapons.HasWeapon((WeaponHash)Setup.bulletType)))
        {
            Game.Player.Character.Weapons.Give((WeaponHash)Setup.bulletType, 0, false, false);
            Script.Wait(5);
            Game.Player.Character.Weapons.Remove((WeaponHash)Setup.bulletType);
            this.hasWeapon = true;
        }
        CreateProjectileShrapnel();
    }
    void CreateProjectileShrapnel()
    {
        if (Setup.projShrapnelTimer.IsRunning && Setup.projShrapnelTimer.ElapsedMilliseconds < Setup.shrapnelTimer)
        {
            for (int i = 0; i < Setup.shrapnelAmount; i++)
            {
                // Aims from projPOS toward projPOS minus a random vector, giving each bullet a
                // random direction.
                World.ShootBullet(Setup.projPOS, Setup.projPOS - Vector3.RandomXYZ(), null, (WeaponHash)Setup.bulletType, random.Next(Setup.shrapnelDamageMin, Setup.shrapnelDamageMax), Setup.shrapnelSpeed);
            }
        }

        if (Setup.projShrapnelTimer.ElapsedMilliseconds >= Setup.shrapnelTimer)
        {
            Setup.projShrapnelTimer.Stop();
        }
    }
}
