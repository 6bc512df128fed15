/*
 * Checks orders that act on the player or the game at once: knockdowns, fire and health, weapons
 * and ammo, money and bounty, honor globals, weather, time and teleports. It also checks the
 * refusals during missions or while mounted. Each order's returned text is either the logged
 * result or its NO SE HIZO reason.
 */
using System.Linq;
using RDR2;
using Xunit;

namespace FoxyRDR2.Tests
{
    // Las ordenes que le pasan al jugador o a la partida al momento.
    public class JugadorTests
    {
        [Fact]
        public void GolpesFuegoYSalud()
        {
            var g = new Partida();
            int yo = Host.Player.Handle;
            Assert.Equal(new[] { "al suelo", "por los aires", "rayo", "explosion", "nucleos vacios", "casi muerto" },
                         g.Ordenes("tumbar|2", "lanzar|", "rayo|", "explosion|", "agotar|", "casimuerto|"));
            // tumbar|2 gives a 2000 ms ragdoll, and lanzar gives an upward velocity of 22.
            Assert.Contains("SET_PED_TO_RAGDOLL " + yo + " 2000", Host.Calls);
            Assert.Contains("SET_ENTITY_VELOCITY " + yo + " 0 0 22", Host.Calls);
            Assert.Contains("_FORCE_LIGHTNING_FLASH_AT_COORDS 0 3 10", Host.Calls);
            Assert.Contains("ADD_EXPLOSION 0 6 10 27", Host.Calls);
            // agotar empties the three cores and casimuerto leaves 1 health; curar later sets all
            // four back to 100.
            Assert.Equal(new[] { 0, 0, 0 }, Host.Player.Cores);
            Assert.Equal(1, Host.Player.Health);

            Assert.Equal(new[] { "curado", "en llamas", "enano 30 s", "tamano normal" },
                         g.Ordenes("curar|", "fuego|", "tamano|enano", "tamano|normal"));
            Assert.Equal(new[] { 100, 100, 100 }, Host.Player.Cores);
            Assert.Equal(100, Host.Player.Health);
            Assert.True(Host.Player.OnFire);
            // enano reports a default of 30 s, yet tamano|normal right after brings the scale back
            // to 1.
            Assert.Equal(1f, Host.Player.Scale);
        }

        [Fact]
        public void ArmasYMunicion()
        {
            var g = new Partida();
            var armas = Host.Player.Weapons;
            Assert.Equal("arma dinamita", g.Orden("arma|dinamita"));
            Assert.Equal(8, armas.Held[2790107742u]);
            Assert.Equal("sin armas", g.Orden("quitararmas|"));
            Assert.Empty(armas.Held);
            // todasarmas gives 31 weapons with differing counts, and sinmunicion then sets every
            // count to zero.
            Assert.Equal("31 armas", g.Orden("todasarmas|"));
            Assert.Equal(new[] { 100, 8, 1, 1 }, new[] { 379542007u, 1885857703u, 3676417164u, 2055893578u }.Select(w => armas.Held[w]));
            Assert.Equal("sin municion", g.Orden("sinmunicion|"));
            Assert.All(armas.Held.Values, n => Assert.Equal(0, n));
            // municion fills 11 ammo types even right after sinmunicion, while an unknown weapon
            // name is refused.
            Assert.Equal(new[] { "municion completa", "NO SE HIZO: arma desconocida" }, g.Ordenes("municion|", "arma|bazuca"));
            Assert.Equal(11, armas.ByType.Count);
            Assert.Equal(500, armas.ByType[218444191u]);
            Assert.Equal(8, armas.ByType[480079517u]);
        }

