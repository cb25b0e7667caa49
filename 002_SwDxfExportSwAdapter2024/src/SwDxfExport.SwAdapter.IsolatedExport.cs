/*
 * Fallback export for when the direct export fails. With the target selected, it inserts a
 * delete-body feature into the temporary copy and rebuilds. It then requires the part to hold a
 * single solid body that matches the target's persistent reference taken before the change, and
 * finally hands off to the direct export.
 */
namespace SwDxfExport.SwAdapter2024;

using SwDxfExport.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public sealed partial class SolidWorksAdapter
{
    private sealed class IsolatedBodyExport : IFlatPatternExporter
    {
        /// <summary>
        /// Direct strategy reused for the final step on the isolated body.
        /// </summary>
        private readonly IFlatPatternExporter selected;

        public IsolatedBodyExport(IFlatPatternExporter selected) => this.selected = selected;

        public void Export(ModelDoc2 model, PartDoc part, string bodyName,
            string output, bool bends, CancellationToken token)
        {
            var extension = (ModelDocExtension?)model.Extension;
            FeatureManager? manager = null;
            Feature? inserted = null;
            try
            {
                manager = (FeatureManager?)model.FeatureManager;
                model.ClearSelection2(true);
                var reference = ReadTargetBody(part, bodyName, false, body =>
                {
                    token.ThrowIfCancellationRequested();
                    // The persistent reference is captured before the delete, because the rebuild
                    // may hand back a new Body2 object for the same body.
                    var value = extension?.GetPersistReference3(body);
                    if (value is not byte[] persistent || persistent.Length == 0 || !body.Select2(false, null))
                        throw new SwAdapterException("Не удалось зафиксировать и выбрать тело для изоляции.", bodyName);
                    return value;
                });
                token.ThrowIfCancellationRequested();
                // A null feature or a failed rebuild stops the export before any DXF is written.
                inserted = manager?.InsertDeleteBody2(true);
                if (inserted is null || !model.EditRebuild3())
                    throw new SwAdapterException("Не удалось изолировать и перестроить листовое тело.", bodyName);
                token.ThrowIfCancellationRequested();
                // After isolation, the single remaining body must match the earlier reference, so
                // the DXF cannot come from another body that shares the name.
                ReadTargetBody(part, bodyName, true, body =>
                {
                    if (extension?.IsSamePersistentID(reference, extension.GetPersistReference3(body)) != (int)swObjectEquality.swObjectSame)
                        throw new SwAdapterException("После изоляции не подтверждена идентичность листового тела.", bodyName);
                    return true;
                });
                selected.Export(model, part, bodyName, output, bends, token);
            }
            finally { Release(inserted); Release(manager); Release(extension); }
        }
    }

}
