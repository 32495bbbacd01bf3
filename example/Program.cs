// The start: does the host's part for the node on a JSON input file and prints what it sent and wrote.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using IMP.PhosphoRS2Node;
using Thermo.Magellan.BL.Data;
using Thermo.Magellan.BL.Processing;
using Thermo.Magellan.BL.Processing.Interfaces;
using Thermo.Magellan.BL.ReportingData;
using Thermo.Magellan.MassSpec;
using Thermo.Magellan.Utilities;

/// <summary>
/// Plays the upstream search node: the node under test is numbered one after it, and Run passes it
/// as the sender of the all-results-sent event.
/// </summary>
public class SearchNode : IProcessingNode
{
    public string DisplayName { get; set; }
    public int ProcessingNodeNumber { get; set; }
}

/// <summary>Fills the host stand-in from the input, creates the node and hands it its parameters.</summary>
public class ExampleHost
{
    public HostServices Services { get; } = new HostServices();
    public PTMSiteScorerNode Node { get; } = new PTMSiteScorerNode();
    public SearchNode SearchNode { get; } = new SearchNode();
    /// <summary>
    /// IDs of the input's peptides in input order; Main prints one row per entry, so a repeated ID
    /// prints twice.
    /// </summary>
    public List<int> PeptideIDs { get; } = new List<int>();
    /// <summary>
    /// Every message the node sends; the sink takes a lock before adding, because List&lt;T&gt; is
    /// not safe for concurrent adds.
    /// </summary>
    public List<string> Messages { get; } = new List<string>();

    /// <summary>
    /// Reads searchNode, spectra, peptides and the optional parameters object in that order,
    /// because peptides look up the modifications and spectra made before them; a missing required
    /// key, an unknown spectrum ID or an unknown modification name ends in an exception rather than
    /// a partial host.
    /// </summary>
    public static ExampleHost Load(JsonNode input, Action<string> print = null)
    {
        var host = new ExampleHost();
        JsonNode search = input["searchNode"];
        host.SearchNode.DisplayName = (string)search["name"];
        host.SearchNode.ProcessingNodeNumber = (int)search["number"];
        var searchInfo = new ProcessingNodeInfo();
        // Registers the search node's parameter set under its number before it is filled, so a
        // lookup by that number finds the mass type, tolerance and modifications added below.
        host.Services.Workflow.WorkflowTree.Nodes[host.SearchNode.ProcessingNodeNumber] = searchInfo;
        searchInfo.Parameters["UseAverageMasses"] = new BooleanParameter { Value = (bool?)search["useAverageMasses"] ?? false, IntendedPurpose = ParameterPurpose.UseAverageMasses, IsValueSet = true };
        searchInfo.Parameters["FragmentTolerance"] = new MassToleranceParameter { Value = ParseTolerance((string)search["fragmentTolerance"]), IntendedPurpose = ParameterPurpose.FragmentMassTolerance, IsValueSet = true };
        var modifications = new Dictionary<string, AAModification>();
        foreach (JsonNode mod in search["modifications"].AsArray())
        {
            // IDs count up from 1 in input order, giving the keys DynModification_1,
            // DynModification_2 and so on; the name is used as the abbreviation too.
            var modification = new AAModification { ID = modifications.Count + 1, ModificationName = (string)mod["name"], Abbreviation = (string)mod["name"], DeltaMass = (double)mod["deltaMass"], DeltaAverageMass = (double)mod["deltaAverageMass"] };
            modifications[modification.ModificationName] = modification;
            searchInfo.Parameters["DynModification_" + modification.ID] = new ModificationParameter
            {
                Modification = modification,
                Acids = ((string)mod["residues"]).Select(c => new AminoAcid { OneLetterCode = c }).ToList(),
                IntendedPurpose = ParameterPurpose.QuantifiableModifications,
                IsValueSet = true
            };
        }

        var queryItems = new Dictionary<int, MassPeakQueryItem>();
        foreach (JsonNode spectrum in input["spectra"].AsArray())
        {
            // The activation text is parsed as an ActivationTypes member, such as "HCD" or
            // "Ethcd"; the item is kept by spectrum ID so peptides can refer to it.
            var item = new MassPeakQueryItem { SpectrumID = (int)spectrum["id"], ActivationTypes = Enum.Parse<ActivationTypes>((string)spectrum["activation"]), Charge = (int)spectrum["charge"] };
            queryItems[item.SpectrumID] = item;
            host.Services.QueryItems.Add(item);
            // Each spectrum starts with an empty peptide list, which the peptide loop appends to.
            host.Services.PeptideItems[item] = new List<PeptideItem>();
            host.Services.Spectra[item.SpectrumID] = new MassSpectrum
            {
                Header = new SpectrumHeader { SpectrumID = item.SpectrumID },
                PeakCentroids = spectrum["peaks"].AsArray().Select(peak => new MassCentroid { Position = (double)peak[0], Intensity = (double)peak[1] }).ToList()
            };
        }

        foreach (JsonNode peptide in input["peptides"].AsArray())
        {
            // The peptide's spectrum must be listed under spectra; its activation is copied onto
            // the peptide.
            MassPeakQueryItem item = queryItems[(int)peptide["spectrum"]];
            var peptideItem = new PeptideItem { PeptideID = (int)peptide["id"], Sequence = (string)peptide["sequence"], Rank = (int)peptide["rank"], ActivationTypes = item.ActivationTypes };
            foreach (JsonNode mod in peptide["modifications"].AsArray())
            {
                // The position is taken from the input as it stands; the name must match one of
                // the search node's modifications.
                peptideItem.Modifications.Add(new Pair<int, ChemicalModification>((int)mod["position"], modifications[(string)mod["name"]]));
            }
            host.Services.PeptideItems[item].Add(peptideItem);
            host.PeptideIDs.Add(peptideItem.PeptideID);
        }

        host.Node.ProcessingServices = host.Services;
        host.Node.WorkflowID = 1;
        // The node is numbered one after the search node it follows.
        host.Node.ProcessingNodeNumber = host.SearchNode.ProcessingNodeNumber + 1;
        host.Node.MessageSink = message =>
        {
            lock (host.Messages) host.Messages.Add(message);
            print?.Invoke(message);
        };

        // As the host does: each parameter from the input, else from its own default value.
        var parameters = new Dictionary<string, ProcessingNodeParameter>();
        foreach (FieldInfo field in typeof(PTMSiteScorerNode).GetFields())
        {
            ParameterInfoAttribute info = field.GetCustomAttribute<ParameterInfoAttribute>();
            if (info == null) continue;
            // A parameter left out of the input, or a missing parameters object, falls back to the
            // attribute's DefaultValue.
            string value = (string)input["parameters"]?[field.Name] ?? info.DefaultValue;
            // The text is parsed by the field's type: "true" for a boolean, "500" for an integer,
            // a member name of the attribute's UnderlyingType for an enum, and anything else as a
            // tolerance such as "0.5 Da", so a new parameter type needs its own branch here.
            ProcessingNodeParameter parameter =
                field.FieldType == typeof(BooleanParameter) ? new BooleanParameter { Value = bool.Parse(value) } :
                field.FieldType == typeof(IntegerParameter) ? new IntegerParameter { Value = int.Parse(value) } :
                field.FieldType == typeof(EnumParameter) ? new EnumParameter { Value = (Enum)Enum.Parse(info.UnderlyingType, value) } :
                new MassToleranceParameter { Value = ParseTolerance(value) };
            parameter.IntendedPurpose = info.IntendedPurpose;
            parameter.IsValueSet = true;
            parameters[field.Name] = parameter;
        }
        // Services, number and sink are wired first; SetParameters then gets the whole set at
        // once, and its return value is not used.
        host.Node.SetParameters(parameters);
        return host;
    }

