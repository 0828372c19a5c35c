using System.Collections.Generic;

namespace Selmelia.Utilities
{
    public static class MarketplacePresets
    {
        public static List<MarketplacePreset> GetAll() => new()
        {
            new MarketplacePreset
            {
                Name = "Amazon",
                Width = 2000,
                Height = 2000,
                MinFillPercent = 85,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = true,
                Format = "jpg",
                JpegQuality = 95
            },
            new MarketplacePreset
            {
                Name = "eBay",
                Width = 1600,
                Height = 1600,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 90
            },
            new MarketplacePreset
            {
                Name = "Etsy",
                Width = 2000,
                Height = 2000,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 95
            },
            new MarketplacePreset
            {
                Name = "Shopify",
                Width = 2048,
                Height = 2048,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "png"
            },
            new MarketplacePreset
            {
                Name = "WooCommerce",
                Width = 1200,
                Height = 1200,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 90
            },
            new MarketplacePreset
            {
                Name = "Instagram Shop",
                Width = 1080,
                Height = 1080,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 95
            },
            new MarketplacePreset
            {
                Name = "Facebook Marketplace",
                Width = 1200,
                Height = 1200,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 90
            }
        };
    }
}
