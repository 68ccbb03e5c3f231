/*
 * Supplies fixed lists of pressure units and pressure types as static properties, each list built
 * on first read and reused after.
 */
using System.Collections.Generic;
using Ixbelio.Measurement;

namespace GalveLix
{
    public class BindingHelper
    {
        private static List<PressureUnit> _pressureUnits;
        public static List<PressureUnit> PressureUnits
        {
            get
            {
                if (_pressureUnits == null)
                {
                    // Only Psi and Bar are offered; later reads return this same list instance, so
                    // a caller that edits it changes what every binding sees.
                    _pressureUnits = new List<PressureUnit>(new[] { PressureUnit.Psi, PressureUnit.Bar });
                }
                return _pressureUnits;
            }
        }

        private static List<PressureType> _pressureTypes;
        public static List<PressureType> PressureTypes
        {
            get
            {
                if (_pressureTypes == null)
                {
                    _pressureTypes = new List<PressureType>(new[] {PressureType.Absolute, PressureType.Depth, PressureType.Gauge, PressureType.Sealed});
                }
                return _pressureTypes;
            }
        }
    }
}
