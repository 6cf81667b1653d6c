/*
 * Describes one entry of the VietQR bank directory as plain settable properties, with empty
 * non-null defaults for the text identifiers and an enum telling whether transfers are supported.
 */
using System.Text.Json.Serialization;

namespace TaoQRChuyenTien.VietQR;

public class Bank
{
    public string Key { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public string Bin { get; set; } = "";
    public VietQRStatus VietQRStatus { get; set; }
    public int LookupSupported { get; set; }
    public string SwiftCode { get; set; }
    public string Keywords { get; set; }
    public bool Deprecated { get; set; }
}

/// <summary>Giá trị transferSupport của danh bạ ngân hàng VietQR.</summary>
public enum VietQRStatus
{
    NotSupported = 0,
    TransferSupported = 1
}
