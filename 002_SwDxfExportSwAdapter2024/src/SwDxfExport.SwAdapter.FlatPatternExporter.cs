/*
 * Shared contract of the two export strategies, so IsolatedBodyExport can wrap
 * SelectedFlatPatternExport and delegate its final step to it.
 */
namespace SwDxfExport.SwAdapter2024;

using SolidWorks.Interop.sldworks;
using SwDxfExport.Core;

public sealed partial class SolidWorksAdapter
{
    internal interface IFlatPatternExporter
    {
        void Export(
            ModelDoc2 model,
            PartDoc part,
            string bodyName,
            string output,
            bool bends,
            CancellationToken token);
    }
}
