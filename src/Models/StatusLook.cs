namespace Mivovo.Models;

/// <summary>
/// How a member's status reads, in colour: a small dot filled with the status'
/// colour (green / yellow / red), a grey ring when someone shows as offline.
/// Anything that is not one of the known statuses reads as: signed in -&gt; online,
/// signed out -&gt; offline.
/// </summary>
public static class StatusLook
{
    public const string Online = "online";
    public const string Away = "away";
    public const string Busy = "busy";
    /// <summary>
    /// Normal never keeps Invisible, so another member's Invisible follows their sign-in. For
    /// example, Normal("invisible", false) gives "offline" and Normal("invisible", true) gives
    /// "online".
    /// </summary>
    public const string Invisible = "invisible";
    public const string Offline = "offline";

    /// <summary>
    /// Freezing makes each shared static brush immutable, so one instance can be used from any
    /// thread and by any number of elements.
    /// </summary>
    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var b2 = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(r, g, b));
        b2.Freeze();
        return b2;
    }

    public static readonly System.Windows.Media.Brush Green = Frozen(59, 165, 93);       // online
    public static readonly System.Windows.Media.Brush Yellow = Frozen(240, 178, 50);     // away
    public static readonly System.Windows.Media.Brush Red = Frozen(242, 63, 67);         // busy
    /// <summary>
    /// Fill never returns Grey. It appears only through Stroke for Offline and through OwnFill for
    /// Invisible.
    /// </summary>
    public static readonly System.Windows.Media.Brush Grey = Frozen(128, 132, 142);      // offline ring

    /// <summary>
    /// Offline is not offered. Invisible is the way to appear offline while still signed in.
    /// </summary>
    public static readonly (string Id, string Title, string Detail)[] Choices =
    {
        (Online,    "Online",    "Everyone sees you're here - a green dot."),
        (Away,      "Away",      "You're here but stepped away - a yellow dot."),
        (Busy,      "Busy",      "You're here but don't want to be disturbed - a red dot."),
        (Invisible, "Invisible", "You use MIVOVO as normal, but everyone sees you as offline - a grey ring."),
    };

    /// <summary>One of the four statuses; a missing or unknown one follows the sign-in.</summary>
    public static string Normal(string? status, bool online)
        => status is Online or Away or Busy or Offline ? status : (online ? Online : Offline);

    /// <summary>The filled dot's colour; transparent for a status with none (offline).</summary>
    public static System.Windows.Media.Brush Fill(string? status) => status switch
    {
        Online => Green,
        Away => Yellow,
        Busy => Red,
        _ => System.Windows.Media.Brushes.Transparent,
    };

    /// <summary>The grey ring, offline only.</summary>
    public static System.Windows.Media.Brush Stroke(string? status)
        => status == Offline ? Grey : System.Windows.Media.Brushes.Transparent;

    /// <summary>
    /// Unlike Fill, Invisible keeps its own label here. A null or unknown status reads "Offline".
    /// </summary>
    public static string Text(string? status) => status switch
    {
        Online => "Online",
        Away => "Away",
        Busy => "Busy",
        Invisible => "Invisible",
        _ => "Offline",
    };

    /// <summary>The own account's dot: Invisible reads as grey.</summary>
    public static System.Windows.Media.Brush OwnFill(string? chosen)
        => chosen == Invisible ? Grey : Fill(chosen);

    /// <summary>
    /// The faded name colour for members who show as offline.
    /// </summary>
    public static readonly System.Windows.Media.Brush DimName = Frozen(141, 148, 163);
}
