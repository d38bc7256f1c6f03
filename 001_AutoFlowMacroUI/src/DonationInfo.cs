namespace AutoFlowMacro.UI;

/// <summary>
/// Donation (Ko-fi / Bitcoin) details, for display only.
///
/// No exchange or wallet API is called (a security and funds risk): donating is a plain external
/// link, a QR image and the details shown.
/// </summary>
public static class DonationInfo
{
    public const string AppName = "AutoFlowMacro";
    public const string Tagline = "스마트 매크로 & 레코더 — 무료 / Free";

    public const string KofiUrl = "https://ko-fi.com/example-supporter";
    public const string BitcoinAddress = "YOUR_BITCOIN_ADDRESS";

    /// <summary>
    /// Builds a BIP21 payment URI from the address, e.g. "bitcoin:" followed by the address, with
    /// no amount or label parameters.
    /// </summary>
    public static string BitcoinUri => $"bitcoin:{BitcoinAddress}";
}
