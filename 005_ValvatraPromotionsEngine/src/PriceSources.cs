/*
 * Names of the three price origins, in IPriceSource's precedence order.
 */
namespace Valvatra.Promotions.Engine;

public static class PriceSources
{
    public const string CustomerOverride = "CUSTOMER_OVERRIDE";
    public const string PriceList = "PRICE_LIST";
    public const string ProductSalePrice = "PRODUCT_SALE_PRICE";
}
