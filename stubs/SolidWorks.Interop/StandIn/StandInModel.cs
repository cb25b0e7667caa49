// Stand-in for SOLIDWORKS configurations, components, bodies, features and custom properties.
/*
 * A configuration holds its material, custom properties, bodies with their features, and for an
 * assembly its components. A sheet-metal body carries its thickness, the size of its rectangular
 * flat blank and its bend lines, and gets a SheetMetal feature and, unless told otherwise, a
 * FlatPattern feature fixed on one of its faces. A component refers to a built document (or to none,
 * when its file cannot be loaded) and keeps its suppression state and visibility; a lightweight one
 * gives no model until it is resolved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.StandIn
{
    public sealed class StandInConfiguration : Configuration
    {
        internal StandInConfiguration(StandInDocument document, string name, string? material)
        {
            Document = document;
            Name = name;
            Material = material;
        }

        public StandInDocument Document { get; }
        public string Name { get; }
        public string? Material { get; set; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public List<StandInBody> Bodies { get; } = new List<StandInBody>();
        public List<StandInFeature> Features { get; } = new List<StandInFeature>();
        public List<StandInComponent> Components { get; } = new List<StandInComponent>();

        public StandInBody AddSheetMetalBody(string name, double thicknessMm, double widthMm, double heightMm, bool flatPattern = true)
        {
            var body = new StandInBody(this, name, true, thicknessMm, widthMm, heightMm, Guid.NewGuid());
            Bodies.Add(body);
            Features.Add(new StandInFeature(this, "Листовой металл-" + name, "SheetMetal", body));
            if (flatPattern) Features.Add(new StandInFeature(this, "Развертка-" + name, "FlatPattern", body));
            return body;
        }

        public StandInBody AddSolidBody(string name)
        {
            var body = new StandInBody(this, name, false, 0, 0, 0, Guid.NewGuid());
            Bodies.Add(body);
            return body;
        }

        /// <summary>Adds an instance of a document in one of its configurations; a null document cannot be loaded.</summary>
        public StandInComponent AddComponent(StandInDocument? document, string configuration, string? path = null)
        {
            var stem = System.IO.Path.GetFileNameWithoutExtension(path ?? document?.Path ?? "");
            var component = new StandInComponent(document, path ?? document?.Path, configuration,
                stem + "-" + (Components.Count(item => item.ReferencedConfiguration == configuration
                    && System.IO.Path.GetFileNameWithoutExtension(item.GetPathName() ?? "") == stem) + 1));
            Components.Add(component);
            return component;
        }

        public object? GetRootComponent3(bool Resolve) =>
            Document is StandInAssembly ? new StandInComponent(Document, Document.Path, Name, Document.GetTitle()) : null;

        internal StandInConfiguration CopyTo(StandInDocument document)
        {
            var copy = new StandInConfiguration(document, Name, Material);
            foreach (var pair in Properties) copy.Properties[pair.Key] = pair.Value;
            var bodies = Bodies.ToDictionary(body => body, body => body.CopyTo(copy));
            copy.Bodies.AddRange(bodies.Values);
            copy.Features.AddRange(Features.Select(feature => new StandInFeature(copy, feature.Name, feature.TypeName,
                feature.Body is null ? null : bodies.TryGetValue(feature.Body, out var body) ? body : null) { ErrorCode = feature.ErrorCode }));
            copy.Components.AddRange(Components);
            return copy;
        }
    }

    public sealed class StandInComponent : Component2
    {
        internal StandInComponent(StandInDocument? document, string? path, string configuration, string name)
        {
            Document = document;
            Path = path;
            ReferencedConfiguration = configuration;
            Name2 = name;
        }

        public StandInDocument? Document { get; }
        private string? Path { get; }
        public string Name2 { get; }
        public string? ReferencedConfiguration { get; }
        /// <summary>
        /// Always false here; in SOLIDWORKS a component saved inside its assembly reports true.
        /// </summary>
        public bool IsVirtual => false;
        public swComponentSuppressionState_e State { get; set; } = swComponentSuppressionState_e.swComponentFullyResolved;
        public bool Hidden { get; set; }

        private StandInConfiguration? Configuration =>
            Document?.Configurations.FirstOrDefault(item => item.Name == ReferencedConfiguration);

        public int GetSuppression2() => (int)State;

        /// <summary>Resolving succeeds only for a component whose document exists; returns the state reached.</summary>
        public int SetSuppression2(int State)
        {
            // Unlike SOLIDWORKS, whose return value is an error status, this gives back the
            // resulting state. A resolve request on a component with no document leaves the state
            // as it was.
            var requested = (swComponentSuppressionState_e)State;
            if (requested is swComponentSuppressionState_e.swComponentResolved or swComponentSuppressionState_e.swComponentFullyResolved)
            {
                if (Document is not null) this.State = swComponentSuppressionState_e.swComponentFullyResolved;
            }
            else this.State = requested;
            return (int)this.State;
        }

        public string? GetPathName() => Path;

        public object? GetModelDoc2() => State is swComponentSuppressionState_e.swComponentFullyResolved
            or swComponentSuppressionState_e.swComponentResolved ? Document : null;

        /// <summary>
        /// ConsiderSuppressed is ignored here, so a suppressed component that is not hidden reports
        /// false, whereas SOLIDWORKS counts it as hidden when that flag is true.
        /// </summary>
        public bool IsHidden(bool ConsiderSuppressed) => Hidden;

        public object? GetChildren() => Configuration?.Components.Cast<object>().ToArray() ?? Array.Empty<object>();

        /// <summary>
        /// BodyType is ignored: solid and sheet bodies alike are returned, unlike SOLIDWORKS, which
        /// filters by the type; BodiesInfo is always empty.
        /// </summary>
        public object? GetBodies3(int BodyType, out object BodiesInfo)
        {
            BodiesInfo = Array.Empty<int>();
            return Configuration?.Bodies.Cast<object>().ToArray();
        }

        public object? FirstFeature() => Configuration?.Features.FirstOrDefault();

        /// <summary>
        /// Gives back the entity unchanged, whereas SOLIDWORKS maps an entity of the part into the
        /// context of this component.
        /// </summary>
        public object? GetCorresponding(object Entity) => Entity;
    }

    public sealed class StandInBody : Body2
    {
        internal StandInBody(StandInConfiguration configuration, string name, bool sheetMetal, double thicknessMm,
            double widthMm, double heightMm, Guid id)
        {
            Configuration = configuration;
            Name = name;
            SheetMetal = sheetMetal;
            ThicknessMm = thicknessMm;
            WidthMm = widthMm;
            HeightMm = heightMm;
            Id = id;
        }

        internal StandInConfiguration Configuration { get; }
        public string Name { get; }
        public bool SheetMetal { get; }
        public double ThicknessMm { get; }
        public double WidthMm { get; }
        public double HeightMm { get; }
        internal Guid Id { get; }
        /// <summary>Bend lines on the flat blank, in millimetres.</summary>
        public List<(double X1, double Y1, double X2, double Y2)> BendLines { get; } = new List<(double, double, double, double)>();

        public object? GetFeatures() => Configuration.Features.Where(feature => ReferenceEquals(feature.Body, this)).Cast<object>().ToArray();
        public bool IsSheetMetal() => SheetMetal;

        public bool Select2(bool Append, object? Data)
        {
            Configuration.Document.Select(this, Append);
            return true;
        }

        internal StandInBody CopyTo(StandInConfiguration configuration)
        {
            var copy = new StandInBody(configuration, Name, SheetMetal, ThicknessMm, WidthMm, HeightMm, Id);
            copy.BendLines.AddRange(BendLines);
            return copy;
        }
    }

    public sealed class StandInFeature : Feature, SheetMetalFeatureData, FlatPatternFeatureData, Face2
    {
        internal StandInFeature(StandInConfiguration configuration, string name, string typeName, StandInBody? body)
        {
            Configuration = configuration;
            Name = name;
            TypeName = typeName;
            Body = body;
        }

        private StandInConfiguration Configuration { get; }
        public string Name { get; }
        public string TypeName { get; }
        public StandInBody? Body { get; }
        /// <summary>Rebuild error of the feature; 0 means none.</summary>
        public int ErrorCode { get; set; }

        public string GetTypeName2() => TypeName;
        /// <summary>The feature serves as its own definition: sheet-metal data or flat-pattern data.</summary>
        public object? GetDefinition() => TypeName is "SheetMetal" or "FlatPattern" ? this : null;
        /// <summary>
        /// Always null, whereas SOLIDWORKS features such as a flat pattern have sub-features.
        /// </summary>
        public object? GetFirstSubFeature() => null;
        public object? GetNextSubFeature() => null;

        public object? GetNextFeature()
        {
            var index = Configuration.Features.IndexOf(this);
            return index >= 0 && index + 1 < Configuration.Features.Count ? Configuration.Features[index + 1] : null;
        }

        public int GetErrorCode2(out bool IsWarning)
        {
            IsWarning = false;
            return ErrorCode;
        }

        public bool Select2(bool Append, int Mark)
        {
            Configuration.Document.Select(this, Append);
            return true;
        }

        public double Thickness => (Body?.ThicknessMm ?? 0) / 1000d;

        public int GetOverrideDefaultParameter2(int Param, out bool Override)
        {
            Override = true;
            return (int)swSheetMetalError_e.swSheetMetalNoError;
        }

        /// <summary>The fixed face of a flat pattern lies on its body; the feature stands for that face.</summary>
        public object? FixedFace2 => TypeName == "FlatPattern" ? this : null;
        /// <summary>
        /// Always false, so access to the definition's selections is never granted; releasing does
        /// nothing.
        /// </summary>
        public bool AccessSelections(object TopDoc, object? Component) => false;
        public void ReleaseSelectionAccess()
        {
        }

        public object? GetBody() => Body;
    }

    internal sealed class StandInProperties : CustomPropertyManager
    {
        private readonly IDictionary<string, string> values;

        internal StandInProperties(IDictionary<string, string> values) => this.values = values;

        public object? GetNames() => values.Keys.ToArray();

        public int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut,
            out bool WasResolved, out bool LinkToProperty)
        {
            var found = values.TryGetValue(FieldName, out var value);
            // The stored text is given as both the raw and the resolved value, whereas SOLIDWORKS
            // evaluates linked expressions for the resolved one. UseCached is ignored.
            ValOut = ResolvedValOut = value ?? "";
            WasResolved = found;
            LinkToProperty = false;
            return (int)(found ? swCustomInfoGetResult_e.swCustomInfoGetResult_ResolvedValue
                : swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent);
        }
    }
}
