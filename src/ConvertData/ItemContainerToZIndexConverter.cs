/*
 * Gives each item container a z-index equal to its negated position in the parent ItemsControl, so
 * earlier items are drawn above later ones; FindAncestor walks up the visual tree to find that
 * control.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Controls;

namespace ConvertData
{
    public class ItemContainerToZIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var dependencyObject = (DependencyObject)value;
            var itemsControl = FindAncestor<ItemsControl>(dependencyObject);

            var index = itemsControl.ItemContainerGenerator.IndexFromContainer(dependencyObject);
            // Item 0 gets 0 and item 3 gets -3, so the first item sits on top.
            return -index;   
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public T FindAncestor<T>(DependencyObject obj) where T : DependencyObject
        {
            DependencyObject parent = VisualTreeHelper.GetParent(obj);
            // The loop stops at the first ancestor of type T, or at the root, where null is
            // returned.
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return (T)parent;
        }
    }
}
