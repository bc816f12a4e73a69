// Ejemplo de GardeLix: un cobro de 100.00 + IVA 12.00 con la ventana de pago visible (MostrarPopUp = true),
// contra el PinPad en 127.0.0.1 (el stand-in de stubs/PinPad). Necesita GardeLix.dll.config con el material
// de seguridad junto a GardeLix.dll (stubs/PinPad/make-test-material.sh) y una pantalla (Xvfb).
// uso: mono GardeLix.Example.exe <puerto> [segundos que la ventana queda abierta]
using System.Windows.Forms;
using GardeLix;

var pos = new POS(true, ETipoConexion.TCP);
pos.ConfigurarInterfazComunicacion("127.0.0.1", int.Parse(args[0]), 10000);
var recepcion = pos.ProcesarPago(100m, 0m, 12m, 0m, 0m, 0m, 0m, 0m, ETipoCredito.Corriente, 0, true, ETipoBilletera.Ninguna);
Console.WriteLine($"{recepcion.CodigoResultado} {recepcion.TextoResultado}: aprobación {recepcion.NumeroAprobacion}, referencia {recepcion.Referencia}, lote {recepcion.Lote}, total {recepcion.MontoTotal}");
Console.WriteLine(pos.Status);

// La ventana no es modal: se la deja pintar unos segundos antes de salir.
var hasta = DateTime.Now.AddSeconds(args.Length > 1 ? int.Parse(args[1]) : 5);
while (DateTime.Now < hasta)
{
    Application.DoEvents();
    Thread.Sleep(50);
}
