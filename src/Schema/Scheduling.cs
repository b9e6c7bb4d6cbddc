/*
 * Holds the scheduled-task, connector and backup types exchanged with the server, and a cron
 * parser that turns an expression into one sorted set of allowed values per field. The
 * CronExpression constructor parses each field through Field.Parse, and in the five-field form
 * seconds are fixed at zero. GetNextOccurrence walks forward from a given time, skipping whole
 * months, days, hours and minutes that no field allows. ToDescription builds English text from the
 * same sets through Field.Describe. After construction an instance holds only readonly state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UID;

namespace Mosaik.Schema
{
    /// <summary>
    /// The kinds of scheduled task. A task's TaskType is one of these names (tasks with other names are not
    /// listed). BackupTask is declared before its other name Backup, so ScheduledTaskType.Backup.ToString()
    /// is "BackupTask", the name the backup page looks for. The rest are the data-source connectors.
    /// </summary>
    public enum ScheduledTaskType
    {
        CustomCodeScheduledTask,
        CustomCodeTask,
        BackupTask,
        Backup = BackupTask,

        FolderSync,
        WebCrawler,
        SharePoint,
        OneDrive,
        GoogleDrive,
        Dropbox,
        Box,
        Confluence,
        Jira,
        Zendesk,
        Slack,
        Outlook,
        Gmail,
        SqlDatabase,
    }

    /// <summary>A task the server runs on a cron schedule; TaskType is a <see cref="ScheduledTaskType"/> name.</summary>
    public class ScheduledTask
    {
        public UID128 UID { get; set; }

        public string Name { get; set; }

        public string TaskType { get; set; }

        /// <summary>A five-field cron expression (minute hour day-of-month month day-of-week).</summary>
        public string Schedule { get; set; }

        public bool IsEnabled { get; set; }
    }

    /// <summary>The running state of a scheduled task; ProgressMessage has one line per step (oldest first).</summary>
    public class ScheduledTaskRunningProgress
    {
        public bool IsRunning { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsSkipped { get; set; }

        public DateTimeOffset? LastStartTimeUtc { get; set; }

        public DateTimeOffset? LastFinishTimeUtc { get; set; }

        public string LastErrorMessage { get; set; }

        public string ProgressMessage { get; set; }
    }

    /// <summary>The state of an external (API) data source. LastStart in 1970/1971 means it never ran.</summary>
    public class ExternalConnectorInfo
    {
        public string Name { get; set; }

        public string LastMessages { get; set; }

        public DateTime LastStart { get; set; }

        public DateTime LastFinished { get; set; }

        public bool Success { get; set; }
    }

    /// <summary>A backup the graph can be restored from.</summary>
    public class BackupInfo
    {
        public string Timestamp { get; set; }

        public string Tag { get; set; }

        public int Index { get; set; }
    }

    /// <summary>Messages the server pushes over the websocket.</summary>
    public enum SocketMsgType
    {
        GraphRestoreCandidateAvailable,
        NotificationsChanged,
        TaskProgress,
    }

    /// <summary>
    /// A cron expression: five fields (minute hour day-of-month month day-of-week), or six when the first
    /// is seconds. Each field takes *, numbers, ranges (a-b), lists (a,b), steps (*/n, a-b/n), month and
    /// day names (JAN, MON) and ? for either day field. The constructor throws FormatException on an
    /// invalid expression.
    /// </summary>
    public class CronExpression
    {
        /// <summary>
        /// Short names used for parsing. A day's index is its cron number (SUN = 0), while months
        /// are read with an offset of one, so JAN gives 1.
        /// </summary>
        private static readonly string[] MonthNames = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
        private static readonly string[] DayNames = { "SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT" };
        /// <summary>
        /// Full invariant-culture names, used only when describing a schedule. The month array is
        /// indexed by month minus one.
        /// </summary>
        private static readonly string[] MonthLong = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;
        private static readonly string[] DayLong = CultureInfo.InvariantCulture.DateTimeFormat.DayNames;

        /// <summary>
        /// Each field holds the full set of values it allows. In the five-field form the seconds
        /// set is just {0}, so matches land on whole minutes.
        /// </summary>
        private readonly Field _seconds;
        private readonly Field _minutes;
        private readonly Field _hours;
        private readonly Field _days;
        private readonly Field _months;
        private readonly Field _weekDays;

        public string Expression { get; }

        /// <summary>The bool says whether a six-field form (with seconds first) is allowed.</summary>
        public CronExpression(string expression, bool allowSeconds)
        {
            if (string.IsNullOrWhiteSpace(expression)) throw new FormatException("Empty cron expression");
            Expression = expression.Trim();
            // A null separator splits on any whitespace, and empty entries are dropped, so runs of
            // spaces or tabs count as one gap.
            var parts = Expression.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Six fields without allowSeconds are not taken apart here; they reach the five-field
            // check below and throw.
            if (parts.Length == 6 && allowSeconds)
            {
                _seconds = Field.Parse(parts[0], 0, 59, null);
                parts = parts.Skip(1).ToArray();
            }
            else
            {
                _seconds = Field.Parse("0", 0, 59, null);
            }
            if (parts.Length != 5) throw new FormatException($"A cron expression needs 5 fields, '{expression}' has {parts.Length}");
            _minutes = Field.Parse(parts[0], 0, 59, null);
            _hours = Field.Parse(parts[1], 0, 23, null);
            _days = Field.Parse(parts[2], 1, 31, null);
            _months = Field.Parse(parts[3], 1, 12, MonthNames, 1);
            // A 7 in the day-of-week field is turned into 0, so both stand for Sunday, matching
            // DayOfWeek where Sunday is 0.
            _weekDays = Field.Parse(parts[4].Replace("7", "0"), 0, 6, DayNames);
        }

        /// <summary>
        /// Parses with the six-field form allowed. Any FormatException, including the one for a
        /// null or blank string, gives false and a null cron.
        /// </summary>
        public static bool TryParse(string expression, out CronExpression cron)
        {
            try
            {
                cron = new CronExpression(expression, true);
                return true;
            }
            catch (FormatException)
            {
                cron = null;
                return false;
            }
        }

        /// <summary>The next time after <paramref name="after"/> (UTC) that matches, within the next five years.</summary>
        public DateTime? GetNextOccurrence(DateTime after)
        {
            // Drops the sub-second part and adds one second, so the result is strictly later than
            // after; the Kind of after is kept.
            var t = new DateTime(after.Year, after.Month, after.Day, after.Hour, after.Minute, after.Second, after.Kind).AddSeconds(1);
            var end = after.AddYears(5);
            // Checks go from months down to seconds, and each miss jumps to the start of the next
            // unit of that size, which resets the finer units. For 30 2 * * * after 02:30:00,
            // seconds step to 02:30:59, then minutes go one by one to 03:00, hours to 00:00 next
            // day, then 02:00, minutes to 02:30, and 02:30:00 is returned.
            while (t < end)
            {
                if (!_months.Matches(t.Month)) { t = new DateTime(t.Year, t.Month, 1, 0, 0, 0, t.Kind).AddMonths(1); continue; }
                if (!DayMatches(t)) { t = t.Date.AddDays(1); continue; }
                if (!_hours.Matches(t.Hour)) { t = t.Date.AddHours(t.Hour + 1); continue; }
                if (!_minutes.Matches(t.Minute)) { t = t.Date.AddHours(t.Hour).AddMinutes(t.Minute + 1); continue; }
                if (!_seconds.Matches(t.Second)) { t = t.AddSeconds(1); continue; }
                return t;
            }
            // Expressions that never match, such as day 31 in February (0 0 31 2 *), run out the
            // five-year window and give null.
            return null;
        }

        private bool DayMatches(DateTime t)
        {
            // As in cron: when both day fields are restricted, either may match.
            if (!_days.IsAny && !_weekDays.IsAny) return _days.Matches(t.Day) || _weekDays.Matches((int)t.DayOfWeek);
            // Otherwise the unrestricted field always matches, so only the restricted one decides.
            // A * or ? in a day field makes it unrestricted.
            return _days.Matches(t.Day) && _weekDays.Matches((int)t.DayOfWeek);
        }

        /// <summary>The schedule in words, e.g. "At 02:30, on Monday and Friday" or "Every 15 minutes".</summary>
        public string ToDescription()
        {
            string time;
            // A fixed hour and minute reads as a clock time; seconds are mentioned only when they
            // are not just 0.
            if (_minutes.IsSingle && _hours.IsSingle)
            {
                time = $"At {_hours.Single:00}:{_minutes.Single:00}";
                if (!_seconds.IsSingle || _seconds.Single != 0) time = $"{_seconds.Describe("second", null)}, at {_hours.Single:00}:{_minutes.Single:00}";
            }
            else
            {
                var parts = new List<string>();
                if (!_seconds.IsSingle || _seconds.Single != 0) parts.Add(_seconds.Describe("second", null));
                parts.Add(_minutes.Describe("minute", null));
                if (!_hours.IsAny) parts.Add(_hours.IsSingle ? $"past hour {_hours.Single:00}" : _hours.Describe("hour", null, "between hours"));
                time = string.Join(", ", parts);
            }

            var date = new List<string>();
            if (!_days.IsAny) date.Add(_days.IsSingle ? $"on day {_days.Single} of the month" : _days.Describe("day", null, "on days"));
            if (!_weekDays.IsAny) date.Add(_weekDays.Describe("day of the week", DayLong, "on"));
            if (!_months.IsAny) date.Add(_months.Describe("month", MonthLong, "in", 1));
            // A fixed clock time with no day, week-day or month limit gets every day added, giving
            // for example At 02:30, every day.
            if (date.Count == 0 && _minutes.IsSingle && _hours.IsSingle) date.Add("every day");

            var text = date.Count > 0 ? time + ", " + string.Join(", ", date) : time;
            // Only the first character is raised, so Describe's lower-case text can start the
            // sentence.
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        public override string ToString() => Expression;

        private sealed class Field
        {
            private readonly SortedSet<int> _values;
            private readonly int _min;
            private readonly int _max;
            private readonly string _text;
            private readonly int? _step;

            private Field(SortedSet<int> values, int min, int max, string text, int? step)
            {
                _values = values;
                _min = min;
                _max = max;
                _text = text;
                _step = step;
            }

            public bool IsAny => _values.Count == _max - _min + 1;

            public bool IsSingle => _values.Count == 1;

            /// <summary>
            /// The smallest allowed value; it is the field's only value just when IsSingle.
            /// </summary>
            public int Single => _values.Min;

            public bool Matches(int value) => _values.Contains(value);

            /// <summary>
            /// "every minute", "every 15 minutes", "minutes 5 through 10", "at minutes 0 and 30",
            /// or with names: "on Monday and Friday".
            /// </summary>
            public string Describe(string unit, string[] names, string prefix = null, int nameOffset = 0)
            {
                if (IsAny) return $"every {unit}";
                if (_step.HasValue && _text.StartsWith("*", StringComparison.Ordinal)) return $"every {_step} {unit}s";
                string Name(int v) => names is null ? v.ToString(CultureInfo.InvariantCulture) : names[v - nameOffset];
                var list = _values.ToList();
                // Three or more gapless values are told as a range, such as minutes 5 through 10;
                // two values are always listed with and.
                var contiguous = list.Count > 2 && list.Last() - list.First() == list.Count - 1;
                string body;
                if (contiguous) body = $"{Name(list.First())} through {Name(list.Last())}";
                else if (list.Count == 1) body = Name(list[0]);
                else body = string.Join(", ", list.Take(list.Count - 1).Select(Name)) + " and " + Name(list.Last());
                if (names is not null) return $"{prefix ?? "on"} {body}";
                // Without names, the default prefix names the unit, plural for more than one
                // value: at minute 5, at minutes 0 and 30.
                return $"{prefix ?? "at " + unit + (list.Count > 1 ? "s" : "")} {body}";
            }

            public static Field Parse(string text, int min, int max, string[] names, int nameOffset = 0)
            {
                var values = new SortedSet<int>();
                int? step = null;
                foreach (var item in text.Split(','))
                {
                    // A doubled or trailing comma leaves an empty item, which is rejected.
                    if (item.Length == 0) throw new FormatException($"Empty item in cron field '{text}'");
                    var rangeAndStep = item.Split('/');
                    if (rangeAndStep.Length > 2) throw new FormatException($"Invalid cron step '{item}'");
                    int from, to;
                    var range = rangeAndStep[0];
                    if (range == "*" || range == "?")
                    {
                        from = min;
                        to = max;
                    }
                    else
                    {
                        var ends = range.Split('-');
                        if (ends.Length > 2) throw new FormatException($"Invalid cron range '{range}'");
                        from = Value(ends[0], min, max, names, nameOffset);
                        // A single value followed by a step runs to the field's maximum, so 5/15
                        // in minutes gives 5, 20, 35 and 50.
                        to = ends.Length == 2 ? Value(ends[1], min, max, names, nameOffset) : (rangeAndStep.Length == 2 ? max : from);
                        if (to < from) throw new FormatException($"Invalid cron range '{range}'");
                    }
                    var by = 1;
                    if (rangeAndStep.Length == 2)
                    {
                        // NumberStyles.None takes plain digits only, so signs, spaces and a zero
                        // step are all rejected.
                        if (!int.TryParse(rangeAndStep[1], NumberStyles.None, CultureInfo.InvariantCulture, out by) || by <= 0) throw new FormatException($"Invalid cron step '{item}'");
                        step = by;
                    }
                    // Items add into one sorted set, so overlaps such as 1-5,3 simply merge.
                    for (var v = from; v <= to; v += by) values.Add(v);
                }
                return new Field(values, min, max, text, step);
            }

            private static int Value(string text, int min, int max, string[] names, int nameOffset)
            {
                // Numbers are checked against the field's range. Names are matched
                // case-insensitively against the short forms, so fri gives 5, while full names
                // like Monday throw.
                if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var v))
                {
                    if (v < min || v > max) throw new FormatException($"Cron value {v} is outside {min}-{max}");
                    return v;
                }
                if (names is not null)
                {
                    var i = Array.IndexOf(names, text.ToUpperInvariant());
                    if (i >= 0) return i + nameOffset;
                }
                throw new FormatException($"Invalid cron value '{text}'");
            }
        }
    }
}
