// Replaces the scoring library (IMP.PhosphoRS), which can't be had here: peptide sequences,
// modifications, peaks and the spectrum match, written from the node's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace IMP.PhosphoRS
{
    public enum SpectrumType { CID_CAD, ECD_ETD, HCD, EThcD }

    public enum FragmentIonTerminalType { NTerminus, CTerminus }

    public static class Constants
    {
        public const int IDNotSet = -1;
    }

    public class AminoAcid
    {
        private static readonly Dictionary<char, double> s_masses = new Dictionary<char, double>
        {
            ['G'] = 57.02146, ['A'] = 71.03711, ['S'] = 87.03203, ['P'] = 97.05276, ['V'] = 99.06841,
            ['T'] = 101.04768, ['C'] = 103.00919, ['L'] = 113.08406, ['I'] = 113.08406, ['N'] = 114.04293,
            ['D'] = 115.02694, ['Q'] = 128.05858, ['K'] = 128.09496, ['E'] = 129.04259, ['M'] = 131.04049,
            ['H'] = 137.05891, ['F'] = 147.06841, ['R'] = 156.10111, ['Y'] = 163.06333, ['W'] = 186.07931
        };

        public AminoAcid(char oneLetterCode)
        {
            if (!s_masses.TryGetValue(oneLetterCode, out double mass))
            {
                throw new ArgumentException("Unknown amino acid: '" + oneLetterCode + "'");
            }
            OneLetterCode = oneLetterCode;
            Mass = mass;
        }

        public char OneLetterCode { get; }
        public double Mass { get; }
        public AminoAcidModification Modification { get; set; }
    }

    public class Terminus
    {
        public Terminus(FragmentIonTerminalType type) { }

        public AminoAcidModification Modification { get; set; }
    }

    public class AminoAcidModification
    {
        public AminoAcidModification(char symbol, string name, string abbreviation, string nlAbbreviation, double massDelta, double neutralLoss, List<AminoAcid> targetAminoAcids)
        {
            MassDelta = massDelta;
            NeutralLoss = neutralLoss;
            TargetAminoAcids = targetAminoAcids.Select(aa => aa.OneLetterCode).ToList();
        }

        public double MassDelta { get; }
        public double NeutralLoss { get; }
        public List<char> TargetAminoAcids { get; }
    }

    public class AminoAcidSequence
    {
        public AminoAcidSequence(int id, List<AminoAcid> aminoAcids, Terminus nTerminus, Terminus cTerminus)
        {
            AminoAcids = aminoAcids;
            NTerminus = nTerminus;
            CTerminus = cTerminus;
        }

        public List<AminoAcid> AminoAcids { get; }
        public Terminus NTerminus { get; }
        public Terminus CTerminus { get; }

        public static List<AminoAcid> ParseAASequence(string sequence) => sequence.Select(c => new AminoAcid(c)).ToList();

        /// <summary>
        /// The modified residues (0-based position) and termini (-1 for the N-terminus, the
        /// sequence length for the C-terminus); with <paramref name="neutralLossOnly"/> only those
        /// whose modification has a neutral loss.
        /// </summary>
        public List<Tuple<int, AminoAcidModification>> GetModificationAASeqPosPairs(bool neutralLossOnly)
        {
            var pairs = new List<Tuple<int, AminoAcidModification>>();
            void Add(int position, AminoAcidModification modification)
            {
                if (modification != null && (!neutralLossOnly || modification.NeutralLoss > 0))
                    pairs.Add(Tuple.Create(position, modification));
            }
            Add(-1, NTerminus.Modification);
            for (int i = 0; i < AminoAcids.Count; i++) Add(i, AminoAcids[i].Modification);
            Add(AminoAcids.Count, CTerminus.Modification);
            return pairs;
        }
    }

    public class Peak
    {
        public Peak(double mz, double intensity)
        {
            MZ = mz;
            Intensity = intensity;
        }

        public double MZ { get; }
        public double Intensity { get; }
    }

    public class PeptideSpectrumMatch
    {
        public PeptideSpectrumMatch(int id, SpectrumType spectrumType, int precursorCharge, double weight, Peak[] peaks, AminoAcidSequence sequence)
        {
            SpectrumType = spectrumType;
            PrecursorCharge = precursorCharge;
            Weight = weight;
            Peaks = peaks;
            Sequence = sequence;
        }

        public SpectrumType SpectrumType { get; }
        public int PrecursorCharge { get; }
        public double Weight { get; }
        public Peak[] Peaks { get; }
        public AminoAcidSequence Sequence { get; }
    }
}