        [Fact]
        public void DineroRecompensaYPerdon()
        {
            var g = new Partida();
            Assert.Equal("+5 $", g.Orden("dinero|5"));
            // +5 $ leaves 10500 on the host, and a bounty of 25 becomes 2500, so amounts are
            // stored at 100 per dollar.
            Assert.Equal(10500, Host.Cash);
            Assert.Equal(new[] { "-200 $", "NO SE HIZO: cantidad 0", "recompensa puesta" },
                         g.Ordenes("dinero|-200", "dinero|", "recompensa|25"));
            // -200 $ leaves the cash at 0, not below it, and an empty amount is refused as 0.
            Assert.Equal(0, Host.Cash);
            Assert.Equal(2500, Host.Bounty);
            Assert.Equal("sin recompensa", g.Orden("perdon|"));
            Assert.Equal(0, Host.Bounty);
            Assert.Contains("CLEAR_WANTED_SCORE 0", Host.Calls);
        }

        [Fact]
        public void HonorEscribeLasGlobalesSoloSiParecenHonor()
        {
            var g = new Partida();
            Host.Globals[11170] = 500;
            // 500 counts as plausible honor, so min sets the accumulated global to zero and writes
            // -240 as the change.
            Assert.Equal("honor: acumulado 500 -> 0, cambio -240", g.Orden("honor|min"));
            Assert.Equal(-240, Host.Globals[1347633]);
            Assert.Equal(0, Host.Globals[11170]);

            Host.Globals[11170] = 5000;
            // At 5000 the accumulated value fails the check: normal is refused, while the plain
            // order writes a change of 240 and leaves the 5000 alone.
            Assert.Equal("NO SE HIZO: el honor acumulado leido (5000) no parece honor", g.Orden("honor|normal"));
            Assert.Equal("honor: acumulado 5000 (no se toca), cambio 240", g.Orden("honor|"));
            Assert.Equal(5000, Host.Globals[11170]);
            Assert.Equal(240, Host.Globals[1347633]);

            Host.Globals[1347633] = 900;
            // A change value of 900 also fails the check, and the order writes nothing.
            Assert.StartsWith("NO SE HIZO: el honor leido (900) no parece honor", g.Orden("honor|min"));
            Assert.Equal(900, Host.Globals[1347633]);
        }

        [Fact]
        public void ClimaHoraYTeletransporte()
        {
            var g = new Partida();
            Assert.Equal(new[] { "clima lluvia", "NO SE HIZO: clima desconocido", "hora 0", "teletransportado a valentine" },
                         g.Ordenes("clima|lluvia", "clima|calor", "hora|noche", "teletransporte|valentine"));
            Assert.Equal(1420204096u, (uint)World.CurrentWeather);
            Assert.Equal(0, Host.Hour);
            Assert.Equal(new[] { -301f, 790f, 120f }, new[] { Host.Player.Position.X, Host.Player.Position.Y, Host.Player.Position.Z });
            // Collision is requested one unit below the target height: 120 - 1 = 119.
            Assert.Contains("REQUEST_COLLISION_AT_COORD -301 790 119", Host.Calls);
        }

        [Fact]
        public void EnMisionOACaballoNoHayTransformacionYSeTeletransportaElCaballo()
        {
            var g = new Partida();
            Host.Mission = true;
            Assert.Equal(new[] { "NO SE HIZO: hay una mision activa: sin transformaciones", "NO SE HIZO: hay una mision activa: sin teletransportes" },
                         g.Ordenes("transformar|cerdo", "teletransporte|rhodes"));
            Host.Mission = false;
            Ped caballo = World.CreatePed((PedHash)2030804811u, Host.Player.Position, 0f);
            Host.Player.CurrentMount = caballo;
            // While mounted, cerdo is refused because of the mount but dragon because of its name,
            // so the name is checked before the mount.
            Assert.Equal(new[] { "NO SE HIZO: bajate del caballo o del vehiculo para transformarte", "NO SE HIZO: animal desconocido", "teletransportado cerca" },
                         g.Ordenes("transformar|cerdo", "transformar|dragon", "teletransporte|"));
            float d = World.GetDistance(Host.Player.Position, caballo.Position);
            // After the nearby teleport the player ends 180 to 241 units from the horse, and the
            // horse sits 1 unit above the ground.
            Assert.InRange(d, 180f, 241f);
            Assert.Equal(Host.Ground + 1f, caballo.Position.Z);
        }
    }
}
