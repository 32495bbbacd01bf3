// Replaces the scoring library (IMP.PhosphoRS), which can't be had here: pulls packages from the
// node, scores every isoform of each spectrum match against its peaks, and keeps the results.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace IMP.PhosphoRS
{
    /// <summary>Results per peptide ID.</summary>
    public class PTMResultClass
    {
        private readonly ConcurrentDictionary<int, double> m_scores = new ConcurrentDictionary<int, double>();
        private readonly ConcurrentDictionary<int, double> m_probabilities = new ConcurrentDictionary<int, double>();
        private readonly ConcurrentDictionary<int, string> m_siteProbabilities = new ConcurrentDictionary<int, string>();

        public IDictionary<int, double> PeptideIdPrsScoreMap => m_scores;
        public IDictionary<int, double> PeptideIdPrsProbabilityMap => m_probabilities;
        public IDictionary<int, string> PeptideIdPrsSiteProbabilitiesMap => m_siteProbabilities;

        /// <summary>Every peptide ID held gets a site-probability entry.</summary>
        public int Count => m_siteProbabilities.Count;
    }

    public class ThreadManagement
    {
        private const int PackageSize = 100;
        private const int MaxPeakDepth = 8;
        private const double Proton = 1.007276;
        private const double Water = 18.010565;
        private const double Ammonia = 17.026549;
        private const double ZIonDifference = 16.018724;

        public interface IDataConection
        {
            List<SpectraPackageItem> GetNewDataPackage(int desiredPackageSize, out int numberOfSpectraPacked, out int numberOfPeptidesPacked);
            BlockingCollection<progressMessage> GetProgressMessageQueue();
        }

        public class progressMessage
        {
            public enum typeOfMessage { textMessage, progress }

            public progressMessage(typeOfMessage type, string message, int spectraProcessed)
            {
                this.type = type;
                this.message = message;
                this.spectraProcessed = spectraProcessed;
            }

            public typeOfMessage type;
            public string message;
            public int spectraProcessed;
        }

        /// <summary>
        /// One isoform group of a spectrum: the match to score with each peptide ID and its scored
        /// positions, or, when it isn't scored, its peptide IDs and the reason.
        /// </summary>
        public class SpectraPackageItem
        {
            public SpectraPackageItem(PeptideSpectrumMatch psm, double weight, List<Tuple<int, List<int>>> isoforms)
            {
                PSM = psm;
                Weight = weight;
                Isoforms = isoforms;
            }

            public SpectraPackageItem(List<int> peptideIDs, double weight, string message)
                : this(null, weight, peptideIDs.Select(id => Tuple.Create(id, (List<int>)null)).ToList())
            {
                Message = message;
            }

            public PeptideSpectrumMatch PSM { get; }
            public double Weight { get; }
            public List<Tuple<int, List<int>>> Isoforms { get; }
            public string Message { get; }
        }

        private readonly IDataConection m_data;
        private readonly CancellationTokenSource m_cancel;
        private readonly int m_maxIsoformCount;
        private readonly string m_scoreNLPeaksToo;
        private readonly double m_massTolerance;
        private readonly AminoAcidModification m_ptm;

        public ThreadManagement(IDataConection data, CancellationTokenSource cancel, int maxIsoformCount, int maxPTMCount, string scoreNLPeaksToo, double massTolerance, AminoAcidModification ptm, int totalNumberOfSpectra)
        {
            m_data = data;
            m_cancel = cancel;
            m_maxIsoformCount = maxIsoformCount;
            m_scoreNLPeaksToo = scoreNLPeaksToo;
            m_massTolerance = massTolerance;
            m_ptm = ptm;
        }

        public bool ErrorHappened { get; private set; }
        public PTMResultClass PTMResult { get; } = new PTMResultClass();

        /// <summary>
        /// Pulls packages until the node returns null, scoring each package's items in parallel.
        /// A failure sets <see cref="ErrorHappened"/> and sends its message; the queue is always
        /// marked complete at the end, and the call returns once the node has taken every message.
        /// </summary>
        public void StartPTMLocalisation()
        {
            BlockingCollection<progressMessage> queue = m_data.GetProgressMessageQueue();
            int spectraPacked = 0;
            try
            {
                List<SpectraPackageItem> package;
                while (!m_cancel.IsCancellationRequested && (package = m_data.GetNewDataPackage(PackageSize, out int spectra, out _)) != null)
                {
                    Parallel.ForEach(package, new ParallelOptions { CancellationToken = m_cancel.Token }, Score);
                    spectraPacked += spectra;
                    queue.Add(new progressMessage(progressMessage.typeOfMessage.progress, null, spectraPacked));
                }
            }
            catch (Exception e)
            {
                ErrorHappened = true;
                queue.Add(new progressMessage(progressMessage.typeOfMessage.textMessage, e.GetBaseException().Message, spectraPacked));
            }
            finally
            {
                queue.CompleteAdding();
                SpinWait.SpinUntil(() => queue.IsCompleted, TimeSpan.FromSeconds(5));
            }
        }

        private void Score(SpectraPackageItem item)
        {
            string siteProbabilities = item.Message ?? ScoreIsoforms(item);
            foreach (var isoform in item.Isoforms)
            {
                PTMResult.PeptideIdPrsSiteProbabilitiesMap[isoform.Item1] = siteProbabilities;
            }
        }

        /// <summary>
        /// Scores every placement of the template's number of sites on the candidate residues,
        /// writes score and probability for each peptide ID and returns the site string.
        /// </summary>
        private string ScoreIsoforms(SpectraPackageItem item)
        {
            List<AminoAcid> residues = item.PSM.Sequence.AminoAcids;
            List<int> template = item.Isoforms[0].Item2;
            List<int> candidates = Enumerable.Range(0, residues.Count).Where(i => m_ptm.TargetAminoAcids.Contains(residues[i].OneLetterCode)).ToList();
            if (m_maxIsoformCount > 0 && CountSubsets(candidates.Count, template.Count) > m_maxIsoformCount)
            {
                return "Too many isoforms";
            }

            List<List<int>> isoforms = Subsets(candidates, template.Count, 0).ToList();
            List<List<double>> ions = isoforms.Select(isoform => GetIons(item.PSM, template, isoform)).ToList();

            // Scores at the depth where the best isoform leads the second by the most.
            double[] scores = null;
            double bestLead = double.NegativeInfinity;
            for (int depth = 1; depth <= MaxPeakDepth; depth++)
            {
                double[] peaks = item.PSM.Peaks.GroupBy(peak => Math.Floor(peak.MZ / 100))
                    .SelectMany(window => window.OrderByDescending(peak => peak.Intensity).Take(depth))
                    .Select(peak => peak.MZ).ToArray();
                double p = Math.Min(1, depth * 2 * m_massTolerance / 100);
                double[] depthScores = ions.Select(isoformIons => BinomialScore(isoformIons.Count,
                    isoformIons.Count(ion => peaks.Any(mz => Math.Abs(mz - ion) <= m_massTolerance)), p)).ToArray();
                double[] ordered = depthScores.OrderByDescending(s => s).ToArray();
                double lead = ordered.Length > 1 ? ordered[0] - ordered[1] : ordered[0];
                if (lead > bestLead)
                {
                    bestLead = lead;
                    scores = depthScores;
                }
            }

            double[] probabilities = scores.Select(own => 1 / scores.Sum(other => Math.Pow(10, (other - own) / 10))).ToArray();
            foreach (var peptide in item.Isoforms)
            {
                int index = isoforms.FindIndex(isoform => isoform.SequenceEqual(peptide.Item2));
                if (index >= 0)
                {
                    PTMResult.PeptideIdPrsScoreMap[peptide.Item1] = scores[index];
                    PTMResult.PeptideIdPrsProbabilityMap[peptide.Item1] = probabilities[index];
                }
            }

            return string.Join("; ", candidates.Select(site => string.Format(CultureInfo.InvariantCulture, "{0}({1}): {2:0.0}",
                residues[site].OneLetterCode, site + 1, 100 * isoforms.Select((isoform, i) => isoform.Contains(site) ? probabilities[i] : 0).Sum())));
        }

        /// <summary>
        /// The m/z of the fragment ions of one isoform: the template's sites cleared and the PTM on
        /// the isoform's sites, every other modification kept.
        /// </summary>
        private List<double> GetIons(PeptideSpectrumMatch psm, List<int> template, List<int> isoform)
        {
            AminoAcidSequence sequence = psm.Sequence;
            int length = sequence.AminoAcids.Count;
            AminoAcidModification[] modifications = sequence.AminoAcids
                .Select((aa, i) => isoform.Contains(i) ? m_ptm : template.Contains(i) ? null : aa.Modification)
                .Prepend(sequence.NTerminus.Modification).Append(sequence.CTerminus.Modification).ToArray();
            double[] masses = modifications.Select((modification, i) => (modification?.MassDelta ?? 0) + (i > 0 && i <= length ? sequence.AminoAcids[i - 1].Mass : 0)).ToArray();
            double[] losses = modifications.Select(modification => modification?.NeutralLoss ?? 0).ToArray();

            SpectrumType type = psm.SpectrumType;
            bool neutralLoss = type != SpectrumType.ECD_ETD && (m_scoreNLPeaksToo == "True" || (m_scoreNLPeaksToo == "Automatic" && type != SpectrumType.CID_CAD));
            int maxCharge = Math.Max(1, psm.PrecursorCharge - 1);
            var ions = new List<double>();
            void Add(double mass)
            {
                for (int z = 1; z <= maxCharge; z++) ions.Add((mass + z * Proton) / z);
            }

            // Fragment k holds the N-terminus and the first k residues (b, c), or the rest (y, z).
            // EThcD scores all four, with neutral losses as HCD.
            for (int k = 1; k < length; k++)
            {
                double b = masses.Take(k + 1).Sum();
                double y = masses.Skip(k + 1).Sum() + Water;
                if (type != SpectrumType.ECD_ETD)
                {
                    Add(b);
                    Add(y);
                    double bLoss = losses.Take(k + 1).Max();
                    double yLoss = losses.Skip(k + 1).Max();
                    if (neutralLoss && bLoss > 0) Add(b - bLoss);
                    if (neutralLoss && yLoss > 0) Add(y - yLoss);
                }
                if (type == SpectrumType.ECD_ETD || type == SpectrumType.EThcD)
                {
                    Add(b + Ammonia);
                    Add(y - ZIonDifference);
                }
            }
            return ions;
        }

        /// <summary>-10 log10 of the chance to match at least k of n ions at random, each with chance p.</summary>
        private static double BinomialScore(int n, int k, double p)
        {
            if (k == 0 || p >= 1) return 0;
            p = Math.Max(p, double.Epsilon);
            var logTerms = new List<double>();
            double logChoose = 0;
            for (int j = 0; j <= n; j++)
            {
                if (j >= k) logTerms.Add(logChoose + j * Math.Log(p) + (n - j) * Math.Log(1 - p));
                logChoose += Math.Log(n - j) - Math.Log(j + 1);
            }
            double max = logTerms.Max();
            double logProbability = max + Math.Log(logTerms.Sum(t => Math.Exp(t - max)));
            return Math.Max(0, -10 * logProbability / Math.Log(10));
        }

        private static double CountSubsets(int n, int k)
        {
            double count = 1;
            for (int i = 0; i < k; i++) count = count * (n - i) / (i + 1);
            return count;
        }

        private static IEnumerable<List<int>> Subsets(List<int> items, int size, int start)
        {
            if (size == 0)
            {
                yield return new List<int>();
                yield break;
            }
            for (int i = start; i <= items.Count - size; i++)
            {
                foreach (List<int> rest in Subsets(items, size - 1, i + 1))
                {
                    rest.Insert(0, items[i]);
                    yield return rest;
                }
            }
        }
    }
}
