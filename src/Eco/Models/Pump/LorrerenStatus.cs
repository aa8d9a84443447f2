namespace Eco.Models.Pump
{
    // Байт статуса ТРК в ответе на запрос состояния
    public enum LorrerenStatus
    {
        /// <summary>
        /// The status bytes run consecutively from 0x30 to 0x36.
        /// </summary>
        NOZZLE_DOWN = 0x30,
        NOZZLE_UP = 0x31,
        SANCTION = 0x32,
        ISSUE = 0x33,
        ISSUE_COMPLITE_NORM = 0x34,
        ISSUE_COMPLITE_OVF = 0x35,
        ALTERNATIVE = 0x36,
    }

    // Байт команды управления ТРК
    public enum LorrerenCommands
    {
        /// <summary>
        /// SANCTION uses the same byte as the SANCTION status, and RESET uses the same byte as
        /// ISSUE.
        /// </summary>
        SANCTION = 0x32,
        RESET = 0x33,
        CONFIRM = 0x38,
        LEAVING = 0x39,
        START = 0x47,
    }
}
