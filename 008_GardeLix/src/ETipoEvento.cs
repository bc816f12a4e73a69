using System.Runtime.InteropServices;

namespace GardeLix
{
    /// <summary>EventType: Informational, Warning or Error.</summary>
    [ComVisible(true)]
    internal enum ETipoEvento
    {
        /// <summary>
        /// Numbering starts at 1, so a zero value matches no member.
        /// </summary>
        Informativo = 1,
        Advertencia,
        Error
    }
}
