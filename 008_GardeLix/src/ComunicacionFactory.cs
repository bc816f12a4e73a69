/*
 * Chooses the IComunicacion implementation for a connection type. TCP gets ComLAN, and SERIAL or
 * any other value gets ComSerial.
 */
namespace GardeLix
{
    internal static class ComunicacionFactory
    {
        internal static IComunicacion CrearComunicacion(ETipoConexion tipoConexion)
        {
            switch (tipoConexion)
            {
                case ETipoConexion.SERIAL:
                    return new ComSerial();
                case ETipoConexion.TCP:
                    return new ComLAN();
                default:
                    return new ComSerial();
            }
        }
    }
}
