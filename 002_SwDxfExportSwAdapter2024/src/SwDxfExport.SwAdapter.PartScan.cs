/*
 * Reads one part's sheet-metal bodies into SheetBody records. It keeps sheet-metal solid bodies,
 * reads properties through the shared cache, reads thickness from each body's features, and
 * matches flat patterns over the feature tree. Only bodies with a name and one unambiguous
 * thickness are kept; the others become scan issues.
 */
namespace SwDxfExport.SwAdapter2024;

using System.Runtime.InteropServices;
using SwDxfExport.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public sealed partial class SolidWorksAdapter
{
    private (IReadOnlyList<SheetBody> Bodies, ModelProperties? Properties) ReadPart(
        ModelDoc2 model,
        Component2? component,
        string name,
        string? path,
        string? configuration,
        List<ScanIssue> issues,
        CancellationToken token,
        ModelDoc2 topDocument,
        Dictionary<(string Path, string Configuration), ModelProperties>? partProperties = null)
    {
        token.ThrowIfCancellationRequested();
        var part = (PartDoc)model;
        // In an assembly the bodies come from the component, so they belong to that occurrence; a
        // part read directly uses its own bodies.
        var raw = (component is null
                ? part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[]
                : component.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[]) ?? [];
        try
        {
            var scans = new List<BodyScan>();
            foreach (var value in raw)
            {
                token.ThrowIfCancellationRequested();
                if (value is Body2 body && body.IsSheetMetal()) scans.Add(new BodyScan(body, body.Name));
            }
            // A part without sheet-metal bodies returns no bodies and empty properties, and skips
            // reading properties entirely.
            if (scans.Count == 0) return ([], new ModelProperties(null, null));

            var propertyKey = (path, configuration);
            ModelProperties? values;
            // On a cache miss the properties are read and added. With no cache they are read every
            // time.
            if (partProperties is null || !partProperties.TryGetValue(propertyKey, out values))
            {
                values = ReadProperties(model, part, configuration, token);
                partProperties?.Add(propertyKey, values!);
            }
            var templateThickness = ReadTemplateThickness(model, component);
            foreach (var sheet in scans)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    ReadBodyFeatures(sheet, templateThickness, token);
                }
                catch (COMException exception)
                {
                    // A COM failure while reading features marks the body and adds one issue; the
                    // later check then skips it without adding a second one.
                    sheet.ThicknessReadFailed = true;
                    issues.Add(new ScanIssue(name, path,
                        string.Format("Не удалось прочитать фичи листового тела «{0}» (HRESULT 0x{1:X8}).", sheet.Name, exception.ErrorCode)));
                }
            }

            // Flat patterns are matched over the component's features in an assembly and over the
            // model's features for a part.
            var firstFeature = component is null
                ? (Feature?)model.FirstFeature()
                : (Feature?)component.FirstFeature();
            ReadFlatPatterns(firstFeature, false, scans, token, topDocument, component);

            var bodies = new List<SheetBody>(scans.Count);
            foreach (var sheet in scans)
            {
                token.ThrowIfCancellationRequested();
                // Bodies without a usable thickness or with a blank name are dropped. Flat-pattern
                // problems never drop a body; they travel with it as failure text.
                if (!sheet.HasUsableThickness || string.IsNullOrWhiteSpace(sheet.Name))
                {
                    if (!sheet.ThicknessReadFailed) issues.Add(new ScanIssue(name, path,
                        "Не удалось однозначно определить имя или толщину листового тела «" + sheet.Name + "»."));
                    continue;
                }
                // Thickness is converted from metres to millimetres, for example 0.002 becomes 2.
                bodies.Add(SheetBody.FromSheetMetal(sheet.Name,
                    sheet.ThicknessMetres!.Value * MillimetresPerMetre, sheet.FlatPatternFailure));
            }
            return (bodies, values);
        }
        finally { foreach (var value in raw) Release(value); }
    }

}
