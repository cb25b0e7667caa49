/*
 * Per-body record used by the scan and the export. It gathers thickness from sheet-metal features
 * and the flat-pattern feature matched to the body. FlatPatternFailure turns the recorded state
 * into a message; it is null only when one pattern name matched without a feature error.
 */
namespace SwDxfExport.SwAdapter2024;

using SwDxfExport.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

public sealed partial class SolidWorksAdapter
{
    private sealed class BodyScan
    {
        /// <summary>
        /// Name of a FlatPattern feature found among the body's own features. It only selects which
        /// of the two missing-pattern messages is shown.
        /// </summary>
        private string? associatedPattern;
        private string? matchedPattern;
        /// <summary>
        /// Set when two different pattern names match; it stays set for the life of the record.
        /// </summary>
        private bool ambiguousPattern;
        private string? patternError;

        public BodyScan(Body2 body, string name)
        {
            Body = body;
            Name = name;
        }

        public Body2 Body { get; }
        public string Name { get; }
        /// <summary>Authoritative positive thickness in metres.</summary>
        public double? ThicknessMetres { get; private set; }
        private bool AmbiguousThickness { get; set; }
        public bool ThicknessReadFailed { get; set; }
        /// <summary>
        /// A thickness is usable only if one exists, no conflicting value was seen and feature
        /// reading did not fail.
        /// </summary>
        public bool HasUsableThickness => ThicknessMetres is not null
            && !AmbiguousThickness && !ThicknessReadFailed;
        public string? MatchedPattern => matchedPattern;
        /// <summary>
        /// Checks in priority order: ambiguity, then a recorded feature error, then success, then
        /// the kind of missing pattern.
        /// </summary>
        public string? FlatPatternFailure
        {
            get
            {
                if (ambiguousPattern) return "Найдено несколько развёрток для листового тела.";
                if (patternError is not null) return patternError;
                if (matchedPattern is not null) return null;
                return associatedPattern is null
                    ? "Развёртка листового тела отсутствует или не связана с телом."
                    : "Не удалось связать фиксированный элемент развёртки с листовым телом.";
            }
        }

        public void AddThickness(double metres)
        {
            // Rejects zero, negative and NaN values, and values whose millimetre conversion would
            // overflow to infinity. For example, 0.002 m is kept and later shown as 2 mm.
            if (metres <= 0 || double.IsNaN(metres) || double.IsInfinity(metres * MillimetresPerMetre)) return;
            if (ThicknessMetres is not null)
            {
                // A second value more than 1e-9 m away marks the thickness ambiguous for good. For
                // example, 0.002 followed by 0.003 drops the body from the results.
                if (Math.Abs(ThicknessMetres.Value - metres) > 1e-9)
                {
                    AmbiguousThickness = true;
                    return;
                }
            }
            ThicknessMetres = metres;
        }

        public void RecordAssociatedPattern(Feature feature)
        {
            associatedPattern = feature.Name;
            RecordError(feature);
        }

        public void RecordMatchedPattern(Feature feature)
        {
            var name = feature.Name;
            // The same name matched again is not ambiguous; only a different name is.
            if (matchedPattern is not null && !string.Equals(matchedPattern, name, StringComparison.Ordinal))
                ambiguousPattern = true;
            matchedPattern = name;
            RecordError(feature);
        }

        private void RecordError(Feature feature)
        {
            var error = feature.GetErrorCode2(out var warning);
            // A feature error is recorded only when it is not flagged as a warning, and a later
            // error replaces the earlier message.
            if (error != (int)swFeatureError_e.swFeatureErrorNone && !warning)
                patternError = string.Format("Не удалось построить развёртку «{0}» (код SOLIDWORKS {1}).", feature.Name, error);
        }
    }

}
