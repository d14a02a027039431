using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Mivovo.Models;

namespace Mivovo;

public partial class MainWindow
{
    // ---------------------------------------------------------------
    //  The editor itself - filling it in from the server's own list,
    //  adding, removing, and reading it back on Save / Update it
    // ---------------------------------------------------------------

    private void FillEventsEditor()
    {
        // The panel and _eventRows are cleared together because removing a row and reading the
        // list back both rely on each entry matching exactly one row on the panel.
        ModuleEditorEventRows.Children.Clear();
        _eventRows.Clear();

        // If there is no modules record, no rows are added, and RefreshNoEventsNote then shows the
        // empty-list note.
        foreach (var ev in _settings.ServerModules?.Events ?? new List<ModuleEvent>())
            AddEventRow(ev.Name, ev.When, ev.Id, ev.ImageBase64);

        NewEventNameBox.Text = "";
        NewEventWhenBox.Text = "";
        RefreshNoEventsNote();
    }

    /// One row for an event already on the list - name, when, picture and remove
    private void AddEventRow(string name, string when, string id = "", string? imageBase64 = null)
    {
        // There are four columns: the name takes whatever width is left, When is fixed at 120, and
        // the picture tile and remove button are only as wide as they need to be.
        var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameBox = new TextBox { Text = name, MaxLength = 60, ToolTip = "What's on" };
        var whenBox = new TextBox
        {
            Text = when,
            MaxLength = 40,
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "When",
        };

        // A tile with the event's own small picture - click to choose one, right-click to remove
        var pictureButton = new Border
        {
            Width = 48, Height = 30,
            Margin = new Thickness(8, 0, 0, 0),
            CornerRadius = new CornerRadius(5),
            BorderThickness = new Thickness(1),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2B, 0x2F, 0x38)),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x17, 0x1D)),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var remove = new Button
        {
            Content = "✕",
            Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "Take this event off the list",
        };

        Grid.SetColumn(whenBox, 1);
        Grid.SetColumn(pictureButton, 2);
        Grid.SetColumn(remove, 3);
        row.Children.Add(nameBox);
        row.Children.Add(whenBox);
        row.Children.Add(pictureButton);
        row.Children.Add(remove);

        // The entry keeps the row and its boxes so that the remove handler and ReadEventsEditor
        // can reach them. An event typed in here has an empty Id.
        var entry = new EventEditorRow
        {
            Row = row, Name = nameBox, When = whenBox, Id = id,
            PictureButton = pictureButton, ImageBase64 = imageBase64,
        };
        ShowEventPictureButton(entry);

        // The handler captures this entry, so a picture chosen later is applied to this row's
        // ImageBase64 through _eventPictureRow.
        pictureButton.MouseLeftButtonUp += (_, _) => ChooseEventPicture(entry);

        var menu = new System.Windows.Controls.ContextMenu();
        var removePicture = new System.Windows.Controls.MenuItem { Header = "Remove the picture" };
        removePicture.Click += (_, _) =>
        {
            entry.ImageBase64 = null;
            ShowEventPictureButton(entry);
        };
        menu.Items.Add(removePicture);
        // This is checked each time the menu opens, so "Remove the picture" is only enabled while
        // the row has a picture at that moment.
        menu.Opened += (_, _) => removePicture.IsEnabled = entry.ImageBase64 is not null;
        pictureButton.ContextMenu = menu;

        remove.Click += (_, _) =>
        {
            // The row comes off both the panel and _eventRows, so ReadEventsEditor no longer sees
            // it on Save.
            ModuleEditorEventRows.Children.Remove(row);
            _eventRows.Remove(entry);
            RefreshNoEventsNote();
        };

        ModuleEditorEventRows.Children.Add(row);
        _eventRows.Add(entry);
    }

    /// The tile's box states: its picture behind it, or - without one - that it's there to be clicked
    private void ShowEventPictureButton(EventEditorRow entry)
    {
        // If EventPictureSource gives null, the tile is drawn as if it had no picture and shows
        // the add icon.
        var picture = EventPictureSource(entry.ImageBase64);
        if (picture is not null)
        {
            // The add icon is taken off so it doesn't sit on top of the picture brush.
            entry.PictureButton.Child = null;
            entry.PictureButton.Background = new System.Windows.Media.ImageBrush(picture)
                { Stretch = System.Windows.Media.Stretch.UniformToFill };
            entry.PictureButton.ToolTip = "Click to change this event's picture (right-click to remove it)";
            return;
        }

        // This is the same background the tile was built with, so removing a picture puts the tile
        // back as it started.
        entry.PictureButton.Background = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0x14, 0x17, 0x1D));
        entry.PictureButton.Child = new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse(
                "M19,19H5V5H14V3H5A2,2 0 0,0 3,5V19A2,2 0 0,0 5,21H19A2,2 0 0,0 21,19V10H19M13.96,12.29L11.21,15.83L9.25,13.47L6.5,17H17.5L13.96,12.29M19,2V5H22V7H19V10H17V7H14V5H17V2H19Z"),
            Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x8D, 0x94, 0xA3)),
            Stretch = System.Windows.Media.Stretch.Uniform,
            Width = 16, Height = 16,
        };
        entry.PictureButton.ToolTip = "Add a picture for this event";
    }

    /// What shows for an event with no picture of its own
    private System.Windows.Media.ImageSource? EventPlaceholder()
    {
        // Only a successful load is cached. A missing or unreadable file stores null, so the next
        // call checks the disk again.
        if (_eventPlaceholder is not null) return _eventPlaceholder;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "modules", "event_placeholder.jpg");
        return _eventPlaceholder = File.Exists(path) && TryLoadImage(path, out var image) ? image : null;
    }

    /// The Next up row's picture slot - picks a file for that event and opens the cropper
    private void ChooseEventPictureOnModule(ModuleEvent ev)
    {
        // A picture set from the Next up row is saved to the server straight away, so only the
        // owner may start one.
        if (!IsServerOwner) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"Choose a picture for \"{ev.Name}\"",
            Filter = ImageFileFilter,
        };
        if (dialog.ShowDialog() != true) return;

        // Only one of the two targets is set at a time. ApplyEventPicture uses whichever is set to
        // decide where the cropped picture goes.
        _eventPictureRow = null;
        _eventPictureOnModule = ev;
        ShowCropOverlay(dialog.FileName, CropTarget.EventPicture);
    }

    /// An event's picture - picked out of a file and cropped. The result either fills that
    /// event's row on the module editor, or - having come from the Next up row - saves onto
    /// that very event and goes live at once
    private void ChooseEventPicture(EventEditorRow entry)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a picture for this event",
            Filter = ImageFileFilter,
        };
        if (dialog.ShowDialog() != true) return;

        // The editor row is the target here, so the Next up event is cleared. Otherwise
        // ApplyEventPicture could save onto an event the cropper wasn't opened for.
        _eventPictureRow = entry;
        _eventPictureOnModule = null;
        ShowCropOverlay(dialog.FileName, CropTarget.EventPicture);
    }

    private void ApplyEventPicture(string croppedPath)
    {
        string base64;
        try
        {
            // A picture still over the cap after cropping is refused
            var bytes = File.ReadAllBytes(croppedPath);
            // The cap is measured on the raw file bytes. Base64 then makes the text about a third
            // longer: 30,000 bytes become 40,000 characters.
            if (bytes.Length > MostEventPictureBytes)
            {
                System.Windows.MessageBox.Show(
                    "That picture is too big even after cropping - try a smaller one.",
                    "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            base64 = Convert.ToBase64String(bytes);
        }
        catch
        {
            // Any failure reading the cropped file lands here, and neither target is changed.
            System.Windows.MessageBox.Show("That picture couldn't be used.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The module editor's own row - its picture waits for Save / Update like the rest
        if (_eventPictureRow is { } entry)
        {
            // The target is cleared first so a later crop can't land on this row again by mistake.
            _eventPictureRow = null;
            entry.ImageBase64 = base64;
            ShowEventPictureButton(entry);
            return;
        }

        // The Next up row's picture saves then and there, onto that very event - no editor to edit
        if (_eventPictureOnModule is { } on && IsServerOwner)
        {
            _eventPictureOnModule = null;
            // The change is made on a copy, and _settings.ServerModules is only replaced once the
            // event is found. If it isn't found, settings stay as they were.
            var modules = _settings.ServerModules?.Copy() ?? new ServerModulesInfo();

            // An event with an Id is matched by Id. One without an Id is found by its position in
            // the live list, and that same position is then read from the copy.
            var index = _settings.ServerModules?.Events.IndexOf(on) ?? -1;
            var ev = on.Id.Length > 0
                ? modules.Events.FirstOrDefault(x => x.Id == on.Id)
                : index >= 0 && index < modules.Events.Count ? modules.Events[index] : null;
            // The event may have gone from the list while the cropper was open. In that case the
            // picture is dropped without a message.
            if (ev is null) return;

            ev.ImageBase64 = base64;
            // Order matters here: the copy is stored, saved on this computer, Org Home is redrawn,
            // and then the change is sent to the server.
            _settings.ServerModules = modules;
            SaveSettings();
            ApplyServerModules();
            PushServerIdentityAsync();
        }
    }

    private void RefreshNoEventsNote()
    {
        ModuleEditorNoEvents.Visibility = _eventRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddEvent_Click(object sender, RoutedEventArgs e)
    {
        AddNewEvent();
    }

    /// Enter in the What's-on box moves to When; Enter in When adds the event, so a string
    /// of them needs nothing but the Enter key in between
    private void NewEventBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        e.Handled = true;

        // Enter in the name box only moves to When if When is still empty. If When already has
        // text, the event is added straight away.
        if (ReferenceEquals(sender, NewEventNameBox) && NewEventWhenBox.Text.Trim().Length == 0)
        {
            NewEventWhenBox.Focus();   // "Monday 23 July" waits for its own Enter before it lands
            return;
        }

        AddNewEvent();
    }

    /// Lifts what's typed down onto the list. False if there's nothing of it to add
    private bool AddNewEvent()
    {
        var name = NewEventNameBox.Text.Trim();
        if (name.Length == 0)
        {
            ShowModuleEditorError("Type what the event is first.");
            return false;
        }

        // The cap counts every row in _eventRows, including rows that have been blanked out and
        // would be dropped on Save.
        if (_eventRows.Count >= MostEvents)
        {
            ShowModuleEditorError($"The list holds up to {MostEvents} events.");
            return false;
        }

        // A new row gets no Id. ApplyEventPicture falls back to the event's position for events
        // like this.
        AddEventRow(name, NewEventWhenBox.Text.Trim());
        NewEventNameBox.Text = "";
        NewEventWhenBox.Text = "";
        ModuleEditorError.Visibility = Visibility.Collapsed;
        RefreshNoEventsNote();
        NewEventNameBox.Focus();
        return true;
    }

    /// Whatever's still sitting in the add-a-new-event boxes counts as a new event on the
    /// way out, so the owner never has to remember to press the tick before clicking Save.
    /// Then every entry that's filled in is counted - a when with no event name needs the
    /// name typed, rows left blank on both are dropped
    private bool ReadEventsEditor(ServerModulesInfo modules)
    {
        // If the add fails (no name, or the list is full), the whole Save stops. Typed text that
        // didn't make it onto the list is never silently thrown away. A When with no name fails
        // here with "Type what the event is first."
        if (NewEventNameBox.Text.Trim().Length > 0 || NewEventWhenBox.Text.Trim().Length > 0)
            if (!AddNewEvent()) return false;

        var events = new List<ModuleEvent>();
        foreach (var entry in _eventRows)
        {
            var name = entry.Name.Text.Trim();
            var when = entry.When.Text.Trim();
            // A row blank on both boxes is dropped without an error.
            if (name.Length == 0 && when.Length == 0) continue;

            if (name.Length == 0)
            {
                ShowModuleEditorError("One of the events has no name.");
                entry.Name.Focus();
                return false;
            }
            // The Id and picture are passed through unchanged, so an existing event keeps its
            // identity and its picture.
            events.Add(new ModuleEvent { Id = entry.Id, Name = name, When = when, ImageBase64 = entry.ImageBase64 });
        }

        // The whole list is replaced, so any row removed in the editor is gone from the modules
        // too.
        modules.Events = events;
        return true;
    }

    // ---------------------------------------------------------------
    //  The spotlight tile - its own words and its own picture
    // ---------------------------------------------------------------

    private void FillSpotlightEditor()
    {
        ModuleEditorHeadlineBox.Text = _settings.ServerModules?.SpotlightHeadline ?? "";
        ModuleEditorDetailsBox.Text = _settings.ServerModules?.SpotlightDetails ?? "";

        var picture = _settings.ServerModules?.SpotlightImageBase64;
        // An empty string from the server is treated as no picture. This matches the empty string
        // ReadSpotlightEditor writes to clear one.
        _spotlightPictureDraft = string.IsNullOrEmpty(picture) ? null : picture;
        ShowSpotlightPictureDraft();
    }

    /// Reads the tile's words and picture back onto the modules
    private void ReadSpotlightEditor(ServerModulesInfo modules)
    {
        var headline = ModuleEditorHeadlineBox.Text.Trim();
        var details = ModuleEditorDetailsBox.Text.Trim();
        modules.SpotlightHeadline = headline.Length == 0 ? null : headline;
        modules.SpotlightDetails = details.Length == 0 ? null : details;
        // An empty string on the picture field is what takes an existing picture away
        modules.SpotlightImageBase64 = _spotlightPictureDraft ?? "";
    }

    private void ShowSpotlightPictureDraft()
    {
        var shown = EventPictureSource(_spotlightPictureDraft);
        SpotlightPictureDraftBox.Background = shown is not null
            ? new System.Windows.Media.ImageBrush(shown) { Stretch = System.Windows.Media.Stretch.UniformToFill }
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x17, 0x1D));
        SpotlightPictureNoneText.Visibility = shown is null ? Visibility.Visible : Visibility.Collapsed;
        SpotlightPictureRemoveButton.IsEnabled = shown is not null;
    }

    private void SpotlightPictureChoose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a picture for this module",
            Filter = ImageFileFilter,
        };
        if (dialog.ShowDialog() != true) return;

        ShowCropOverlay(dialog.FileName, CropTarget.SpotlightPicture);
    }

    private void SpotlightPictureRemove_Click(object sender, RoutedEventArgs e)
    {
        _spotlightPictureDraft = null;
        ShowSpotlightPictureDraft();
    }

    private void ApplySpotlightPicture(string croppedPath)
    {
        try
        {
            var bytes = File.ReadAllBytes(croppedPath);
            // Spotlight pictures use the same byte cap as event pictures.
            if (bytes.Length > MostEventPictureBytes)
            {
                System.Windows.MessageBox.Show(
                    "That picture is too big even after cropping - try a smaller one.",
                    "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Only the draft changes here. It reaches the modules when ReadSpotlightEditor runs on
            // Save / Update.
            _spotlightPictureDraft = Convert.ToBase64String(bytes);
        }
        catch
        {
            System.Windows.MessageBox.Show("That picture couldn't be used.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ShowSpotlightPictureDraft();
    }

    // ---------------------------------------------------------------
    //  A module's icon - chosen off the shelf, or its own picture
    // ---------------------------------------------------------------

    /// The icon a module wears until its owner picks one of their own
    private static string DefaultModuleIcon(string key) => key switch
    {
        EventsModule => "target",
        TreasuryModule => "treasury",
        SpotlightModule => "elite",
        LeaderboardModule => "rank",
        TradeHubModule => "orig_alliance",
        _ => "treasury",
    };

    private static string ModuleIconPath(string file) =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "modules", file + ".png");

    /// The icon a module is wearing right now - its own picture over a preset off the
    /// shelf over the default one
    private System.Windows.Media.ImageSource? ModuleIconSource(string key)
    {
        var picture = LayoutOf(key)?.IconBase64;
        if (!string.IsNullOrEmpty(picture))
        {
            // The key is the length plus the string's hash. String hashes change between runs of
            // the process, so this key is only meaningful in memory for the current run.
            var cacheKey = picture.Length + ":" + picture.GetHashCode();
            if (_moduleIconCache.TryGetValue(cacheKey, out var cached)) return cached;

            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream isn't needed
                // afterwards and the image can be frozen.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = new MemoryStream(Convert.FromBase64String(picture));
                image.EndInit();
                // A frozen image can't be changed, so the one cached copy can be shared by every
                // tile that shows it.
                image.Freeze();
                _moduleIconCache[cacheKey] = image;
                return image;
            }
            catch
            {
                // a corrupt picture falls through to the preset and then the default
            }
        }

        var preset = LayoutOf(key)?.IconPreset;
        // If a preset's file is missing, the module falls back to its default icon.
        if (preset is null || !File.Exists(ModuleIconPath(preset))) preset = DefaultModuleIcon(key);
        return TryLoadImage(ModuleIconPath(preset), out var image2) ? image2 : null;
    }

    /// Fills the picker in with the module's icon shelf - a filled border marks the one in use
    private void BuildModuleIconPicker(string key)
    {
        ModuleIconPicker.Children.Clear();

        // The treasury's icon in use is a copied file on disk rather than a preset name. So it is
        // marked by comparing its bytes with each file on the shelf.
        var treasuryPath = key == TreasuryModule ? _settings.TreasuryIconImagePath : null;
        var treasuryInUse = treasuryPath is not null ? ReadBytesOrNull(treasuryPath) : null;
        // When the module has its own uploaded picture, no preset on the shelf is marked as in
        // use.
        var preset = !string.IsNullOrEmpty(LayoutOf(key)?.IconBase64)
            ? null
            : LayoutOf(key)?.IconPreset ?? DefaultModuleIcon(key);
        var border = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2B, 0x2F, 0x38));
        var chosen = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5C, 0xC6, 0xFF));

        foreach (var (file, label) in ModuleIcons)
        {
            var path = ModuleIconPath(file);
            // A shelf entry whose file is missing or won't load is left out rather than shown as
            // an empty tile.
            if (!File.Exists(path) || !TryLoadImage(path, out var image)) continue;

            var inUse = key == TreasuryModule
                ? treasuryInUse is not null && File.ReadAllBytes(path).AsSpan().SequenceEqual(treasuryInUse)
                : file == preset;

            var picture = new System.Windows.Controls.Image
            {
                Source = image, Width = 50, Height = 50, Stretch = System.Windows.Media.Stretch.Uniform,
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(picture,
                System.Windows.Media.BitmapScalingMode.HighQuality);

            var choice = new Border
            {
                Width = 60, Height = 60,
                Margin = new Thickness(0, 0, 8, 8),
                CornerRadius = new CornerRadius(8),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x14, 0x17, 0x1D)),
                BorderBrush = inUse ? chosen : border,
                BorderThickness = new Thickness(inUse ? 2 : 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = inUse ? $"{label} (in use)" : label,
                Child = picture,
            };

            // The tile in use keeps its highlight all the time. Hovering only lights up the
            // others.
            choice.MouseEnter += (_, _) => { if (!inUse) choice.BorderBrush = chosen; };
            choice.MouseLeave += (_, _) => { if (!inUse) choice.BorderBrush = border; };
            choice.MouseLeftButtonUp += (_, _) => UseModuleIcon(key, file);

            ModuleIconPicker.Children.Add(choice);
        }
    }

    private static byte[]? ReadBytesOrNull(string? path)
    {
        // Any failure reading the file is treated the same as having no file.
        try { return path is not null && File.Exists(path) ? File.ReadAllBytes(path) : null; }
        catch { return null; }
    }

    /// A click on a preset - the treasury keeps its desktop icon path in step, every
    /// other module records the preset and takes down a picture of its own if it had one
    private void UseModuleIcon(string key, string file)
    {
        if (!IsServerOwner) return;

        if (key == TreasuryModule)
        {
            try
            {
                // Each pick copies the preset to a new file with a GUID in its name, so the icon
                // path changes even when the same preset is picked twice.
                var folder = Services.AppFolders.Roaming;
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, $"treasury_icon_{Guid.NewGuid():N}.png");
                File.Copy(ModuleIconPath(file), path);
                _settings.TreasuryIconImagePath = path;
            }
            catch
            {
                System.Windows.MessageBox.Show("That icon couldn't be used just now.",
                    "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }
        else
        {
            // A null picture clears any icon the owner uploaded, so the preset takes effect.
            SetModuleIcon(key, file, null);
        }

        // The picker is rebuilt after ApplyServerModules so the in-use border moves to the new
        // choice before the change is sent.
        SaveSettings();
        ApplyServerModules();
        BuildModuleIconPicker(key);
        PushServerIdentityAsync();
    }

    /// The icon section's upload: a picture of the owner's own, cut to an icon - the treasury's
    /// kept as its icon file, every other module's on its layout
    private void ModuleIconUpload_Click(object sender, RoutedEventArgs e)
    {
        if (!IsServerOwner) return;

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a picture for this module's icon",
            Filter = ImageFileFilter,
        };
        if (dialog.ShowDialog() != true) return;

        // The treasury's upload is cropped for its own target. Every other module's upload goes
        // onto its layout.
        ShowCropOverlay(dialog.FileName, _moduleBeingEdited == TreasuryModule ? CropTarget.TreasuryIcon : CropTarget.ModuleIcon);
    }

    /// Records one module's chosen icon back onto the layout, keeping the rest of it
    private void SetModuleIcon(string key, string? preset, string? picture)
    {
        var modules = _settings.ServerModules?.Copy() ?? new ServerModulesInfo();
        // Only the two icon fields are set. The layout's other settings stay as they were.
        var layout = modules.Layout.TryGetValue(key, out var existing) ? existing : new ModuleLayout();
        layout.IconPreset = preset;
        layout.IconBase64 = picture;
        modules.Layout[key] = layout;
        _settings.ServerModules = modules;
    }

    /// An icon picture the owner cut, onto the module the editor is open for - in place of
    /// any preset it wore
    private void ApplyUploadedModuleIcon(string croppedPath)
    {
        if (_moduleBeingEdited is not { } key || !IsServerOwner) return;

        // The cropped file is scaled to the icon size before it is encoded, so every uploaded icon
        // is stored at the same pixel size.
        SetModuleIcon(key, null, Convert.ToBase64String(File.ReadAllBytes(MatchModuleIconSize(croppedPath))));
        SaveSettings();
        ApplyServerModules();
        BuildModuleIconPicker(key);
        PushServerIdentityAsync();
    }

    /// A copy of an icon picture made ModuleIconCanvas pixels square, the size every module
    /// icon is kept at - its path
    private static string MatchModuleIconSize(string path)
    {
        // If the image won't load, the original path is returned and the picture goes on unscaled.
        if (!TryLoadImage(path, out var image)) return path;

        // Width and height are scaled separately to exactly ModuleIconCanvas. For a 400x400 crop
        // and a canvas of 100, both factors are 0.25. A crop that isn't square would be stretched.
        var fitted = new System.Windows.Media.Imaging.TransformedBitmap(image, new System.Windows.Media.ScaleTransform(
            (double)ModuleIconCanvas / image.PixelWidth, (double)ModuleIconCanvas / image.PixelHeight));
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(fitted));
        // The file is written next to the crop with "_icon" added, so crop.png becomes
        // crop_icon.png. File.Create overwrites a file already there.
        var fittedPath = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path) + "_icon.png");
        using var stream = File.Create(fittedPath);
        encoder.Save(stream);
        return fittedPath;
    }

    // ---------------------------------------------------------------
    //  The tiles on Org Home and My Home - what each module is, how
    //  it was laid out, and the order they show in
    // ---------------------------------------------------------------

    /// What a module key is - its name, where it lives and the sizes it comes in
    private static ModuleKind KindOf(string key) => ModuleKinds.First(k => k.Key == key);

    /// What was changed about a module: My Home's are kept on this computer, Org Home's come
    /// with the server
    private ModuleLayout? LayoutOf(string key) =>
        (KindOf(key).OnServer ? _settings.ServerModules?.Layout : _settings.HomeModules)?.GetValueOrDefault(key);

    /// The title a module shows - the one it was given, else its standard one
    private string ModuleTitle(string key) =>
        LayoutOf(key)?.Title?.Trim() is { Length: > 0 } title ? title : DefaultModuleTitle(key);

    private static string DefaultModuleTitle(string key) => KindOf(key).Name;

    /// The size a module shows at - the one it was given while the module comes in it, else its own
    private ModuleSize ModuleSizeOf(string key) =>
        Enum.TryParse<ModuleSize>(LayoutOf(key)?.Size, out var size) && KindOf(key).Sizes.Contains(size)
            ? size
            : KindOf(key).DefaultSize;

    private static string SizeLabel(ModuleSize size) => size switch
    {
        ModuleSize.Small => "Small - one block",
        ModuleSize.Medium => "Medium - 2 wide",
        ModuleSize.Large => "Large - 3 wide, 2 tall",
        ModuleSize.Wide => "Wide - the whole row",
        _ => size.ToString(),
    };

    /// Org Home as the server has it set up: each module shown or hidden (the Trade Hub only once
    /// the server has sent one), at its size, in its order with the Pics modules among them, and
    /// every tile filled in again
    private void ApplyServerModules()
    {
        // Pics tiles are synced first so the snapshot below already holds every current Pics tile
        // for the reordering.
        SyncPicsTiles(ServerModuleGrid, PicsPrefix, ServerPics().Select(p => (p.Id, p.Size,
            p.ImageBase64.Length + ":" + p.ImageBase64.GetHashCode(),
            (Func<System.Windows.Media.ImageSource?>)(() => EventPictureSource(p.ImageBase64)))).ToList());

        // The snapshot is taken before the grid is cleared, and every tile is added back from it.
        var tiles = ServerModuleGrid.Children.OfType<FrameworkElement>().ToList();
        foreach (var key in ServerModuleKeys)
        {
            // First throws if a key has no tile, so the grid must hold one tile tagged with each
            // ServerModuleKeys key.
            var tile = tiles.First(t => Equals(t.Tag, key));
            // The Trade Hub stays collapsed until _trades has been set.
            var shown = LayoutOf(key) is not { Hidden: true } && (key != TradeHubModule || _trades != null);
            tile.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            ModuleGrid.SetSize(tile, ModuleSizeOf(key));
        }

        // The order of Children is the order shown on screen, so the grid is emptied and refilled
        // in CurrentModuleOrder.
        ServerModuleGrid.Children.Clear();
        foreach (var key in CurrentModuleOrder())
            ServerModuleGrid.Children.Add(tiles.First(t => Equals(t.Tag, key)));
        // Tiles the order doesn't name go at the end, in the order they were in before.
        foreach (var rest in tiles.Where(t => !ServerModuleGrid.Children.Contains(t)))
            ServerModuleGrid.Children.Add(rest);

        RefreshTreasuryTile();
        RefreshEventsTile();
        RefreshSpotlightTile();
        RefreshLeaderboardTile();
        RefreshTradeHubTile();
        RefreshAddPicsButtons();
    }

    /// My Home as you set it up: each module's title and size, and your Pics modules after them
    private void ApplyHomeModules()
    {
        // Each My Home module kind needs a tile on HomeModuleGrid tagged with its key, or First
        // throws.
        foreach (var kind in ModuleKinds.Where(k => !k.OnServer))
            ModuleGrid.SetSize(HomeModuleGrid.Children.OfType<FrameworkElement>().First(t => Equals(t.Tag, kind.Key)), ModuleSizeOf(kind.Key));

        EmojiText.SetLabel(FleetViewTitle, ModuleTitle(FleetViewModule));
        EmojiText.SetLabel(DailyDriverTitle, ModuleTitle(DailyDriverModule));
        EmojiText.SetLabel(RecentDmTitle, ModuleTitle("recentdm"));
        SyncHomePics();
    }

    /// Org Home's module keys in the order they show: the saved order first, then whatever it
    /// doesn't name, in the standard order
    private List<string> CurrentModuleOrder()
    {
        var all = ServerModuleKeys.Concat(ServerPics().Select(p => PicsPrefix + p.Id)).ToList();
        var saved = _settings.ServerModules?.Order ?? [];
        // Saved keys that no longer exist are dropped, and new keys go after the saved ones. Saved
        // [b, a] with all [a, b, c] gives [b, a, c]. Distinct removes a key that was saved twice.
        return saved.Where(all.Contains).Concat(all.Where(k => !saved.Contains(k))).Distinct().ToList();
    }

    /// Org Home's new order, for everyone - the Owner's to set
    private void SaveModuleOrder(List<string> order)
    {
        if (!IsServerOwner) return;

        var modules = _settings.ServerModules?.Copy() ?? new ServerModulesInfo();
        modules.Order = order;
        SaveServerPics(modules);
    }

    /// The Owner drags an Org Home tile onto another to put it in that one's place, and the new
    /// order is saved for everyone. A drag is no click, so the tile's own click stays away
    private void InitializeModuleDragging()
    {
        // This is shared by the handlers below. Null means there is no press to start a drag from.
        Point? pressedAt = null;
        ServerModuleGrid.AllowDrop = true;
        ServerModuleGrid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            pressedAt = e.GetPosition(ServerModuleGrid);
            // Each new press clears the flag. It is only set once a press has actually turned into
            // a drag.
            _moduleDragged = false;
        };
        ServerModuleGrid.PreviewMouseMove += (_, e) =>
        {
            // Only the owner ever starts a drag. For anyone else the press stays an ordinary
            // click.
            if (pressedAt is not { } start || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || !IsServerOwner) return;
            var moved = e.GetPosition(ServerModuleGrid) - start;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            // The press is cleared so one press starts at most one drag.
            pressedAt = null;
            if (TileUnder(e.OriginalSource) is not { Tag: string key }) return;
            _moduleDragged = true;
            // DoDragDrop doesn't return until the drag ends, and the Drop handler below runs
            // during it.
            DragDrop.DoDragDrop(ServerModuleGrid, new ModuleDragData(key), DragDropEffects.Move);
        };
        ServerModuleGrid.Drop += (_, e) =>
        {
            if (e.Data.GetData(typeof(ModuleDragData)) is not ModuleDragData dragged
                || TileUnder(e.OriginalSource) is not { Tag: string target } || target == dragged.Key) return;

            var order = CurrentModuleOrder();
            // The target's position is taken before the dragged key is removed. With [a, b, c, d],
            // dropping a on c gives [b, c, a, d], and dropping d on b gives [a, d, b, c].
            var to = order.IndexOf(target);
            if (to < 0 || !order.Remove(dragged.Key)) return;
            order.Insert(to, dragged.Key);
            SaveModuleOrder(order);
        };

        // The tile something on Org Home belongs to: the grid's own child it sits in
        FrameworkElement? TileUnder(object source)
        {
            // This walks up visual parents, and logical parents for elements that aren't visuals,
            // until it reaches a direct child of a ModuleGrid.
            for (var at = source as DependencyObject; at != null;
                 at = at is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
                if (at is FrameworkElement { Parent: ModuleGrid } tile) return tile;
            return null;
        }
    }
}
