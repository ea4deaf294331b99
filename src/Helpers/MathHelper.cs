/*
 * VAT arithmetic on decimals with the rate as a fraction, so 0.21 means 21 percent; nullable
 * overloads treat null as 0.
 */
namespace Elvavex.Helpers;
public static class MathHelper
{
    public static decimal WithVat(this decimal? price, decimal vatRate)
        => price.GetValueOrDefault().WithVat(vatRate);
    public static decimal WithVat(this decimal price, decimal vatRate)
        => price * (1M + vatRate);
    public static decimal WithoutVat(this decimal? priceWithVat, decimal vatRate)
        => priceWithVat.GetValueOrDefault().WithoutVat(vatRate);
    /// <summary>
    /// For 121 at rate 0.21 this gives 100; a rate of -1 divides by zero and throws
    /// DivideByZeroException.
    /// </summary>
    public static decimal WithoutVat(this decimal priceWithVat, decimal vatRate)
        => priceWithVat / (1M + vatRate);

    public static decimal VatFromPriceWithVat(this decimal? priceWithVat, decimal vatRate)
        => priceWithVat.GetValueOrDefault().VatFromPriceWithVat(vatRate);
    /// <summary>
    /// The VAT share of a gross price: 121 at 0.21 gives 121 - 100 = 21.
    /// </summary>
    public static decimal VatFromPriceWithVat(this decimal priceWithVat, decimal vatRate)
        => priceWithVat - WithoutVat(priceWithVat, vatRate);
    public static decimal VatFromPriceWithoutVat(this decimal? price, decimal vatRate)
        => price.GetValueOrDefault().VatFromPriceWithoutVat(vatRate);
    public static decimal VatFromPriceWithoutVat(this decimal price, decimal vatRate)
        => price.WithVat(vatRate) - price;
}
