// Stand-in for the host framework's spectrum types (Thermo.Magellan.MassSpec): not the real host,
// only the types and members that the node and the converter call.
using System;
using System.Collections.Generic;

namespace Thermo.Magellan.MassSpec
{
    /// <summary>
    /// Activation types as flags; the peptide-level names are the same values, and the combined
    /// ones carry both flags.
    /// </summary>
    [Flags]
    public enum ActivationTypes
    {
        CID = 1,
        MPD = 2,
        ECD = 4,
        PQD = 8,
        ETD = 16,
        HCD = 32,
        Cid = CID,
        Ecd = ECD,
        Hcd = HCD,
        Eted = ETD,
        Etd_Supplemental = ETD | CID,
        Ethcd = ETD | HCD
    }

    public class MassCentroid
    {
        public double Position { get; set; }
        public double Intensity { get; set; }
    }

    public class SpectrumHeader
    {
        public int SpectrumID { get; set; }
    }

    public class MassSpectrum
    {
        public SpectrumHeader Header { get; set; }
        public List<MassCentroid> PeakCentroids { get; set; }
    }
}
