/*
 * Checks timed effects on the player and nearby peds while they last and after they end, spawned
 * enemies, friends, animals and vehicles, per-class spawn limits, and orders aimed at whoever is
 * near. Each test starts a fresh Partida and reads Host state and Host.Calls, where each entry
 * starts with the native call name followed by its arguments.
 */
using System.Linq;
using RDR2;
using Xunit;

namespace FoxyRDR2.Tests
{
    // Los efectos con tiempo, lo que aparece y lo que les pasa a los que estan cerca.
    public class EfectosTests
    {
        /// <summary>
        /// Gives the latest gravity call for handle h; the trailing space keeps handle 1 from
        /// matching calls for handle 12.
        /// </summary>
        static string UltimaGravedad(int h) => Host.Calls.Last(c => c.StartsWith("SET_PED_GRAVITY " + h + " "));

        [Fact]
        public void LosEfectosConTiempoSeDeshacenAlAcabar()
        {
            var g = new Partida();
            Ped yo = Host.Player;
            uint modelo = yo.ModelHash;
            // The nearby set is taken once, as the peds within 45 units at the start, before the
            // first floater is moved away.
            Ped[] cerca = Partida.Peatones.Where(p => World.GetDistance(p.Position, yo.Position) < 45f).ToArray();
            Assert.Equal(new[] { "borracho 5 s", "invencible 5 s", "camara lenta 3 s", "sin hud 5 s", "gigante 5 s", "supersalto 5 s" },
                         g.Ordenes("borracho|5", "invencible|5", "camaralenta|3", "sinhud|5", "tamano|gigante 5", "supersalto|5"));
            Assert.Equal(new[] { "sin controles 1 s", "cerdo 5 s", "4 gigantes 5 s", "terremoto 3 s", "sin gravedad 3 s", "explosion nuclear" },
                         g.Ordenes("congelar|1", "transformar|cerdo 5", "peatonesgigantes|5", "terremoto|3", "singravedad|3", "nuclear|"));
            // Uno de los que flotan se aleja antes de la segunda singravedad, que ya no lo toma.
            cerca[0].Position = new RDR2.Math.Vector3(300f, 0f, Host.Ground);
            Assert.Equal(new[] { "en llamas", "ceguera 2 s", "sin gravedad 3 s", "desmayo" },
                         g.Ordenes("fuego|", "ceguera|2", "singravedad|3", "desmayo|"));

            Assert.Contains("ANIMPOSTFX_PLAY PlayerDrunk01", Host.Calls);
            Assert.True(Host.Invincible);
            // While the effects last: slow motion at 0.4, the player at 1.7 for gigante, the cerdo
            // model hash mirrored in global 79, and nearby peds at 1.8.
            Assert.Equal(0.4f, Host.TimeScale);
            Assert.False(Host.Hud);
            Assert.Equal(1.7f, yo.Scale);
            Assert.Equal(1007418994u, yo.ModelHash);
            Assert.Equal(1007418994, Host.Globals[79]);
            Assert.All(cerca, p => Assert.Equal(1.8f, p.Scale));
            // La segunda deshace antes la primera: el que se alejo ya tiene gravedad.
            Assert.Equal(new[] { " True", " False" }, cerca.Take(2).Select(p => UltimaGravedad(p.Handle).Substring(UltimaGravedad(p.Handle).LastIndexOf(' '))));
            Assert.True(Game.IsScreenFadedOut);

            // 5300 ms runs past the longest 5 s effects, so every one has ended and been undone.
            g.Esperar(5300);
            Assert.Contains("ANIMPOSTFX_STOP PlayerDrunk01", Host.Calls);
            Assert.False(Host.Invincible);
            Assert.Equal(1f, Host.TimeScale);
            Assert.True(Host.Hud);
            Assert.Equal(1f, yo.Scale);
            Assert.Equal(modelo, yo.ModelHash);
            Assert.Equal((int)modelo, Host.Globals[79]);
            Assert.All(cerca, p => Assert.Equal(1f, p.Scale));
            Assert.All(cerca.Concat(new[] { yo }), p => Assert.EndsWith(" True", UltimaGravedad(p.Handle)));
            Assert.False(Game.IsScreenFadedOut);
            Assert.Contains("STOP_GAMEPLAY_CAM_SHAKING True", Host.Calls);
            // Por fotograma mientras duran, y nada despues.
            int saltos = Partida.Veces("SetSuperJumpThisFrame");
            // Frozen controls last 1 s against 5 s of super jump, both once per frame, so the
            // freeze count must be at least 10 and at most a third of the jumps.
            Assert.InRange(Partida.Veces("DisableAllControlsThisFrame"), 10, saltos / 3);
            Assert.InRange(Partida.Veces("APPLY_FORCE_TO_ENTITY_CENTER_OF_MASS"), 3 * 4, 4 * 5);   // cada 700 ms
            // Another 100 ms of ticks must add no super jump call, which shows the per-frame work
            // stopped with the effect.
            g.Esperar(100);
            Assert.Equal(saltos, Partida.Veces("SetSuperJumpThisFrame"));
            // La bomba: 9 anillos de 1, 5, 6, 7, 8, 9, 10, 10 y 10 explosiones.
            Assert.Equal(66, Partida.Veces("ADD_EXPLOSION"));
            // El jugador invencible no arde: seis intentos con fuego en el suelo.
            Assert.False(yo.OnFire);
            Assert.Equal(6, Partida.Veces("START_SCRIPT_FIRE"));
            Assert.Contains("fuego: no prendio en el cuerpo; fuego en el suelo", g.Log);
        }

