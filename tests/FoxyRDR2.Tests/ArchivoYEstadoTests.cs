/*
 * Exercises the order file, the heartbeat file and abort cleanup of the real Mod through Partida,
 * which resets Host and the scripts/foxy folder for each new game. Order lines have the form
 * id|action|data|sender|#, and the tests check foxy_salida.txt, foxy_vivo.txt, Host state and the
 * log after ticking.
 */
using System.Linq;
using System.Threading;
using RDR2;
using Xunit;

namespace FoxyRDR2.Tests
{
    // El archivo de ordenes, el latido y la limpieza al abortar.
    public class ArchivoYEstadoTests
    {
        [Fact]
        public void LoQueYaEstabaAlCargarNoSeHaceYLaSalidaCuenta()
        {
            // Ids 3 and 7 are already in the input file, and 9 is in the output file, before the
            // Mod loads; neither line is expected to run, so the player stays alive.
            var g = new Partida("3|hora|5|x|#\n7|matar|||#\n", "9");
            Assert.Equal("9", g.Salida);
            // With 9 as the last id done, 8 is skipped and 10 runs, so the hour ends at 7 and the
            // output reads 10.
            g.Escribir("8|hora|6|x|#", "10|hora|7|x|#");
            g.Esperar(200);
            Assert.False(Host.Player.IsDead);
            Assert.Equal(7, Host.Hour);
            Assert.Equal("10", g.Salida);
            Assert.Contains("FoxyRDR2 0.2.6 cargado. Carpeta: " + Partida.Dir, g.Log);
        }

        [Fact]
        public void SeisPorLecturaIdsCrecientesYLineasMalas()
        {
            var g = new Partida();
            g.Tick();
            g.Escribir(Enumerable.Range(1, 8).Select(i => i + "|hora|" + i + "|x|#").ToArray());
            Thread.Sleep(120);
            // After a 120 ms pause one tick takes only six of the eight lines (output 6, hour 6);
            // the next pause and tick finish 7 and 8.
            g.Tick();
            Assert.Equal("6", g.Salida);
            Assert.Equal(6, Host.Hour);
            Thread.Sleep(120);
            g.Tick();
            Assert.Equal("8", g.Salida);

            g.Escribir("4|hora|20|x|#", "9|hora|21|x", "10|hora|22|#", "11|NADA|||#");
            g.Esperar(200);
            Assert.Equal(8, Host.Hour);
            Assert.Equal("11", g.Salida);
            Assert.Contains(" 11 NO SE HIZO nada : accion desconocida\r\n", g.Log);
            Assert.DoesNotContain("hora 20", g.Log);
        }

        [Fact]
        public void ElLatidoDiceSiHayPartidaSiEstaMuertoOEnMenu()
        {
            var g = new Partida();
            g.Tick();
            Assert.Equal("0.2.6|partida", g.Vivo);
            Assert.Equal(new[] { "muerto", "pong", "aviso", "NO SE HIZO: el jugador esta muerto" },
                         g.Ordenes("matar|", "ping|", "aviso|x:hola <~b~>", "curar|"));
            Assert.True(Host.Player.IsDead);
            // The subtitle carries Partida's sender Ana, without the x: prefix or the <~ ~>
            // markup.
            Assert.Equal("Ana hola   b", Host.Subtitles.Single());
            g.Esperar(2050);
            Assert.Equal("0.2.6|muerto", g.Vivo);

            g = new Partida();
            Game.IsLoading = true;
            g.Tick();
            Assert.Equal("0.2.6|menu", g.Vivo);
            Assert.Equal(new[] { "pong", "NO SE HIZO: no hay partida (menu, cargando o cinematica)" },
                         g.Ordenes("ping|", "aviso|hola"));
            Assert.Empty(Host.Subtitles);
        }

        [Fact]
        public void AlAbortarSeDeshaceTodoYSeBorraLoCreado()
        {
            var g = new Partida();
            uint modelo = Host.Player.ModelHash;
            g.Ordenes("camaralenta|60", "sinhud|60", "tamano|gigante 60", "transformar|vaca 60", "ceguera|60", "invencible|60");
            g.Ordenes("singravedad|20", "banda|cuchillos 2", "vehiculo|globo", "ufo|");
            g.Esperar(100);
            Assert.Equal(4, g.Creados.Length);
            Assert.NotEqual(0f, g.Creados.OfType<Prop>().Single().Rotation.Z);   // el ovni gira

            // Every timed effect was given 60 or 20 seconds, yet abort must undo them all at once
            // and remove the four created entities.
            g.Mod.RaiseAborted();
            Assert.Equal(1f, Host.TimeScale);
            Assert.True(Host.Hud);
            Assert.Equal(1f, Host.Player.Scale);
            Assert.Equal(modelo, Host.Player.ModelHash);
            Assert.False(Game.IsScreenFadedOut);
            Assert.False(Host.Invincible);
            Assert.Equal("SET_PED_GRAVITY " + Host.Player.Handle + " True", Host.Calls.Last(c => c.StartsWith("SET_PED_GRAVITY " + Host.Player.Handle + " ")));
            Assert.Equal(1, Partida.Veces("ADD_EXPLOSION"));   // el ovni estalla
            Assert.Empty(g.Creados);
            Assert.Equal("0.2.6|menu", g.Vivo);
        }
    }
}
