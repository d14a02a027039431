using System.Collections.Generic;

namespace Mivovo.Models;

/// <summary>
/// A server's Trade Hub: WTS/WTB listings with pictures, trades waiting for a
/// confirmation or a rating, and what this person may do there.
/// </summary>
public class TradesPayload
{
    /// <summary>Open listings.</summary>
    public List<TradeListingPayload> Listings { get; set; } = new();

    /// <summary>My trades waiting for me to confirm they were paid.</summary>
    public List<TradeWaitingPayload> ToConfirm { get; set; } = new();
    /// <summary>My trades waiting for a rating.</summary>
    public List<TradeWaitingPayload> ToRate { get; set; } = new();

    public bool CanPost { get; set; }
    /// <summary>Why CanPost is false, already worded.</summary>
    public string? WhyNoPosting { get; set; }

    /// <summary>May this person stop others from trading.</summary>
    public bool CanModerate { get; set; }
    public List<string>? BlockedKeys { get; set; }

    public List<string> Categories { get; set; } = new();
    /// <summary>Most listings a person may have up at once.</summary>
    public int MostListingsEach { get; set; }
}

/// <summary>One trade listing - a WTS (selling) or a WTB (buying).</summary>
public class TradeListingPayload
{
    public string Id { get; set; } = "";
    /// <summary>"WTS" or "WTB".</summary>
    public string Kind { get; set; } = "WTS";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>0 = free; anything higher is aUEC.</summary>
    public long Price { get; set; }
    /// <summary>True reads as "... / unit" after the sum in <see cref="PriceText"/>.</summary>
    public bool PerUnit { get; set; }
    public long? Quantity { get; set; }
    /// <summary>What an amount is counted in, free text ("SCU", "units").</summary>
    public string? Unit { get; set; }
    public int? Quality { get; set; }
    public string Description { get; set; } = "";
    public PictureInfo? Picture { get; set; }
    public string SellerKey { get; set; } = "";
    public string SellerName { get; set; } = "";
    /// <summary>The seller's account username; <see cref="SellerName"/> is the name they show.</summary>
    public string SellerUsername { get; set; } = "";
    public int RepUp { get; set; }
    public int RepDown { get; set; }
    /// <summary>"open" or "pending".</summary>
    public string Status { get; set; } = "open";
    public System.DateTime PostedUtc { get; set; }
    public System.DateTime ExpiresUtc { get; set; }
    /// <summary>True when this person posted it.</summary>
    public bool Mine { get; set; }
    /// <summary>Who the other person in a pending trade is.</summary>
    public string? WithKey { get; set; }
    public string? WithName { get; set; }

    /// <summary>
    /// Only an exact, case-sensitive "WTB" counts as buying. Any other Kind reads as selling.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Buying => Kind == "WTB";
    /// <summary>
    /// Only an exact "pending" counts. Any other status reads as open.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Pending => Status == "pending";
    /// <summary>"9,500 aUEC" / "9,500 aUEC / unit" / "Free" - what the card prints for the price.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string PriceText => TradeText.Money(Price) + (PerUnit ? " / unit" : "");
    /// <summary>The small details line - "24 SCU  ·  Quality 81  ·  Raw".</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DetailsText
    {
        get
        {
            // Missing parts are left out. For example, Quantity 24, Unit "SCU", Quality 81 and
            // Category "Raw" give "24 SCU  ·  Quality 81  ·  Raw". With nothing set, the result is
            // "".
            var parts = new System.Collections.Generic.List<string>();
            // This skips null, 0 and negative quantities. N0 uses the current culture's group
            // separator, so 1500 prints as "1,500" in English.
            if (Quantity is > 0) parts.Add($"{Quantity:N0}{(string.IsNullOrEmpty(Unit) ? "" : " " + Unit)}");
            // Any Quality that is set is shown, 0 included.
            if (Quality is int q) parts.Add($"Quality {q}");
            if (Category.Length > 0) parts.Add(Category);
            return string.Join("  ·  ", parts);
        }
    }
    [System.Text.Json.Serialization.JsonIgnore]
    public string RepText => TradeText.Rep(RepUp, RepDown);
}

