using System;
using System.Collections.Generic;
using System.Linq;

namespace Meters
{
    /// <summary>
    /// Every meter class, with its name and what it can be used for.
    /// </summary>
    public static class MeterTypes
    {
        public static readonly List<(Type Type, string Name, bool CanBeStandard, bool NoRequiredConnectionInfo)> TypeList = new List<(Type Type, string Name, bool CanBeStandard, bool NoRequiredConnectionInfo)>
        {
            (typeof(ManualMeter), "Manual", false, true),
            (typeof(DummyMeter), "Demo", true, true),
            (typeof(Camera), "Camera", false, true),
            (typeof(Fluke_8508A), "Fluke 8508A", true, false),
            (typeof(Mantracourt_T24_BSU), "Mantracourt T24", false, false),
        };

        /// <summary>
        /// The name of a meter class in TypeList.
        /// </summary>
        public static string NameOf(Type type)
        {
            return TypeList.Single(x => x.Type == type).Name;
        }
    }
}
