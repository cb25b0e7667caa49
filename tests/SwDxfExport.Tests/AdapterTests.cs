/*
 * Exercises SolidWorksAdapter against a StandInWorld whose assembly is opened, and so made active,
 * before the adapter is built. xUnit makes a fresh world and adapter for each test and disposes
 * both after it. The tests cover reading the active document, scanning the assembly into component
 * states, positions and issues, and DXF export with and without bend lines. They also cover
 * restoring preferences and the active document, ContextChanged events, thumbnails and a failed
 * export. DXF files are checked through the LINE entities that Lines extracts for each layer.
 */
using SolidWorks.Interop.swconst;
using SwDxfExport.Core;
using SwDxfExport.SwAdapter2024;
using Xunit;

namespace SwDxfExport.Tests;

public sealed class AdapterTests : IDisposable
{
    private readonly StandInWorld world = new();
    private readonly SolidWorksAdapter adapter;

    public AdapterTests()
    {
        world.Application.Open(world.Assembly);
        adapter = new SolidWorksAdapter(world.Application, null);
    }

    public void Dispose()
    {
        adapter.Dispose();
        world.Dispose();
    }

    /// <summary>
    /// Single throws unless exactly one aggregated position has a body of this name, so body names
    /// used in tests must be unique among the positions.
    /// </summary>
    private SheetPosition Position(string bodyName) =>
        new PositionAggregator().Aggregate(adapter.ScanAssembly()!).Single(position => position.Body.Name == bodyName);

    private static string[] Lines(string dxf, string layer)
    {
        var codes = File.ReadAllLines(dxf);
        // A DXF value follows its group code on the next line. For a LINE at index, the layer name
        // sits at index + 2, and the eight lines from index + 4 hold x1, y1, x2 and y2 at even
        // positions, giving strings such as "0 0 120 0". The range stops three short of the end so
        // that index + 2 stays inside the file.
        return Enumerable.Range(0, codes.Length - 3)
            .Where(index => codes[index] == "LINE" && codes[index + 2] == layer)
            .Select(index => string.Join(" ", codes.Skip(index + 4).Take(8).Where((_, at) => at % 2 == 0)))
            .ToArray();
    }

    [Fact]
    public void ReadsTheActiveDocument()
    {
        var document = adapter.GetActiveDocument()!;
        Assert.Equal(("Рама.SLDASM", "По умолчанию", DocumentKind.Assembly),
            (document.Name, document.Configuration, document.Kind));
    }

    [Fact]
    public void ScanBuildsTheTreePositionsAndIssues()
    {
        var scan = adapter.ScanAssembly()!;
        Assert.Equal(
            new[] { ComponentState.Loadable, ComponentState.Loadable, ComponentState.Lightweight, ComponentState.Hidden,
                ComponentState.Loadable, ComponentState.LoadFailed },
            scan.Root.Children.Select(child => child.Status.State));
        var positions = new PositionAggregator().Aggregate(scan);
        Assert.Equal(new[] { ("Листовой металл1", 2, 2d), ("Лист A", 1, 3d), ("Лист B", 1, 3d) },
            positions.Select(position => (position.Body.Name, position.Quantity, position.Body.ThicknessMm)));
        Assert.Equal("Ст3", positions[0].Properties.Material);
        Assert.Equal("Кронштейн", positions[0].Properties.CustomProperties["Наименование"]);
        Assert.Equal(ComponentState.Unavailable, Assert.Single(scan.Issues).Status.State);
        Assert.Empty(scan.Root.Children[4].SheetBodies);
        // The lightweight instance was resolved for reading and returned to lightweight afterwards.
        Assert.Equal(swComponentSuppressionState_e.swComponentLightweight,
            world.Assembly.Configurations[0].Components[1].State);
    }

