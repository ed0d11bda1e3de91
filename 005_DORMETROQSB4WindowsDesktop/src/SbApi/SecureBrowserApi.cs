/*
 * Carries out the calls that pages make through SbJavascriptApi. sbPopUp parses an options string
 * with ParamParser, creates an SbWindow with the next window ID and sizes and places it against
 * the screen's work area. It then registers the window in QmsbApplication's Popups before showing
 * it. The static ID counter is shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using DORMETRO.QSB4WindowsDesktop.Parsing;

namespace DORMETRO.QSB4WindowsDesktop.SbApi
{
    public class SecureBrowserApi
    {
        /// <summary>
        /// The main window is window 0; popups count up from 1.
        /// </summary>
        private static int _lastWindowId;

        public string sbGetVersion() => QmsbApplication.Instance.VersionString;

        /// <summary>
        /// Opens a popup window from options such as
        /// "href=https://example.com top=5% left=5% width=50% height=50% resizable='true'":
        /// ints are pixels, percentages are of the screen's work area.
        /// </summary>
        public void sbPopUp(string options)
        {
            var values = new ParamParser(options).Parse();
            // Without an href no window is created and no window ID is used up.
            if (!values.TryGetValue("href", out var href))
            {
                return;
            }

            // Interlocked.Increment makes the first popup 1 and keeps IDs unique even for calls on
            // several threads; new Uri throws on a relative or malformed href.
            var window = new SbWindow(Interlocked.Increment(ref _lastWindowId), new Uri(href.StringValue));
            var workArea = SystemParameters.WorkArea;
            if (TryGetPixels(values, "left", workArea.Width, out var left))
            {
                // Left and top are offsets from the work area's corner. With a work area at x 0
                // and width 1600, left=5% gives 1600 * 5 / 100 = 80, so Left is 80.
                window.Left = workArea.Left + left;
            }
            if (TryGetPixels(values, "top", workArea.Height, out var top))
            {
                window.Top = workArea.Top + top;
            }
            if (TryGetPixels(values, "width", workArea.Width, out var width))
            {
                window.Width = width;
            }
            if (TryGetPixels(values, "height", workArea.Height, out var height))
            {
                window.Height = height;
            }

            // Only the values true or yes, in any letter case, make the window resizable; a
            // missing or other value gives NoResize.
            var resizable = values.TryGetValue("resizable", out var resizableValue) &&
                            (string.Equals(resizableValue.StringValue, "true", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(resizableValue.StringValue, "yes", StringComparison.OrdinalIgnoreCase));
            window.ResizeMode = resizable ? ResizeMode.CanResize : ResizeMode.NoResize;

            // The window is registered before Show, so it is in the list from the moment it
            // appears.
            QmsbApplication.Instance.Popups.Add(window);
            window.Show();
        }

        private static bool TryGetPixels(Dictionary<string, ParamValue> values, string name, double screenSize, out double pixels)
        {
            pixels = 0;
            if (!values.TryGetValue(name, out var value) || !value.IsInt)
            {
                return false;
            }

            // A value that is not an int leaves the window's own default for that setting.
            // Percentages are computed in double, so 33% of 1000 gives 330.
            pixels = value.IsPercentage ? screenSize * value.IntValue / 100 : value.IntValue;
            return true;
        }
    }
}
