/*
 * A single order line with its title, amount and total price.
 */
namespace Elvavex.Payments
{
    public interface IPayOrderItem
    {
        public string Title { get; set; }
        public decimal? Amount { get; set; }
        public decimal? PriceTotal { get; set; }
    }
}
