using System.Windows;
using System.Windows.Media;

namespace basictranscription_csharp
{
    public partial class MainWindow : Window
    {
        // The same visual-tree search SmoothScroll uses to find a control's ScrollViewer.
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
            => SmoothScroll.FindDescendant<T>(parent);

        /// <summary>
        /// The nearest element of type T at or above child. Content elements (a Run under the
        /// mouse) have no visual parent, so their logical parent is followed up to the visuals.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? child) where T : DependencyObject
        {
            for (var node = child; node != null;
                 node = node is Visual or System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(node)
                     : LogicalTreeHelper.GetParent(node))
                if (node is T hit) return hit;
            return null;
        }
    }
}
