/*
 * Direct export strategy: it finds the flat-pattern feature tied to the target body, selects only
 * that feature and has SOLIDWORKS write the sheet-metal DXF. ReadFlatPatterns runs with the one
 * body as its only candidate, so its matching yields either that body's pattern name or the reason
 * it has none.
 */
namespace SwDxfExport.SwAdapter2024;

using SwDxfExport.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public sealed partial class SolidWorksAdapter
{
    private sealed class SelectedFlatPatternExport : IFlatPatternExporter
    {
        private readonly SolidWorksAdapter adapter;
        public SelectedFlatPatternExport(SolidWorksAdapter adapter) => this.adapter = adapter;

        public void Export(ModelDoc2 model, PartDoc part, string bodyName,
            string output, bool bends, CancellationToken token)
        {
            // The pattern name is read while the body reference is still held, because
            // ReadTargetBody releases every body afterwards.
            var patternName = ReadTargetBody(part, bodyName, false, body =>
            {
                var candidates = new List<BodyScan> { new(body, bodyName) };
                adapter.ReadFlatPatterns((Feature?)model.FirstFeature(), false, candidates,
                    token, model, null);
                // FlatPatternFailure covers a missing, ambiguous or failed pattern. When it is
                // null, MatchedPattern is not null.
                if (candidates[0].FlatPatternFailure is not null)
                    throw new SwAdapterException(candidates[0].FlatPatternFailure!, bodyName);
                return candidates[0].MatchedPattern;
            });
            token.ThrowIfCancellationRequested();
            var feature = (Feature?)part.FeatureByName(patternName);
            SelectionMgr? selection = null;
            try
            {
                selection = (SelectionMgr?)model.SelectionManager;
                model.ClearSelection2(true);
                // Exactly one selected object is required, so only the target pattern feeds the
                // export.
                if (feature is null || !feature.Select2(false, -1)
                    || selection?.GetSelectedObjectCount2(-1) != 1)
                    throw new SwAdapterException("Не удалось выделить развёртку целевого тела.", patternName);
                token.ThrowIfCancellationRequested();
                // Flat-pattern geometry, optionally with bend lines.
                if (!part.ExportToDWG2(output, model.GetPathName(),
                        (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal, true,
                        null, false, false,
                        1 | (bends ? 4 : 0),
                        null))
                {
                    // On a false return, the feature's error code and warning flag are added to
                    // the details.
                    var error = feature.GetErrorCode2(out var warning);
                    throw new SwAdapterException("SOLIDWORKS не смог построить или сохранить развёртку.",
                        string.Format("ExportToDWG2=false, feature={0}, featureError={1}, warning={2}, path={3}",
                            patternName, error, warning, output));
                }
                // A true return without a non-empty file still counts as a failure.
                if (!File.Exists(output) || new FileInfo(output).Length == 0)
                    throw new SwAdapterException("SOLIDWORKS не создал непустой DXF.", output);
            }
            finally { Release(selection); Release(feature); }
        }
    }

}
