// Stand-in for Microsoft.Phone (the frame and its pages, PhoneApplicationService, ApplicationBar)
// and for the phone toolkit's GestureListener with its event args. Navigation creates the page
// named by the URI's XAML, as the phone does, and hands it the query string.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation { None, Portrait, Landscape, PortraitUp, PortraitDown, LandscapeLeft, LandscapeRight }

    public class PhoneApplicationPage : ContentControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public Microsoft.Phone.Shell.ApplicationBar ApplicationBar { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void NavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Queue<Uri> pending = new Queue<Uri>();
        private bool navigating;

        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        /// <summary>A navigation asked for while another runs happens after it.</summary>
        public bool Navigate(Uri source)
        {
            pending.Enqueue(source);
            if (navigating) return true;
            navigating = true;
            try
            {
                while (pending.Count > 0) Show(pending.Dequeue());
            }
            finally
            {
                navigating = false;
                pending.Clear();
            }
            return true;
        }

        private void Show(Uri source)
        {
            PhoneApplicationPage page;
            try
            {
                Type type = XamlLoader.PageType(Application.Current.GetType().Assembly, source);
                page = (PhoneApplicationPage)Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                Exception cause = ex.InnerException ?? ex;
                var failed = new NavigationFailedEventArgs();
                NavigationFailed?.Invoke(this, failed);
                if (failed.Handled) return;
                throw cause;
            }
            string uri = source.OriginalString;
            int query = uri.IndexOf('?');
            page.NavigationService = new NavigationService(this);
            page.NavigationContext = new NavigationContext(query < 0 ? "" : uri.Substring(query + 1));
            var args = new NavigationEventArgs();
            (Content as PhoneApplicationPage)?.NavigatedFrom(args);
            Content = page;
            Navigated?.Invoke(this, args);
            page.NavigatedTo(args);
            page.RaiseLoaded();
        }
    }

    public class GestureEventArgs : EventArgs { }

    public class DragStartedGestureEventArgs : GestureEventArgs { }

    public class DragDeltaGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; set; }
        public double VerticalChange { get; set; }
    }

    public class DragCompletedGestureEventArgs : DragDeltaGestureEventArgs { }

    public class PinchStartedGestureEventArgs : GestureEventArgs { }

    public class PinchGestureEventArgs : GestureEventArgs
    {
        public double DistanceRatio { get; set; }
    }

    public class FlickGestureEventArgs : GestureEventArgs { }

    public class GestureListener : DependencyObject
    {
        public event EventHandler<GestureEventArgs> Tap, DoubleTap, Hold;
        public event EventHandler<DragStartedGestureEventArgs> DragStarted;
        public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
        public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
        public event EventHandler<PinchStartedGestureEventArgs> PinchStarted;
        public event EventHandler<PinchGestureEventArgs> PinchDelta, PinchCompleted;
        public event EventHandler<FlickGestureEventArgs> Flick;

        /// <summary>The host's gestures: "tap", "doubletap" or "hold".</summary>
        public void RaiseTouch(string gesture)
        {
            var handler = gesture == "tap" ? Tap : gesture == "doubletap" ? DoubleTap : gesture == "hold" ? Hold : null;
            if (handler == null) throw new ArgumentException("Unknown gesture " + gesture);
            handler(this, new GestureEventArgs());
        }

        /// <summary>The host's drag by (dx, dy): started, one delta, completed.</summary>
        public void RaiseDrag(double dx, double dy)
        {
            DragStarted?.Invoke(this, new DragStartedGestureEventArgs());
            DragDelta?.Invoke(this, new DragDeltaGestureEventArgs { HorizontalChange = dx, VerticalChange = dy });
            DragCompleted?.Invoke(this, new DragCompletedGestureEventArgs { HorizontalChange = dx, VerticalChange = dy });
        }

        /// <summary>The host's pinch to a distance ratio: started, one delta, completed.</summary>
        public void RaisePinch(double ratio)
        {
            PinchStarted?.Invoke(this, new PinchStartedGestureEventArgs());
            PinchDelta?.Invoke(this, new PinchGestureEventArgs { DistanceRatio = ratio });
            PinchCompleted?.Invoke(this, new PinchGestureEventArgs { DistanceRatio = ratio });
        }
    }

    public static class GestureService
    {
        private static readonly ConditionalWeakTable<DependencyObject, GestureListener> listeners = new ConditionalWeakTable<DependencyObject, GestureListener>();

        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            return listeners.GetValue(obj, _ => new GestureListener());
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            listeners.AddOrUpdate(obj, value);
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public class LaunchingEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs { }

    public class DeactivatedEventArgs : EventArgs { }

    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        /// <summary>
        /// No method here raises Activated or Deactivated. The phone raises Deactivated when the
        /// user leaves the app and Activated when the user returns.
        /// </summary>
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        /// <summary>The host starts the app from Start.</summary>
        public void RaiseLaunching()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        /// <summary>The host closes the app.</summary>
        public void RaiseClosing()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }

    public class ApplicationBar
    {
        public List<object> Buttons { get; } = new List<object>();
    }

    public class ApplicationBarIconButton
    {
        public string Text { get; set; }
        public Uri IconUri { get; set; }

        public event EventHandler Click;

        /// <summary>The host's tap on the button.</summary>
        public void RaiseClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
