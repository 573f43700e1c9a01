/*
 * Recognizes a booking-confirmed success card in two ways: from a list of text rows, and from the
 * visible top-level windows of a given process. It can also hide or restore those windows.
 * TryReadLocal parses the rows into a SuccessCardData, and Identity reduces that data to an
 * upper-case key. Find walks the process's windows, filters them by size, reads their text labels
 * through UI Automation and keeps the windows that Matches accepts against the data. Hide and
 * Restore act on the kept handles, and the remaining classes are plain data holders with public
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Automation;

namespace SixerUpdates
{
    public static class SuccessWindowReplacement
    {
        /// <summary>
        /// EnumWindows calls the callback once per top-level window until a callback returns false;
        /// every callback here returns true, so the whole list is visited.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc callback, IntPtr argument);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr window);
        /// <summary>
        /// Only the out process id is used to check ownership; the returned thread id is ignored.
        /// </summary>
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Rect rect);
        [DllImport("user32.dll")] private static extern bool ShowWindowAsync(IntPtr window, int command);

        /// <summary>
        /// Scans every row, so a later match overwrites an earlier one. Succeeds only when a
        /// BOOKING CONFIRMED row, a heading time, a train, a fare and a non-empty gateway were all
        /// seen. Because the train comes only from the route row, success also means From, To,
        /// Class, Quota and Date were set.
        /// </summary>
        public static bool TryReadLocal(IEnumerable<string> source, out SuccessCardData data)
        {
            data = null; string time = null, from = null, to = null, train = null, travelClass = null, quota = null, date = null, gateway = null, fare = null; bool confirmed = false;
            foreach (string raw in source)
            {
                // Collapsing whitespace runs to one space and trimming lets the anchored patterns
                // below match rows with tabs or doubled spaces; a null row becomes empty.
                string row = Regex.Replace(raw ?? "", @"\s+", " ").Trim();
                if (row.StartsWith("Success By Sixer", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the heading row supplies the time, taken from the first hh:mm:ss group
                    // on that row.
                    Match clock = Regex.Match(row, @"\b\d{2}:\d{2}:\d{2}\b"); if (clock.Success) time = clock.Value;
                }
                if (row.IndexOf("BOOKING CONFIRMED", StringComparison.OrdinalIgnoreCase) >= 0) confirmed = true;
                // A row such as "AB → CD 12345 SL:GN" plus a trailing dd-dd pair gives from AB, to
                // CD, train 12345, class SL and quota GN. The separator may be a hyphen or an
                // arrow, and the train must be exactly five digits.
                Match route = Regex.Match(row, @"^(?<from>[A-Z0-9]{1,12})\s*[-→]\s*(?<to>[A-Z0-9]{1,12})\s+(?<train>\d{5})\s+(?<class>[A-Z0-9]+):(?<quota>[A-Z0-9]+)\s+(?<date>\d{2}-\d{2})$", RegexOptions.IgnoreCase);
                if (route.Success) { from = route.Groups["from"].Value; to = route.Groups["to"].Value; train = route.Groups["train"].Value; travelClass = route.Groups["class"].Value; quota = route.Groups["quota"].Value; date = route.Groups["date"].Value; }
                // The fare is the number after a pipe at the very end of the row, with an optional
                // rupee sign; commas and up to two decimals are kept. For example, "AVL-1 | ₹
                // 1,245.50" yields 1,245.50.
                if (row.StartsWith("AVL-", StringComparison.OrdinalIgnoreCase)) { Match money = Regex.Match(row, @"\|\s*(?:₹\s*)?(?<fare>\d[\d,]*(?:\.\d{1,2})?)\s*$"); if (money.Success) fare = money.Groups["fare"].Value; }
                // A SLOT row needs at least three pipe-separated parts, and its second part,
                // trimmed, becomes the gateway.
                if (row.StartsWith("SLOT", StringComparison.OrdinalIgnoreCase)) { string[] slot = row.Split('|'); if (slot.Length >= 3) gateway = slot[1].Trim(); }
            }
            if (!confirmed || time == null || train == null || fare == null || string.IsNullOrEmpty(gateway)) return false;
            data = new SuccessCardData { Time = time, From = from, To = to, Train = train, Class = travelClass, Quota = quota, Date = date, Gateway = gateway, Fare = fare };
            return true;
        }

        /// <summary>
        /// Builds the key time|train|from|to|class|quota|date in upper case. Time and train are cut
        /// to their first hh:mm:ss and five-digit groups, or become empty. A date in one of the
        /// four full formats becomes dd-MM, matching the pair TryReadLocal stores; other date text
        /// is kept as is. Null data throws.
        /// </summary>
        public static string Identity(SuccessCardData data)
        {
            string time = Regex.Match(data.Time ?? "", @"\b\d{2}:\d{2}:\d{2}\b").Value;
            string train = Regex.Match(data.Train ?? "", @"\b\d{5}\b").Value;
            string date = data.Date ?? "";
            DateTime parsed;
            if (DateTime.TryParseExact(date, new[] { "yyyy-MM-dd", "dd-MMM-yyyy", "dd-MM-yyyy", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                date = parsed.ToString("dd-MM", CultureInfo.InvariantCulture);
            return string.Join("|", time, train, data.From ?? "", data.To ?? "", data.Class ?? "", data.Quota ?? "", date).ToUpperInvariant();
        }

        /// <summary>
        /// Returns a descriptor only for a visible window owned by processId whose outer rectangle
        /// is 260 to 700 pixels wide and 150 to 550 tall, inclusive; otherwise returns null.
        /// </summary>
        public static CompletedBookingWindow Candidate(IntPtr window, int processId)
        {
            uint owner; GetWindowThreadProcessId(window, out owner);
            if ((int)owner != processId || !IsWindowVisible(window)) return null;
            Rect rectangle;
            if (!GetWindowRect(window, out rectangle)) return null;
            int width = rectangle.Right - rectangle.Left, height = rectangle.Bottom - rectangle.Top;
            if (width < 260 || width > 700 || height < 150 || height > 550) return null;
            return new CompletedBookingWindow { Handle = window, Bounds = new Rectangle(rectangle.Left, rectangle.Top, width, height) };
        }

        /// <summary>
        /// Collects each window Candidate accepts, in EnumWindows order. A non-positive process id
        /// returns an empty list without enumerating.
        /// </summary>
        public static List<CompletedBookingWindow> Candidates(int processId)
        {
            List<CompletedBookingWindow> found = new List<CompletedBookingWindow>();
            if (processId <= 0) return found;
            EnumWindows((window, unused) => {
                CompletedBookingWindow candidate = Candidate(window, processId);
                if (candidate != null) found.Add(candidate);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Returns the names of at most the first 80 Text-type descendants, and a null root yields
        /// an empty list. Automation exceptions are not caught here, unlike in Find.
        /// </summary>
        public static List<string> ReadLabels(IntPtr window)
        {
            List<string> output = new List<string>();
            AutomationElement root = AutomationElement.FromHandle(window);
            if (root == null) return output;
            AutomationElementCollection texts = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));
            for (int i = 0; i < texts.Count && i < 80; i++) output.Add(texts[i].Current.Name);
            return output;
        }

        /// <summary>
        /// Needs a hh:mm:ss time and a five-digit train in the data. Then three things must each
        /// appear in some label, in any order and possibly in different labels: a Success By Sixer
        /// heading containing that time, BOOKING CONFIRMED, and the train as a whole word.
        /// </summary>
        public static bool Matches(IEnumerable<string> labels, SuccessCardData data)
        {
            Match time = Regex.Match(data.Time ?? "", @"\b\d{2}:\d{2}:\d{2}\b");
            Match train = Regex.Match(data.Train ?? "", @"\b\d{5}\b");
            if (!time.Success || !train.Success) return false;
            bool heading = false, confirmed = false, trainMatches = false;
            foreach (string raw in labels)
            {
                string label = Regex.Replace(raw ?? "", @"\s+", " ").Trim();
                if (label.StartsWith("Success By Sixer", StringComparison.OrdinalIgnoreCase) && label.Contains(time.Value)) heading = true;
                if (label.IndexOf("BOOKING CONFIRMED", StringComparison.OrdinalIgnoreCase) >= 0) confirmed = true;
                // The word boundaries keep 12345 from matching inside 123456.
                if (Regex.IsMatch(label, @"\b" + Regex.Escape(train.Value) + @"\b")) trainMatches = true;
            }
            return heading && confirmed && trainMatches;
        }

        /// <summary>
        /// Applies the same size and ownership filter as Candidate and the same 80-label read as
        /// ReadLabels inline, then keeps the windows Matches accepts. The try/catch is per window,
        /// so a window that throws mid-read is skipped and enumeration continues.
        /// </summary>
        public static List<CompletedBookingWindow> Find(int processId, SuccessCardData data)
        {
            List<CompletedBookingWindow> found = new List<CompletedBookingWindow>();
            if (processId <= 0) return found;
            EnumWindows((window, unused) => {
                try
                {
                    uint owner; GetWindowThreadProcessId(window, out owner);
                    if ((int)owner != processId || !IsWindowVisible(window)) return true;
                    Rect rectangle;
                    if (!GetWindowRect(window, out rectangle)) return true;
                    int width = rectangle.Right - rectangle.Left, height = rectangle.Bottom - rectangle.Top;
                    if (width < 260 || width > 700 || height < 150 || height > 550) return true;
                    AutomationElement root = AutomationElement.FromHandle(window);
                    if (root == null) return true;
                    AutomationElementCollection texts = root.FindAll(TreeScope.Descendants, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Text));
                    List<string> labels = new List<string>();
                    for (int i = 0; i < texts.Count && i < 80; i++) labels.Add(texts[i].Current.Name);
                    if (Matches(labels, data)) found.Add(new CompletedBookingWindow { Handle = window, Bounds = new Rectangle(rectangle.Left, rectangle.Top, width, height) });
                }
                catch { }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public static void Hide(int processId, IEnumerable<CompletedBookingWindow> matches)
        {
            // Re-checks that each handle is still a window owned by processId, since it may have
            // closed since it was found. Command 0 hides the window without waiting for it to
            // respond.
            foreach (CompletedBookingWindow match in matches) { uint owner; GetWindowThreadProcessId(match.Handle, out owner); if ((int)owner == processId && IsWindow(match.Handle)) ShowWindowAsync(match.Handle, 0); }
        }

        public static void Restore(int processId, IEnumerable<CompletedBookingWindow> matches)
        {
            // Uses the same checks as Hide; command 8 shows the window in its current state
            // without activating it.
            foreach (CompletedBookingWindow match in matches) { uint owner; GetWindowThreadProcessId(match.Handle, out owner); if ((int)owner == processId && IsWindow(match.Handle)) ShowWindowAsync(match.Handle, 8); }
        }
        /// <summary>
        /// Mirrors the Win32 RECT layout of four ints (left, top, right, bottom), so GetWindowRect
        /// can fill it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// This is the callback shape EnumWindows expects; returning true continues the
        /// enumeration.
        /// </summary>
        private delegate bool EnumProc(IntPtr window, IntPtr argument);
    }

    public sealed class Envelope
    {
        public string payload;
        public string signature;
        /// <summary>
        /// Being nullable, this field keeps an absent value distinct from false.
        /// </summary>
        public bool? available;
    }

    public sealed class Release
    {
        public int schema;
        public string product;
        public string version;
        public string engine_version;
        public string package_url;
        public string sha256;
        public string notes;
        public long size;
    }

    public sealed class FileSpec
    {
        public string path;
        public string sha256;
        public long size;
    }

    public sealed class Package
    {
        public int schema;
        public string product;
        public string version;
        public List<FileSpec> files;
    }

    public sealed class Step
    {
        public string path;
        public string old_sha256;
        public string new_sha256;
        public bool existed;
    }

    public sealed class Journal
    {
        public string job;
        public string envelope;
        public bool completed;
        /// <summary>
        /// Starts as an empty list, so steps can be appended without a null check.
        /// </summary>
        public List<Step> steps = new List<Step>();
    }

    public sealed class LocalVersion
    {
        public string product;
        public string version;
        public string engine_version;
        public int update_schema;
    }

    /// <summary>
    /// TryReadLocal fills these as raw strings: Time is hh:mm:ss, Train is five digits, Date is the
    /// dd-dd pair from the route row, and Fare keeps its commas.
    /// </summary>
    public sealed class SuccessCardData
    {
        public string Time;
        public string From;
        public string To;
        public string Train;
        public string Class;
        public string Quota;
        public string Date;
        public string Gateway;
        public string Fare;
    }

    public sealed class CompletedBookingWindow
    {
        public IntPtr Handle;
        /// <summary>
        /// Holds the outer window rectangle from GetWindowRect, in screen coordinates, with the
        /// right and bottom edges converted to width and height.
        /// </summary>
        public Rectangle Bounds;
    }
}
