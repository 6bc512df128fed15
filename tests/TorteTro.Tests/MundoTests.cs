/*
 * Sends the orders that create things in the world, such as creatures, items, luggage, mushrooms,
 * zone changes, time of day, the scoutmaster and on-screen notices. It checks what appears in the
 * scene and in PhotonNetwork.Registro, which lists each network instantiate, RPC and destroy in
 * order. Several tests advance time to see timed objects removed. The last two cover the floating
 * requester names and the item list and icon files written under foxy/.
 */
using System.IO;
using System.Linq;
using Foxy;
using Photon.Pun;
using UnityEngine;
using Xunit;

// Lo que las ordenes crean en el mundo, los objetos del juego y lo que se ve en pantalla.
public class MundoTests
{
    [Fact]
    public void BichosYCosasQueSeCreanPorLaRed()
    {
        using (var p = new Partida())
        {
            Assert.Equal("escorpion", p.Orden("enemigo", "escorpion"));
            // An unknown enemy fails with a message that names it.
            Assert.Equal("NO SE HIZO enemigo oso: enemigo desconocido: oso", p.Orden("enemigo", "oso"));
            Assert.Equal("zombi", p.Orden("zombi"));
            // En el suelo (y = 0) por delante del personaje.
            Assert.Equal(new Vector3(0f, 0.3f, 6f), Partida.Buscar("MushroomZombie(Clone)").transform.position);

            Assert.Equal("garrapata", p.Orden("garrapata"));
            // The tick is aimed at the player's own character through its Photon view id.
            Assert.Equal(p.Pj.photonView.ViewID, Partida.Buscar("BugfixOnYou(Clone)").GetComponent<Bugfix>().target);

            // The requested 500 s is held to 120 s, and the swarm is made angry through an RPC.
            Assert.Equal("abejas 120 s", p.Orden("abejas", "500"));
            Assert.True(Partida.Buscar("BeeSwarm(Clone)").GetComponent<BeeSwarm>().angry);

            // The requested 3 s is raised to 10 s, and both tornado timers get that value.
            Assert.Equal("tornado 10 s", p.Orden("tornado", "3"));
            Tornado t = Partida.Buscar("Tornado(Clone)").GetComponent<Tornado>();
            Assert.Equal(10f, t.lifeTime);
            Assert.Equal(10f, t.tornadoLifetimeMax);
            // The tornado's target parent gets six points.
            Assert.Equal(6, t.targetParent.childCount);

            Assert.Equal("rodadora", p.Orden("rodadora"));
            // Each order shows up as one network instantiate, in the order sent. The bees add one
            // RPC right after their swarm.
            Assert.Equal(new[] { "Instantiate 0_Items/scorpion", "Instantiate MushroomZombie", "Instantiate BugfixOnYou", "Instantiate BeeSwarm",
                "RPC SetBeesAngryRPC", "Instantiate Tornado", "Instantiate TumbleWeed" }, PhotonNetwork.Registro);

            // Los puntos del tornado se quitan a los 30 s, la rodadora a los 45 y las abejas a los 120.
            p.Pasar(31f);
            // At 31 s the tornado points are gone, but the tumbleweed lasts until 45 s.
            Assert.Null(Partida.Buscar("FoxyTornadoPoints"));
            Assert.NotNull(Partida.Buscar("TumbleWeed(Clone)"));
            p.Pasar(15f);
            Assert.Null(Partida.Buscar("TumbleWeed(Clone)"));
            // The tumbleweed is removed with a network destroy, which is the last registry entry.
            Assert.Equal("Destroy TumbleWeed(Clone)", PhotonNetwork.Registro.Last());
            // 121 s in total passes the bees' 120 s.
            p.Pasar(75f);
            Assert.Null(Partida.Buscar("BeeSwarm(Clone)"));
        }
    }

