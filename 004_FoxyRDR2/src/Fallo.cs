using System;

namespace FoxyRDR2
{
    /// <summary>
    /// Excepción para errores de FoxyRDR2.
    /// </summary>
    public class Fallo : Exception
    {
        /// <summary>
        /// Inicializa una nueva instancia de la clase <see cref="Fallo"/>
        /// con un mensaje específico de error.
        /// </summary>
        /// <param name="m">El mensaje que describe el error.</param>
        public Fallo(string m) : base(m)
        {
        }
    }
}
