// Stand-in for the maker's product catalogue (MelsaRa.Shared.Lib.Products.Catalog: ProductCatalog, ProductCardCatalog, ProductEntry).
namespace MelsaRa.Shared.Lib.Products.Catalog;

/// <summary>
/// One product of the catalogue; Id is the name the code knows it by.
/// </summary>
public sealed class ProductEntry
{
    public ProductEntry(string id)
    {
        Id = id;
    }

    public string Id { get; }
}

public static class ProductCatalog
{
    public static ProductEntry ShutUp10 { get; } = new(nameof(ShutUp10));
    public static ProductEntry AppBuster { get; } = new(nameof(AppBuster));
    public static ProductEntry DiskImage { get; } = new(nameof(DiskImage));
    public static ProductEntry Defrag { get; } = new(nameof(Defrag));
    public static ProductEntry SafeErase { get; } = new(nameof(SafeErase));
    public static ProductEntry DiskRecovery { get; } = new(nameof(DiskRecovery));
    public static ProductEntry Syspectr { get; } = new(nameof(Syspectr));
}

public static class ProductCardCatalog
{
    /// <summary>
    /// The cards to show, in the order given.
    /// </summary>
    public static IReadOnlyList<ProductEntry> Cards(params ProductEntry[] entries) => entries.ToList();
}
