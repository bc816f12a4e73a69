using System.IO;
using System.Text;

namespace Valvatra.Pos.Agent.PriroNorBridge.Operations;

// stderr es el diario del bridge. Lo que se escriba acá va enmascarado en la frontera de
// escritura, no por disciplina de cada mensaje: así queda cubierto también lo que otros
// escriban por la consola.
internal sealed class MaskingLineWriter : TextWriter
{
    private readonly TextWriter _inner;
    private readonly object _gate = new();
    private readonly StringBuilder _line = new();

    public MaskingLineWriter(TextWriter inner) => _inner = inner;

    public override Encoding Encoding => _inner.Encoding;

    public override void Write(char value)
    {
        lock (_gate)
        {
            // Bajo el cerrojo: una línea no se mezcla con la de otro hilo.
            if (value == '\n')
            {
                // Masking works per complete line, so a PAN split across several Write calls is
                // still caught once its line ends.
                EmitLine();
                return;
            }

            // Carriage returns are dropped; the inner writer supplies its own line ending.
            if (value != '\r')
                _line.Append(value);
        }
    }

    public override void Write(string? value)
    {
        if (value == null)
            return;

        lock (_gate)
        {
            // Holding the lock across the whole string keeps one Write call's text contiguous; the
            // lock is reentrant for the inner Write(char).
            foreach (var character in value)
                Write(character);
        }
    }

    public override void Flush()
    {
        lock (_gate)
        {
            // A partial line without a newline is still masked and written on flush, not held
            // back.
            if (_line.Length > 0)
                EmitLine();
            _inner.Flush();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Flush();
        base.Dispose(disposing);
    }

    // Bajo el cerrojo: el diario no pierde renglones ni se intercala.
    private void EmitLine()
    {
        _inner.WriteLine(CardMasking.MaskFrame(_line.ToString()));
        _line.Clear();
    }
}
