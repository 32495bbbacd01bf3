// Stand-in for the host framework's data types (Thermo.Magellan.BL.Data): not the real host, only
// the types and members that the node calls, holding what example/ puts in.
using System;
using System.Collections.Generic;

namespace Thermo.Magellan.BL.Data
{
    public enum ParameterPurpose { None, UseAverageMasses, QuantifiableModifications, FixedModifications, FragmentMassTolerance }

    public abstract class ProcessingNodeParameter
    {
        public ParameterPurpose IntendedPurpose { get; set; }
        public bool IsValueSet { get; set; }
    }

    public class BooleanParameter : ProcessingNodeParameter
    {
        public bool Value { get; set; }
    }

    public class IntegerParameter : ProcessingNodeParameter
    {
        public int Value { get; set; }
    }

    public class EnumParameter : ProcessingNodeParameter
    {
        public Enum Value { get; set; }
        public string ValueToString() => Value.ToString();
    }

    /// <summary>A tolerance in Da, mmu or ppm.</summary>
    public class MassTolerance
    {
        public MassTolerance(double tolerance, string unit)
        {
            Tolerance = tolerance;
            Unit = unit;
        }

        public double Tolerance { get; }
        public string Unit { get; }

        public double GetToleranceInU(double mz) => Unit switch
        {
            "ppm" => Tolerance * mz / 1e6,
            "mmu" => Tolerance / 1000,
            _ => Tolerance
        };
    }

    public class MassToleranceParameter : ProcessingNodeParameter
    {
        public MassTolerance Value { get; set; }
    }

    public class AminoAcid
    {
        public char OneLetterCode { get; set; }
    }

    public class ModificationParameter : ProcessingNodeParameter
    {
        public AAModification Modification { get; set; }
        public List<AminoAcid> Acids { get; set; }
    }

    public class ProcessingNodeInfo
    {
        public Dictionary<string, ProcessingNodeParameter> Parameters { get; } = new Dictionary<string, ProcessingNodeParameter>();
    }

    public class WorkflowTree
    {
        public Dictionary<int, ProcessingNodeInfo> Nodes { get; } = new Dictionary<int, ProcessingNodeInfo>();
        public ProcessingNodeInfo GetNodeByProcessingNodeNumber(int number) => Nodes[number];
    }

    public class Workflow
    {
        public WorkflowTree WorkflowTree { get; } = new WorkflowTree();
    }

    public enum AminoAcidModificationPositionType { AminoAcid, NTerminus, NPep, CTerminus, CPep }

    public class ChemicalModification
    {
        public int ID { get; set; }
    }

    public class AAModification : ChemicalModification
    {
        public string ModificationName { get; set; }
        public string Abbreviation { get; set; }
        public double DeltaMass { get; set; }
        public double DeltaAverageMass { get; set; }
        public AminoAcidModificationPositionType PositionType { get; set; }
    }

    public enum CustomDataType { Float, FloatArray }

    public enum CustomDataTarget { Peptide }

    public enum CustomDataAccessMode { Read }

    public enum DataVisibility { Public, Hidden }

    [Flags]
    public enum GroupVisibility { PSM = 1, Isoform = 2, Peptide = 4 }

    public enum PlotType { PlotCollection, None }

    public enum IdentificationTarget { Isoform }

    public enum SequenceOrigin { Dynamic }

    /// <summary>A result column and the values written to it, keyed by item ID.</summary>
    public class CustomDataField
    {
        public string Name { get; set; }
        public Dictionary<int, object> Values { get; } = new Dictionary<int, object>();
    }

    public interface ICustomDataService
    {
        CustomDataField GetOrCreateCustomDataField(int workflowID, Guid guid, string name, int nodeNumber, int sourceNodeNumber,
            CustomDataTarget target, CustomDataType dataType, CustomDataAccessMode accessMode, DataVisibility visibility,
            GroupVisibility groupVisibility, string dataPurpose, PlotType plotType, string formatString, int version);
        void WriteDouble(CustomDataField field, IDictionary<int, double> values);
        void WriteString(CustomDataField field, IDictionary<int, string> values);
    }
}
