using System;
using GTA;
using ScriptInstance;

// Ejemplo: guarda un efecto temporizado y una instantanea de arma, y los imprime.
class Program
{
    static void Main()
    {
        TimerEntry t = new TimerEntry(7, "slow_motion", 30000);
        WeaponEntry w = new WeaponEntry((WeaponHash)453432689, 120, 12, true);
        Console.WriteLine("TimerEntry id={0} code={1} dur={2} paused={3}", t.id, t.code, t.dur, t.paused);
        Console.WriteLine("WeaponEntry hash={0} ammo={1} clip={2} equipped={3}", (uint)w.hash, w.ammo, w.clip, w.equipped);
    }
}
