/*
 * The adapter raises this when a read or write times out. Its message is a Russian checklist
 * covering slave address, selected port, wiring and power.
 */
namespace ZenneLix.Exceptions
{
    public class DeviceIsNotRespondingException : System.ApplicationException
    {
        //Message Const
        private const string TimeOutMessage = "\nВремя ожидания. Время: ";

        private const string DeviceIsNotRespondingMessage =
            "\nУстройство не отвечает. Пожалуйста, проверьте: " +
            "\n 0. Адрес ведомого устройства. " +
            "\n 1. Выбранный последовательный порт. " +
            "\n 2.Подключение устройства к последовательному порту. " +
            "\n 3. Это устройство включено.";

        public DeviceIsNotRespondingException() : base(DeviceIsNotRespondingMessage) {}

        /// <summary>
        /// Prepends the timeout, so 300 gives the timeout text, then "300 ms.", then the checklist.
        /// </summary>
        public DeviceIsNotRespondingException(int timeOut)
            : base(TimeOutMessage + timeOut + " ms." + DeviceIsNotRespondingMessage)
        {
        }
    }
}
