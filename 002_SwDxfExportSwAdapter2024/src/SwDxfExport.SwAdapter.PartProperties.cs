/*
 * Reads a part's custom properties and material, and the thickness its sheet-metal template gives
 * bodies by default. Document-level properties are merged first and then overwritten by the
 * configuration's; names are compared without regard to case.
 */
namespace SwDxfExport.SwAdapter2024;

using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SwDxfExport.Core;

public sealed partial class SolidWorksAdapter
{
    private static ModelProperties? ReadProperties(
        ModelDoc2 model,
        PartDoc part,
        string? configuration,
        CancellationToken token)
    {
        ModelDocExtension? extension = null;
        try
        {
            extension = (ModelDocExtension?)model.Extension;
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The empty configuration name reads document-level properties; configuration values
            // added after them win on duplicate names.
            MergeProperties(extension?.get_CustomPropertyManager(""), values, token);
            if (!string.IsNullOrEmpty(configuration))
                MergeProperties(extension?.get_CustomPropertyManager(configuration), values, token);
            // Reads the material for the given configuration, or passes an empty name when none is
            // given; a null result becomes an empty string.
            var material = part.GetMaterialPropertyName2(configuration ?? "", out _);
            return new ModelProperties(material ?? "", values);
        }
        finally { Release(extension); }
    }

    private static void MergeProperties(
        CustomPropertyManager? manager,
        Dictionary<string, string> properties,
        CancellationToken token)
    {
        if (manager is null) return;
        try
        {
            var names = manager.GetNames() as string[] ?? [];
            foreach (var property in names)
            {
                token.ThrowIfCancellationRequested();
                // The resolved value is preferred over the raw text, and any property reported as
                // not present is skipped.
                if (manager.Get6(property, true, out var raw, out var resolved, out _, out _)
                    != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
                    properties[property] = resolved ?? raw ?? "";
            }
        }
        finally { Release(manager); }
    }

    /// <summary>
    /// Returns null when the model has no template sheet-metal feature. The result feeds
    /// ReadBodyFeatures as the inherited thickness.
    /// </summary>
    private static double? ReadTemplateThickness(ModelDoc2 model, Component2? component)
    {
        var extension = (ModelDocExtension)model.Extension;
        object? templateObject = null;
        object? corresponding = null;
        object? definitionObject = null;
        try
        {
            templateObject = extension.GetTemplateSheetMetal();
            if (templateObject is not Feature feature) return null;

            // Use the nested-instance feature whose state was solved for this body.
            corresponding = component?.GetCorresponding(feature);
            // For a component, only the corresponding feature's definition is read; if that is not
            // a Feature, the result is null.
            var current = (component is null ? feature : corresponding as Feature)?.GetDefinition();
            definitionObject = current;
            return (current as SheetMetalFeatureData)?.Thickness;
        }
        finally
        {
            Release(definitionObject);
            Release(corresponding);
            Release(templateObject);
            Release(extension);
        }
    }
}
