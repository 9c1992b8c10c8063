// Stand-in for the maker's base library (RSG.Base.Windows.Helpers): tree helpers, with only the
// members that this project's code calls.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace RSG.Base.Windows.Helpers
{
    public static class DependencyObjectHelpers
    {
        /// <summary>
        /// The element itself or its nearest ancestor of type T, walking visual parents, and
        /// logical parents where there is no visual one (pop-ups); null when there is none.
        /// </summary>
        public static T FindAncestorOrSelf<T>(this DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
            {
                DependencyObject parent = (element is Visual || element is Visual3D) ? VisualTreeHelper.GetParent(element) : null;
                element = parent ?? LogicalTreeHelper.GetParent(element);
            }
            return element as T;
        }
    }
}