    /// <summary>
    /// Raises all-results-sent with the search node as sender.
    /// </summary>
    public void Run() => Node.OnAllResultsSent(SearchNode, EventArgs.Empty);

    /// <summary>The value written to a result column for a peptide, or "-".</summary>
    public string Cell(string column, int peptideID)
    {
        // Finds the field by its display name; a missing field or a peptide without a value gives
        // "-", and values are formatted invariantly, so 0.5 prints as 0.5 in any culture.
        CustomDataField field = Services.Fields.Values.FirstOrDefault(f => f.Name == column);
        return field != null && field.Values.TryGetValue(peptideID, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : "-";
    }

    private static MassTolerance ParseTolerance(string text)
    {
        // Expects the number and the unit separated by one space, e.g. "0.5 Da" gives 0.5 and
        // "Da", "10 ppm" gives 10 and "ppm"; text without a space throws at parts[1].
        string[] parts = text.Split(' ');
        return new MassTolerance(double.Parse(parts[0], CultureInfo.InvariantCulture), parts[1]);
    }

    public static int Main(string[] args)
    {
        // args[0] is the path of the input JSON; every message is echoed to the console as it
        // arrives.
        ExampleHost host = Load(JsonNode.Parse(File.ReadAllText(args[0])), Console.WriteLine);
        // Only the run is guarded: an exception while loading leaves Main unhandled.
        try
        {
            host.Run();
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("The node failed: " + e.Message);
            return 1;
        }
        // One tab-separated row per input peptide with the three result columns looked up by name,
        // "-" where a column has no value for it.
        Console.WriteLine("peptide\tscore\tprobability\tsite probabilities");
        foreach (int id in host.PeptideIDs)
        {
            Console.WriteLine(string.Join("\t", id, host.Cell("PhosphoRS Binomial Peptide Score", id),
                host.Cell("PhosphoRS Isoform Confidence Probability", id), host.Cell("PhosphoRS Site Probabilities", id)));
        }
        return 0;
    }
}
