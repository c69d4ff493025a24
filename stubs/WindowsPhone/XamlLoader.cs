// Stand-in for the XAML parser behind Application.LoadComponent: reads a page's XAML, embedded in
// the app's assembly, builds its element tree, sets the x:Name fields, hooks the named event
// handlers and keeps ItemTemplates for the lists. Styles and other markup extensions are ignored.
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows
{
    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] PresentationNamespaces = { "System.Windows.Controls", "System.Windows.Media", "System.Windows" };
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>"/Assembly;component/Page.xaml" or "Page.xaml" as the name of the packaged file.</summary>
        internal static string PackagePath(Uri uri)
        {
            string path = uri.OriginalString.Split('?')[0];
            int component = path.IndexOf(";component/");
            return component >= 0 ? path.Substring(component + 11) : path.TrimStart('/');
        }

        internal static XElement Read(Assembly assembly, Uri uri)
        {
            using (Stream stream = assembly.GetManifestResourceStream(PackagePath(uri)))
            {
                if (stream == null) throw new InvalidOperationException("No XAML at " + uri);
                return XElement.Load(stream);
            }
        }

        /// <summary>The x:Class of the page at uri in the app's package.</summary>
        internal static Type PageType(Assembly assembly, Uri uri)
        {
            return assembly.GetType((string)Read(assembly, uri).Attribute(X + "Class"), true);
        }

        internal static void Load(object component, Uri uri)
        {
            Apply(component, Read(component.GetType().Assembly, uri), component, null);
        }

        private static Type Resolve(XName name)
        {
            string ns = name.NamespaceName;
            string[] candidates = ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : PresentationNamespaces;
            return candidates.Select(c => typeof(XamlLoader).Assembly.GetType(c + "." + name.LocalName)).FirstOrDefault(t => t != null);
        }

        internal static object Create(XElement element, object component, object item)
        {
            Type type = Resolve(element.Name);
            if (type == null) throw new InvalidOperationException("Unknown XAML element " + element.Name);
            if (type == typeof(DataTemplate))
            {
                return new DataTemplate { Content = element.Elements().First(), Component = component };
            }
            object created = Activator.CreateInstance(type);
            Apply(created, element, component, item);
            return created;
        }

        private static void Apply(object target, XElement element, object component, object item)
        {
            Type type = target.GetType();
            foreach (XAttribute attribute in element.Attributes())
            {
                string name = attribute.Name.LocalName, value = attribute.Value;
                if (attribute.Name == X + "Name")
                {
                    if (target is FrameworkElement named) named.Name = value;
                    if (item == null) component.GetType().GetField(value, Members)?.SetValue(component, target);
                    continue;
                }
                // x:Class, xmlns and attached properties such as Grid.Row are not the element's own.
                if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace != XNamespace.None || name.Contains('.')) continue;
                EventInfo handlerEvent = type.GetEvent(name);
                if (handlerEvent != null)
                {
                    MethodInfo handler = component.GetType().GetMethod(value, Members);
                    handlerEvent.AddEventHandler(target, Delegate.CreateDelegate(handlerEvent.EventHandlerType, component, handler));
                    continue;
                }
                PropertyInfo property = type.GetProperty(name);
                if (property == null || !property.CanWrite) continue;
                // A binding is read once, when the element is built, from the template's item.
                // Outside a template, item is null and the property gets null. Silverlight binds
                // to the DataContext instead and updates the target when the source raises change
                // notifications.
                if (value.StartsWith("{Binding"))
                {
                    string path = value.Substring(8).TrimEnd('}').Trim();
                    if (path.StartsWith("Path=")) path = path.Substring(5);
                    object bound = item?.GetType().GetProperty(path).GetValue(item);
                    property.SetValue(target, property.PropertyType == typeof(string) ? bound?.ToString() : bound);
                }
                else if (!value.StartsWith("{"))
                {
                    property.SetValue(target, Convert(value, property.PropertyType));
                }
            }
            foreach (XElement child in element.Elements())
            {
                string local = child.Name.LocalName;
                int dot = local.IndexOf('.');
                if (dot < 0)
                {
                    AddChild(target, Create(child, component, item));
                    continue;
                }
                // A property element: the element's own property, or an attached one such as
                // GestureService.GestureListener; others (Grid.RowDefinitions, Resources) are ignored.
                string propertyName = local.Substring(dot + 1);
                PropertyInfo property = type.GetProperty(propertyName);
                if (property == null)
                {
                    MethodInfo setter = Resolve(XName.Get(local.Substring(0, dot), child.Name.NamespaceName))?.GetMethod("Set" + propertyName);
                    setter?.Invoke(null, new[] { target, Create(child.Elements().First(), component, item) });
                }
                else if (property.GetValue(target) is IList list && !property.CanWrite)
                {
                    foreach (XElement value in child.Elements()) list.Add(Create(value, component, item));
                }
                else if (property.CanWrite)
                {
                    property.SetValue(target, Create(child.Elements().First(), component, item));
                }
            }
        }

        private static void AddChild(object parent, object child)
        {
            // Only Panel, ApplicationBar and ContentControl parents take children here. Any other
            // parent fails the cast, where the XAML parser would use the type's content property.
            if (parent is Panel panel) panel.Children.Add((UIElement)child);
            else if (parent is ApplicationBar bar) bar.Buttons.Add(child);
            else ((ContentControl)parent).Content = child;
        }

        private static object Convert(string value, Type type)
        {
            if (type == typeof(string) || type == typeof(object)) return value;
            if (type.IsEnum) return Enum.Parse(type, value);
            if (type == typeof(Uri)) return new Uri(value, UriKind.RelativeOrAbsolute);
            // Text goes through ChangeType with the invariant culture instead of XAML type
            // converters. So a value such as "Auto" for a double Width throws here, where the
            // phone's parser accepts it.
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
