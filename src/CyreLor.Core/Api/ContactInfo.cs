/*
 * Holds one contact's details and turns them into API arguments under a caller-chosen key prefix.
 * IsValid requires first name, last name, email and phone to be non-blank. ToArgs always emits
 * those four plus country, and adds each optional field only when it has text.
 */
namespace CyreLor.Core.Api;

/// <summary>Hồ sơ người liên hệ (admin_/tech_) gửi khi kích hoạt đơn.</summary>
public sealed class ContactInfo
{
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Organization { get; set; } = "";
    public string AddressLine1 { get; set; } = "";
    public string City { get; set; } = "";
    public string Region { get; set; } = "";
    public string PostalCode { get; set; } = "";
    public string Country { get; set; } = "VN";

    /// <summary>Đủ họ tên, email và điện thoại.</summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName)
                           && !string.IsNullOrWhiteSpace(Email) && !string.IsNullOrWhiteSpace(Phone);

    /// <summary>Tham số gửi lên API với tiền tố (admin_ hoặc tech_).</summary>
    public Dictionary<string, string> ToArgs(string prefix)
    {
        // The four required keys are written even if empty, and a blank Country falls back to
        // "VN". For example, prefix "admin_" yields keys such as "admin_firstname" and
        // "admin_country".
        var args = new Dictionary<string, string>
        {
            [prefix + "firstname"] = FirstName,
            [prefix + "lastname"] = LastName,
            [prefix + "email"] = Email,
            [prefix + "phone"] = Phone,
            [prefix + "country"] = string.IsNullOrWhiteSpace(Country) ? "VN" : Country,
        };
        // Blank optional fields are left out entirely rather than sent as empty values.
        if (!string.IsNullOrWhiteSpace(Organization)) args[prefix + "organization"] = Organization;
        if (!string.IsNullOrWhiteSpace(AddressLine1)) args[prefix + "addressline1"] = AddressLine1;
        if (!string.IsNullOrWhiteSpace(City)) args[prefix + "city"] = City;
        if (!string.IsNullOrWhiteSpace(Region)) args[prefix + "region"] = Region;
        if (!string.IsNullOrWhiteSpace(PostalCode)) args[prefix + "postalcode"] = PostalCode;
        return args;
    }
}