        [Fact]
        public void LosEnemigosAtacanYLosBravosVuelvenALaCarga()
        {
            var g = new Partida();
            int yo = Host.Player.Handle;
            Assert.Equal(new[] { "2 pistolas", "lazo", "policia", "2 zombis", "2 bandidos", "jefe gigante" },
                         g.Ordenes("banda|pistolas 2", "especial|lazo", "especial|policia", "zombis|2", "enemigos|2", "jefe|"));
            // The six orders create 2+1+1+2+2+1 = 9 peds. All of them join the FOXY_ENEMIGOS group
            // and carry the sender's name as their prompt.
            Ped[] p = g.Creados.Cast<Ped>().ToArray();
            Assert.Equal(9, p.Length);
            uint enemigos = Game.Joaat("FOXY_ENEMIGOS"), jugador = Game.Joaat("PLAYER");
            Assert.All(p, x => Assert.Equal(enemigos, x.Group));
            // The enemy group and the player group get the same relationship value in both
            // directions.
            Assert.Equal(6, Host.Relations[Host.Pair(enemigos, jugador)]);
            Assert.Equal(6, Host.Relations[Host.Pair(jugador, enemigos)]);
            Assert.All(p, x => Assert.Contains("_SET_PED_PROMPT_NAME " + x.Handle + " Ana", Host.Calls));
            Assert.Equal(new[] { 200, 200 }, p.Take(2).Select(x => x.Weapons.Held.Values.Single()));
            Assert.Contains("TASK_LASSO_PED " + p[2].Handle + " " + yo, Host.Calls);
            Assert.Equal(new[] { 3f, 1500 }, new[] { p[3].Scale, p[3].MaxHealth });
            Assert.Equal(new[] { 300, 300 }, new[] { p[4].Health, p[5].Health });
            Assert.Equal(new[] { 1.6f, 1200 }, new[] { p[8].Scale, p[8].Health });

            // Los nombres se dibujan encima, con sombra.
            g.Tick();
            // Tick clears Host.Drawn first, so the 18 labels come from a single frame: two for
            // each of the nine peds.
            Assert.Equal(18, Host.Drawn.Count(t => t.StartsWith("Ana (")));

            // Every target is cleared by hand. The 1600 ms of ticks that follow give the brave
            // ones time to pick the player again.
            foreach (Ped x in p) x.CombatTarget = 0;
            g.Esperar(1600);
            // Vuelven a atacar los bravos (banda, policia, zombis); ni el del lazo, ni enemigos, ni jefe.
            Assert.Equal(new[] { yo, yo, 0, yo, yo, yo, 0, 0, 0 }, p.Select(x => x.CombatTarget));
        }

