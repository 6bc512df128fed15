/*
 * Tests the extra life from the escudo order, which absorbs status gains on the local character
 * before they land, and the bar that shows it. The first test follows the remaining percentage
 * through a chain of hits and through cases that bypass it. The second checks the HUD copy made
 * from the stamina bar and its text. The third breaks that copy so the hand-drawn bar is used, and
 * then drops the character.
 */
using UnityEngine;
using Xunit;
using S = CharacterAfflictions.STATUSTYPE;

// La vida extra: el parche de Harmony en CharacterAfflictions.AddStatus y su barra.
public class EscudoTests
{
    [Fact]
    public void LaVidaExtraSeTragaLosEstadosDelPersonajePropio()
    {
        using (var p = new Partida())
        {
            CharacterAfflictions af = p.Pj.refs.afflictions;
            float[] estados = af.currentStatuses;
            // With no amount the order grants 50 %.
            Assert.Equal("vida extra 50 %", p.Orden("escudo"));
            Assert.Equal("Poison +0.3", p.Orden("estado", "veneno 30"));
            // The poison order reports +0.3, but the status stays at zero because the extra life
            // absorbed it, leaving 20 %.
            Assert.Equal(0f, estados[(int)S.Poison]);
            // Las espinas llaman a AddStatus directamente: dos se tragan y la tercera pasa.
            Assert.Equal("3 espinas", p.Orden("espinas"));
            // With 20 % left and 0.1 per thorn, two thorns are absorbed and the third lands,
            // leaving 0.1.
            Assert.Equal(0.1f, estados[(int)S.Thorns], 3);

            Assert.Equal("vida extra 150 %", p.Orden("escudo", "150"));
            // Adding 150 to the 150 already there reports 200, so the total is held at 200 %.
            Assert.Equal("vida extra 200 %", p.Orden("escudo", "150"));
            // A hit that is fully absorbed makes AddStatus return false, and 150 % remains after
            // this 0.5.
            Assert.False(af.AddStatus(S.Injury, 0.5f));
            Assert.Equal(0f, estados[(int)S.Injury]);
            // Un golpe mayor que lo que queda: pasa solo lo que sobra.
            Assert.True(af.AddStatus(S.Cold, 1.8f));
            // 1.8 minus the 1.5 that remained gives 0.3, and the extra life is now spent.
            Assert.Equal(0.3f, estados[(int)S.Cold], 3);

            Assert.Equal("vida extra 100 %", p.Orden("escudo", "100"));
            // Hunger, a negative amount, another character's component and a locked character all
            // go past the extra life, which still holds 100 %.
            Assert.True(af.AddStatus(S.Hunger, 0.3f));
            Assert.True(af.AddStatus(S.Poison, -0.1f));
            CharacterAfflictions otro = new GameObject("Otro").AddComponent<Character>().gameObject.AddComponent<CharacterAfflictions>();
            Assert.True(otro.AddStatus(S.Poison, 0.4f));
            p.Pj.statusesLocked = true;
            Assert.False(af.AddStatus(S.Poison, 0.4f));
            p.Pj.statusesLocked = false;
            // Nada de eso la ha tocado (la orden suma como minimo 1 %).
            Assert.Equal("vida extra 101 %", p.Orden("escudo", "0"));
        }
    }

    [Fact]
    public void LaBarraEsUnaCopiaDeLaDeAguante()
    {
        using (var p = new Partida())
        {
            p.Orden("escudo");
            p.Pasar(0.1f);
            GameObject copia = Partida.Buscar("FoxyVidaExtra");
            // The copy is parented to the stamina bar's grandparent.
            Assert.Same(p.Mundo.Barra.transform.parent.parent, copia.transform.parent);
            Assert.Equal("VIDA EXTRA 50 %", Partida.Buscar("FoxyVidaExtraTexto").GetComponent<TMPro.TextMeshProUGUI>().text);
            StaminaBar piezas = copia.GetComponent<StaminaBar>();
            // The StaminaBar on the copy is disabled. At 50 % its fill is 150 wide with a 164
            // outline and no shield, while the game's bar keeps 240 and its shield.
            Assert.False(piezas.enabled);
            Assert.Equal(150f, piezas.staminaBar.sizeDelta.x);
            Assert.Equal(164f, piezas.staminaBarOutline.sizeDelta.x);
            Assert.False(piezas.shield.activeSelf);
            Assert.Equal(240f, p.Mundo.Barra.staminaBar.sizeDelta.x);
            Assert.True(p.Mundo.Barra.shield.activeSelf);
            // foxy_barra.txt dumps the layout of the bar pieces with positions and sizes.
            Assert.Contains("    Stamina  pos=(0.00, 0.00) tam=(240.00, 20.00)", p.Leer("foxy_barra.txt"));

            p.Orden("estado", "herida 20");
            p.Pasar(0.1f);
            // A 20 % injury takes 50 % down to 30 %. The next 40 % is more than remains, so the
            // copy is hidden.
            Assert.Equal("VIDA EXTRA 30 %", Partida.Buscar("FoxyVidaExtraTexto").GetComponent<TMPro.TextMeshProUGUI>().text);
            p.Orden("estado", "herida 40");
            p.Pasar(0.1f);
            Assert.False(copia.activeSelf);
        }
    }

    // Si la copia falla queda la barra dibujada con OnGUI; sin personaje la vida extra se pierde.
    [Fact]
    public void SinCopiaLaBarraSeDibujaAMano()
    {
        using (var p = new Partida())
        {
            // With fullBar cleared, building the copy fails and the failure is logged.
            p.Mundo.Barra.fullBar = null;
            p.Orden("escudo", "80");
            p.Pasar(0.1f);
            Assert.Contains("La barra de vida extra con la barra del juego fallo (queda la dibujada a mano)", p.Leer("foxy_log.txt"));
            Assert.Null(Partida.Buscar("FoxyVidaExtra"));
            Assert.Contains("VIDA EXTRA 80 %", GUI.Dibujado);

            // One frame with no local character is enough: after the character is restored,
            // nothing is drawn.
            Character.localCharacter = null;
            p.Pasar(0.1f);
            Character.localCharacter = p.Pj;
            p.Pasar(0.1f);
            Assert.Empty(GUI.Dibujado);
        }
    }
}
