/*
 * Immutable outcome of handing a request to an already running instance: whether it connected,
 * whether it accepted, and a message.
 */
namespace GaldaVio.Windows;

internal sealed record SingleInstanceRouteResult(
    bool Connected,
    bool Accepted,
    string Message)
{
    public static SingleInstanceRouteResult AcceptedResult { get; } =
        new(true, true, string.Empty);

    public static SingleInstanceRouteResult UnavailableResult { get; } =
        new(false, false, "The running GaldaVio instance did not accept a connection.");
}
