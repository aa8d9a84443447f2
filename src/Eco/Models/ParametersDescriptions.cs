/*
 * Loads parameter descriptions from a JSON file into a shared lookup keyed by device parameter
 * number.
 */
using Eco.Models.Parameters;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Eco.Models
{
    public static class ParametersDescriptions
    {
        public static Dictionary<int, string> Descr = new Dictionary<int, string>();

        public static void Initialize()
        {
            // Reads params.json relative to the working directory; Add throws on a repeated
            // parameter number, including on a second call to Initialize.
            Parameter
                .DeserializeParameters(File.ReadAllText("params.json"))
                .Where(a => a.Tab == null && !a.IsHidden)
                .OrderBy(a => a.Order)
                .ToList()
                .ForEach(a => Descr.Add(a.DeviceParameterNumber, a.Descr));
        }
    }
}
