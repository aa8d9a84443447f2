/*
 * Plain data for a saved pump configuration: a device configuration and two lists of parameter
 * entries whose value, address and channel index may each be absent.
 */
using System.Collections.Generic;

namespace Eco.Models.Config
{
    // Конфигурация ТРК, сохраняемая в файл .pml2 (JSON)
    public class PumpConfigModel
    {
        public DeviceConfiguration DeviceConfiguration { get; set; }
        public List<ParamValue> Parameters { get; set; }
        public List<ParamValue> AdjustParameters { get; set; }
    }

    public class ParamValue
    {
        public int? Value { get; set; }
        public int Number { get; set; }
        public int? Address { get; set; }
        public int? ChannelIndex { get; set; }
    }
}
