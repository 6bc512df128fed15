using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

namespace Foxy
{
    // Etiqueta flotante de texto por encima de un personaje (3D).
    public class FoxyEtiqueta : MonoBehaviour
    {
        public static readonly List<FoxyEtiqueta> Vivas = new List<FoxyEtiqueta>();
        public Transform Sigue;
        public Character Persona;
        public float Alto;
        public float Fin;

        private void Awake() => Vivas.Add(this);
        private void OnDestroy() => Vivas.Remove(this);

        private void LateUpdate()
        {
            // Fin is in unscaled seconds, so time-scale changes don't extend the display.
            if (Sigue == null || Time.unscaledTime > Fin) { Destroy(gameObject); return; }

            // se usa la cabeza del personaje si esta disponible; si no, el transform seguido
            Vector3 cabeza = Sigue.position;
            // If Head throws, the followed transform's position is kept.
            try { if (Persona != null) cabeza = Persona.Head; } catch { }
            transform.position = cabeza + Vector3.up * Alto;

            Camera cam = Camera.main;
            if (cam == null) return;

            // Its length also sets the scale: 20 units gives 1.4, clamped below about 8.6 and
            // above about 71.
            Vector3 direccion = transform.position - cam.transform.position;
            // LookRotation can't orient a near-zero vector, so the scale also stays unchanged
            // then.
            if (direccion.sqrMagnitude < 0.01f) return;

            // se orienta en la direccion que va de la camara a la etiqueta
            transform.rotation = Quaternion.LookRotation(direccion);

            // aguanta tamaño aparente lejos, sin pasarse de grande de cerca
            transform.localScale = Vector3.one * Mathf.Clamp(direccion.magnitude * 0.07f, 0.6f, 5.0f);
        }
    }
}
