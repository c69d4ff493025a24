// Stand-in for Silverlight for Windows Phone's System.Windows.Controls: the controls the pages use,
// with their content, children and generated list items; nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows.Controls
{
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly DependencyObject owner;

        internal UIElementCollection(DependencyObject owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            DependencyObject.Adopt(owner, item);
            base.InsertItem(index, item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }

        internal override IList<DependencyObject> VisualChildren
        {
            get { return Children.ToArray(); }
        }
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class ContentControl : FrameworkElement
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                content = value;
                Adopt(this, value);
            }
        }

        internal override IList<DependencyObject> VisualChildren
        {
            get { return content is UIElement element ? new DependencyObject[] { element } : new DependencyObject[0]; }
        }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>The host's tap on the button.</summary>
        public void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class ListBoxItem : ContentControl { }

    public sealed class ItemContainerGenerator
    {
        internal readonly List<DependencyObject> Containers = new List<DependencyObject>();

        public int IndexFromContainer(DependencyObject container)
        {
            return Containers.IndexOf(container);
        }
    }

    /// <summary>Holds the template's XAML; each item gets its own copy with {Binding} read from the item.</summary>
    public class DataTemplate : DependencyObject
    {
        internal XElement Content;
        internal object Component;

        internal object LoadContent(object item)
        {
            return XamlLoader.Create(Content, Component, item);
        }
    }

    public class ItemsControl : FrameworkElement
    {
        private IEnumerable itemsSource;

        /// <summary>
        /// Adding to Items creates no container. Unlike Silverlight's ItemCollection, this list
        /// also stays writable while ItemsSource is set.
        /// </summary>
        public List<object> Items { get; } = new List<object>();
        public ItemContainerGenerator ItemContainerGenerator { get; } = new ItemContainerGenerator();
        public DataTemplate ItemTemplate { get; set; }

        /// <summary>Setting it makes one container per item, its content built from ItemTemplate.</summary>
        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                Items.Clear();
                ItemContainerGenerator.Containers.Clear();
                // The items are copied once, when ItemsSource is set. Unlike Silverlight, later
                // changes to an ObservableCollection do not add or remove rows; the property must
                // be set again.
                foreach (object item in value ?? new object[0])
                {
                    // A container is made for every item. A Silverlight ListBox virtualizes its
                    // items, so containers exist only for the rows that are realized.
                    ContentControl container = new ListBoxItem();
                    container.DataContext = item;
                    container.Content = ItemTemplate == null ? item.ToString() : ItemTemplate.LoadContent(item);
                    Adopt(this, container);
                    Items.Add(item);
                    ItemContainerGenerator.Containers.Add(container);
                }
            }
        }

        internal override IList<DependencyObject> VisualChildren
        {
            get { return ItemContainerGenerator.Containers.ToArray(); }
        }
    }

    public class ListBox : ItemsControl { }
}
