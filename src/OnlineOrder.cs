/*
 * Immutable records describing an order placed with one store and the product lines it contains.
 */
namespace Ixroto.Mobi.Android;

public sealed record OnlineOrderLine(Guid ProductId, string ProductName, decimal Quantity, decimal UnitPrice);

/// <summary>
/// Total is held as passed, not derived from Lines.
/// </summary>
public sealed record OnlineOrder(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string StorePhone,
    string Status,
    string ContactName,
    string Phone,
    string Address,
    string? Comment,
    string? DeclineReason,
    decimal Total,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    IReadOnlyList<OnlineOrderLine> Lines);
