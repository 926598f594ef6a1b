/*
 * Tests ImportReviewViewModel. Register points are extracted through the AI gateway into review
 * rows, and the address base can be switched. Addresses that cannot be mapped are flagged, and the
 * remaining rows are imported into the master's register list, grouped into poll tasks. The
 * extraction reply comes from AiGatewayClientTests.OneShot, and the static Segment grouping is
 * tested on its own.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Fieldbench.App.ViewModels;
using Fieldbench.Core.Ai;
using Fieldbench.Core.Modbus;
using Xunit;

namespace Fieldbench.Tests;

public class ImportTests
{
    /// <summary>
    /// Three usable points plus 99999, which must be flagged for review. 40001 and 40003 are
    /// adjacent two-register F32 values, and 30001 is in the input area.
    /// </summary>
    private const string Extraction = """
        {"model":"m","suggestedBase":1,"trialLeft":4,"points":[
        {"address":"40001","name":"Temperature","type":"F32","order":"ABCD","scale":1,"unit":"°C","access":"R/W"},
        {"address":"40003","name":"Pressure","type":"F32","order":"ABCD","scale":1,"unit":"bar","access":"R/W"},
        {"address":"30001","name":"Status","type":"U16","order":"","scale":1,"unit":"","access":"R"},
        {"address":"99999","name":"Bogus","type":"U16","order":"","scale":1,"unit":"","access":"R"}]}
        """;

    [AvaloniaFact]
    public async Task ExtractSwitchBaseFlagBadAddressesAndImportSegmentedTasks()
    {
        var session = new SessionViewModel(new FakeDialogs());
        var import = new ImportReviewViewModel(session.Master) { SourceText = "40001 Temperature F32 °C" };
        using (var gateway = new AiGatewayClientTests.OneShot(200, Extraction))
        {
            // The request reaches this server, so the import uses the client set on the session's
            // assistant.
            session.Assistant.Client = new AiGatewayClient(gateway.Url);
            await import.ExtractCommand.ExecuteAsync(null);
            Assert.Contains("40001 Temperature", (await gateway.Request).Body);
        }
        // BaseIndex 0 is the 1-based PLC reading suggested by suggestedBase 1. With it, 40001
        // becomes HR 0, 40003 becomes HR 2 and 30001 becomes IR 0. The extract button label
        // changes once a result exists.
        Assert.Equal((0, "4xxxx · PLC, 1-based", "↻ Re-extract"), (import.BaseIndex, import.Suggestion, import.ExtractLabel));
        Assert.Equal(new[] { "HR 0", "HR 2", "IR 0", "need review" }, import.Rows.Select(r => r.StatusText));
        Assert.True(import.Rows[3].AddressInvalid);
        Assert.Equal("4 points extracted · 3 ready · 1 need review", import.CountsText);
        import.BaseIndex = 1;
        // With BaseIndex 1 the wire address keeps the full number, and 30001 still maps to the
        // input area. 99999 stays invalid under either base.
        Assert.Equal(new ushort[] { 40001, 40003, 30001 }, import.Rows.Take(3).Select(r => r.WireAddress));
        Assert.Equal(Area.Input, import.Rows[2].Area);
        Assert.True(import.Rows[3].AddressInvalid);
        import.BaseIndex = 0;
        var closed = false;
        import.Completed += () => closed = true;
        import.ImportCommand.Execute(null);
        // Execute raises Completed before it returns.
        Assert.True(closed);
        Assert.Equal(new[] { "40001", "40003", "30001" }, session.Master.Rows.Select(r => r.AddressText));
        // The two F32 points cover holding 0–3 and form one task, and 30001 forms a separate input
        // task. The invalid row is left out of both the rows and the tasks.
        Assert.Equal(new[] { "@1 HR 0–3", "@1 IR 0–0" }, session.Master.Tasks.Select(t => t.TargetText));
    }

    [AvaloniaFact]
    public async Task ExtractOfflineSaysSo()
    {
        var session = new SessionViewModel(new FakeDialogs());
        session.Assistant.Client = new AiGatewayClient(null);
        var import = new ImportReviewViewModel(session.Master);
        await import.ExtractCommand.ExecuteAsync(null);
        Assert.Equal(("AI needs a network connection — core features are unaffected.", false), (import.ErrorText, import.HasRows));
    }

    [Fact]
    public void SegmentsAreContiguousRunsOfAtMost125Registers()
    {
        // The input is 130 single registers from 0, a two-register point at 200 and one coil. The
        // run of 130 splits into 125 plus 5. The gap before 200 starts a new segment, and the
        // coil's different area starts another.
        var points = Enumerable.Range(0, 130).Select(i => (Area.Holding, (ushort)i, 1))
            .Append((Area.Holding, (ushort)200, 2)).Append((Area.Coils, (ushort)0, 1));
        var segments = ImportReviewViewModel.Segment(points);
        Assert.Equal(new[] { (Area.Holding, (ushort)0, (ushort)125), (Area.Holding, (ushort)125, (ushort)5),
            (Area.Holding, (ushort)200, (ushort)2), (Area.Coils, (ushort)0, (ushort)1) }, segments);
    }
}
