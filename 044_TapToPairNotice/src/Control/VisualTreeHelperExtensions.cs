/*
 * Searches an element's visual tree depth-first for the first descendant of a given type.
 */
using System.Windows;
using System.Windows.Media;

namespace TapToPairNotice.Control
{
    public static class VisualTreeHelperExtensions
    {
        /// <summary>
        /// 在可视树中查找第一个指定类型的子元素。
        /// </summary>
        /// <typeparam name="T">要查找的元素类型</typeparam>
        /// <param name="parent">父元素</param>
        /// <returns>匹配的元素，未找到返回 null</returns>
        public static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            // Each child is tested before its own subtree, and all of child 0's subtree is
            // searched before child 1, so a deep match under child 0 wins over child 1 itself.
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T tChild)
                    return tChild;

                // Recursion goes one level per tree depth.
                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }
    }
}
