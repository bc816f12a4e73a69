namespace Valvatra.Pos.Agent.Capabilities.PaymentTerminal.PriroNor;

/// <summary>
/// Builds the Latin-American PriroNor POS frames per "Formatos de Envío" modelo GMD v2.9
/// (plano V171). Every frame is DataStart (4 digits) + the fixed 93-character
/// body, assembled to the byte (character count): MTIP at 1(2), TTIP at 3(2), COD_DIF at
/// 5(2), CUO at 7(2), MGR at 9(2), MONTO at 11(12), MONTO_INFORMATIVO at 23(12), BASE0 at
/// 35(12), IVA at 47(12), MID at 59(15), TID at 74(8), NRO_REFERENCIA at 82(6),
/// CODIGO_AUTORIZACION at 88(6).
/// </summary>
public sealed class PriroNorFrameBuilder(ISecurityComponent security)
{
	private static class SendLayout
	{
		public const int BodyLength = 93;
		public static readonly (int offset, int length) MessageType = (1, 2);
		public static readonly (int offset, int length) TransactionType = (3, 2);
		public static readonly (int offset, int length) DeferredCode = (5, 2);
		public static readonly (int offset, int length) Installments = (7, 2);
		public static readonly (int offset, int length) GraceMonths = (9, 2);
		public static readonly (int offset, int length) Total = (11, 12);
		public static readonly (int offset, int length) TaxableBase = (23, 12);
		public static readonly (int offset, int length) ZeroBase = (35, 12);
		public static readonly (int offset, int length) Tax = (47, 12);
		public static readonly (int offset, int length) Mid = (59, 15);
		public static readonly (int offset, int length) Tid = (74, 8);
		public static readonly (int offset, int length) ReferenceNumber = (82, 6);
		public static readonly (int offset, int length) AuthorizationCode = (88, 6);
	}

	/// <summary>Builds the transaction charge frame (MTIP PP, TTIP per term: 01 current, 02 deferred; COD_DIF/CUO for the deferred type).</summary>
	public string BuildCharge(ChargeRequest request, out string transactionType, out string deferredCode)
	{
		// Only a positive DeferredInstallments makes the charge deferred; null or zero gives a
		// current charge with TTIP 01 and COD_DIF 00.
		bool deferred = request is { DeferredInstallments: > 0 };
		transactionType = deferred ? "02" : "01";
		// For a deferred charge, COD_DIF is 02 with interest and 03 without.
		deferredCode = deferred
			? (request.HasInterest ? "02" : "03")
			: "00";
		string body = new PositionalFrame(SendLayout.BodyLength)
			.Set(SendLayout.MessageType.offset, SendLayout.MessageType.length, "PP")
			.Set(SendLayout.TransactionType.offset, SendLayout.TransactionType.length, transactionType)
			.Set(SendLayout.DeferredCode.offset, SendLayout.DeferredCode.length, deferredCode)
			.Set(SendLayout.Installments.offset, SendLayout.Installments.length, (request.DeferredInstallments ?? 0).ToString("D2"))
			.Set(SendLayout.GraceMonths.offset, SendLayout.GraceMonths.length, "00")
			.Set(SendLayout.Total.offset, SendLayout.Total.length, PriroNorProtocol.EncodeAmount(request.Total))
			.Set(SendLayout.TaxableBase.offset, SendLayout.TaxableBase.length, PriroNorProtocol.EncodeAmount(request.TaxableBase))
			.Set(SendLayout.ZeroBase.offset, SendLayout.ZeroBase.length, PriroNorProtocol.EncodeAmount(request.ZeroBase))
			.Set(SendLayout.Tax.offset, SendLayout.Tax.length, PriroNorProtocol.EncodeAmount(request.Tax))
			.Set(SendLayout.Mid.offset, SendLayout.Mid.length, request.Mid)
			.Set(SendLayout.Tid.offset, SendLayout.Tid.length, request.Tid)
			.ToString();
		return Assemble(body);
	}

