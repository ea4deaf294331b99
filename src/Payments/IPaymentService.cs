/*
 * A contract for a payment provider. It registers a new order, gives the order's payment URL,
 * checks its state, and reports whether it can serve that order.
 */
using System.Threading.Tasks;
using Elvavex.Common;

namespace Elvavex.Payments
{
    public interface IPaymentService : IKeyService<string>
    {
        public string ServiceKey { get; set; }
        public Task NewOrder(IPayOrder order, bool saveOrder);
        public Task<string> GetPayUrl(IPayOrder order);
        public Task CheckOrderState(IPayOrder order, bool saveOrder);
        public bool AllowedForOrder(IPayOrder order);
    }
}