    [Fact]
    public void ObjetosDinamitaCactusMaletasYHongos()
    {
        using (var p = new Partida())
        {
            // Item names match on a part of the name: "rop" finds Rope.
            Assert.Equal("objeto Rope", p.Orden("objeto", "rop"));
            // Matching ignores case, and a hyphen stands for a space.
            Assert.Equal("objeto Shell Big", p.Orden("objeto", "SHELL-BIG"));
            // When no item matches, the message points to the item list file.
            Assert.Equal("NO SE HIZO objeto cuerda: el juego no tiene el objeto «cuerda» (lista en foxy_objetos.txt)", p.Orden("objeto", "cuerda"));
            Assert.Equal("dinamita", p.Orden("dinamita"));
            Assert.Equal("cactus", p.Orden("cactus"));
            // The cactus appears 4.1 above the character, which stands at the origin.
            Assert.Equal(new Vector3(0f, 4.1f, 0f), Partida.Buscar("CactusBall(Clone)").transform.position);
            Assert.Equal("maleta op", p.Orden("maleta", "op"));
            Assert.Equal("maleta azar", p.Orden("maleta"));
            string basura = p.Orden("maleta", "basura");
            Luggage maleta = Partida.Buscar("LuggageSmall(Clone)").GetComponent<Luggage>();
            // Junk luggage holds a single item picked from a fixed set, and the result names that
            // item.
            Assert.Equal("maleta basura (" + maleta.spawnedObjectPrefab.name + ")", basura);
            Assert.Contains(maleta.spawnedObjectPrefab.name, new[] { "Stone", "Shell Big", "Firewood", "Berrynana Peel Yellow", "Skull" });
            Assert.Equal(Spawner.SpawnMode.SingleItem, maleta.spawnMode);
            // Cutting each registry entry after its last '/' shows which prefab each order sent:
            // op gave LuggageEpic, azar gave LuggageBig and basura gave LuggageSmall.
            Assert.Equal(new[] { "Rope", "Shell Big", "Dynamite", "CactusBall", "LuggageEpic", "LuggageBig", "LuggageSmall" },
                PhotonNetwork.Registro.Select(r => r.Substring(r.LastIndexOf('/') + 1)));

            // Los hongos revientan uno tras otro en esporas.
            PhotonNetwork.Registro.Clear();
            // Asking for 9.7 gives 5 clusters, each a network instantiate.
            Assert.Equal("5 hongos", p.Orden("hongos", "9.7"));
            Assert.Equal(5, PhotonNetwork.Registro.Count);
            // The bursts are staggered: one spore effect after 1.6 s, and all five after 3.1 s,
            // each with a network destroy of its cluster.
            p.Pasar(1.6f);
            Assert.Single(GameObject.Escena, g => g.name == "VFX_SporeExploExploEdibleSpawn");
            p.Pasar(1.5f);
            Assert.Equal(5, GameObject.Escena.Count(g => g.name == "VFX_SporeExploExploEdibleSpawn"));
            Assert.Equal(5, PhotonNetwork.Registro.Count(r => r == "Destroy Mushroom Cluster Poison(Clone)"));
        }
    }

    [Fact]
    public void QuitarObjeto()
    {
        using (var p = new Partida())
        {
            // Two calls empty the two occupied slots. The assertions don't fix which slot goes
            // first.
            string[] vistos = { p.Orden("quitarobjeto"), p.Orden("quitarobjeto") };
            Assert.Contains("quitado el objeto de la casilla 0 (en la mano)", vistos);
            Assert.Contains("quitado el objeto de la casilla 2", vistos);
            Assert.True(p.Mundo.Jugador.itemSlots.All(s => s.IsEmpty()));
            // Only the held item in slot 0 is removed through DestroyHeldItemRpc.
            Assert.Equal(1, PhotonNetwork.Registro.Count(r => r == "RPC DestroyHeldItemRpc"));
            Assert.Equal("NO SE HIZO quitarobjeto : no lleva ningun objeto", p.Orden("quitarobjeto"));
        }
    }

