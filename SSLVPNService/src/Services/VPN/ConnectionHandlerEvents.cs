/*
 * Keeps two events that carry a session user name, one for connection up and one for connection
 * down, each seeded with one handler at construction and raised through ConnectionUp or
 * ConnectionDown.
 */
namespace SSLVPNService.Services.VPN
{
    internal sealed class ConnectionHandlerEvents
    {
        public event ConnectionHandler? ConnectionUpHandler;

        public event ConnectionHandler? ConnectionDownHandler;

        public ConnectionHandlerEvents(ConnectionHandler upHandler, ConnectionHandler downHandler)
        {
            ConnectionUpHandler += upHandler;
            ConnectionDownHandler += downHandler;
        }

        public void ConnectionUp(string sessionUser)
        {
            // Does nothing when no handler is attached, such as when null was passed to the
            // constructor.
            ConnectionUpHandler?.Invoke(sessionUser);
        }

        public void ConnectionDown(string sessionUser)
        {
            ConnectionDownHandler?.Invoke(sessionUser);
        }
    }
}
