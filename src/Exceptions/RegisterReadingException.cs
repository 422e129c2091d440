/*
 * Raised for failed register reads, with a fixed prefix before the given details.
 */
namespace ZenneLix.Exceptions
{
    public class RegisterReadingException : System.ApplicationException
    {
        public RegisterReadingException(string info)
            : base("Невозможно считать регистр. \n" + info)
        {
        }
    }
}
