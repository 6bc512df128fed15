using System.Collections.Generic;
using GTA;

namespace TalteTor
{
    /// Carga 3D Streaming solicitada de TODA una lista de modelos, tolerando la que falte (no IsValid) o
    /// agote el presupuesto. La usan el Rey de la colina (piezas de obstaculo) y la rampa de la Mega
    /// rampa, una por tick. Los modelos validos quedan en `Models` con su nombre paralelo en `Names`.
    public sealed class ObstacleLoader
    {
        readonly List<ModelLoader> loaders = new List<ModelLoader>();
        readonly List<string> loaderNames = new List<string>();
        public readonly List<GTA.Model> Models = new List<GTA.Model>();
        public readonly List<string> Names = new List<string>();

        public ObstacleLoader(string[] names)
        {
            foreach (string n in names)
            {
                ModelLoader l = new ModelLoader(new GTA.Model(n));
                // Only names whose loader reports Valid are kept, so Models and Names can be
                // shorter than the input list, or empty.
                if (l.Valid) { loaders.Add(l); loaderNames.Add(n); }
            }
        }
        /// <summary>Avanza todas las cargas; acumula en Models los que ya estan listos. True cuando TODAS resolvieron.</summary>
        public bool Step()
        {
            bool pending = false;
            foreach (ModelLoader l in loaders)
                if (!l.Model.IsLoaded && !l.TimedOut) { l.Ready(); pending = true; }
            // Models is rebuilt only once nothing is pending, so it is never a partial set. A
            // timed-out model is left out, and Names stays index-aligned with Models.
            if (pending) return false;
            Models.Clear(); Names.Clear();
            for (int i = 0; i < loaders.Count; i++)
                if (loaders[i].Model.IsLoaded) { Models.Add(loaders[i].Model); Names.Add(loaderNames[i]); }
            return true;
        }
        public void Release() { foreach (ModelLoader l in loaders) l.Release(); }
    }
}
