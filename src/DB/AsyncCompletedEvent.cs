/*
 * Declares a callback that receives a result value and an optional, nullable transaction ID.
 */
namespace Ax.DB
{
    public delegate void AsyncCompletedEventHandler(object value, string? transactionID);
}
