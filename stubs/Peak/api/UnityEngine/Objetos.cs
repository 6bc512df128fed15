// Stand-in for UnityEngine (Unity's engine API): objects, GameObjects, components, messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destruido;
        internal static readonly List<Object> PorDestruir = new List<Object>();
        static readonly Dictionary<string, MethodInfo> mensajes = new Dictionary<string, MethodInfo>();
        public virtual string name { get; set; }

        // Como en Unity: un objeto destruido es igual a null.
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (ReferenceEquals(b, null)) return a.destruido;
            if (ReferenceEquals(a, null)) return b.destruido;
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Destroy espera al final del cuadro, como en Unity.
        public static void Destroy(Object obj)
        {
            if (obj != null && !PorDestruir.Contains(obj)) PorDestruir.Add(obj);
        }

        internal static void DestruirPendientes()
        {
            while (PorDestruir.Count > 0)
            {
                Object o = PorDestruir[0];
                PorDestruir.RemoveAt(0);
                o.Destruir();
            }
        }

        internal virtual void Destruir() => destruido = true;

        // Manda un mensaje de Unity (Awake, Update, OnDestroy...) si el componente lo tiene.
        internal static void Mensaje(Object o, string nombre)
        {
            string clave = o.GetType().FullName + ":" + nombre;
            MethodInfo m;
            if (!mensajes.TryGetValue(clave, out m))
            {
                for (Type t = o.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(nombre, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                mensajes[clave] = m;
            }
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(o.GetType().Name + "." + nombre + ": " + e.InnerException); }
        }

        // Copia la jerarquia entera y apunta las referencias internas a las copias.
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            // The instantiateInWorldSpace argument is ignored because Copiar always reparents
            // keeping the world position, while Unity with false places the copy relative to the
            // parent.
            GameObject go = original as GameObject ?? ((Component)(Object)original).gameObject;
            var mapa = new Dictionary<Object, Object>();
            GameObject copia = Copiar(go, parent, mapa);
            copia.name = go.name + "(Clone)";
            foreach (Object o in mapa.Values)
            {
                if (!(o is Component)) continue;
                for (Type t = o.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        Object v = f.GetValue(o) as Object, nuevo;
                        if (v is object && mapa.TryGetValue(v, out nuevo)) f.SetValue(o, nuevo);
                    }
            }
            copia.Despertar();
            return (T)mapa[original];
        }

        static GameObject Copiar(GameObject o, Transform padre, Dictionary<Object, Object> mapa)
        {
            var g = (GameObject)o.MemberwiseClone();
            mapa[o] = g;
            GameObject.Escena.Add(g);
            g.componentes = new List<Component>();
            foreach (Component c in o.componentes)
            {
                var k = (Component)c.MemberwiseClone();
                k.gameObject = g;
                if (k is MonoBehaviour mb) mb.despierto = false;
                mapa[c] = k;
                g.componentes.Add(k);
            }
            g.transform.hijos = new List<Transform>();
            g.transform.padre = null;
            g.transform.SetParent(padre, true);
            foreach (Transform h in o.transform.hijos) Copiar(h.gameObject, g.transform, mapa);
            return g;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Escena = new List<GameObject>();
        internal List<Component> componentes = new List<Component>();
        bool activo = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Escena.Add(this);
            Poner(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type t in components) if (t != typeof(RectTransform)) AddComponent(t);
        }

        public Transform transform => (Transform)componentes[0];
        public bool activeSelf => activo;
        public bool activeInHierarchy => activo && (transform.padre == null || transform.padre.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag and, on true, sends Awake to components not yet awake; no OnEnable,
        /// OnDisable or Start follows, as Unity would send.
        /// </summary>
        public void SetActive(bool value)
        {
            activo = value;
            if (value) Despertar();
        }

        internal void Despertar()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in componentes.ToArray()) (c as MonoBehaviour)?.Despertar();
            foreach (Transform h in transform.hijos.ToArray()) h.gameObject.Despertar();
        }

        public T GetComponent<T>() => componentes.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var lista = new List<T>();
            Juntar(lista, includeInactive);
            return lista.ToArray();
        }

        void Juntar<T>(List<T> lista, bool inactivos)
        {
            if (!inactivos && !activeInHierarchy) return;
            lista.AddRange(componentes.OfType<T>());
            foreach (Transform h in transform.hijos) h.gameObject.Juntar(lista, inactivos);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type tipo)
        {
            var c = (Component)Activator.CreateInstance(tipo, true);
            Poner(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Despertar();
            return c;
        }

        void Poner(Component c)
        {
            c.gameObject = this;
            componentes.Add(c);
        }

        internal override void Destruir()
        {
            if (destruido) return;
            base.Destruir();
            Transform t = transform;
            foreach (Transform h in t.hijos.ToArray()) h.gameObject.Destruir();
            foreach (Component c in componentes.ToArray()) c.Destruir();
            t.padre?.hijos.Remove(t);
            Escena.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.componentes.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void Destruir()
        {
            if (destruido) return;
            base.Destruir();
            if (this is MonoBehaviour mb && mb.despierto) Mensaje(this, "OnDestroy");
            gameObject.componentes.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: changing it sends no OnEnable or OnDisable as in Unity, and the runner
        /// only skips disabled behaviours when it sends frame messages.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool despierto;
        public bool useGUILayout { get; set; } = true;

        internal void Despertar()
        {
            if (despierto) return;
            despierto = true;
            Mensaje(this, "Awake");
        }

        // Corre hasta el primer yield en el acto; el resto, cuadro a cuadro.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { dueno = this, rutina = routine };
            if (c.Paso()) Coroutine.Activas.Add(c);
            return c;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float segundos;
        public WaitForSeconds(float seconds) { segundos = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> Activas = new List<Coroutine>();
        internal MonoBehaviour dueno;
        internal IEnumerator rutina;
        float hasta;

        internal bool Paso()
        {
            if (Time.unscaledTime < hasta) return true;
            if (!rutina.MoveNext()) return false;
            // Only WaitForSeconds delays; any other yielded value, a Coroutine included, resumes
            // on the next frame, while Unity waits for a yielded coroutine to finish.
            var espera = rutina.Current as WaitForSeconds;
            hasta = espera != null ? Time.unscaledTime + espera.segundos : 0f;
            return true;
        }

        internal static void PasarTodas()
        {
            // A coroutine stops here only once its owner is destroyed or its routine ends, while
            // in Unity deactivating the owner's GameObject also stops it.
            foreach (Coroutine c in Activas.ToArray())
                if (c.dueno == null || !c.Paso()) Activas.Remove(c);
        }
    }

    public class Transform : Component
    {
        internal Transform padre;
        internal List<Transform> hijos = new List<Transform>();
        Vector3 posicion;

        // Solo hay posiciones de mundo: los hijos se mueven con el padre.
        public Vector3 position
        {
            get => posicion;
            set
            {
                Vector3 d = value - posicion;
                posicion = value;
                foreach (Transform h in hijos) h.position = h.position + d;
            }
        }
        /// <summary>
        /// Only stored: it turns neither the children nor the RectTransform corners, unlike Unity.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => padre;
        public int childCount => hijos.Count;
        public Transform GetChild(int index) => hijos[index];

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            padre?.hijos.Remove(this);
            padre = parent;
            if (parent == null) return;
            parent.hijos.Add(this);
            if (!worldPositionStays) position = parent.position + position;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// Built from sizeDelta and pivot alone, which matches Unity only when anchorMin equals
        /// anchorMax; otherwise Unity stretches the rect with the parent.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        // Abajo izquierda, arriba izquierda, arriba derecha, abajo derecha.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            // Adds the rect to the position with no rotation or scale, while Unity transforms the
            // corners by the full world matrix.
            Rect r = rect;
            Vector3 p = position;
            fourCornersArray[0] = p + new Vector3(r.x, r.y, 0f);
            fourCornersArray[1] = p + new Vector3(r.x, r.y + r.height, 0f);
            fourCornersArray[2] = p + new Vector3(r.x + r.width, r.y + r.height, 0f);
            fourCornersArray[3] = p + new Vector3(r.x + r.width, r.y, 0f);
        }
    }
}
