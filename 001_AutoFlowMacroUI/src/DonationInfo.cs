namespace AutoFlowMacro.UI;

/// <summary>
/// 후원(Ko-fi / Bitcoin) 관련 메타 — 정보 표시 용도.
///
/// ⚠️ 거래소/지갑 API 연결 코드는 작성하지 말 것 (보안/자산 리스크).
/// 후원은 단순 외부 링크(open_url) + QR 이미지 + 정보 표시만 한다.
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
