using System.IO.Ports;

namespace ZenneLix {
    /// <summary>
    /// Contract implemented by ModbusDriver.
    /// </summary>
    internal interface IModbusDriver {
        /// <summary>
        ///     Подключение транспортного уровня
        /// </summary>
        void Connect();

        /// <summary>
        ///     Отключение транспортного уровня
        /// </summary>
        void Disconnect();

        /// <summary>
        ///     Скорость обмена
        /// </summary>
        int BaudRate { get; set; }

        /// <summary>
        ///     Доступ к регистрам чтение-запись
        /// </summary>
        Register HoldingRegister { get; }

        /// <summary>
        ///     Доступ к регистрам только чтение
        /// </summary>
        Register InputRegister { get; }

        /// <summary>
        /// True between a successful Connect and the next Disconnect.
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        ///     Порт
        /// </summary>
        string PortName { set; }

        /// <summary>
        ///     Количество попыток в случае неудачи
        /// </summary>
        int Retries { get; set; }

        /// <summary>
        ///     Время ожидания ответа slave устройства в мс.
        /// </summary>
        int TimeOut { get; set; }

        /// <summary>
        ///     Время задержки между повторными попытками связаться с slave устройством в мс.
        /// </summary>
        int WaitToRetry { get; set; }
    }
}
