/*
 * Tests the phosphoRS node end to end. Each test parses phospho.json, may edit the JSON tree,
 * loads it into an ExampleHost and runs it, then checks the host's log in Messages, the text of
 * the result cells by column and peptide ID, or the services' fields and reader state. Peptide IDs
 * 11–13, 21–23 and 31–33 are the candidates of the example's three spectra, and 12, 22 and 33 are
 * expected to win.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using IMP.PhosphoRS;
using IMP.PhosphoRS2Node;
using Thermo.Magellan.MassSpec;
using Xunit;

/// <summary>One test per job of the node, run as example/ joins it to the host stand-in.</summary>
public class JobTests
{
    /// <summary>
    /// These are the column names that Cell looks up, so they must match the names the node gives
    /// its result fields.
    /// </summary>
    private const string Score = "PhosphoRS Binomial Peptide Score";
    private const string Probability = "PhosphoRS Isoform Confidence Probability";
    private const string Sites = "PhosphoRS Site Probabilities";

    /// <summary>Runs the node on example/phospho.json, changed first by <paramref name="change"/>.</summary>
    private static ExampleHost Run(Action<JsonNode> change = null)
    {
        // The relative path is resolved against the working directory, so phospho.json has to sit
        // in the test output folder.
        JsonNode input = JsonNode.Parse(File.ReadAllText("phospho.json"));
        // The edit runs before Load, so the host sees it as if it were in the file. A null change
        // leaves the example as it is.
        change?.Invoke(input);
        ExampleHost host = ExampleHost.Load(input);
        host.Run();
        return host;
    }

    /// <summary>
    /// Parsing with the invariant culture reads dot-decimal cells the same on any machine. A cell
    /// holding "-", as for skipped peptides, would throw here, so use this only on scored peptides.
    /// </summary>
    private static double Value(ExampleHost host, string column, int peptideID) => double.Parse(host.Cell(column, peptideID), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>In each spectrum of the example, the isoform whose peaks it holds wins.</summary>
    private static void AssertWinners(ExampleHost host)
    {
        // Each tuple pairs the expected winner with the other candidates of the same spectrum.
        foreach (var (winner, others) in new[] { (12, new[] { 11, 13 }), (22, new[] { 21, 23 }), (33, new[] { 31, 32 }) })
        {
            // The comparison is strict, so a tied score fails the test.
            Assert.All(others, other => Assert.True(Value(host, Score, winner) > Value(host, Score, other)));
            Assert.True(Value(host, Probability, winner) > 0.99);
        }
    }

    [Fact]
    public void LocalizesSitesOfTheIsoformThePeaksSupport()
    {
        ExampleHost host = Run();

        AssertWinners(host);
        // Sites are the modifiable residues with 1-based positions and percentages to one decimal.
        // Peptide 11 carries one phosphate, and 99.9 + 0.1 sums to 100.
        Assert.Equal("S(3): 0.0; S(5): 99.9; T(6): 0.1; Y(9): 0.0", host.Cell(Sites, 11));
        // Peptide 22 carries two phosphates, so its percentages sum to 200 (100 on T3 and 100 on
        // S5).
        Assert.Equal("S(2): 0.0; T(3): 100.0; S(5): 100.0; Y(7): 0.0", host.Cell(Sites, 22));
        Assert.StartsWith("Starting phosphoRS", host.Messages[0]);
        // Progress reaches the host from the node's reporter task.
        Assert.True(System.Threading.SpinWait.SpinUntil(() => { lock (host.Messages) return host.Messages.Contains("Progress: 100%"); }, 5000));
        Assert.Contains(host.Messages, m => m.StartsWith("Analysis of 3 spectra (9 peptides) completed"));
    }

    [Fact]
    public void DeclinesWithoutPhosphoModification()
    {
        // 79.9568 is sulfation, within no tolerance of the phospho delta.
        ExampleHost host = Run(input => input["searchNode"]["modifications"][1]["deltaMass"] = 79.9568);

        Assert.Contains("Site localization isn't performed for Search (2), because no appropriate PTM is specified as dynamic modification in the search.", host.Messages);
        // A declined search creates no result field at all.
        Assert.Empty(host.Services.Fields);
    }

    [Fact]
    public void FindsPhosphoByAverageMassWhenTheSearchUsesAverageMasses()
    {
        ExampleHost host = Run(input =>
        {
            input["searchNode"]["useAverageMasses"] = true;
            // This is the same delta the sulfation test declines. With average masses the node
            // must still find Phospho (STY), so the mass it compares against depends on this flag.
            input["searchNode"]["modifications"][1]["deltaMass"] = 79.9568;
        });

        Assert.Contains(host.Messages, m => m.StartsWith("Localizing Phospho (STY) for Search (2)"));
        AssertWinners(host);
    }

    [Fact]
    public void UsesTheSearchOrTheNodeFragmentTolerance()
    {
        // One run changes only the search's tolerance and the other only makes the node use its
        // own. The messages show which value was applied, and peptide 12's differing score shows
        // it reached scoring.
        ExampleHost search = Run(input => input["searchNode"]["fragmentTolerance"] = "20 ppm");
        ExampleHost own = Run(input => input["parameters"]["UseDefaultTolerance"] = "False");

        Assert.Contains(search.Messages, m => m.Contains("fragment ion mass tolerance of 0.02 m/z"));
        Assert.Contains(own.Messages, m => m.Contains("fragment ion mass tolerance of 0.5 m/z"));
        Assert.NotEqual(search.Cell(Score, 12), own.Cell(Score, 12));
    }

    [Fact]
    public void SkipsGroupsOverThePTMAndIsoformLimits()
    {
        ExampleHost limited = Run(input =>
        {
            input["parameters"]["MaxPTMCount"] = "1";
            input["parameters"]["MaxIsoformCount"] = "3";
        });
        ExampleHost unlimited = Run(input =>
        {
            // A limit of 0 means unlimited, as the message below states.
            input["parameters"]["MaxPTMCount"] = "0";
            input["parameters"]["MaxIsoformCount"] = "0";
        });

        Assert.Contains(limited.Messages, m => m.EndsWith("allowing a maximum of 1 PTMs with neutral loss and 3 isoforms per peptide."));
        // Peptide 22's two phosphates exceed the PTM limit of 1. Peptide 12 has 4 candidate sites
        // for one phosphate (S3, S5, T6, Y9), giving 4 isoforms, which is over the limit of 3.
        Assert.Equal("Too many NL-allowing PTMs", limited.Cell(Sites, 22));
        Assert.Equal("Too many isoforms", limited.Cell(Sites, 12));
        Assert.Equal("-", limited.Cell(Score, 12));
        // Peptide 33 has 3 candidate sites for one phosphate, giving exactly 3 isoforms, so it is
        // still scored.
        Assert.Equal("S(3): 0.0; T(5): 0.0; S(7): 100.0", limited.Cell(Sites, 33));
        Assert.Contains(unlimited.Messages, m => m.EndsWith("allowing an unlimited number of PTMs with neutral loss and an unlimited number of isoforms per peptide."));
        AssertWinners(unlimited);
    }

    [Fact]
    public void ScoresNeutralLossAndEThcDIonsAsConfigured()
    {
        // Spectrum 1 is HCD, 2 is CID, 3 is EThcD (scored as ECD/ETD unless all are treated as EThcD).
        ExampleHost automatic = Run();
        ExampleHost always = Run(input => input["parameters"]["ScoreNLPeaksToo"] = "True");
        ExampleHost never = Run(input => input["parameters"]["ScoreNLPeaksToo"] = "False");
        ExampleHost ethcd = Run(input => input["parameters"]["TreatAsEThcD"] = "True");

        // In automatic mode the HCD spectrum scores like "True" and the CID spectrum like "False".
        // For the EThcD spectrum, forcing "True" changes nothing.
        Assert.Equal(automatic.Cell(Score, 12), always.Cell(Score, 12));
        Assert.NotEqual(automatic.Cell(Score, 22), always.Cell(Score, 22));
        Assert.Equal(automatic.Cell(Score, 33), always.Cell(Score, 33));
        Assert.NotEqual(automatic.Cell(Score, 12), never.Cell(Score, 12));
        Assert.Equal(automatic.Cell(Score, 22), never.Cell(Score, 22));
        // Treating spectrum 3 as EThcD must raise the winner's score, not just change it.
        Assert.True(Value(ethcd, Score, 33) > Value(automatic, Score, 33));
        AssertWinners(ethcd);
    }

    [Theory]
    [InlineData(ActivationTypes.CID, SpectrumType.CID_CAD)]
    [InlineData(ActivationTypes.MPD, SpectrumType.CID_CAD)]
    [InlineData(ActivationTypes.PQD, SpectrumType.CID_CAD)]
    [InlineData(ActivationTypes.Etd_Supplemental, SpectrumType.CID_CAD)]
    [InlineData(ActivationTypes.ECD, SpectrumType.ECD_ETD)]
    [InlineData(ActivationTypes.Ethcd, SpectrumType.ECD_ETD)]
    [InlineData(ActivationTypes.HCD, SpectrumType.HCD)]
    public void MapsActivationToSpectrumType(ActivationTypes activation, SpectrumType expected)
    {
        Assert.Equal(expected, PhosphoRSTypeConverter.ParseType(activation));
    }

    [Fact]
    public void RejectsAnActivationWithoutAKnownFlag()
    {
        // 0 sets no activation flag, so ParseType throws with a message listing the accepted
        // names.
        ArgumentException e = Assert.Throws<ArgumentException>(() => PhosphoRSTypeConverter.ParseType(0));
        Assert.Equal("Fragmentation method: \"0\" unequal to \"CID\", \"CAD\", \"ECD\", \"ETD\" and \"HCD\"", e.Message);
    }

    [Fact]
    public void GroupsByModificationSetAndSkipsUnacceptedActivations()
    {
        ExampleHost host = Run(input =>
        {
            // This adds a doubly phosphorylated candidate to spectrum 1 at 0-based positions 2 and
            // 4 (S3 and S5). Its modification set differs from 11–13, so it is scored in its own
            // group and leaves peptide 11's sites unchanged.
            input["peptides"].AsArray().Add(JsonNode.Parse("{\"id\": 14, \"spectrum\": 1, \"rank\": 4, \"sequence\": \"AGSPSTLVYR\", \"modifications\": [{\"position\": 2, \"name\": \"Phospho\"}, {\"position\": 4, \"name\": \"Phospho\"}]}"));
            // The JSON array is 0-based, so this edits spectrum 2. The node skips MPD spectra, and
            // their peptides get "-" even though ParseType maps MPD to CID_CAD.
            input["spectra"][1]["activation"] = "MPD";
        });

        Assert.Equal("S(3): 0.0; S(5): 99.9; T(6): 0.1; Y(9): 0.0", host.Cell(Sites, 11));
        Assert.StartsWith("S(3): ", host.Cell(Sites, 14));
        Assert.NotEqual(host.Cell(Sites, 11), host.Cell(Sites, 14));
        Assert.Equal("-", host.Cell(Sites, 22));
        Assert.Equal("-", host.Cell(Score, 22));
    }

    [Fact]
    public void ReportsAFailureAndRethrows()
    {
        JsonNode input = JsonNode.Parse(File.ReadAllText("phospho.json"));
        // X is not a residue, so scoring fails on this peptide.
        input["peptides"][0]["sequence"] = "AGSPSTLVXR";
        ExampleHost host = ExampleHost.Load(input);

        Assert.ThrowsAny<Exception>(host.Run);
        Assert.Contains(host.Messages, m => m.StartsWith("Error: Annotation of peptides failed, because the following exception is raised: ERROR: PhosphoRS3 Scoring failed"));
        // The peptide reader is disposed even when scoring fails, and no result field is left
        // behind.
        Assert.True(host.Services.ReaderDisposed);
        Assert.Empty(host.Services.Fields);
    }
}
