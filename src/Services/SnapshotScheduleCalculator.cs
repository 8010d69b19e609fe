namespace VisualNavigator.Services;

public static class SnapshotScheduleCalculator
{
    /// <summary>
    /// Decides whether a capture is due now. Dates are compared in the offset of now, so the last
    /// capture time is shifted by that offset before its date is taken.
    /// </summary>
    public static bool IsCaptureDue(
        string frequency,
        string dayReference,
        DateTimeOffset now,
        DateTime? lastCapturedUtc,
        int earliestHour)
    {
        var today = now.DateTime.Date;
        // Treated as UTC: adding now.Offset turns it into the same local calendar as today, so a
        // capture late in the UTC day can count as the next local day.
        var lastCapturedDate = lastCapturedUtc.HasValue
            ? lastCapturedUtc.Value.Add(now.Offset).Date
            : (DateTime?)null;

        var occurrence = MostRecentOccurrence(frequency, dayReference, today, lastCapturedDate);
        if (occurrence is null) return false;

        // Already captured for this occurrence.
        if (lastCapturedDate.HasValue && lastCapturedDate.Value >= occurrence.Value) return false;

        // An occurrence falling today is only captured once the configured earliest
        // hour has passed. Older occurrences catch up at any time.
        if (occurrence.Value == today && now.DateTime.Hour < earliestHour) return false;

        return true;
    }

    // The latest scheduled occurrence on or before today, or null when none is due or the
    // frequency is unknown. Weekly falls on the named weekday, Fortnightly on the named
    // weekday two weeks after the last capture, Monthly on the named day of the month
    // (or "Last" for month end).
    private static DateTime? MostRecentOccurrence(
        string frequency, string dayReference, DateTime today, DateTime? lastCapturedDate)
        => frequency switch
        {
            "Weekly" => MostRecentWeekday(ParseDayOfWeek(dayReference), today),
            "Fortnightly" => FortnightlyOccurrence(ParseDayOfWeek(dayReference), today, lastCapturedDate),
            "Monthly" => MonthlyOccurrence(dayReference, today),
            _ => null
        };

    private static DateTime MostRecentWeekday(DayOfWeek target, DateTime today)
    {
        // Days back to the target weekday, 0 to 6; adding 7 keeps the operand non-negative.
        // Example: today Thursday (4), target Monday (1) gives 3, so Monday three days ago.
        var diff = ((int)today.DayOfWeek - (int)target + 7) % 7;
        return today.AddDays(-diff);
    }

    private static DateTime? FortnightlyOccurrence(DayOfWeek target, DateTime today, DateTime? lastCapturedDate)
    {
        // With no capture yet, the first fortnightly capture behaves like weekly.
        if (lastCapturedDate is null) return MostRecentWeekday(target, today);

        // The first target weekday on or after fourteen days past the last capture;
        // nothing is due until that day has been reached.
        var due = lastCapturedDate.Value.AddDays(14);
        // Days forward from the due date to the target weekday, 0 to 6. Example: last capture
        // Monday, target Wednesday: due is Monday two weeks on, offset 2.
        var offset = ((int)target - (int)due.DayOfWeek + 7) % 7;
        var candidate = due.AddDays(offset);
        return candidate <= today ? candidate : null;
    }

    private static DateTime MonthlyOccurrence(string dayReference, DateTime today)
    {
        static int OccurrenceDay(int year, int month, string dayReference)
        {
            var lastDay = DateTime.DaysInMonth(year, month);
            if (dayReference.Equals("Last", StringComparison.OrdinalIgnoreCase)) return lastDay;
            // A value that is neither "Last" nor a number falls back to the first of the month.
            if (!int.TryParse(dayReference, out var day)) return 1;
            // Clamped to the month's length, so 31 in a 30-day month gives the 30th and 0 or
            // negatives give the 1st.
            return Math.Min(Math.Max(day, 1), lastDay);
        }

        var thisMonth = new DateTime(today.Year, today.Month, OccurrenceDay(today.Year, today.Month, dayReference));
        if (thisMonth <= today) return thisMonth;
        // AddMonths clamps the day, so from March 31 this lands in February without throwing.
        var prior = today.AddMonths(-1);
        return new DateTime(prior.Year, prior.Month, OccurrenceDay(prior.Year, prior.Month, dayReference));
    }

    // An unrecognised day name falls back to Monday.
    private static DayOfWeek ParseDayOfWeek(string name)
        => Enum.TryParse<DayOfWeek>(name, ignoreCase: true, out var day) ? day : DayOfWeek.Monday;
}
