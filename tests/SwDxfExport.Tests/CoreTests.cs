using SwDxfExport.Core;
using SwDxfExport.SwAdapter2024;
using Xunit;

namespace SwDxfExport.Tests;

public sealed class CoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("swdxf-core-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// The position repeats one component node quantity times, so the default quantity of 2 is what
    /// later appears as "2шт" in built file names; the body is sheet metal 1.5 thick with one
    /// custom property.
    /// </summary>
    private static SheetPosition Position(string path = @"C:\Models\Кронштейн.SLDPRT", string material = "Ст3", int quantity = 2)
    {
        var node = new ComponentNode("Кронштейн-1", path, "По умолчанию", DocumentKind.Part,
            new ComponentStatus(ComponentState.Loadable));
        return new SheetPosition(path, "По умолчанию", SheetBody.FromSheetMetal("Листовой металл1", 1.5),
            new ModelProperties(material, new Dictionary<string, string> { ["Масса"] = "0,4" }),
            Enumerable.Repeat(node, quantity));
    }

    [Fact]
    public void BuildsFileNamesFromTheTemplateAndProperties()
    {
        // Traced expectation: name Кронштейн, configuration, thickness 1.5мм, material AISI/304
        // with the slash replaced by an underscore, and 2шт from the two nodes;
        // HasInvalidCharacters reports that a replacement happened.
        var built = DxfFileNameBuilder.Build(ExportSettings.DefaultFileNameTemplate, Position(material: "AISI/304"), @"C:\Out\");
        Assert.Equal("Кронштейн По умолчанию 1.5мм AISI_304 2шт.dxf", built.FileName);
        Assert.True(built.HasInvalidCharacters);
        // The stem CON is a Windows device name, so the expected name gains a leading underscore;
        // the undefined property Цвет gives an empty segment, and its token is listed in
        // EmptyTokens.
        var blank = DxfFileNameBuilder.Build("{Обозначение}-{Свойство:Цвет}-{ИмяТела}", Position(@"C:\Models\CON.v2.SLDPRT"));
        Assert.Equal("_CON.v2--Листовой металл1.dxf", blank.FileName);
        Assert.Equal(new[] { "{Свойство:Цвет}" }, blank.EmptyTokens);
        // The relative folder nests the thickness under the material, here Ст3 then 1.5.
        Assert.Equal(@"Ст3" + Path.DirectorySeparatorChar + "1.5", DxfFileNameBuilder.GetRelativeDestinationFolder(Position()));
    }

    /// <summary>
    /// Each case must fail both in ValidateTemplate and in Build, with the same message and no file
    /// name from Build.
    /// </summary>
    [Theory]
    [InlineData("{Конфигурация}{Обозначение}", "Шаблон должен начинаться с поля {Обозначение}.")]
    [InlineData("{Обозначение}{Вес}", "Неизвестное поле шаблона: {Вес}.")]
    [InlineData("{Обозначение}{Толщина", "В шаблоне есть непарные или вложенные фигурные скобки.")]
    public void RefusesAnInvalidTemplate(string template, string error)
    {
        Assert.Equal(error, DxfFileNameBuilder.ValidateTemplate(template, out _));
        Assert.Equal((null, error), (DxfFileNameBuilder.Build(template, Position()).FileName, DxfFileNameBuilder.Build(template, Position()).Error));
    }

    [Fact]
    public void RefusesRelativeFoldersAndOverlongPaths()
    {
        Assert.Equal("Укажите абсолютный путь к папке назначения.", DxfFileNameBuilder.Build("{Обозначение}", Position(), "Out").Error);
        // The folder C:\ plus 250 characters is already 253 long, so a separator and Кронштейн.dxf
        // bring the path to 267, over the 259 limit in the message.
        Assert.Equal("Полный путь к файлу длиннее 259 символов.",
            DxfFileNameBuilder.Build("{Обозначение}", Position(), @"C:\" + new string('a', 250)).Error);
    }

    [Fact]
    public void ChecksDestinationConflicts()
    {
        // An empty a.dxf on disk collides with the request A.DXF despite the different case, and
        // b.dxf and B.dxf duplicate each other even though one folder has a trailing separator.
        File.WriteAllText(Path.Combine(folder, "a.dxf"), "");
        var checker = new ExportConflictChecker(new PhysicalFileSystem());
        var existing = new ExportRequest(Position(), folder, "A.DXF");
        var first = new ExportRequest(Position(), folder, "b.dxf");
        var second = new ExportRequest(Position(), folder + Path.DirectorySeparatorChar, "B.dxf");
        var result = checker.Check(new[] { existing, first, second });
        // Expected: one duplicate conflict holding both b requests, left unresolved, and one
        // existing-file conflict that defaults to Skip.
        Assert.Equal(new[] { (ExportConflictKind.DuplicateRequestedName, ConflictResolution.Unresolved, 2),
                (ExportConflictKind.ExistingOutputFile, ConflictResolution.Skip, 1) },
            result.Conflicts.Select(conflict => (conflict.Kind, conflict.Resolution, conflict.Requests.Count)));
        // The unresolved duplicate is what blocks the start.
        Assert.False(result.CanStart);

        // The dialog's Accept overwrites the existing file and keeps a duplicate; Skip drops the other copy.
        var decided = checker.Check(new[] { existing, first, second }, new Dictionary<ExportRequest, ConflictResolution>
        {
            [existing] = ConflictResolution.Accept, [first] = ConflictResolution.Accept, [second] = ConflictResolution.Skip
        });
        // Accept on the existing file turns into AllowOverwrite, while the accepted duplicate copy
        // is written without it; ready requests keep their input order.
        Assert.Equal(new[] { ("A.DXF", true), ("b.dxf", false) },
            decided.ReadyRequests.Select(request => (request.FileName, request.AllowOverwrite)));
        Assert.Equal(second, Assert.Single(decided.SkippedRequests));

        // Without the flag in the fourth argument, a folder that does not exist is reported as a
        // destination issue.
        var missing = checker.Check(new[] { new ExportRequest(Position(), Path.Combine(folder, "нет"), "a.dxf") });
        Assert.Equal(DestinationIssueKind.MissingFolder, Assert.Single(missing.DestinationIssues).Kind);
        // Passing true as the fourth argument creates the missing folder during the check, so the
        // batch can start.
        var created = checker.Check(new[] { new ExportRequest(Position(), Path.Combine(folder, "нет"), "a.dxf") }, null, false, true);
        Assert.True(created.CanStart && Directory.Exists(Path.Combine(folder, "нет")));
    }

    [Fact]
    public void RunsTheExportPipelineOverTheAdapter()
    {
        using var world = new StandInWorld();
        world.Application.Open(world.Assembly);
        // The adapter and the pipeline are built inside AdapterThread, so awaited work resumes on
        // that single pumping thread, and the pipeline receives the same context.
        var (report, stale) = AdapterThread.Run(async context =>
        {
            using var adapter = new SolidWorksAdapter(world.Application, null);
            var scan = adapter.ScanAssembly()!;
            var requests = new PositionAggregator().Aggregate(scan)
                .Select(position => new ExportRequest(position, world.Output, position.Body.Name + ".dxf")).ToArray();
            var pipeline = new ExportPipeline(adapter, context);
            var progress = new List<int>();
            // The options callback returns false here; in the second run it returns true, and
            // RunAsync throws the stale-model message checked below instead of exporting.
            var run = await pipeline.RunAsync(requests, new ExportPipelineOptions(() => false),
                new Progress<ExportProgress>(value => progress.Add(value.Processed)), CancellationToken.None);
            var refused = await Record.ExceptionAsync(() => pipeline.RunAsync(requests, new ExportPipelineOptions(() => true), null, default));
            return (new ExportReport(scan, run), refused);
        });
        Assert.Equal((3, 0, 0), (report.SuccessCount, report.ErrorCount, report.NotRunCount));
        Assert.All(report.Items, item => Assert.True(File.Exists(item.Result.FilePath)));
        Assert.Equal("Модель изменилась после сканирования. Выполните сканирование заново.", stale!.Message);
    }

    [Fact]
    public void LimitsAnUnlicensedBatchAndMarksCancelledItemsNotRun()
    {
        var requests = new[] { new ExportRequest(Position(), folder, "a.dxf"), new ExportRequest(Position(), folder, "b.dxf") };
        var (limited, cancelled) = AdapterThread.Run(async context =>
        {
            var adapter = Core.Testing.TestScenarios.TwoConfigurations();
            var pipeline = new ExportPipeline(adapter, context);
            // With the second option false, a batch of two requests is refused with the
            // one-position limit message.
            var limit = await Record.ExceptionAsync(() => pipeline.RunAsync(requests, new ExportPipelineOptions(() => false, false), null, default));
            // An already cancelled token gives a result marked cancelled in which every item is
            // NotRun, not an exception.
            var run = await pipeline.RunAsync(requests, new ExportPipelineOptions(() => false), null, new CancellationToken(true));
            return (limit, run);
        });
        Assert.Equal("Без лицензии можно выгрузить только одну позицию за раз.", limited!.Message);
        Assert.True(cancelled.IsCancelled);
        Assert.All(cancelled.Items, item => Assert.Equal(ExportItemStatus.NotRun, item.Result.Status));
    }

    [Fact]
    public void WritesTextAndCsvReports()
    {
        var position = Position();
        var scan = new ScanResult(new DocumentInfo("Рама", @"C:\Рама.SLDASM", "По умолчанию", DocumentKind.Assembly),
            new ComponentNode("Рама", @"C:\Рама.SLDASM", "По умолчанию", DocumentKind.Assembly, new ComponentStatus(ComponentState.Loadable),
                new[] { new ComponentNode("Болт-1", @"C:\Болт.SLDPRT", null, DocumentKind.Part,
                    new ComponentStatus(ComponentState.LoadFailed, "нет файла")) }));
        var failed = new ExportRequest(position, @"C:\Out", "b.dxf");
        // Passing the same request twice makes a duplicate conflict, and Skip on that one key
        // drops both copies, so both rows read Пропущено and the not-run total is 2.
        var conflicts = new ExportConflictChecker(new PhysicalFileSystem()).Check(new[] { failed, failed },
            new Dictionary<ExportRequest, ConflictResolution> { [failed] = ConflictResolution.Skip });
        var report = new ExportReport(scan, null, conflicts);
        var text = new StringWriter();
        ExportReportWriter.WriteText(text, report);
        // Expected layout: a tab-separated header, three total rows, one row per position, then
        // one row per scan issue, here the bolt that failed to load; trailing whitespace is
        // trimmed per line before comparing.
        Assert.Equal(new[]
        {
            "Раздел\tМодель\tКонфигурация\tТело\tИмя DXF\tСтатус\tПуть DXF\tПричина\tКоличество",
            "Итог\t\t\t\t\tВыгружено\t\t\t0",
            "Итог\t\t\t\t\tОшибка\t\t\t0",
            "Итог\t\t\t\t\tНе выполнено\t\t\t2",
            "Позиция\tC:\\Models\\Кронштейн.SLDPRT\tПо умолчанию\tЛистовой металл1\tb.dxf\tПропущено\t\tПропущено при разрешении конфликта имён.",
            "Позиция\tC:\\Models\\Кронштейн.SLDPRT\tПо умолчанию\tЛистовой металл1\tb.dxf\tПропущено\t\tПропущено при разрешении конфликта имён.",
            "Сканирование\tC:\\Болт.SLDPRT\t\tБолт-1\t\tНедоступен\t\tнет файла"
        }, text.ToString().TrimEnd().Split(Environment.NewLine).Select(line => line.TrimEnd()));
        var csv = new StringWriter();
        // With errorsOnly every field is still quoted, and the last line is the unavailable bolt.
        ExportReportWriter.WriteCsv(csv, report, errorsOnly: true);
        Assert.Equal("\"Сканирование\",\"C:\\Болт.SLDPRT\",\"\",\"Болт-1\",\"\",\"Недоступен\",\"\",\"нет файла\",\"\"",
            csv.ToString().TrimEnd().Split(Environment.NewLine).Last());
        // Filtering leaves five lines in all.
        Assert.Equal(5, csv.ToString().TrimEnd().Split(Environment.NewLine).Length);
    }

    /// <summary>
    /// Collects warnings so the settings test can count how many loads logged one.
    /// </summary>
    private sealed class Warnings : ILog
    {
        public List<string> Messages { get; } = new();
        public void Warning(string message, string? technicalDetails = null) => Messages.Add(message);
    }

    [Fact]
    public void StoresSettingsAsJson()
    {
        var log = new Warnings();
        var store = new JsonSettingsStore(log, folder);
        // A fresh store reading the same folder must get back all six saved values.
        store.Save(new ExportSettings(@"C:\Out", "{Обозначение}_{ИмяТела}", true, false, "-", true));
        var read = new JsonSettingsStore(log, folder).Load();
        Assert.Equal((@"C:\Out", "{Обозначение}_{ИмяТела}", true, false, "-", true),
            (read.DestinationFolder, read.FileNameTemplate, read.IncludeBendLines, read.AutoOpenReport, read.FileNameSeparator, read.ShowThumbnails));
        Assert.Empty(log.Messages);

        // A string where a boolean belongs makes Load fall back to the default, move the file to a
        // .bak copy and leave no settings file behind.
        File.WriteAllText(store.FilePath, "{\"schemaVersion\": 1, \"includeBendLines\": \"да\"}");
        Assert.False(store.Load().IncludeBendLines);
        Assert.True(File.Exists(store.FilePath + ".bak") && !File.Exists(store.FilePath));
        // An unknown schema version also yields defaults, but here the file stays in place.
        File.WriteAllText(store.FilePath, "{\"schemaVersion\": 2}");
        Assert.Equal(ExportSettings.DefaultFileNameTemplate, store.Load().FileNameTemplate);
        Assert.True(File.Exists(store.FilePath));
        // Only the count of two warnings is compared; the array just names which loads logged
        // them.
        Assert.Equal(new[] { "Corrupt", "UnsupportedVersion" }.Length, log.Messages.Count);
    }

    [Fact]
    public void DropsSuppressedBranchesAndReportsUnavailableNodes()
    {
        // Every node gets one sheet-metal body 1 thick, and only Unavailable nodes carry a reason.
        ComponentNode Node(string name, ComponentState state, params ComponentNode[] children) => new(name, name + ".SLDPRT", "По умолчанию",
            DocumentKind.Part, new ComponentStatus(state, state == ComponentState.Unavailable ? "нет" : null), children,
            new[] { SheetBody.FromSheetMetal("Лист", 1) });
        var sub = Node("Узел", ComponentState.Loadable, Node("A", ComponentState.Loadable), Node("B", ComponentState.Unavailable, Node("C", ComponentState.Loadable)));
        // The tree holds Узел with A and an unavailable B over C, a suppressed A over D, and a
        // hidden A.
        var root = Node("Рама", ComponentState.Loadable, sub, Node("A", ComponentState.Suppressed, Node("D", ComponentState.Loadable)), Node("A", ComponentState.Hidden));
        var scan = new ScanResult(new DocumentInfo("Рама", "Рама.SLDPRT", "По умолчанию", DocumentKind.Assembly), root,
            new[] { new ScanIssue("E", null, "не открыт") });
        // The unavailable node found in the tree is listed before the issue passed in explicitly.
        Assert.Equal(new[] { "B", "E" }, scan.Issues.Select(issue => issue.ComponentName));
        var aggregator = new PositionAggregator();
        var positions = aggregator.Aggregate(scan);
        // The suppressed A and its child D are dropped, C under unavailable B is not expanded, and
        // the hidden A still counts, so A has quantity 2.
        Assert.Equal(new[] { ("Рама.SLDPRT", 1), ("Узел.SLDPRT", 1), ("A.SLDPRT", 2), ("B.SLDPRT", 1) },
            positions.Select(position => (position.Key.FilePath, position.Quantity)));
        // Filtering by Узел keeps that node and the positions below it, not the root.
        Assert.Equal(new[] { "Узел.SLDPRT", "A.SLDPRT", "B.SLDPRT" },
            aggregator.FilterBySubassembly(positions, sub).Select(position => position.Key.FilePath));
    }
}
