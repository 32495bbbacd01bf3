// Stand-in for the host framework's result readers and services (Thermo.Magellan.BL.Reporting,
// Thermo.Magellan.BL.ReportingData): not the real host; it serves from memory what example/ puts in.
using System;
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Utilities;

namespace Thermo.Magellan.BL.ReportingData
{
    public class MassPeakQueryItem
    {
        public int SpectrumID { get; set; }
        public ActivationTypes ActivationTypes { get; set; }
        public int Charge { get; set; }
    }

    public class PeptideItem
    {
        public int PeptideID { get; set; }
        public string Sequence { get; set; }
        public int Rank { get; set; }
        public ActivationTypes ActivationTypes { get; set; }
        public List<Pair<int, ChemicalModification>> Modifications { get; } = new List<Pair<int, ChemicalModification>>();

        /// <summary>The modifications with their 0-based residue positions.</summary>
        public IEnumerable<Pair<int, ChemicalModification>> GetModificationMap() => Modifications;
    }
}

namespace Thermo.Magellan.BL.Reporting
{
    public interface IPeptideItemReader : IDisposable
    {
        IEnumerable<PeptideItem> ReadPeptideItems(MassPeakQueryItem queryItem);
    }

    public interface IPeptideItemReaderService
    {
        IPeptideItemReader GetPeptideItemReader(Workflow workflow, ProcessingNodeInfo searchNode);
    }

    public interface IMassPeakQueryItemReaderService
    {
        IEnumerable<MassPeakQueryItem> ReadMassPeakQueryItemsForSearchNodes(Workflow workflow, List<ProcessingNodeInfo> searchNodes, IdentificationTarget target, SequenceOrigin origin);
        int NumberOfMassPeakQueryItemsForSearchNodes(Workflow workflow, List<ProcessingNodeInfo> searchNodes);
    }
}

namespace Thermo.Magellan.BL.Processing
{
    using Thermo.Magellan.BL.Reporting;

    /// <summary>
    /// The host's services, served from memory: the workflow, one query item per spectrum, the
    /// peptide items of each, the spectra, and the result columns with the values written.
    /// </summary>
    public class HostServices : IPeptideItemReaderService, IMassPeakQueryItemReaderService, IPeptideItemReader, ICustomDataService
    {
        public Workflow Workflow { get; } = new Workflow();
        public List<MassPeakQueryItem> QueryItems { get; } = new List<MassPeakQueryItem>();
        public Dictionary<MassPeakQueryItem, List<PeptideItem>> PeptideItems { get; } = new Dictionary<MassPeakQueryItem, List<PeptideItem>>();
        public Dictionary<int, MassSpectrum> Spectra { get; } = new Dictionary<int, MassSpectrum>();
        public Dictionary<Guid, CustomDataField> Fields { get; } = new Dictionary<Guid, CustomDataField>();
        public bool ReaderDisposed { get; private set; }

        public HostServices WorkflowRepository => this;
        public HostServices SpectrumProcessingService => this;
        public ICustomDataService CustomDataService => this;

        public Workflow GetWorkflow() => Workflow;

        public T Get<T>(bool required) => (T)(object)this;

        public IEnumerable<MassSpectrum> GetSpectraForSpectrumIDs(ProcessingNode node, List<int> spectrumIDs) =>
            spectrumIDs.Select(id => Spectra[id]);

        public IEnumerable<MassPeakQueryItem> ReadMassPeakQueryItemsForSearchNodes(Workflow workflow, List<ProcessingNodeInfo> searchNodes, IdentificationTarget target, SequenceOrigin origin) => QueryItems;

        public int NumberOfMassPeakQueryItemsForSearchNodes(Workflow workflow, List<ProcessingNodeInfo> searchNodes) => QueryItems.Count;

        public IPeptideItemReader GetPeptideItemReader(Workflow workflow, ProcessingNodeInfo searchNode)
        {
            ReaderDisposed = false;
            return this;
        }

        public IEnumerable<PeptideItem> ReadPeptideItems(MassPeakQueryItem queryItem) => PeptideItems[queryItem];

        public void Dispose() => ReaderDisposed = true;

        public CustomDataField GetOrCreateCustomDataField(int workflowID, Guid guid, string name, int nodeNumber, int sourceNodeNumber,
            CustomDataTarget target, CustomDataType dataType, CustomDataAccessMode accessMode, DataVisibility visibility,
            GroupVisibility groupVisibility, string dataPurpose, PlotType plotType, string formatString, int version)
        {
            if (!Fields.TryGetValue(guid, out CustomDataField field))
            {
                Fields[guid] = field = new CustomDataField { Name = name };
            }
            return field;
        }

        public void WriteDouble(CustomDataField field, IDictionary<int, double> values)
        {
            foreach (var pair in values) field.Values[pair.Key] = pair.Value;
        }

        public void WriteString(CustomDataField field, IDictionary<int, string> values)
        {
            foreach (var pair in values) field.Values[pair.Key] = pair.Value;
        }
    }
}
