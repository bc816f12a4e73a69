/*
 * Holds one log entry with its type, message, time and user. A null or empty user is replaced by
 * the name of the user running the process.
 */
using System;

namespace GardeLix
{
    internal class Evento
    {
        public ETipoEvento _Tipo;
        public string _Mensaje;
        public DateTime _Fecha;
        public string _Usuario;

        public Evento(ETipoEvento tipo, string mensaje, DateTime fecha, string usuario = "")
        {
            _Tipo = tipo;
            _Mensaje = mensaje;
            _Fecha = fecha;
            _Usuario = string.IsNullOrEmpty(usuario) ? Environment.UserName : usuario;
        }
    }
}
