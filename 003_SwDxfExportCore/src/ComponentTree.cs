/*
 * Walks a scanned component tree depth-first in pre-order using an explicit stack. A suppressed
 * node is dropped together with its whole subtree. An unavailable node is still yielded, but its
 * children are not visited.
 */
using System.Collections.Generic;

namespace SwDxfExport.Core
{
    /// <summary>Traverses scanned components without using model geometry.</summary>
    internal static class ComponentTree
    {
        internal static IEnumerable<ComponentNode> Traverse(ComponentNode root)
        {
            var pending = new Stack<ComponentNode>();
            pending.Push(root);

            while (pending.Count > 0)
            {
                var node = pending.Pop();
                if (node.Status.State == ComponentState.Suppressed)
                {
                    continue;
                }

                yield return node;
                if (node.Status.State == ComponentState.Unavailable)
                {
                    continue;
                }

                // Children are pushed in reverse so that they pop, and are yielded, in their
                // original list order.
                for (var index = node.Children.Count - 1; index >= 0; index--)
                {
                    pending.Push(node.Children[index]);
                }
            }
        }
    }
}
