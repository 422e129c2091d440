/*
 * The adapter raises this for connection-state and serial-port failures.
 */
namespace ZenneLix.Exceptions
{
    public class ConnectionException : System.ApplicationException
    {
        public ConnectionException(string message)
            : base(message)
        {
        }
    }
}
