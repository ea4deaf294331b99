/*
 * Order payment states, spaced by ten, with Unknown as the zero default.
 */
namespace Elvavex.Payments
{
    public enum PayState
    {
        Unknown = 0,
        Unpayed = 10,
        Payed = 20,
        Canceled = 30,
        Delayed = 40,
    }
}
