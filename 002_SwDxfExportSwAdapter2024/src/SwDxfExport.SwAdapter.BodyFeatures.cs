/*
 * Collects sheet-metal data for bodies in two passes. ReadBodyFeatures walks one body's own
 * features, adding thickness from SheetMetal features and noting any FlatPattern feature.
 * ReadFlatPatterns walks the whole feature tree, subfeatures included, and MatchFlatPattern ties
 * each FlatPattern to the bodies that carry its fixed entity. Entities are compared through
 * ISldWorks.IsSame.
 */
namespace SwDxfExport.SwAdapter2024;

using System.Runtime.InteropServices;
using SwDxfExport.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public sealed partial class SolidWorksAdapter
{
    /// <summary>
    /// Every SheetMetal feature on the body adds a thickness, so two features that disagree make
    /// the body ambiguous.
    /// </summary>
    private static void ReadBodyFeatures(BodyScan sheet, double? templateThickness, CancellationToken token)
    {
        var raw = sheet.Body.GetFeatures() as object[] ?? [];
        try
        {
            foreach (var value in raw)
            {
                token.ThrowIfCancellationRequested();
                if (value is not Feature feature) continue;
                switch (feature.GetTypeName2())
                {
                    case "SheetMetal":
                        var definition = feature.GetDefinition();
                        try
                        {
                            if (definition is SheetMetalFeatureData data)
                            {
                                // Inherited thickness comes from the solved model/template;
                                // only a local override may replace that effective value.
                                var thickness = data.Thickness;
                                // Example: with a template thickness of 0.0015 and a feature
                                // reporting 0.002 without a local override, 0.0015 is recorded. If
                                // the override query fails, or there is no template, the feature's
                                // own value is used.
                                if (templateThickness is not null
                                    && data.GetOverrideDefaultParameter2(
                                        (int)swSheetMetalParameter_e.swSheetMetalParameterThickness,
                                        out var localThickness) == (int)swSheetMetalError_e.swSheetMetalNoError
                                    && !localThickness)
                                    thickness = templateThickness.Value;
                                sheet.AddThickness(thickness);
                            }
                        }
                        finally { Release(definition); }
                        break;
                    case "FlatPattern":
                        sheet.RecordAssociatedPattern(feature);
                        break;
                }
            }
        }
        finally { foreach (var value in raw) Release(value); }
    }

    private void ReadFlatPatterns(
        Feature? feature,
        bool subfeatures,
        List<BodyScan> bodies,
        CancellationToken token,
        ModelDoc2 topDocument,
        Component2? component)
    {
        Feature? next;
        // Each feature is released in the finally after its successor has been fetched, so the
        // walk never holds more than the current chain.
        for (; feature is not null; feature = next)
        {
            next = null;
            try
            {
                token.ThrowIfCancellationRequested();
                if (feature.GetTypeName2() == "FlatPattern")
                    MatchFlatPattern(feature, bodies, token, topDocument, component);
                // Recursion into subfeatures passes true, so siblings there are followed with
                // GetNextSubFeature instead of GetNextFeature.
                ReadFlatPatterns((Feature?)feature.GetFirstSubFeature(), true,
                    bodies, token, topDocument, component);
                next = (Feature?)(subfeatures ? feature.GetNextSubFeature() : feature.GetNextFeature());
            }
            finally { Release(feature); }
        }
    }

    /// <summary>
    /// Features whose definition is not flat-pattern data are skipped without recording anything.
    /// </summary>
    private void MatchFlatPattern(
        Feature feature,
        List<BodyScan> bodies,
        CancellationToken token,
        ModelDoc2 topDocument,
        Component2? component)
    {
        object? definitionObject = null;
        try
        {
            definitionObject = feature.GetDefinition();
            if (definitionObject is not FlatPatternFeatureData data) return;

            var matches = FindFixedBodyMatches(data, bodies, token);
            // Selection access is requested only when the direct match finds nothing. It is opened
            // against the top document and the component (null for a part) and is always released
            // after the retry.
            if (matches.Count == 0 && data.AccessSelections(topDocument, component))
            {
                try { matches = FindFixedBodyMatches(data, bodies, token); }
                finally { data.ReleaseSelectionAccess(); }
            }
            // One pattern can match several candidate bodies, and each of them records it.
            foreach (var match in matches) match.RecordMatchedPattern(feature);
        }
        finally { Release(definitionObject); }
    }

    private List<BodyScan> FindFixedBodyMatches(
        FlatPatternFeatureData data,
        List<BodyScan> bodies,
        CancellationToken token)
    {
        var matches = new List<BodyScan>();
        object? fixedEntity = null;
        try
        {
            // A COM failure while reading the fixed entity or comparing bodies clears all matches
            // instead of keeping a partial list.
            fixedEntity = data.FixedFace2;
            foreach (var candidate in bodies)
            {
                token.ThrowIfCancellationRequested();
                if (IsFixedOnBody(fixedEntity, candidate.Body)) matches.Add(candidate);
            }
        }
        catch (COMException)
        {
            // Malformed or cleared flat-pattern state cannot be matched reliably.
            matches.Clear();
        }
        finally { Release(fixedEntity); }
        return matches;
    }

    /// <summary>
    /// A face or edge matches through its body. A vertex matches only when every one of its edges
    /// lies on the body, and a vertex with no edges never matches. Any other entity type is not
    /// matched.
    /// </summary>
    private bool IsFixedOnBody(object? entity, Body2 body)
    {
        switch (entity)
        {
            case Face2 face:
                return IsSameBody(face.GetBody(), body);
            case Edge edge:
                return IsSameBody(edge.GetBody(), body);
            case Vertex vertex:
                var edges = vertex.GetEdges() as object[] ?? [];
                try
                {
                    if (edges.Length == 0) return false;
                    foreach (var value in edges)
                        if (value is not Edge edge || !IsSameBody(edge.GetBody(), body))
                            return false;
                    return true;
                }
                finally { foreach (var value in edges) Release(value); }
            default:
                return false;
        }
    }

    /// <summary>
    /// Releases candidate after the comparison, so callers pass the fresh reference returned by
    /// GetBody.
    /// </summary>
    private bool IsSameBody(object? candidate, Body2 body)
    {
        try { return candidate is not null && application.IsSame(candidate, body) == (int)swObjectEquality.swObjectSame; }
        finally { Release(candidate); }
    }

}
