/*
 * Plain data holders for parts of a VietQR payload: provider, additional data, consumer account
 * and merchant, with no logic of their own.
 */
namespace TaoQRChuyenTien.VietQR;

public class Provider
{
    /// <summary>
    /// These non-nullable strings start as null through null! until a caller sets them.
    /// </summary>
    public string FieldId { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string Guid { get; set; } = null!;

    public string? Service { get; set; }

    public string? Data { get; set; }
}

public class AdditionalData
{
    public string? BillNumber { get; set; }

    public string? MobileNumber { get; set; }

    public string? Store { get; set; }

    public string? LoyaltyNumber { get; set; }

    public string? Reference { get; set; }

    public string? CustomerLabel { get; set; }

    public string? Terminal { get; set; }

    public string? Purpose { get; set; }

    public string? DataRequest { get; set; }
}

public class Consumer
{
    public string BankBin { get; set; } = null!;

    public string BankNumber { get; set; } = null!;
}

public class Merchant
{
    public string Id { get; set; } = null!;

    public string Name { get; set; } = null!;
}
