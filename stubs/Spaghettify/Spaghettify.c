// Stand-in for the game process Spaghettify (SpaghettiKart 1.0.0, the PC port of Mario Kart 64):
// a native program with that name whose memory, counted from its module base, holds the layout
// that FoxyMk64 reads, filled as a race in progress. It plays no game: it fills the memory and waits.
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include <sys/prctl.h>

extern char __executable_start[]; // base del modulo (lo que da MainModule.BaseAddress)

// La memoria del juego: el arreglo va despues del codigo, asi que base+0xAD4650 .. base+0x11142160 cae en el.
unsigned char memoria[0x11150000];
static int16_t pista[2][400][4]; // 2 caminos de pista, puntos de 8 bytes: x, y, z

static char *en(long d, long n) {
    char *p = __executable_start + d;
    if (p < (char *)memoria || p + n > (char *)memoria + sizeof memoria) { fprintf(stderr, "fuera de la memoria: 0x%lx\n", d); _exit(1); }
    return p;
}
static void w64(long d, int64_t v) { memcpy(en(d, 8), &v, 8); }
static void w32(long d, int32_t v) { memcpy(en(d, 4), &v, 4); }
static void w16(long d, int16_t v) { memcpy(en(d, 2), &v, 2); }
static void wf(long d, float v)    { memcpy(en(d, 4), &v, 4); }

int main(void) {
    static const int porPuesto[8] = { 1, 2, 3, 0, 4, 5, 6, 7 }; // piloto en cada puesto: el 1 va primero, el 0 cuarto
    static const int cuenta[2] = { 400, 380 };
    long P = 0x11110D60;
    for (int k = 0; k < 2; k++) for (int j = 0; j < cuenta[k]; j++) {
        pista[k][j][0] = j + 20 * k; pista[k][j][1] = j / 10; pista[k][j][2] = -j;
    }
    w64(0xAD4650, (int64_t)(__executable_start + P)); // G_PLAYERONE
    w32(0xAD4698, 4);       // G_GAMESTATE: en juego
    w32(0x10B61310, 3);     // G_RACESTATE: corriendo
    w16(0x10B61318, 0);     // G_DEMO
    for (int r = 0; r < 8; r++) {
        int i = porPuesto[r], camino = i % 2, q = 200 - 10 * r;
        long p = P + i * 0xDE8;
        int16_t *t = pista[camino][q];
        w16(p, i == 0 ? 0xC000 : 0x8000);           // existe (y el 0 es humano)
        for (int e = 0; e < 3; e++) { wf(p + 0x14 + 4 * e, t[e]); wf(p + 0x20 + 4 * e, t[e]); }
        w16(p + 0x2C + 2, 0x4000 + 0x100 * i);      // rotacion
        wf(p + 0x34, 2.5f); wf(p + 0x3C, -2.5f);    // velocidad x, z
        wf(p + 0x8C, 1); wf(p + 0x9C, 30 + i);      // propulsion, velocidad actual
        wf(p + 0x214, 100 + i);                     // velocidad maxima
        w16(p + 0x220, q);
        w32(0x11141160 + 4 * i, r);                 // G_RANK_BY_PLAYER
        w16(0x11141200 + 2 * r, i);                 // G_PLAYER_BY_RANK
        w32(0x111411A0 + 4 * i, 1);                 // G_LAPS
        w16(0x11141FE0 + 2 * i, camino);            // G_PATHINDEX
        w16(0x11142040 + 2 * i, q);                 // G_NEAREST
        if (i == 0) {
            wf(0x11141060, q / 400.0f); wf(0x11141020, 1 + q / 400.0f); // G_LAP_PCT, G_COMPLETION
            w32(0x11142000, 400 + q); wf(0x111414E0, t[2]);              // G_TRAVERSED, G_PREV_Z
        }
    }
    for (int k = 0; k < 2; k++) { w16(0x11141FC0 + 2 * k, cuenta[k]); w64(0x11142140 + 8 * k, (int64_t)pista[k]); }
    w32(0x1111D480, 5);     // G_ITEMWIN: ventana de objeto 5, vacia; HUD en cero (sin terminar)
    // Como en Windows, otro programa del mismo usuario puede abrir este proceso (yama ptrace_scope 1).
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY, 0, 0, 0);
    printf("Spaghettify (stand-in): carrera en marcha, pid %d, base %p\n", getpid(), (void *)__executable_start);
    fflush(stdout);
    for (;;) pause();
}
