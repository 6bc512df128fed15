/*
 * Tests the orders that act on the player's own character: statuses, thorns, healing, blindness,
 * stamina, timed effects, falls, throws, passing out and returning to the start. Amounts are
 * percentages or seconds, held to ranges that the replies report. The timed-effects test advances
 * time to see each effect undone, and then closes the game to undo the rest.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;

// Las ordenes que actuan sobre el personaje propio.
public class PersonajeTests
{
    [Fact]
    public void EstadosCurarEspinasYCiego()
    {
        using (var p = new Partida())
        {
            float[] estados = p.Pj.refs.afflictions.currentStatuses;
            // A percentage becomes a status amount: 30 gives 0.3.
            Assert.Equal("Poison +0.3", p.Orden("estado", "veneno 30"));
            // Names ignore case, and 250 is held to +1.
            Assert.Equal("Cold +1", p.Orden("estado", "FRIO 250"));
            // A negative amount removes: 1 minus 0.4 leaves cold at 0.6.
            Assert.Equal("quitado Cold 0.4", p.Orden("estado", "frio -40"));
            // With no amount, curse adds 0.25.
            Assert.Equal("Curse +0.25", p.Orden("estado", "maldicion"));
            Assert.Equal(0.3f, estados[(int)S.Poison], 3);
            Assert.Equal(0.6f, estados[(int)S.Cold], 3);
            Assert.Equal("NO SE HIZO estado lava 10: estado desconocido: lava", p.Orden("estado", "lava 10"));

            Assert.Equal("3 espinas", p.Orden("espinas"));
            // 40 thorns is held to 10, and at 0.1 each they fill the thorn status to 1.
            Assert.Equal("10 espinas", p.Orden("espinas", "40"));
            Assert.Equal(1f, estados[(int)S.Thorns], 3);

            p.Pj.data.currentStamina = 0.2f;
            // Healing zeroes every status and refills stamina to 1.
            Assert.Equal("curado", p.Orden("curar"));
            Assert.All(estados, v => Assert.Equal(0f, v));
            Assert.Equal(1f, p.Pj.data.currentStamina);

            // 90 s is held to 60 s, applied as one blind affliction.
            Assert.Equal("ciego 60 s", p.Orden("ciego", "90"));
            var ciego = Assert.IsType<Peak.Afflictions.Affliction_Blind>(p.Pj.refs.afflictions.afflictionList.Single());
            Assert.Equal(60f, ciego.totalTime);
        }
    }

    [Fact]
    public void Aguante()
    {
        using (var p = new Partida())
        {
            Assert.Equal("aguante en cero", p.Orden("aguante", "cero"));
            Assert.Equal(0f, p.Pj.data.currentStamina);
            Assert.Equal("aguante lleno", p.Orden("aguante"));
            Assert.Equal(1f, p.Pj.data.currentStamina);
            // Extra stamina adds 25 % by default.
            Assert.Equal("aguante extra +25 % (tiene 25 %)", p.Orden("aguante", "extra"));
            // Dice lo que pone de verdad: como mucho 100 %.
            Assert.Equal("aguante extra +100 % (tiene 100 %)", p.Orden("aguante", "extra 500"));
        }
    }

    // Cada efecto con tiempo se deshace al vencer, y los que quedan, al cerrar el juego.
    [Fact]
    public void EfectosConTiempoYSuVuelta()
    {
        using (var p = new Partida())
        {
            CharacterMovement mov = p.Pj.refs.movement;
            // 0.2 s is raised to 1 s.
            Assert.Equal("aguante infinito 1 s", p.Orden("aguanteinfinito", "0.2"));
            Assert.True(p.Pj.infiniteStam);
            // 900 s is held to 300 s, and invincibility works by locking statuses.
            Assert.Equal("invencible 300 s", p.Orden("invencible", "900"));
            Assert.True(p.Pj.statusesLocked);
            // A speed of 5 is held to x3, for 2 s.
            Assert.Equal("velocidad x3 2 s", p.Orden("velocidad", "5 2"));
            Assert.Equal(3f, mov.movementModifier);
            Assert.Equal("salto x2.5 15 s", p.Orden("salto"));
            // The second jump order replaces the first: x2 on a base of 10 gives 20, not 2.5 × 2.
            Assert.Equal("salto x2 15 s", p.Orden("salto", "2"));
            Assert.Equal(20f, mov.jumpImpulse);

            // El juego suelta el bloqueo: invencible lo vuelve a poner.
            p.Pj.statusesLocked = false;
            // Within 0.3 s invincibility sets the lock again.
            p.Pasar(0.3f);
            Assert.True(p.Pj.statusesLocked);
            Assert.True(p.Pj.infiniteStam);
            // After about 2 more seconds, infinite stamina and speed are back to normal.
            p.Pasar(2f);
            Assert.False(p.Pj.infiniteStam);
            Assert.Equal(1f, mov.movementModifier);
            // By 15 s the jump is back to its base of 10, while the 300 s invincibility still
            // holds.
            p.Pasar(13f);
            Assert.Equal(10f, mov.jumpImpulse);
            Assert.True(p.Pj.statusesLocked);

            // Closing the game undoes what is still running.
            p.Juego.Cerrar();
            Assert.False(p.Pj.statusesLocked);
        }
    }

    [Fact]
    public void TumbarLanzarDesmayarEInicio()
    {
        using (var p = new Partida())
        {
            // 30 s of lying down is held to 10 s, set as fall time.
            Assert.Equal("tumbado 10 s", p.Orden("tumbar", "30"));
            Assert.Equal(10f, p.Pj.data.fallSeconds);

            p.Pj.data.lookDirection_Flat = new Vector3(2f, 0f, 0f);
            // A throw acts on the three ragdoll parts and sets a fall of 2.5 s.
            Assert.Equal("lanzado atras (3 partes)", p.Orden("lanzar", "atras"));
            Assert.Equal(2.5f, p.Pj.data.fallSeconds);
            Assert.Equal("lanzado arriba (3 partes)", p.Orden("lanzar"));
            // With the look set along +x, every part ends at the same velocity, whose x points
            // against the look.
            Assert.All(p.Pj.refs.ragdoll.partList, b => Assert.Equal(new Vector3(-11f, 22f, 0f), b.Rig.velocidad));

            Assert.Equal("desmayado", p.Orden("desmayar"));
            Assert.True(p.Pj.data.passedOut);

            p.Pj.transform.position = new Vector3(40f, 10f, 3f);
            // The character is moved back to the origin.
            Assert.Equal("al inicio", p.Orden("inicio"));
            Assert.Equal(Vector3.zero, p.Pj.transform.position);
        }
    }
}
