/*
 * Maps an activation-type flag value to one of three spectrum types by testing flag groups in a
 * fixed order, and throws for a value that matches none of them.
 */
using IMP.PhosphoRS;
using Thermo.Magellan.MassSpec;
using System;

namespace IMP.PhosphoRS2Node
{
    /// <summary>
    /// Provides Parse method from ActivationType to PhosphoRS.SpectrumType
    /// </summary>
    public static class PhosphoRSTypeConverter
    {
        /// <summary>
        /// Parses ActivationType to IMP.PhosphoRS.SpectrumType
        /// </summary>
        /// <param name="activationType"></param>
        /// <returns></returns>
        public static SpectrumType ParseType(ActivationTypes activationType)
        {
            // Groups are tested in the order CID/MPD/PQD, then ECD/ETD, then HCD, so a value that
            // carries flags from several groups takes the first match; for example, CID combined
            // with HCD returns CID_CAD.
            if ((activationType & ActivationTypes.CID) == ActivationTypes.CID
                || (activationType & ActivationTypes.MPD) == ActivationTypes.MPD
                || (activationType & ActivationTypes.PQD) == ActivationTypes.PQD)
            {
                return SpectrumType.CID_CAD;
            }
            else if ((activationType & ActivationTypes.ECD) == ActivationTypes.ECD
                || (activationType & ActivationTypes.ETD) == ActivationTypes.ETD)
            {
                return SpectrumType.ECD_ETD;
            }
            else if ((activationType & ActivationTypes.HCD) == ActivationTypes.HCD)
            {
                return SpectrumType.HCD;
            }
            else
            {
                // Reached only when none of the six tested flags is fully set in the value.
                throw new ArgumentException("Fragmentation method: \"" + activationType + "\" unequal to \"CID\", \"CAD\", \"ECD\", \"ETD\" and \"HCD\"");
            }
        }
    }
}
