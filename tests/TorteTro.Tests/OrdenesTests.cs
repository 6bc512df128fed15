/*
 * Tests the order pipeline: ids read from foxy_entrada.txt, the last handled id in
 * foxy_salida.txt, and results in foxy_log.txt. It covers skipping orders that were there at
 * startup, the batch size, partial and out-of-order lines, and failures. It then covers the gates
 * Ejecutar applies (no character, more players, dead) and the heartbeat written to foxy_vivo.txt.
 */
using System.IO;
using Photon.Pun;
using Photon.Realtime;
using Xunit;

// El archivo de ordenes, las puertas de Ejecutar y el latido.
public class OrdenesTests
{
    [Fact]
    public void LasOrdenesQueYaEstabanAlArrancarNoSeHacenYLaSalidaEmpiezaDetras()
    {
        using (var p = new Partida(d =>
        {
            // The saved output says 3, while the input already holds ids 7 and 9, the 9 on a line
            // with no "|#".
            File.WriteAllText(Path.Combine(d, "foxy_salida.txt"), "3");
            File.WriteAllText(Path.Combine(d, "foxy_entrada.txt"), "7|ping||Ana|#\n9|ping||Ana\n");
        }))
        {
            // At startup the output jumps to the highest id present, 9, and nothing runs.
            Assert.Equal(9, p.Salida);
            p.Pasar(0.5f);
            Assert.DoesNotContain("ping", p.Leer("foxy_log.txt"));
            // The next order gets id 10, so it runs.
            Assert.Equal("pong", p.Orden("ping"));
            Assert.Equal(10, p.Salida);
        }
    }

    [Fact]
    public void ReglasDelArchivo()
    {
        using (var p = new Partida())
        {
            // Como mucho seis por pasada; las que quedan, en la siguiente.
            for (int i = 1; i <= 8; i++) p.Escribir(i + "|ping||Ana|#\r\n");
            // Eight ready lines with one 0.11 s pass handle six, and the next pass handles the
            // other two.
            p.Pasar(0.11f);
            Assert.Equal(6, p.Salida);
            p.Pasar(0.11f);
            Assert.Equal(8, p.Salida);

            // Una linea a medias espera a su "|#"; un id menor detras de uno mayor se pierde.
            p.Escribir("9|aviso|hola|Ana|");
            p.Pasar(0.22f);
            // Without its "|#" the line waits, even across two passes.
            Assert.Equal(8, p.Salida);
            p.Escribir("#\n20|ping||Ana|#\n15|ping||Ana|#\nbasura|#\n");
            p.Pasar(0.22f);
            // Once completed, 9 and 20 run. 15 comes after 20 and is skipped, and the line that
            // doesn't start with an id is ignored.
            Assert.Equal(20, p.Salida);
            string log = p.Leer("foxy_log.txt");
            Assert.Contains("9 aviso hola [Ana] -> aviso", log);
            Assert.DoesNotContain("15 ping", log);

            // Lo que falla cuenta como hecho y no se repite.
            p.Escribir("21|Bailar|ya|Ana|#\n");
            p.Pasar(0.5f);
            // An unknown action still advances the output to 21.
            Assert.Equal(21, p.Salida);
            // The action is written in lower case, and the failure appears once even after several
            // passes.
            Assert.Single(p.Leer("foxy_log.txt").Split('\n'), l => l.Contains("21 NO SE HIZO bailar ya: accion desconocida"));
        }
    }

    [Fact]
    public void PuertasSinPersonajeConMasJugadoresYMuerto()
    {
        using (var p = new Partida())
        {
            Character.localCharacter = null;
            // ping needs no character, but curar does.
            Assert.Equal("pong", p.Orden("ping"));
            Assert.Equal("NO SE HIZO curar : no hay personaje (menu o cargando)", p.Orden("curar"));
            Character.localCharacter = p.Pj;

            // A room with two players blocks orders.
            PhotonNetwork.CurrentRoom = new Room(2);
            Assert.Equal("NO SE HIZO aviso hola: hay mas jugadores en la sala: TorteTro solo actua en solitario", p.Orden("aviso", "hola"));
            PhotonNetwork.CurrentRoom = new Room(1);

            Assert.Equal("muerto", p.Orden("matar"));
            Assert.Equal("NO SE HIZO curar : el jugador esta muerto", p.Orden("curar"));
            // While dead, notices still work and revival can be asked for. Afterwards curar works
            // again.
            Assert.Equal("aviso", p.Orden("aviso", "hola"));
            Assert.Equal("revivir pedido", p.Orden("revivir"));
            Assert.False(p.Pj.data.dead);
            Assert.Equal("curado", p.Orden("curar"));
        }
    }

    [Fact]
    public void ElLatidoDiceElEstadoCadaDosSegundos()
    {
        using (var p = new Partida())
        {
            // The heartbeat holds version, state and player count.
            Assert.Equal("0.3.3|partida|1", p.Vivo);
            p.Pj.inAirport = true;
            p.Pasar(1f);
            Assert.Equal("0.3.3|partida|1", p.Vivo);
            p.Pasar(1.2f);
            // At 1 s it still showed the old state, and by 2.2 s it shows the airport.
            Assert.Equal("0.3.3|aeropuerto|1", p.Vivo);
            p.Pj.data.dead = true;
            p.Pasar(2.1f);
            Assert.Equal("0.3.3|muerto|1", p.Vivo);
            PhotonNetwork.CurrentRoom = new Room(3);
            p.Pasar(2.1f);
            Assert.Equal("0.3.3|multi|3", p.Vivo);
            PhotonNetwork.CurrentRoom = null;
            Character.localCharacter = null;
            p.Pasar(2.1f);
            // With no room and no character it reports menu and 0 players.
            Assert.Equal("0.3.3|menu|0", p.Vivo);
        }
    }
}
