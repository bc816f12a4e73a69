using System;

namespace GardeLix
{
    /// <summary>
    /// Captura de errores Específicos del SDK
    /// </summary>
    public class CajaPosException : Exception
    {
        /// <summary>
        /// Only message-based constructors exist, so no inner exception can be attached.
        /// </summary>
        public CajaPosException()
            : base()
        { }

        public CajaPosException(string message)
            : base(message)
        { }
    }
}
