/*
 * A contract for moving an order to a named state, with optional mail sending and a pre-save
 * callback.
 */
using System.Threading.Tasks;
using System;

namespace Elvavex.Payments
{
    public interface IPayOrderService
    {
        public Task ChangePayOrderStateAsync(IPayOrder order, string orderState, bool sendMails = true, Func<IPayOrder, Task<bool>> onBeforeSave = null);
    }
}
