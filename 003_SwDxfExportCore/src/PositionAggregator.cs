/*
 * Groups the sheet bodies of a scan into unique sheet positions. Every node that ComponentTree
 * yields adds one occurrence to each of its bodies' positions, keyed by file, configuration and body
 * name, so a part used three times gives one position of quantity 3. Positions keep the order in
 * which they were first met and the properties of their first occurrence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwDxfExport.Core
{
    public sealed class PositionAggregator
    {
        public IReadOnlyList<SheetPosition> Aggregate(ScanResult scan)
        {
            if (scan == null) throw new ArgumentNullException(nameof(scan));
            var groups = new Dictionary<SheetPositionKey, (ComponentNode First, SheetBody Body, List<ComponentNode> Occurrences)>();
            var order = new List<SheetPositionKey>();
            foreach (var node in ComponentTree.Traverse(scan.Root))
            {
                foreach (var body in node.SheetBodies)
                {
                    var key = new SheetPositionKey(node.FilePath ?? "", node.Configuration ?? "", body.Name);
                    if (!groups.TryGetValue(key, out var group))
                    {
                        group = (node, body, new List<ComponentNode>());
                        groups.Add(key, group);
                        order.Add(key);
                    }
                    group.Occurrences.Add(node);
                }
            }

            return Array.AsReadOnly(order.Select(key => groups[key])
                .Select(group => new SheetPosition(group.First.FilePath ?? "", group.First.Configuration ?? "",
                    group.Body, group.First.Properties, group.Occurrences))
                .ToArray());
        }

        /// <summary>Positions with at least one occurrence inside the given branch.</summary>
        public IEnumerable<SheetPosition> FilterBySubassembly(IEnumerable<SheetPosition> positions, ComponentNode branch)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            if (branch == null) throw new ArgumentNullException(nameof(branch));
            var nodes = new HashSet<ComponentNode>(ComponentTree.Traverse(branch));
            return positions.Where(position => position.Occurrences.Any(nodes.Contains));
        }
    }
}
