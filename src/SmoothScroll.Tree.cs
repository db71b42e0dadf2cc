using System.Windows;
using System.Windows.Media;

namespace basictranscription_csharp;

public static partial class SmoothScroll
{
    /// <summary>
    /// The first element of type T below root in the visual tree, breadth-first so the outermost
    /// match wins (a control's own ScrollViewer before one nested in its content). Null when the
    /// template has not been applied yet.
    /// </summary>
    public static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var queue = new Queue<DependencyObject>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            // Only visuals have visual children; content elements end the branch.
            if (node is not (Visual or System.Windows.Media.Media3D.Visual3D)) continue;
            int n = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(node, i);
                if (child is T hit) return hit;
                queue.Enqueue(child);
            }
        }
        return null;
    }
}
