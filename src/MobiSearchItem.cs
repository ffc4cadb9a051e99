/*
 * Immutable record joining a product's price data with one store's details, coordinates and a
 * distance.
 */
namespace Ixroto.Mobi.Android;

public sealed record MobiSearchItem(
    Guid ProductId,
    string Name,
    string? Unit,
    decimal Price,
    string Currency,
    Guid StoreId,
    string StoreName,
    string StoreAddress,
    string StorePhone,
    double StoreLatitude,
    double StoreLongitude,
    double DistanceKm);
