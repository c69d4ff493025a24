// Stand-in for Silverlight for Windows Phone's System.Windows core (Application, MessageBox,
// elements, navigation types, VisualTreeHelper, transforms, BitmapImage, StreamResourceInfo,
// IValueConverter): elements keep their properties, parent and children; nothing is drawn.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Windows.Media;
using System.Windows.Resources;

namespace System.Windows
{
    /// <summary>
    /// Unlike the phone's Visibility, this enum has no explicit values, but its two members keep
    /// the same order.
    /// </summary>
    public enum Visibility { Visible, Collapsed }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None, OK, Cancel }

    public static class MessageBox
    {
        /// <summary>Set by the host: shows the text and, for OKCancel, asks the user for the answer.</summary>
        public static Func<string, MessageBoxButton, MessageBoxResult> Handler =
            (text, button) => button == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Handler(messageBoxText, MessageBoxButton.OK);
        }

        /// <summary>
        /// The caption is not passed to Handler, so no title is ever shown. With the default
        /// Handler nothing is shown at all: OK answers OK and OKCancel always answers Cancel, where
        /// the phone waits for the user.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            return Handler(messageBoxText, button);
        }
    }

    public class RoutedEventArgs : EventArgs { }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyObject
    {
        internal DependencyObject VisualParent;

        internal virtual IList<DependencyObject> VisualChildren
        {
            get { return new DependencyObject[0]; }
        }

        internal static void Adopt(DependencyObject parent, object child)
        {
            if (child is DependencyObject d) d.VisualParent = parent;
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public Transform RenderTransform { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }
        public object DataContext { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// Width and Height start at 0 here, where Silverlight starts them at NaN, which means
        /// automatic size.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }

        public event RoutedEventHandler Loaded;

        internal void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex) { ExceptionObject = ex; }
        public Exception ExceptionObject { get; }
        public bool Handled { get; set; }
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }

    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public List<object> ApplicationLifetimeObjects { get; } = new List<object>();

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>The host reports an exception that escaped the app's code, as the phone does.</summary>
        public bool ReportUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>A file of the app's package (embedded in its assembly), or null.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            Stream stream = Current.GetType().Assembly.GetManifestResourceStream(XamlLoader.PackagePath(uriResource));
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }

        /// <summary>
        /// An entry of the zip archive in zipPackageStreamResourceInfo, or null. The archive stream
        /// keeps its position.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(StreamResourceInfo zipPackageStreamResourceInfo, Uri uriResource)
        {
            long position = zipPackageStreamResourceInfo.Stream.Position;
            try
            {
                using (var zip = new ZipArchive(zipPackageStreamResourceInfo.Stream, ZipArchiveMode.Read, true))
                {
                    ZipArchiveEntry entry = zip.GetEntry(uriResource.OriginalString.TrimStart('/'));
                    if (entry == null) return null;
                    var copy = new MemoryStream();
                    using (Stream data = entry.Open()) data.CopyTo(copy);
                    copy.Position = 0;
                    return new StreamResourceInfo(copy, null);
                }
            }
            finally
            {
                zipPackageStreamResourceInfo.Stream.Position = position;
            }
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        /// <summary>
        /// The content type is dropped and there is no ContentType property, which Silverlight's
        /// StreamResourceInfo has.
        /// </summary>
        public StreamResourceInfo(Stream stream, string contentType)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
    }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference)
        {
            return reference.VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return reference.VisualChildren[childIndex];
        }

        public static DependencyObject GetParent(DependencyObject reference)
        {
            return reference.VisualParent;
        }
    }

    public class Transform : DependencyObject { }

    public class CompositeTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
        public double Rotation { get; set; }
    }

    public class ImageSource : DependencyObject { }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>Decodes only the pixel size, from a PNG or JPEG header; other data fails.</summary>
    public class BitmapImage : ImageSource
    {
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        public void SetSource(Stream streamSource)
        {
            var data = new BinaryReader(streamSource).ReadBytes((int)(streamSource.Length - streamSource.Position));
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                PixelWidth = BigEndian(data, 16, 4);
                PixelHeight = BigEndian(data, 20, 4);
                return;
            }
            // JPEG: walk the segments to a start-of-frame marker (C0-CF but C4, C8, CC).
            for (int i = 2; data.Length > 1 && data[0] == 0xFF && data[1] == 0xD8 && i + 8 < data.Length; i += 2 + BigEndian(data, i + 2, 2))
            {
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    PixelHeight = BigEndian(data, i + 5, 2);
                    PixelWidth = BigEndian(data, i + 7, 2);
                    return;
                }
            }
            throw new InvalidOperationException("The image could not be decoded.");
        }

        private static int BigEndian(byte[] data, int offset, int count)
        {
            int value = 0;
            for (int i = 0; i < count; i++) value = (value << 8) | data[offset + i];
            return value;
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs { }

    public class NavigationFailedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(string query)
        {
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                QueryString[Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals))] =
                    equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1));
            }
        }

        public IDictionary<string, string> QueryString { get; } = new Dictionary<string, string>();
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }
    }
}
