namespace Mivovo.Models;

/// <summary>
/// What a server role can be allowed to do - one switch for each of these.
/// </summary>
public static class RolePermissions
{
    /// <summary>
    /// These strings are the keys a role's switches go by. Changing one's text means it no longer
    /// matches a role that carries the old text.
    /// </summary>
    public const string ManageServer = "ManageServer";
    public const string ManageChannels = "ManageChannels";
    public const string ManageRoles = "ManageRoles";
    public const string KickMembers = "KickMembers";
    public const string MentionEveryone = "MentionEveryone";
    public const string ManageMessages = "ManageMessages";
    public const string SendMessages = "SendMessages";
    public const string PostPictures = "PostPictures";
    public const string Speak = "Speak";
    public const string ManageSoundboard = "ManageSoundboard";
    public const string UseSoundboard = "UseSoundboard";
    public const string PostTrades = "PostTrades";
    public const string MoveMembers = "MoveMembers";

    /// <summary>
    /// Every permission, with the title and the explanation the role editor shows.
    /// </summary>
    public static readonly (string Key, string Title, string Detail)[] All =
    {
        (ManageServer,      "Manage Server",        "Change the server's name, icon, banners and Org Home, and see or reset the invite code."),
        (ManageChannels,    "Manage Channels",      "Add, rename, delete and reorder channels, and rename the channel headings."),
        (ManageRoles,       "Manage Roles",         "Make, change, reorder and delete roles below their own, and give those roles to members below them."),
        (KickMembers,       "Kick Members",         "Remove members whose role is below their own."),
        (MentionEveryone,   "Mention @everyone",    "Notify every member with @everyone."),
        (ManageMessages,    "Manage Messages",      "Delete other people's messages. (Everyone can edit and delete their own.)"),
        (SendMessages,      "Send Messages",        "Write in text channels. Switch off for a read-only role."),
        (PostPictures,      "Post Pictures",        "Upload pictures in text channels."),
        (Speak,             "Speak",                "Be heard in voice channels. Switch off for a listen-only role."),
        (ManageSoundboard,  "Manage Soundboard",    "Add, change and remove the soundboard's sounds."),
        (UseSoundboard,     "Use Soundboard",       "Play the soundboard's sounds in voice channels (with Speak)."),
        (PostTrades,        "Post Trades",          "Post listings on the Trade Hub. (The Owner or a moderator can also stop one member from trading.)"),
        (MoveMembers,       "Move Members",         "Move people whose role is below their own from one voice channel to another."),
    };

    /// <summary>
    /// What a role that only had the old admin bit is granted.
    /// </summary>
    public static readonly string[] OldAdmin =
    {
        ManageServer, ManageChannels, MentionEveryone, SendMessages, PostPictures, Speak,
    };

    /// <summary>
    /// What a brand-new role starts with.
    /// </summary>
    public static readonly string[] Basic = { SendMessages, PostPictures, Speak, UseSoundboard, PostTrades };
}

/// <summary>
/// How roles show up - their colour, the lettering on it and their icon. The Owner's
/// gold and crown are the defaults.
/// </summary>
public static class RoleLook
{
    public const string OwnerColor = "#F1C40F";
    public const string OwnerIconEmoji = "👑";

    /// <summary>#RRGGBB -> a frozen brush; a grey one if there is no readable value.</summary>
    public static System.Windows.Media.Brush Brush(string hex)
    {
        // ColorConverter also accepts #AARRGGBB and named colours. Text it cannot read throws and
        // lands on grey. Freezing lets the brush be used from any thread.
        try
        {
            if (!string.IsNullOrEmpty(hex) &&
                System.Windows.Media.ColorConverter.ConvertFromString(hex) is System.Windows.Media.Color c)
            {
                var b = new System.Windows.Media.SolidColorBrush(c);
                b.Freeze();
                return b;
            }
        }
        catch { }
        return System.Windows.Media.Brushes.Gray;
    }

    /// <summary>
    /// Whatever reads well on the colour the role is wearing - a dark badge gets
    /// white lettering, a pale one gets near-black.
    /// </summary>
    public static System.Windows.Media.Brush TextOn(string hex)
    {
        try
        {
            if (!string.IsNullOrEmpty(hex) &&
                System.Windows.Media.ColorConverter.ConvertFromString(hex) is System.Windows.Media.Color c)
            {
                // Weighted brightness from 0 to 1. Owner gold #F1C40F gives (72.06 + 115.05 +
                // 1.71) / 255 ≈ 0.74, which is above 0.62, so it gets near-black lettering. Pure
                // blue #0000FF gives 0.114, so it gets white.
                double luma = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
                return luma > 0.62
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 18, 20))
                    : System.Windows.Media.Brushes.White;
            }
        }
        catch { }
        // Unreadable colours get white lettering.
        return System.Windows.Media.Brushes.White;
    }

    /// <summary>
    /// The little icon a role carries: its picture if it has one, otherwise its
    /// emoji, otherwise nothing (the caller keeps its own default).
    /// </summary>
    public static System.Windows.Media.ImageSource? Icon(RoleInfo role) => Icon(role.IconEmoji, role.IconImage);

    /// <summary>
    /// The same choice from just an emoji tag and a base64 picture.
    /// </summary>
    public static System.Windows.Media.ImageSource? Icon(string? emoji, string? image)
    {
        if (!string.IsNullOrEmpty(image))
        {
            // Pictures is static and shared by every caller, so reads and writes are serialised.
            // Decoding happens inside the lock, so other callers wait for it.
            lock (Pictures)
            {
                if (Pictures.TryGetValue(image, out var hit)) return hit;
                System.Windows.Media.ImageSource? pic = null;
                try
                {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream at EndInit so the image no longer depends on
                    // it. Freeze lets the image be used from any thread.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new System.IO.MemoryStream(System.Convert.FromBase64String(image));
                    bmp.EndInit();
                    bmp.Freeze();
                    pic = bmp;
                }
                catch { }
                Pictures[image] = pic;     // a bad one caches as a miss instead of being retried every frame
                return pic;
            }
        }
        // A picture always wins over an emoji. A blank emoji gives null.
        if (string.IsNullOrWhiteSpace(emoji)) return null;
        var e = Mivovo.Services.EmojiCatalog.Instance.Find(emoji.Trim());
        // An emoji the catalog does not know gives null.
        return e != null ? EmojiText.PictureFor(e.ImageName) : null;
    }

    /// <summary>
    /// Keyed by the whole base64 text. Entries, misses included, are never removed.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.ImageSource?> Pictures = new();
}