    [Fact]
    public void ExportsTheFlatPatternWithBendLinesOnlyWhenAsked()
    {
        var position = Position("Листовой металл1");
        var plain = adapter.ExportFlatPattern(new ExportRequest(position, world.Output, "plain.dxf"), default);
        var bends = adapter.ExportFlatPattern(new ExportRequest(position, world.Output, "bends.dxf", true), default);
        Assert.Equal(ExportItemStatus.Success, plain.Status);
        // Without the bend flag the file holds only the 120 by 80 outline on layer 0 and nothing
        // on BEND; with it, the single bend at y 40 appears.
        Assert.Equal(new[] { "0 0 120 0", "120 0 120 80", "120 80 0 80", "0 80 0 0" }, Lines(plain.FilePath, "0"));
        Assert.Empty(Lines(plain.FilePath, "BEND"));
        Assert.Equal(new[] { "0 40 120 40" }, Lines(bends.FilePath, "BEND"));
        // Both lists are sorted so listing order does not matter; the folder must hold only out
        // and the four models.
        Assert.Equal(new[] { "out", "Кронштейн.SLDPRT", "Пластина.SLDPRT", "Болт.SLDPRT", "Рама.SLDASM", }.Order(),
            Directory.GetFileSystemEntries(world.Folder).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ExportsOneBodyOfAMultiBodyPart()
    {
        var result = adapter.ExportFlatPattern(new ExportRequest(Position("Лист B"), world.Output, "b.dxf"), default);
        Assert.Contains("50 0 50 40", Lines(result.FilePath, "0"));
        // A line at x 50 must be present and the line from (200, 0) to (200, 100) absent, so the
        // export draws only the requested body of the part.
        Assert.DoesNotContain("200 0 200 100", Lines(result.FilePath, "0"));
    }

    [Fact]
    public void RestoresDxfPreferencesAndTheActiveDocumentAfterExport()
    {
        var application = world.Application;
        // Non-default mapping values are set first so that their return after export can be seen.
        application.SetUserPreferenceStringListValue((int)swUserPreferenceStringListValue_e.swDxfMappingFiles, "map.txt");
        application.SetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swDxfMappingFileIndex, 3);
        adapter.ExportFlatPattern(new ExportRequest(Position("Листовой металл1"), world.Output, "a.dxf", true), default);
        Assert.Equal("map.txt", application.GetUserPreferenceStringListValue((int)swUserPreferenceStringListValue_e.swDxfMappingFiles));
        Assert.Equal(3, application.GetUserPreferenceIntegerValue((int)swUserPreferenceIntegerValue_e.swDxfMappingFileIndex));
        Assert.False(application.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swExportBendLinesAndPointsToDXF));
        Assert.False(application.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swExportFlatPatternViewGeometry));
        Assert.Same(world.Assembly, application.IActiveDoc2);
        adapter.RestoreState();
    }

    [Fact]
    public void RaisesContextChangedWhenTheActiveDocumentOrConfigurationChanges()
    {
        var raised = 0;
        adapter.ContextChanged += (_, _) => raised++;
        adapter.ExportFlatPattern(new ExportRequest(Position("Листовой металл1"), world.Output, "a.dxf"), default);
        // Export alone must not raise the event. Opening the part and then showing its new
        // configuration raise one each, and after Dispose reopening the assembly raises none.
        Assert.Equal(0, raised);
        world.Application.Open(world.Bracket);
        world.Bracket.AddConfiguration("Зеркальное");
        world.Bracket.ShowConfiguration2("Зеркальное");
        Assert.Equal(2, raised);
        adapter.Dispose();
        world.Application.Open(world.Assembly);
        Assert.Equal(2, raised);
    }

    [Fact]
    public void ReadsAPartThumbnail()
    {
        world.Bracket.Preview = new byte[] { 0x42, 0x4D, 1, 2 };
        Assert.Equal(world.Bracket.Preview, adapter.ReadPartThumbnail(world.Bracket.Path, "По умолчанию"));
        Assert.Null(adapter.ReadPartThumbnail(world.Plate.Path, "По умолчанию"));
    }

    [Fact]
    public void ReportsAFailedExportForABodyWithoutFlatPattern()
    {
        // The body gets a SheetMetal feature but no FlatPattern one, so export must fail with this
        // reason and leave the output folder empty.
        world.Bracket.Configurations[0].AddSheetMetalBody("Без развёртки", 2, 10, 10, flatPattern: false);
        var result = adapter.ExportFlatPattern(new ExportRequest(Position("Без развёртки"), world.Output, "x.dxf"), default);
        Assert.Equal((ExportItemStatus.Failed, "Развёртка листового тела отсутствует или не связана с телом."),
            (result.Status, result.Reason));
        Assert.False(File.Exists(Path.Combine(world.Output, "x.dxf")));
        Assert.Empty(Directory.GetFileSystemEntries(world.Output));
    }
}
