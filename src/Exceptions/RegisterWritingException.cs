/*
 * Raised for failed register writes, with a fixed prefix before the given details.
 */
namespace ZenneLix.Exceptions
{
    public class RegisterWritingException : System.ApplicationException
    {
        public RegisterWritingException(string info)
            : base("Невозможно записать регистр. \n" + info)
        {
        }
    }
}
