using System;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Armador <i>posicional</i> de tramas de mensaje PriroNor: un buffer de longitud fija de la
/// trama, con espacios, donde <c>Set</c> escribe un campo en su offset (1-based, ancho fijo).
/// <c>Set</c> retorna <c>this</c> para encadenar y <c>ToString</c>
/// produce el cuerpo (place-holder de contenido del mensaje, spec §3.3; el header y el bloque de
/// seguridad los arma la capa de envío).
///
/// Se usa tanto para el cuerpo de la trama request como para leer la respuesta
/// (<see cref="PriroNorResponseLayout.BodyLength"/> caracteres).
/// </summary>
public sealed class PositionalFrame
{
    private readonly char[] _buffer;

    public PositionalFrame(int length)
    {
        // The buffer starts as all spaces, so unset fields serialize as blanks, which Get reads
        // back as empty.
        _buffer = new string(' ', length).ToCharArray();
    }

    /// <summary>
    /// Envuelve un cuerpo de trama ya conocido (las respuestas, leídas de campo posicional fijo).
    /// </summary>
    private PositionalFrame(char[] buffer)
    {
        // This keeps the array it is given. Wrap passes a fresh copy from ToCharArray, so Set on a
        // wrapped frame never changes the source string.
        _buffer = buffer;
    }

    /// <summary>Envuelve el cuerpo de una trama recibida, para leerla por campos posicionales.</summary>
    public static PositionalFrame Wrap(string body) => new PositionalFrame(body.ToCharArray());

    /// <summary>Longitud total del cuerpo.</summary>
    public int Length => _buffer.Length;

    /// <summary>
    /// Escribe <paramref name="value"/> en el campo de ancho fijo <paramref name="length"/> cuya
    /// posición (1-based) es <paramref name="offset"/>. El valor se trunca a <paramref name="length"/>
    /// y, si queda corto, se completa con espacios.
    /// </summary>
    public PositionalFrame Set(int offset, int length, string value)
    {
        int startIndex = offset - 1;
        // Unlike Get, Set throws when the field does not fit, so a bad layout fails while
        // building. Offsets are 1-based: (5, 6) writes indices 4 to 9.
        if (startIndex < 0 || startIndex + length > _buffer.Length)
            throw new ArgumentOutOfRangeException(
                nameof(offset),
                $"Campo fuera de la trama (offset {offset}, len {length}, trama {_buffer.Length}).");

        // A null value writes an all-space field. Longer values are cut to length without error.
        string padded = (value ?? string.Empty);
        for (int i = 0; i < length; i++)
            _buffer[startIndex + i] = i < padded.Length ? padded[i] : ' ';
        return this;
    }

    public override string ToString() => new string(_buffer);

    /// <summary>
    /// Lee el campo de ancho fijo <paramref name="length"/> en la posición (1-based)
    /// <paramref name="offset"/> y lo devuelve <b>trimmeado</b> (se le sacan los espacios de
    /// padding). Tolera un <paramref name="length"/> que se sale del cuerpo: los campos de las
    /// respuestas que llegan en blanco (vacíos) se devuelven como cadena vacía, no provocan error.
    /// </summary>
    public string Get(int offset, int length)
    {
        int startIndex = offset - 1;
        if (startIndex < 0 || startIndex >= _buffer.Length)
            return string.Empty;

        // A field running past the end returns only the characters available: on a 329-character
        // body, Get(329, 2) returns 1 character. Because results are trimmed, a blank field and a
        // missing one both come back empty.
        int available = Math.Min(startIndex + length, _buffer.Length) - startIndex;
        return new string(_buffer, startIndex, available).Trim();
    }
}
