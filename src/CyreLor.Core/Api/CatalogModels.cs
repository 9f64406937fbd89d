/*
 * Holds the catalog and order data for buying SSL certificates: product offers with prices per
 * number of years, organization details for OV/EV orders, and a purchase request that ties them
 * together. PurchaseRequest refers to a ProductOffer and an OrganizationInfo. OrganizationInfo
 * turns its fields into org_* argument pairs through ToArgs. IsValid and Missing check the same
 * four required fields. PurchaseRequest.SanPaidCount reads Product.SanIncluded, so Product has to
 * be set before that property is read.
 */
namespace CyreLor.Core.Api;

/// <summary>Một giá theo số năm của một sản phẩm (lấy từ getProducts).</summary>
public sealed class PeriodPrice
{
    public int Period { get; init; }          // số năm (1, 2, 3...)
    public int Months { get; init; }
    public long Price { get; init; }           // VND
    public string Formatted { get; init; } = ""; // "28.590.000đ"
    public override string ToString() => $"{Period} năm — {Formatted}";
}

/// <summary>Một sản phẩm SSL đang bán, kèm bảng giá theo số năm.</summary>
public sealed class ProductOffer
{
    public int Id { get; init; }
    public string Code { get; init; } = "";
    public string Name { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Type { get; init; } = "";        // "wc" | "md" | "wcmd"...
    public string Validation { get; init; } = "";  // "ov" | "ev"...
    public string IssueTime { get; init; } = "";
    public string Warranty { get; init; } = "";
    public bool Reissue { get; init; }
    public int SanIncluded { get; init; }
    public int SanMax { get; init; }
    public long SanPrice { get; init; }
    public long SubSanPrice { get; init; }
    /// <summary>
    /// Starts as an empty list, so a product built without prices has no periods but still has a
    /// list to read.
    /// </summary>
    public List<PeriodPrice> Periods { get; init; } = new();

    /// <summary>
    /// This match ignores case. IsMultiDomain and NeedsOrganization match exact lowercase strings.
    /// </summary>
    public bool IsWildcard => Type.Equals("wc", StringComparison.OrdinalIgnoreCase)
                              || Type.Equals("wcmd", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for the "md" and "wcmd" types, and also for any type whose SanMax is above zero. A
    /// single-domain type with SanMax 5 counts as multi-domain.
    /// </summary>
    public bool IsMultiDomain => Type is "md" or "wcmd" || SanMax > 0;

    /// <summary>OV/EV cần thông tin doanh nghiệp.</summary>
    public bool NeedsOrganization => Validation is "ov" or "ev";

    /// <summary>
    /// Example: Name "A", Brand "B" and Validation "ev" give "A (B) · EV".
    /// </summary>
    public string Label => $"{Name} ({Brand}) · {Validation.ToUpperInvariant()}";

    public override string ToString() => Label;
}

/// <summary>Thông tin doanh nghiệp gửi kèm đơn OV/EV.</summary>
public sealed class OrganizationInfo
{
    public string Name { get; set; } = "";
    public string Division { get; set; } = "IT";
    public string TaxCode { get; set; } = "";
    public string Duns { get; set; } = "";
    public string AddressLine1 { get; set; } = "";
    public string City { get; set; } = "";
    public string Region { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Country { get; set; } = "VN";
    public string Phone { get; set; } = "";
    public string Fax { get; set; } = "";

    /// <summary>
    /// Only the name, first address line, city and phone are required. These are the same four
    /// fields that Missing checks, so IsValid is true exactly when Missing is empty.
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Name)
                           && !string.IsNullOrWhiteSpace(AddressLine1)
                           && !string.IsNullOrWhiteSpace(City)
                           && !string.IsNullOrWhiteSpace(Phone);

    /// <summary>Các trường bắt buộc còn thiếu (để báo cho người dùng).</summary>
    public List<string> Missing
    {
        get
        {
            // Entries are added in the order of the checks, so the message always lists the name
            // first and the phone last.
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(Name)) missing.Add("tên doanh nghiệp");
            if (string.IsNullOrWhiteSpace(AddressLine1)) missing.Add("địa chỉ");
            if (string.IsNullOrWhiteSpace(City)) missing.Add("tỉnh/thành phố");
            if (string.IsNullOrWhiteSpace(Phone)) missing.Add("điện thoại doanh nghiệp");
            return missing;
        }
    }

    /// <summary>Tham số org_* gửi lên API.</summary>
    public Dictionary<string, string> ToArgs()
    {
        // Blank Division and Country fall back to "IT" and "VN" even when they were set to
        // whitespace later. The other keys here are always sent, and empty values pass through
        // unchanged.
        var args = new Dictionary<string, string>
        {
            ["org_name"] = Name,
            ["org_division"] = string.IsNullOrWhiteSpace(Division) ? "IT" : Division,
            ["org_addressline1"] = AddressLine1,
            ["org_city"] = City,
            ["org_country"] = string.IsNullOrWhiteSpace(Country) ? "VN" : Country,
            ["org_phone"] = Phone,
            ["org_postalcode"] = PostalCode
        };
        // Optional fields are added only when they are non-blank, so the key is left out rather
        // than sent empty.
        if (!string.IsNullOrWhiteSpace(Region)) args["org_region"] = Region;
        if (!string.IsNullOrWhiteSpace(TaxCode)) args["org_tax"] = TaxCode;
        if (!string.IsNullOrWhiteSpace(Duns)) args["org_duns"] = Duns;
        if (!string.IsNullOrWhiteSpace(Fax)) args["org_fax"] = Fax;
        return args;
    }
}

/// <summary>Yêu cầu mua một cert.</summary>
public sealed class PurchaseRequest
{
    /// <summary>
    /// Has no default value. SanPaidCount dereferences it to get SanIncluded. Example: with
    /// SanIncluded 0 (treated as 1) and 2 SANs, 3 names minus 1 gives 2 paid. With SanIncluded 4
    /// and 2 SANs, the result is clamped to 0.
    /// </summary>
    public ProductOffer Product { get; set; }
    public int PeriodYears { get; set; } = 1;
    public string Domain { get; set; } = "";
    public List<string> San { get; set; } = new();
    public int SubSanCount { get; set; }
    public int Customer { get; set; }
    public string PaymentMethod { get; set; } = "sodu";
    public string DcvMethod { get; set; } = "http";
    public string ApproverEmail { get; set; } = "";
    public ContactInfo Admin { get; set; } = new();
    public ContactInfo Tech { get; set; } = new();
    public string OrganizationName { get; set; } = "";
    public OrganizationInfo Organization { get; set; } = new();
    public string Csr { get; set; } = "";
    public string RootCa { get; set; } = "";
    public bool PayFromBalance { get; set; } = true;
    public bool ActivateNow { get; set; } = true;

    /// <summary>Số SAN phải trả thêm (tên miền chính + SAN, trừ phần gói đã có sẵn).</summary>
    public long SanPaidCount => Math.Max(0, San.Count + 1 - Math.Max(1, Product.SanIncluded));
}