    [Fact]
    public void NivelHoraScoutmasterYAvisos()
    {
        using (var p = new Partida())
        {
            MapHandler mapa = Partida.Buscar("Map").GetComponent<MapHandler>();
            // With no argument the zone moves one step ahead and the reply names the old zone.
            Assert.Equal("nivel tropico (estaba en playa)", p.Orden("nivel"));
            Assert.Equal("nivel cima (estaba en tropico)", p.Orden("nivel", "cima"));
            Assert.Equal(Segment.Cima, mapa.segmento);
            Assert.Equal("NO SE HIZO nivel siguiente: ya esta en la ultima zona", p.Orden("nivel", "siguiente"));
            Assert.Equal("NO SE HIZO nivel luna: zona desconocida: luna", p.Orden("nivel", "luna"));
            mapa.gameObject.SetActive(false);
            // With the Map object inactive, the order fails as if there were no mountain.
            Assert.Equal("NO SE HIZO nivel : aqui no hay montaña (¿aeropuerto?)", p.Orden("nivel"));

            // "noche" sets 21.5 and "dia" sets 13, while the reply gives the 6 to 20 daytime.
            Assert.Equal("hora 21.5 (dia de 6 a 20)", p.Orden("hora", "noche"));
            Assert.Equal("hora 13 (dia de 6 a 20)", p.Orden("hora", "dia"));
            // 30 is held at 24, and that value reaches DayNightManager.
            Assert.Equal("hora 24 (dia de 6 a 20)", p.Orden("hora", "30"));
            Assert.Equal(24f, DayNightManager.instance.timeOfDay);

            // 999 s is held to 180 s, and the scoutmaster targets the player's own character.
            Assert.Equal("scoutmaster 180 s", p.Orden("scoutmaster", "999"));
            Scoutmaster sm = Partida.Buscar("Scoutmaster").GetComponent<Scoutmaster>();
            Assert.Same(p.Pj, sm.currentTarget);
            Assert.Equal(180f, sm.targetTime);

            // The "regalo:" prefix picks a pink name colour and is dropped. Angle brackets are
            // stripped from both the name and the text.
            Assert.Equal("aviso", p.Orden("aviso", "regalo:gracias <b>", "<Bo>"));
            Assert.Equal("<color=#FF5FA2>Bo</color> gracias b", p.Mundo.Avisos.text.text);
            // ":hola" keeps its colon and gets the orange colour.
            Assert.Equal("aviso", p.Orden("aviso", ":hola"));
            Assert.Equal("<color=#FF8A00>Ana</color> :hola", p.Mundo.Avisos.text.text);
            p.Mundo.Avisos.gameObject.SetActive(false);
            // With the notice log inactive, the order fails.
            Assert.Equal("NO SE HIZO aviso x: sin registro de avisos en pantalla", p.Orden("aviso", "x"));
        }
    }

    // El nombre de quien lo pidio flota encima, uno por cosa, y se va a su tiempo.
    [Fact]
    public void NombresFlotantes()
    {
        using (var p = new Partida())
        {
            p.Orden("dinamita", "", "Bo");
            p.Orden("scoutmaster", "10", "Ana");
            p.Orden("scoutmaster", "10", "Cris");
            p.Orden("cactus", "", "");
            p.Pasar(0.1f);
            // The cactus sent with an empty name gets no label. The second scoutmaster's label
            // replaces Ana's, leaving one label per thing.
            Assert.Equal(new[] { "Bo", "Cris" }, FoxyEtiqueta.Vivas.Select(e => e.GetComponent<TMPro.TextMeshPro>().text));
            FoxyEtiqueta bo = FoxyEtiqueta.Vivas[0];
            Assert.Equal("Fuente del juego", bo.GetComponent<TMPro.TextMeshPro>().font.name);
            // The label floats 0.8 above the transform it follows and is turned away from
            // identity.
            Assert.Equal(bo.Sigue.position + Vector3.up * 0.8f, bo.transform.position);
            Assert.NotEqual(Quaternion.identity, bo.transform.rotation);

            // After 10 more seconds the scoutmaster's time is over and one label remains. The rest
            // are gone by 40 s.
            p.Pasar(10f);
            Assert.Single(FoxyEtiqueta.Vivas);
            p.Pasar(30f);
            Assert.Empty(FoxyEtiqueta.Vivas);
            // Unity's overloaded == reports the destroyed component as null.
            Assert.True(bo == null);
        }
    }

    [Fact]
    public void ListaDeObjetosEIconos()
    {
        using (var p = new Partida())
        {
            // The item list has one line per item: a number from 1, then two name fields,
            // separated by '|' and ended by CRLF.
            Assert.Equal("1|Dynamite|Dynamite\r\n2|CactusBall|CactusBall\r\n3|Mushroom Cluster Poison|Mushroom Cluster Poison\r\n" +
                "4|Stone|Stone\r\n5|Shell Big|Shell Big\r\n6|Firewood|Firewood\r\n7|Berrynana Peel Yellow|Berrynana Peel Yellow\r\n" +
                "8|Skull|Skull\r\n9|Rope|Rope\r\n", p.Leer("foxy_objetos.txt"));
            p.Pasar(3.2f);
            // A little after 3 s, the icons are written along with a version file.
            Assert.Equal("1.0|0.3.3", p.Leer("iconos/version.txt"));
            string[] iconos = Directory.GetFiles(p.Foxy("iconos"), "*.png").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(12, iconos.Length);
            Assert.Contains("estado_Poison.png", iconos);
            Assert.Contains("aguante_extra.png", iconos);
            // 0x89 is the first byte of the PNG signature.
            Assert.Equal(0x89, File.ReadAllBytes(p.Foxy("iconos/Dynamite.png"))[0]);
        }
    }
}
