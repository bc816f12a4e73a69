using System;

namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Parsea la trama que devuelve la PriroNor (cuerpo de <see cref="PriroNorResponseLayout.BodyLength"/>
/// caracteres, precedido del header y seguido del bloque de seguridad de 32 caracteres, que se ignoran).
/// La posición de cada campo es el contrato del spec §3.4: el orden del envío no responde.
/// </summary>
/// <remarks>
/// El mock de este repo no arma el bloque de seguridad (la trama que devuelve solo trae header +
/// cuerpo); el real sí agrega 32 caracteres de seguridad al final, que esta clase descarta antes
/// de leer el cuerpo.
/// </remarks>
public sealed class PriroNorFrameParser
{
    /// <summary>
    /// <paramref name="receivedFrame"/> es la trama completa recibida (header, cuerpo y, si viene,
    /// el bloque de seguridad). Los campos no numéricos (<c>Publicity</c>, <c>Secuencial</c>,&#160;…) se devuelven
    /// trimmeados; si llegan en blanco, como <c>null</c>.
    /// </summary>
    public PriroNorParsedResponse Parse(string receivedFrame)
    {
        // Field offsets are relative to the body, so the header must be removed first. Leaving it
        // in would shift every field by 4 characters.
        string body = StripEnvelope(receivedFrame);
        var frame = PositionalFrame.Wrap(body);

        // This is read once because Bin is derived from it. Get already trims, so a blank PAN
        // becomes null here.
        string? maskedPan = NullIfEmpty(frame.Get(PriroNorResponseLayout.MaskedPan.Offset, PriroNorResponseLayout.MaskedPan.Length));
        // The BIN is the first 6 characters of the trimmed masked PAN: "123456******7890" gives
        // "123456". A PAN shorter than 6, as from a cut-short body, gives null.
        string? bin = maskedPan is not null && maskedPan.Length >= 6 ? maskedPan[..6] : null;

        // The two codes skip NullIfEmpty, so blank codes stay "". That never equals SuccessCode,
        // so IsApproved is false. Blank or non-numeric amounts decode to 0, so a zero Total does
        // not prove a zero charge.
        return new PriroNorParsedResponse(
            MessageCode: frame.Get(PriroNorResponseLayout.MessageCode.Offset, PriroNorResponseLayout.MessageCode.Length),
            AuthorizerCode: frame.Get(PriroNorResponseLayout.AuthorizerCode.Offset, PriroNorResponseLayout.AuthorizerCode.Length),
            Lote: NullIfEmpty(frame.Get(PriroNorResponseLayout.Lote.Offset, PriroNorResponseLayout.Lote.Length)),
            Secuencial: NullIfEmpty(frame.Get(PriroNorResponseLayout.Secuencial.Offset, PriroNorResponseLayout.Secuencial.Length)),
            Authorization: NullIfEmpty(frame.Get(PriroNorResponseLayout.Authorization.Offset, PriroNorResponseLayout.Authorization.Length)),
            Mid: NullIfEmpty(frame.Get(PriroNorResponseLayout.Mid.Offset, PriroNorResponseLayout.Mid.Length)),
            Tid: NullIfEmpty(frame.Get(PriroNorResponseLayout.Tid.Offset, PriroNorResponseLayout.Tid.Length)),
            Total: PriroNorProtocol.DecodeAmount(frame.Get(PriroNorResponseLayout.Total.Offset, PriroNorResponseLayout.Total.Length)),
            InterestAmount: PriroNorProtocol.DecodeAmount(frame.Get(PriroNorResponseLayout.Interest.Offset, PriroNorResponseLayout.Interest.Length)),
            Publicity: NullIfEmpty(frame.Get(PriroNorResponseLayout.Publicity.Offset, PriroNorResponseLayout.Publicity.Length)),
            PublicityCode: NullIfEmpty(frame.Get(PriroNorResponseLayout.PublicityCode.Offset, PriroNorResponseLayout.PublicityCode.Length)),
            Brand: NullIfEmpty(frame.Get(PriroNorResponseLayout.Brand.Offset, PriroNorResponseLayout.Brand.Length)),
            Acquirer: NullIfEmpty(frame.Get(PriroNorResponseLayout.Acquirer.Offset, PriroNorResponseLayout.Acquirer.Length)),
            CardHolder: NullIfEmpty(frame.Get(PriroNorResponseLayout.CardHolder.Offset, PriroNorResponseLayout.CardHolder.Length)),
            ReadMode: NullIfEmpty(frame.Get(PriroNorResponseLayout.ReadMode.Offset, PriroNorResponseLayout.ReadMode.Length)),
            MaskedPan: maskedPan,
            Bin: bin,
            Expiry: NullIfEmpty(frame.Get(PriroNorResponseLayout.Expiry.Offset, PriroNorResponseLayout.Expiry.Length)),
            EmvAid: NullIfEmpty(frame.Get(PriroNorResponseLayout.Aid.Offset, PriroNorResponseLayout.Aid.Length)),
            EmvArqc: NullIfEmpty(frame.Get(PriroNorResponseLayout.Arqc.Offset, PriroNorResponseLayout.Arqc.Length)),
            EmvTvr: NullIfEmpty(frame.Get(PriroNorResponseLayout.Tvr.Offset, PriroNorResponseLayout.Tvr.Length)),
            EmvTsi: NullIfEmpty(frame.Get(PriroNorResponseLayout.Tsi.Offset, PriroNorResponseLayout.Tsi.Length)),
            EmvCryptogram: NullIfEmpty(frame.Get(PriroNorResponseLayout.Cryptogram.Offset, PriroNorResponseLayout.Cryptogram.Length)),
            CurrentNetwork: ParseNetwork(frame.Get(PriroNorResponseLayout.CurrentNetwork.Offset, PriroNorResponseLayout.CurrentNetwork.Length)),
            DeferredNetwork: ParseNetwork(frame.Get(PriroNorResponseLayout.DeferredNetwork.Offset, PriroNorResponseLayout.DeferredNetwork.Length)));
    }

    /// <summary>
    /// Quita header (4) y el bloque de seguridad (32) si están. En el mock la trama que llega es
    /// solo header + cuerpo (sin seguridad); en el real llega con los 32 al final. Esta clase recibe la
    /// trama completa para que el contrato no dependa del caller.
    /// </summary>
    private static string StripEnvelope(string frame)
    {
        // A frame no longer than header plus body is taken to have no security block, and only the
        // header is dropped. A frame of 4 or fewer yields an empty body whose fields all read
        // blank. Longer frames always lose their last 32 characters: 368 characters gives
        // Substring(4, 332).
        if (frame.Length <= PriroNorProtocol.HeaderLength + PriroNorResponseLayout.BodyLength)
            return frame.Length <= PriroNorProtocol.HeaderLength ? string.Empty : frame.Substring(PriroNorProtocol.HeaderLength);

        string body = frame;
        // Con security presente: header (4) + cuerpo + 32.
        return body.Substring(PriroNorProtocol.HeaderLength, body.Length - PriroNorProtocol.SecurityLength - PriroNorProtocol.HeaderLength);
    }

    private static string? NullIfEmpty(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Blank or non-numeric network codes give null, not 0, so a missing network is told apart from
    /// network 0.
    /// </summary>
    private static int? ParseNetwork(string value)
        => int.TryParse(value.Trim(), out int parsed) ? parsed : null;
}