	/// <summary>Builds the void frame (fixed TTIP 03).</summary>
	public string BuildVoid(VoidRequest request)
	{
		string body = new PositionalFrame(SendLayout.BodyLength)
			.Set(SendLayout.MessageType.offset, SendLayout.MessageType.length, "PP")
			.Set(SendLayout.TransactionType.offset, SendLayout.TransactionType.length, "03")
			.Set(SendLayout.Mid.offset, SendLayout.Mid.length, request.Mid)
			.Set(SendLayout.Tid.offset, SendLayout.Tid.length, request.Tid)
			.Set(SendLayout.ReferenceNumber.offset, SendLayout.ReferenceNumber.length, request.ReferenceNumber)
			.Set(SendLayout.AuthorizationCode.offset, SendLayout.AuthorizationCode.length, request.AuthorizationCode)
			.ToString();
		return Assemble(body);
	}

	/// <summary>Builds the reverse frame (fixed TTIP 04; no authorization code).</summary>
	public string BuildReverse(ReverseRequest request)
	{
		string body = new PositionalFrame(SendLayout.BodyLength)
			.Set(SendLayout.MessageType.offset, SendLayout.MessageType.length, "PP")
			.Set(SendLayout.TransactionType.offset, SendLayout.TransactionType.length, "04")
			.Set(SendLayout.Mid.offset, SendLayout.Mid.length, request.Mid)
			.Set(SendLayout.Tid.offset, SendLayout.Tid.length, request.Tid)
			.Set(SendLayout.ReferenceNumber.offset, SendLayout.ReferenceNumber.length, request.ReferenceNumber)
			.ToString();
		return Assemble(body);
	}

	/// <summary>Builds the Batch Control frame (MTIP PC, TTIP 00; the lote goes in NRO_REFERENCIA).</summary>
	public string BuildBatchControl(BatchControlRequest request)
	{
		string body = new PositionalFrame(SendLayout.BodyLength)
			.Set(SendLayout.MessageType.offset, SendLayout.MessageType.length, "PC")
			.Set(SendLayout.TransactionType.offset, SendLayout.TransactionType.length, "00")
			.Set(SendLayout.Mid.offset, SendLayout.Mid.length, request.Mid)
			.Set(SendLayout.Tid.offset, SendLayout.Tid.length, request.Tid)
			.Set(SendLayout.ReferenceNumber.offset, SendLayout.ReferenceNumber.length, NormalizeLote(request.Lote, SendLayout.ReferenceNumber.length))
			.ToString();
		return Assemble(body);
	}

	// Un lote numérico corto se completa a la izquierda con ceros para que quepa
	// en NRO_REFERENCIA (6). Un lote alfanumérico se pasa tal cual.
	private static string? NormalizeLote(string? lote, int length)
	{
		string? trimmed = lote?.Trim();
		// A numeric lote is padded, e.g. "45" becomes "000045". Null, blank or non-numeric input
		// passes through untrimmed.
		return !string.IsNullOrEmpty(trimmed) && trimmed.All(char.IsDigit) ? trimmed.PadLeft(length, '0') : lote;
	}

	// La lectura de la tarjeta usa MTIP LT y TTIP 00; MID/TID quedan en blanco salvo que
	// se indiquen.
	public string BuildReadCard(string? mid = null, string? tid = null)
	{
		string body = new PositionalFrame(SendLayout.BodyLength)
			.Set(SendLayout.MessageType.offset, SendLayout.MessageType.length, "LT")
			.Set(SendLayout.TransactionType.offset, SendLayout.TransactionType.length, "00")
			.Set(SendLayout.Mid.offset, SendLayout.Mid.length, mid)
			.Set(SendLayout.Tid.offset, SendLayout.Tid.length, tid)
			.ToString();
		return Assemble(body);
	}

	/// <summary>
	/// The MAC is computed over the body alone, and the header length counts body plus MAC, e.g. 93
	/// plus the MAC length. The order header, body, MAC is fixed.
	/// </summary>
	private string Assemble(string body)
	{
		string mac = security.Generate(body);
		string header = PriroNorProtocol.BuildHeader(body.Length + mac.Length);
		return header + body + mac;
	}
}
