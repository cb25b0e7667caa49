/*
 * In-memory adapters for previewing the export window without SOLIDWORKS. TwoConfigurations holds
 * one sheet-metal part in two configurations; its scan waits ScanDelay, honours cancellation and
 * reports progress, and its export writes a plain ASCII DXF of the body's rectangular blank to the
 * requested file, refusing to replace a file it was not allowed to overwrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace SwDxfExport.Core.Testing
{
    public static class TestScenarios
    {
        /// <summary>
        /// Both entries share the body name and file path, so PositionAggregator tells them apart
        /// only by configuration and makes two positions of quantity 1. Both ModelProperties
        /// instances also hold the same properties dictionary.
        /// </summary>
        public static PreviewAdapter TwoConfigurations()
        {
            var properties = new Dictionary<string, string> { ["Наименование"] = "Кронштейн" };
            return new PreviewAdapter(
                new DocumentInfo("Кронштейн.SLDPRT", @"C:\Preview\Кронштейн.SLDPRT", "Исполнение 1", DocumentKind.Part),
                new[]
                {
                    ("Исполнение 1", SheetBody.FromSheetMetal("Листовой металл1", 2), new ModelProperties("Ст3", properties), 120d, 80d),
                    ("Исполнение 2", SheetBody.FromSheetMetal("Листовой металл1", 3), new ModelProperties("AISI 304", properties), 150d, 80d)
                });
        }
    }

    public sealed class PreviewAdapter : ISolidWorksAdapter
    {
        private readonly DocumentInfo document;
        /// <summary>
        /// One entry per configuration. Width and Height are the sides of the blank and go into the
        /// DXF without scaling.
        /// </summary>
        private readonly IReadOnlyList<(string Configuration, SheetBody Body, ModelProperties Properties, double Width, double Height)> configurations;

        internal PreviewAdapter(
            DocumentInfo document,
            IReadOnlyList<(string Configuration, SheetBody Body, ModelProperties Properties, double Width, double Height)> configurations)
        {
            this.document = document;
            this.configurations = configurations;
        }

        public event EventHandler ContextChanged;

        /// <summary>How long each scan waits before it returns.</summary>
        public TimeSpan ScanDelay { get; set; }

        public DocumentInfo GetActiveDocument() => document;

        public ScanResult ScanAssembly(CancellationToken cancellationToken, IProgress<ScanProgress> progress = null)
        {
            // Progress counts configurations: with two entries it reports 0 of 2, then 1 of 2,
            // then 2 of 2.
            progress?.Report(new ScanProgress(0, configurations.Count));
            // WaitOne returns as soon as the token is cancelled, so the next line throws at once
            // rather than waiting out ScanDelay.
            cancellationToken.WaitHandle.WaitOne(ScanDelay);
            cancellationToken.ThrowIfCancellationRequested();
            var children = new List<ComponentNode>();
            foreach (var configuration in configurations)
            {
                children.Add(new ComponentNode(configuration.Configuration, document.FilePath, configuration.Configuration,
                    DocumentKind.Part, new ComponentStatus(ComponentState.Loadable), null, new[] { configuration.Body },
                    configuration.Properties));
                progress?.Report(new ScanProgress(children.Count, configurations.Count));
            }
            // The root is marked Assembly even when the document is a part, so each configuration
            // appears as one of its children.
            var root = new ComponentNode(document.Name, document.FilePath, document.Configuration, DocumentKind.Assembly,
                new ComponentStatus(ComponentState.Loadable), children);
            return new ScanResult(document, root);
        }

        public ExportItemResult ExportFlatPattern(ExportRequest request, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = Path.Combine(request.DestinationFolder, request.FileName);
            // If a file already exists at the path, the request fails unless overwriting is
            // allowed, and nothing is written.
            if (File.Exists(path) && !request.AllowOverwrite)
                return new ExportItemResult(ExportItemStatus.Failed, "Файл DXF уже существует.", null);
            foreach (var configuration in configurations)
            {
                // Only the position's configuration is matched, with ordinal comparison, and the
                // first matching entry writes the file.
                if (configuration.Configuration != request.Position.Key.Configuration) continue;
                File.WriteAllText(path, Rectangle(configuration.Width, configuration.Height), Encoding.ASCII);
                return new ExportItemResult(ExportItemStatus.Success, null, path);
            }
            // Reached when no entry has the requested configuration; no file is written.
            return new ExportItemResult(ExportItemStatus.Failed, "Конфигурация не найдена.", null);
        }

        /// <summary>
        /// Exports here change no host state, so there is nothing to restore and nothing to throw.
        /// </summary>
        public void RestoreState()
        {
        }

        /// <summary>
        /// Builds a DXF with only an ENTITIES section, where each LINE gives layer 8 as "0", its
        /// start in codes 10/20 and its end in 11/21. The modulo closes the outline, so 120 by 80
        /// gives (0,0)-(120,0), (120,0)-(120,80), (120,80)-(0,80) and (0,80)-(0,0).
        /// </summary>
        private static string Rectangle(double width, double height)
        {
            var text = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
            var corners = new[] { (0d, 0d), (width, 0d), (width, height), (0d, height) };
            for (var index = 0; index < corners.Length; index++)
            {
                var (x1, y1) = corners[index];
                var (x2, y2) = corners[(index + 1) % corners.Length];
                // Invariant culture keeps a decimal point, so 12.5 is never written as 12,5 under
                // a comma locale.
                text.Append(string.Format(CultureInfo.InvariantCulture,
                    "0\nLINE\n8\n0\n10\n{0}\n20\n{1}\n11\n{2}\n21\n{3}\n", x1, y1, x2, y2));
            }
            return text.Append("0\nENDSEC\n0\nEOF\n").ToString();
        }
    }
}
