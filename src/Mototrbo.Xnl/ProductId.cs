namespace Mototrbo.Xnl
{
    /// <summary>
    /// Different Motorola platforms defined by 2 bytes which encode the platform adn display characteristics
    /// </summary>
    public enum ProductId
    {
        /// <summary>
        /// Original devices without the expanded portfolio.
        /// </summary>
        LegacyPortable              = (0x10 << 8) | 0x20,
        /// <summary>
        /// High byte 0x10 is shared and the low byte picks the product, so LegacyMobile is 0x1021 =
        /// 4129.
        /// </summary>
        LegacyMobile                = (0x10 << 8) | 0x21,

        /// <summary>
        /// Start of expansion for additional products/platforms.
        /// </summary>
        ExpandedPortfolioPortableDisplay    = (0x10 << 8) | 0x22,
        /// <summary>
        /// In the expanded range, even low bytes are display variants and odd ones non-display.
        /// </summary>
        ExpandedPortfolioPortableNonDisplay = (0x10 << 8) | 0x23,
        ExpandedPortfolioMobileDisplay      = (0x10 << 8) | 0x24,
        ExtendedPortfolioMobileNonDisplay   = (0x10 << 8) | 0x25
    }
}