/// <summary>A trade of mine waiting for a confirmation or a rating.</summary>
public class TradeWaitingPayload
{
    public string TradeId { get; set; } = "";
    public string ListingTitle { get; set; } = "";
    public long Price { get; set; }
    public string OtherKey { get; set; } = "";
    public string OtherName { get; set; } = "";
}

/// <summary>The server's answer to a trade action.</summary>
public class TradeResultPayload
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>One person's reputation card - their 👍/👎 and the last few ratings behind it.</summary>
public class RepDetailPayload
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public int Up { get; set; }
    public int Down { get; set; }
    public System.Collections.Generic.List<RepRatingPayload> Recent { get; set; } = new();
    /// <summary>Whether this person is on my block list.</summary>
    public bool Blocked { get; set; }
}

/// <summary>One rating: whether it counted up, who gave it, when and why.</summary>
public class RepRatingPayload
{
    public bool Up { get; set; }
    public string From { get; set; } = "";
    public string? Note { get; set; }
    public System.DateTime AtUtc { get; set; }
}

/// <summary>Formatting a trade's numbers the same way everywhere they show.</summary>
public static partial class TradeText
{
    /// <summary>6000 -> "6,000 aUEC", 9500 -> "9,500 aUEC", 1.2M -> "1.2M aUEC", 0 -> "Free".</summary>
    public static string Money(long amount)
    {
        // Zero and negative amounts both print as "Free".
        if (amount <= 0) return "Free";
        // Values of 100 or more drop the decimal and smaller ones keep one digit. For example,
        // 250,000 gives "250K", 1,234,567 gives "1.2M" and 123,456,789 gives "123M". The decimal
        // mark follows the current culture.
        string Short(double value, string suffix) => (value >= 100 ? value.ToString("0") : value.ToString("0.#")) + suffix;
        // Below 100,000 the full number is printed, so 99,999 gives "99,999 aUEC" and 100,000
        // gives "100K aUEC".
        return (amount >= 1_000_000_000 ? Short(amount / 1e9, "B")
             : amount >= 1_000_000 ? Short(amount / 1e6, "M")
             : amount >= 100_000 ? Short(amount / 1e3, "K")
             : amount.ToString("N0")) + " aUEC";
    }
    /// <summary>Reads a typed sum back - plain digits, commas, and K/M/B; null when it is not a number.</summary>
    public static long? ParseMoney(string? text)
    {
        // "AUEC" is removed before "UEC" so that "9500 aUEC" doesn't leave a stray "A". Commas are
        // dropped as thousands separators.
        var s = (text ?? "").Trim().ToUpperInvariant().Replace(",", "").Replace(" ", "").Replace("AUEC", "").Replace("UEC", "");
        // Empty or whitespace-only input is not a number and gives null.
        if (s.Length == 0) return null;
        double scale = 1;
        // Only one trailing letter is taken. "1.5K" gives 1,500 and "2M" gives 2,000,000.
        if (s.EndsWith('K')) { scale = 1_000; s = s[..^1]; }
        else if (s.EndsWith('M')) { scale = 1_000_000; s = s[..^1]; }
        else if (s.EndsWith('B')) { scale = 1_000_000_000; s = s[..^1]; }
        // The invariant culture makes "." the decimal point on every machine. Float also allows an
        // exponent, so "1e3" reads as 1000. Negative values give null.
        if (!double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0) return null;
        // Math.Round rounds halves to even, so "2.5" gives 2 and "3.5" gives 4.
        var whole = System.Math.Round(value * scale);
        // Anything above 999,999,999,999 gives null, which keeps the cast to long in range.
        // "999.9B" is accepted and "1000B" is not.
        return whole > 999_999_999_999 ? null : (long)whole;
    }
    /// <summary>"👍 4   👎 1", or "New trader" with nothing on the books.</summary>
    public static string Rep(int up, int down) => up + down == 0 ? "New trader" : $"👍 {up}   👎 {down}";
}
