/*
 * Defines immutable data types for a scanned document hierarchy. ComponentNode forms the tree, and
 * each node carries its availability status, sheet bodies and property snapshot. ScanResult holds
 * the root with its document identity and a list of issues. Constructors copy incoming collections
 * into read-only arrays, so later changes to the caller's sequences do not reach the model. At
 * construction ScanResult turns every node from ComponentTree.Traverse(Root) whose state is
 * Unavailable into a ScanIssue, placed before any issues passed in explicitly.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace SwDxfExport.Core
{
    /// <summary>Availability of a document or component instance.</summary>
    public sealed class ComponentStatus
    {
        /// <summary>Creates an immutable component availability status.</summary>
        public ComponentStatus(ComponentState state, string reason = null)
        {
            State = state;
            // Reason may be null, and nothing here ties it to the state.
            Reason = reason;
        }

        /// <summary>Indicates whether the item is available, suppressed or unavailable.</summary>
        public ComponentState State { get; }

        /// <summary>Provides an optional user-facing or diagnostic reason.</summary>
        public string Reason { get; }
    }

    /// <summary>Read-only model properties used when constructing a sheet position.</summary>
    public sealed class ModelProperties
    {
        /// <summary>Creates a copied immutable property snapshot.</summary>
        /// <param name="material">Optional material name; <see langword="null"/> means unspecified.</param>
        /// <param name="customProperties">Optional case-insensitive custom properties copied into the snapshot.</param>
        public ModelProperties(string material = null,
                               IDictionary<string, string> customProperties = null)
        {
            Material = material;
            // Keys ignore letter case, so when the source holds keys differing only in case, e.g.
            // "Mass" and "MASS", the one enumerated last keeps its value under the first spelling.
            var values = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (customProperties != null)
            {
                foreach (var property in customProperties)
                {
                    // The indexer overwrites instead of adding, so case-duplicate keys do not
                    // throw.
                    values[property.Key] = property.Value;
                }
            }
            // Wraps a dictionary that nothing else references, so the snapshot cannot change after
            // construction.
            CustomProperties = new ReadOnlyDictionary<string, string>(values);
        }

        /// <summary>Material reported by SOLIDWORKS, or <see langword="null"/> when unspecified.</summary>
        public string Material { get; }
        /// <summary>Custom property name/value pairs merged from all exposed sources.</summary>
        public IReadOnlyDictionary<string, string> CustomProperties { get; }
    }

    /// <summary>
    /// Document or component instance scanned from SOLIDWORKS.
    /// File paths identify documents; component instance names are used for hierarchy paths.
    /// </summary>
    public sealed class ComponentNode
    {
        /// <summary>Creates one document or component instance node and defensively copies child/body collections.</summary>
        /// <exception cref="System.ArgumentNullException"><paramref name="status"/> is <see langword="null"/>.</exception>
        public ComponentNode(
            string name, string filePath, string configuration, DocumentKind kind,
            ComponentStatus status,
            IEnumerable<ComponentNode> children = null,
            IEnumerable<SheetBody> sheetBodies = null,
            ModelProperties properties = null)
        {
            Name = name;
            FilePath = filePath;
            Configuration = configuration;
            Kind = kind;
            // Status is the only required argument; null name, path and configuration are stored
            // as given.
            Status = status ?? throw new System.ArgumentNullException(nameof(status));
            // ToArray reads the sequence once, so a lazy or later-modified source does not affect
            // the node, and null becomes an empty list.
            Children = System.Array.AsReadOnly((children ?? Enumerable.Empty<ComponentNode>()).ToArray());
            SheetBodies = System.Array.AsReadOnly(
                (sheetBodies ?? Enumerable.Empty<SheetBody>()).ToArray());
            // A missing snapshot becomes one with null material and no custom properties, so
            // callers never see a null Properties.
            Properties = properties ?? new ModelProperties();
        }

        /// <summary>Display name; component instance name for child nodes.</summary>
        public string Name { get; }
        /// <summary>Model file path; may be empty for unsaved documents.</summary>
        public string FilePath { get; }
        /// <summary>Configuration name or scan-time context when one is available.</summary>
        public string Configuration { get; }
        /// <summary>Structural kind represented by this node.</summary>
        public DocumentKind Kind { get; }
        /// <summary>Availability and virtual/suppressed metadata for this node.</summary>
        public ComponentStatus Status { get; }
        /// <summary>Immutable direct child components in traversal order.</summary>
        public IReadOnlyList<ComponentNode> Children { get; }
        /// <summary>Immutable flat sheet bodies exposed by this document.</summary>
        public IReadOnlyList<SheetBody> SheetBodies { get; }
        /// <summary>Immutable material and custom properties exposed by the model.</summary>
        public ModelProperties Properties { get; }
    }

    /// <summary>User-visible diagnostic for an unavailable document or component instance.</summary>
    public sealed class ScanIssue
    {
        /// <summary>
        /// Copies name, path and status from a node; ScanResult uses it only for nodes in the
        /// Unavailable state, so Status carries that node's reason.
        /// </summary>
        internal ScanIssue(ComponentNode component)
        {
            ComponentName = component.Name;
            FilePath = component.FilePath;
            Status = component.Status;
        }

        /// <summary>Creates an explicit host/open/read issue, e.g. for a document that could not be opened.</summary>
        public ScanIssue(string componentName, string filePath, string reason)
        {
            // Name and reason are required, while filePath may be null.
            ComponentName = componentName ?? throw new System.ArgumentNullException(nameof(componentName));
            FilePath = filePath;
            // Explicit issues are always Unavailable, like those built from nodes.
            Status = new ComponentStatus(
                ComponentState.Unavailable, reason ?? throw new System.ArgumentNullException(nameof(reason)));
        }

        /// <summary>Name shown for the unavailable document or component instance.</summary>
        public string ComponentName { get; }
        /// <summary>Best-effort path associated with the failure; may be empty.</summary>
        public string FilePath { get; }
        /// <summary>Unavailable state and diagnostic reason.</summary>
        public ComponentStatus Status { get; }
    }

    /// <summary>Snapshot of the active host document assembly hierarchy.</summary>
    public sealed class ScanResult
    {
        /// <summary>Creates a scan snapshot whose issues come only from unavailable component nodes.</summary>
        public ScanResult(DocumentInfo document, ComponentNode root)
            : this(document, root, System.Array.Empty<ScanIssue>()) { }

        /// <summary>Converts unavailable component nodes into issues, then appends explicit scan issues.</summary>
        public ScanResult(DocumentInfo document, ComponentNode root, IEnumerable<ScanIssue> issues)
        {
            // All three arguments are checked before any issue is built.
            Document = document ?? throw new System.ArgumentNullException(nameof(document));
            Root = root ?? throw new System.ArgumentNullException(nameof(root));
            if (issues == null) throw new System.ArgumentNullException(nameof(issues));

            // Node issues come first, in the order Traverse yields them, and explicit issues
            // follow. For example, two unavailable nodes plus one explicit issue give three
            // entries with the explicit one last.
            var unavailable = ComponentTree.Traverse(Root)
                .Where(node => node.Status.State == ComponentState.Unavailable)
                .Select(node => new ScanIssue(node));
            // ToArray runs the traversal here, so the issue list is fixed at construction.
            Issues = System.Array.AsReadOnly(unavailable.Concat(issues).ToArray());
        }

        /// <summary>Active top document; its hierarchy path is empty.</summary>
        public DocumentInfo Document { get; }
        /// <summary>Recursively built component tree rooted at the active document.</summary>
        public ComponentNode Root { get; }
        /// <summary>Immutable diagnostics shown when the snapshot is opened.</summary>
        public IReadOnlyList<ScanIssue> Issues { get; }
    }

    /// <summary>Identifies a document and its configuration.</summary>
    public sealed class DocumentInfo
    {
        /// <summary>Creates immutable document identity.</summary>
        public DocumentInfo(string name, string filePath, string configuration, DocumentKind kind)
        {
            // None of the values is checked; a null configuration is allowed.
            Name = name;
            FilePath = filePath;
            Configuration = configuration;
            Kind = kind;
        }

        /// <summary>Display name of the document.</summary>
        public string Name { get; }
        /// <summary>Document file path; may be empty for unsaved or pseudo-components.</summary>
        public string FilePath { get; }
        /// <summary>Configuration used for scanning and generation; <see langword="null"/> for a pseudo-component.</summary>
        public string Configuration { get; }
        /// <summary>Structural kind of the document.</summary>
        public DocumentKind Kind { get; }
    }
}
