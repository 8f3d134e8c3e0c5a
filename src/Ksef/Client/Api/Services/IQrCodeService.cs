namespace KSeF.Client.Api.Services
{
    /// <summary>
    /// Serwis wyliczający kody QR do weryfikacji online.
    /// </summary>
    public interface IQrCodeService
    {
        /// <summary>
        /// Wyliczenie kodu QR jako obrazu PNG z tekstu payloadUrl (np. wynik BuildInvoiceVerificationUrl).
        /// </summary>
        /// <param name="payloadUrl">Adres URL do zakodowania (pełny URL weryfikacji lub tekst).</param>
        /// <param name="pixelsPerModule">Szerokość/wysokość pojedynczego modułu QR w pikselach (1-40).</param>
        /// <param name="qrCodeResolutionInPx">Docelowy rozmiar kodu QR w pikselach (px).</param>
        /// <returns>Bajty obrazu PNG.</returns>
        byte[] GenerateQrCode(string payloadUrl, int pixelsPerModule = 20, int qrCodeResolutionInPx = 300);

        /// <summary>
        /// Dodaje podpis (np. opis kodu QR offline) pod kodem QR.
        /// </summary>
        /// <param name="qrCodePng">Obraz PNG kodu QR.</param>
        /// <param name="label">Podpis do wyświetlenia (np. invoiceNumber i kod KSeF).</param>
        /// <param name="fontSizePx">Rozmiar czcionki podpisu w pikselach.</param>
        /// <returns>Obraz PNG z kodem QR i podpisem.</returns>
        byte[] AddLabelToQrCode(byte[] qrCodePng, string label, int fontSizePx = 14);
    }

    /// <summary>
    /// Typ wartości identyfikatora kontekstu (contextIdentifierType).
    /// </summary>
    public enum ContextIdentifierType
    {
        /// <summary>
        /// NIP.
        /// </summary>
        Nip = 0,

        /// <summary>
        /// InternalId.
        /// </summary>
        InternalId = 1,

        /// <summary>
        /// NipVatUe.
        /// </summary>
        NipVatUe = 2,
    }

    /// <summary>
    /// Tryb wykonywania wstępnego rozgrzania połączeń przed pierwszym żądaniem.
    /// </summary>
    public enum WarmupMode
    {
        /// <summary>
        /// Brak wstępnego rozgrzewania.
        /// </summary>
        Disabled = 0,

        /// <summary>
        /// Wstępne rozgrzewanie nie blokuje (wykonywane w tle).
        /// </summary>
        NonBlocking = 1,

        /// <summary>
        /// Wstępne rozgrzewanie blokuje do momentu ukończenia.
        /// </summary>
        Blocking = 2
    }
}
