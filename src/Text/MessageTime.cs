namespace Mivovo;

// When something happened, as short as a card has room for: "just now", "5m ago",
// "3h ago", then the weekday ("Mon") within the week, the date ("Mar 4") within the
// year, and the year after that. Times come in as UTC and are shown in local time.
public static class MessageTime
{
    public static string Short(DateTime utc)
    {
        var age = DateTime.UtcNow - utc;
        var local = utc.ToLocalTime();
        if (age < TimeSpan.FromMinutes(1)) return "just now";
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes}m ago";
        if (age < TimeSpan.FromDays(1)) return $"{(int)age.TotalHours}h ago";
        // Under six days, so the weekday can't be today's a week ago.
        if (age < TimeSpan.FromDays(6)) return local.ToString("ddd");
        return local.ToString(local.Year == DateTime.Now.Year ? "MMM d" : "MMM d, yyyy");
    }
}
