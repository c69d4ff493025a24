// Stand-in for the phone: does the phone's part and no more. It gives back the transfers left queued
// by an earlier run, creates the App, raises Launching, navigates to /MainPage.xaml and then reads
// typed commands (see README.md): show the page, tap a button, answer a message box when asked, let
// queued transfers run, report a phone condition, swipe, drag, pinch, tap, double tap or hold on
// the reader, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Boku_to_Issho;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PhoneHost
{
    public class Phone
    {
        private readonly TextReader input;
        private readonly TextWriter output;
        private App app;

        public Phone(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public static void Main()
        {
            new Phone(Console.In, Console.Out).Run();
        }

        public void Run()
        {
            MessageBox.Handler = Answer;
            if (!Guard(() =>
            {
                BackgroundTransferService.Load();
                app = new App();
                PhoneApplicationService.Current.RaiseLaunching();
                app.RootFrame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            })) return;
            Show();
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                object page = app.RootFrame.Content;
                if (!Guard(() => Execute(line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries)))) return;
                if (app.RootFrame.Content != page) Show();
            }
            PhoneApplicationService.Current.RaiseClosing();
        }

        /// <summary>Runs the app's code; an exception it leaves unhandled closes the app, as on the phone.</summary>
        private bool Guard(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                if (Application.Current.ReportUnhandledException(ex)) return true;
                output.WriteLine("the app closed after an unhandled exception: " + ex.Message);
                return false;
            }
        }

        private MessageBoxResult Answer(string text, MessageBoxButton button)
        {
            if (button == MessageBoxButton.OK)
            {
                output.WriteLine("message: " + text);
                return MessageBoxResult.OK;
            }
            output.WriteLine("question: " + text + " (ok/cancel)");
            return input.ReadLine()?.Trim() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }

        private void Execute(string[] command)
        {
            string verb = command.Length > 0 ? command[0] : "";
            string[] args = command.Length > 1 ? command[1].Split(' ') : new string[0];
            // No command presses the Back key, so unlike the phone the host never navigates back
            // or leaves the app from its first page that way; the only way out is quit or the end
            // of input.
            switch (verb)
            {
                case "": break;
                case "show": Show(); break;
                case "tap" when args.Length == 0: Gestures().RaiseTouch("tap"); break;
                case "tap": Tap(command[1]); break;
                case "doubletap": case "hold": Gestures().RaiseTouch(verb); break;
                case "swipe": Gestures().RaiseDrag(args[0] == "left" ? -200 : 200, 0); break;
                case "drag": Gestures().RaiseDrag(Number(args[0]), Number(args[1])); break;
                case "pinch": Gestures().RaisePinch(Number(args[0])); break;
                case "transfers": BackgroundTransferService.RunQueued(); break;
                case "condition": BackgroundTransferService.ReportCondition((TransferStatus)Enum.Parse(typeof(TransferStatus), args[0])); break;
                default: output.WriteLine("unknown command: " + verb); break;
            }
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private PhoneApplicationPage Page
        {
            get { return (PhoneApplicationPage)app.RootFrame.Content; }
        }

        private static IEnumerable<DependencyObject> Tree(DependencyObject node)
        {
            yield return node;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                foreach (DependencyObject below in Tree(VisualTreeHelper.GetChild(node, i))) yield return below;
            }
        }

        /// <summary>"ROW CONTENT" taps the button of a list row; "TEXT" an app bar button or a page's button.</summary>
        private void Tap(string target)
        {
            string[] parts = target.Split(' ', 2);
            DependencyObject scope = Page;
            if (parts.Length == 2 && int.TryParse(parts[0], out int row))
            {
                ItemsControl list = Tree(Page).OfType<ItemsControl>().FirstOrDefault();
                scope = list != null && row >= 0 && row < VisualTreeHelper.GetChildrenCount(list) ? VisualTreeHelper.GetChild(list, row) : null;
                target = parts[1];
            }
            else
            {
                var barButton = Page.ApplicationBar?.Buttons.OfType<ApplicationBarIconButton>().FirstOrDefault(b => b.Text == target);
                if (barButton != null)
                {
                    barButton.RaiseClick();
                    return;
                }
            }
            Button button = scope == null ? null : Tree(scope).OfType<Button>().FirstOrDefault(b => Convert.ToString(b.Content) == target);
            if (button == null) output.WriteLine("no such button: " + string.Join(" ", parts));
            else button.RaiseClick();
        }

        private GestureListener Gestures()
        {
            // Gestures always go to the first Image in the page's tree, whereas on the phone they
            // go to whatever element the finger touches.
            return GestureService.GetGestureListener(Tree(Page).OfType<Image>().First());
        }

        private void Show()
        {
            output.WriteLine("== " + Page.GetType().Name + " ==");
            var lines = new List<string>();
            Describe(Page, lines);
            if (Page.ApplicationBar != null)
            {
                lines.Add("app bar: " + string.Join(" | ", Page.ApplicationBar.Buttons.OfType<ApplicationBarIconButton>().Select(b => b.Text)));
            }
            foreach (string line in lines) output.WriteLine(line);
        }

        private static void Describe(DependencyObject node, List<string> parts)
        {
            if (node is UIElement element && element.Visibility == Visibility.Collapsed) return;
            switch (node)
            {
                case TextBlock text when text.Text != "":
                    parts.Add(text.Text);
                    return;
                case Button button:
                    parts.Add("<" + button.Content + ">");
                    return;
                case Image image when image.Source is BitmapImage bitmap:
                    var transform = (CompositeTransform)image.RenderTransform;
                    parts.Add(FormattableString.Invariant($"image {bitmap.PixelWidth}x{bitmap.PixelHeight}, scale {transform.ScaleX}, translate {transform.TranslateX},{transform.TranslateY}"));
                    return;
                case ItemsControl list:
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(list); i++)
                    {
                        var row = new List<string>();
                        Describe(VisualTreeHelper.GetChild(list, i), row);
                        parts.Add("[" + i + "] " + string.Join(" ", row));
                    }
                    return;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) Describe(VisualTreeHelper.GetChild(node, i), parts);
        }
    }
}