        [Fact]
        public void AmigosAnimalesYCosas()
        {
            var g = new Partida();
            Assert.Equal(new[] { "2 lobo", "mascota gato", "1 guardias", "caballo", "lluvia de 8 cerdos", "carreta" },
                         g.Ordenes("animal|lobo 2", "mascota|gato", "banda|guardias 1", "caballo|", "lluvia|cerdos", "vehiculo|carreta"));
            Assert.Equal(new[] { "ovni", "NO SE HIZO: vehiculo desconocido" }, g.Ordenes("ufo|", "vehiculo|avion"));
            Entity[] c = g.Creados;
            // 15 entities: 2 wolves, the cat, the guard, the horse, 8 pigs, the cart and the UFO;
            // the refused avion adds none.
            Assert.Equal(15, c.Length);
            Assert.All(c.Take(2).Cast<Ped>(), x => Assert.Equal(Host.Player.Handle, x.CombatTarget));
            uint amigos = Game.Joaat("FOXY_AMIGOS"), jugador = Game.Joaat("PLAYER");
            Ped gato = (Ped)c[2], guardia = (Ped)c[3];
            Assert.Equal(new[] { amigos, amigos }, new[] { gato.Group, guardia.Group });
            Assert.Equal(1, Host.Relations[Host.Pair(amigos, jugador)]);
            Assert.Equal(400, guardia.Health);
            Assert.Equal(0, gato.CombatTarget);
            Assert.Equal(2030804811u, c[4].ModelHash);
            // The eight pigs are dropped 3 units apart, from a height of 35 up to 56.
            Assert.Equal(Enumerable.Range(0, 8).Select(i => 35f + 3 * i), c.Skip(5).Take(8).Select(x => x.Position.Z));
            Assert.IsType<Vehicle>(c[13]);
            Assert.Equal(7f, c[13].Position.Y);
            Prop ovni = Assert.IsType<Prop>(c[14]);
            Assert.Equal(new[] { 12f, 22f }, new[] { ovni.Position.Y, ovni.Position.Z });
            Assert.Contains("SET_ENTITY_HAS_GRAVITY " + ovni.Handle + " False", Host.Calls);
            // Amigos y enemigos de Foxy se odian.
            Assert.Equal(6, Host.Relations[Host.Pair(amigos, Game.Joaat("FOXY_ENEMIGOS"))]);
        }

        [Fact]
        public void CadaLimiteHaceSitioEntreLosDeSuClase()
        {
            var g = new Partida();
            Assert.Equal(new[] { "carreta", "6 zombis", "6 zombis", "6 zombis" },
                         g.Ordenes("vehiculo|carreta", "zombis|6", "zombis|6", "zombis|6"));
            Entity carreta = g.Creados[0];
            Assert.True(carreta.Exists());
            // 18 zombies go against a 14-ped limit, so the 4 oldest are removed. Since the handles
            // follow the cart one by one, the lowest handle left is the cart's plus 5.
            Assert.Equal(14, g.Creados.OfType<Ped>().Count());
            Assert.Equal(carreta.Handle + 5, g.Creados.OfType<Ped>().Min(p => p.Handle));   // se fueron los 4 zombis mas antiguos

            // A fifth vehicle removes the cart and keeps four, while the 14 peds stay, so each
            // class makes room only within itself.
            g.Ordenes("vehiculo|canoa", "vehiculo|globo", "vehiculo|canon", "vehiculo|diligencia");
            Assert.False(carreta.Exists());
            Assert.Equal(4, g.Creados.OfType<Vehicle>().Count());
            Assert.Equal(14, g.Creados.OfType<Ped>().Count());
        }

        [Fact]
        public void LosQueEstanCerca()
        {
            var g = new Partida();
            Ped[] cerca = Partida.Peatones.Take(3).ToArray();   // las tres personas cerca; el perro tambien cuenta
            Assert.Equal(new[] { "NO SE HIZO: no hay enemigos cerca", "4 al suelo", "4 por los aires", "1 vehiculos volteados", "3 te atacan", "3 rayos" },
                         g.Ordenes("rayos|enemigos", "todosalsuelo|", "peatonesalcielo|", "voltearvehiculos|", "todosatacan|", "rayos|enemigos"));
            Assert.Equal(4, Partida.Veces("SET_ENTITY_VELOCITY"));
            Vehicle[] carros = Host.Entities.OfType<Vehicle>().ToArray();
            Assert.Equal(new[] { 180f, 0f }, carros.Select(v => v.Rotation.Y));
            Assert.All(cerca, p => Assert.True(p.IsDead));
            // With the three people dead, a plain rayos finds only the dog, and a second one finds
            // no one.
            Assert.Equal(new[] { "1 rayos", "NO SE HIZO: no hay nadie cerca" }, g.Ordenes("rayos|", "rayos|"));
            Assert.Equal(1, Partida.Peatones.Count(p => !p.IsDead));   // el de lejos
        }
    }
}
