/*
 * Static helpers that search the visual tree. Two of them search depth-first down from a parent
 * for an element with a given name, and one walks up the parent chain to the nearest element of a
 * given type. The downward searches return what they find through a ref argument and do not stop
 * at the first match.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public class UIHelper
{
    /// <summary>
    /// Helper method for getting a TextBlock with specific name
    /// </summary>
    /// <param name="element">Parent element</param>
    /// <param name="name">Name</param>
    /// <param name="tb">TextBlock</param>
    public static TextBlock GetTextBlockByName(FrameworkElement element, string name, ref TextBlock tb)
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(element);

        for (int i = 0; i < childrenCount; i++)
        {
            FrameworkElement child = VisualTreeHelper.GetChild(element, i) as FrameworkElement;
            if (child != null)
            {

                // The runtime type name must be exactly TextBlock, so subclasses are not matched.
                // Because the search goes on after a match, the last match in depth-first order
                // wins.
                if (child.GetType().Name == "TextBlock" && child.Name == name)
                {
                    tb = (TextBlock)child;
                }

                GetTextBlockByName(child, name, ref tb);
            }
        }

        return tb;
    }
    /// <summary>
    /// Helper method for getting a FrameWorkElmenet with specific name
    /// </summary>
	/// <typeparam name="T">FrameWorkElement</typeparam>
    /// <param name="parent">Parent element</param>
    /// <param name="name">Name</param>
    /// <param name="control">Control</param>
    public static void GetChildByName<T>(FrameworkElement parent, string name, ref T control) where T : FrameworkElement
    {
        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

        for (int i = 0; i < childrenCount; i++)
        {
            FrameworkElement child = VisualTreeHelper.GetChild(parent, i) as FrameworkElement;
            if (child != null)
            {

                if (child.Name == name)
                {
                    // The break skips only the rest of the siblings at this level. Outer calls
                    // keep scanning, so a later match can overwrite control, and a match of
                    // another type sets it to null.
                    control = child as T;
                    break;
                }

                GetChildByName(child, name, ref control);
            }
        }
    }

    public static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
    {
        do
        {
            // The starting element is returned if it is already a T. Null comes back once the root
            // has been passed.
            if (current is T)
            {
                return (T)current;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        while (current != null);
        return null;
    }
}
