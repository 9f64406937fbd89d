/*
 * Plain data types for the SeldaDex API: an exception that carries an error code and an HTTP
 * status, plus account and product records whose string properties default to empty text, not
 * null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace CyreLor.Core.Api;

/// <summary>Lỗi từ API SeldaDex, kèm mã lỗi và mã trạng thái HTTP.</summary>
public sealed class SeldaDexApiException : Exception
{
    public string Code { get; }
    public int HttpStatus { get; }
    /// <summary>
    /// Code and status are optional, so a failure with no response body or HTTP reply gets an empty
    /// code and status 0.
    /// </summary>
    public SeldaDexApiException(string message, string code = "", int httpStatus = 0) : base(message) { Code = code; HttpStatus = httpStatus; }
}

public sealed class AccountInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public string Role { get; init; } = "";
    public long Balance { get; init; }
    public string GroupName { get; init; } = "";
    /// <summary>
    /// Starts as "VND" only when the creator leaves it unset.
    /// </summary>
    public string Currency { get; init; } = "VND";
    public List<int> Customers { get; init; } = [];
    public List<string> IpWhitelist { get; init; } = [];
    /// <summary>
    /// The account counts as an agent only when Role equals "daily", ignoring case; any other role,
    /// including an empty one, gives false.
    /// </summary>
    public bool IsAgent => string.Equals(Role, "daily", StringComparison.OrdinalIgnoreCase);
}

public sealed class ProductInfo
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Brand { get; init; } = "";
    public string Type { get; init; } = "";
    public string Validation { get; init; } = "";
}
