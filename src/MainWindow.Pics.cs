/*
 * Manages the picture "Pics" modules on the two home grids and the picture context menus, copy and
 * save, posting checks and server-feature state. Home Pics are kept in settings as file paths and
 * redrawn through SyncHomePics. Server Pics are kept as base64 in a copy of ServerModules, then
 * stored, redrawn and pushed by SaveServerPics. Adding or replacing a picture takes two steps.
 * ChoosePicsPicture records the target in _picsCropping and opens the crop overlay, and
 * ApplyPicsPicture later reads and clears that record. PicsCropBox and PicsMostWidth also read the
 * record while a crop is open. _picsElements and _picsImages hold each drawn tile and its loaded
 * picture, keyed by prefix plus id.
 */
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

public partial class MainWindow : Window
{
    // ===== Pics (the "pics" module type) =====

    private void OpenPicsEditor(string key, bool onServerForNew = false)
    {
        // A null key means a new module, and then onServerForNew picks the grid; otherwise the
        // key's prefix decides, so a key of PicsPrefix plus "abc" opens a server module.
        var onServer = key?.StartsWith(PicsPrefix, StringComparison.Ordinal) ?? onServerForNew;
        if (onServer && !IsServerOwner)
        {
            return; // Server Pics are the org's - only the Owner opens this dialog.
        }

        // Strips the grid's prefix to get the bare id that the lists store; for a new module both
        // key and id are null.
        var id = key?[(onServer ? PicsPrefix : HomePicsPrefix).Length..];
        var currentSize = onServer
            ? ServerPics().FirstOrDefault(p => p.Id == id)?.Size
            : HomePics().FirstOrDefault(p => p.Id == id)?.Size;
        // An existing key whose module is no longer in its list opens nothing, since there is no
        // size or picture left to edit.
        if (key != null && currentSize == null)
        {
            return;
        }

        // The window itself has no chrome and a transparent background; the rounded, shadowed look
        // comes from the content Border built further down.
        var box = new Window
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Title = "MIVOVO Module - Pics",
            UseLayoutRounding = true,
        };

        var muted = new SolidColorBrush(Color.FromRgb(155, 162, 177));
        var panel = new StackPanel { Width = 360 };
        panel.Children.Add(new TextBlock { Text = "MIVOVO Module - Pics", Foreground = System.Windows.Media.Brushes.White, FontSize = 18, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock
        {
            Text = onServer ? "What you save here is what every member sees on Org Home." : "My Home is yours alone - only you see these.",
            Foreground = muted,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 16),
        });

        // ---- Picture ----
        panel.Children.Add(new TextBlock { Text = "Size", Foreground = System.Windows.Media.Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });
        // The items are added in PicsSizes order, so SelectedIndex can be used directly as an
        // index into PicsSizes.
        var sizeCombo = new ComboBox { Style = TryFindResource("ModernComboBox") as Style, Margin = new Thickness(0, 0, 0, 6) };
        foreach (var (_, label, _) in PicsSizes)
        {
            sizeCombo.Items.Add(label);
        }
        // FindIndex gives -1 for a new module (currentSize is null) or for a size not in the
        // table, and Math.Max turns that into the first size.
        sizeCombo.SelectedIndex = Math.Max(0, Array.FindIndex(PicsSizes, x => x.Size == currentSize));
        panel.Children.Add(sizeCombo);
        panel.Children.Add(new TextBlock
        {
            Text = key == null ? "Pick the size, then choose a picture - you'll cut it to the module's shape." : "Changing the size fits the picture to the new shape (centred). Change the picture to cut it again.",
            Foreground = muted,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        });

        var darkBtn = new SolidColorBrush(Color.FromRgb(43, 48, 64));
        var picBar = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        var pickBtn = Small(key == null ? "Choose picture..." : "Change picture...",
            new SolidColorBrush(Color.FromRgb(88, 101, 242)));
        pickBtn.Click += (_, _) =>
        {
            box.Close(); // the crop overlay is on the main window, which this dialog blocks
            // The size is read from the combo at click time, so a size picked before choosing the
            // picture becomes the crop shape; Math.Max guards against an index of -1.
            ChoosePicsPicture(onServer, id, PicsSizes[Math.Max(0, sizeCombo.SelectedIndex)].Size);
        };
        picBar.Children.Add(pickBtn);

        // ---- Order + delete (only existing ones) ----
        if (key != null && onServer)
        {
            // Only existing server modules get ordering buttons, because MovePics moves keys
            // within CurrentModuleOrder.
            var earlier = Small("Move earlier", darkBtn);
            earlier.Click += (_, _) => MovePics(key, -1);
            var later = Small("Move later", darkBtn);
            later.Click += (_, _) => MovePics(key, 1);
            picBar.Children.Add(earlier);
            picBar.Children.Add(later);
        }
        if (key != null)
        {
            var delete = Small("Delete this module", new SolidColorBrush(Color.FromRgb(138, 44, 44)));
            // The key is non-null here, so id was set from it and the null-forgiving operator
            // holds.
            delete.Click += (_, _) => DeletePics(onServer, id!);
            picBar.Children.Add(delete);
        }
        panel.Children.Add(picBar);

        // ---- Buttons ----
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        if (key != null)
        {
            // Save appears only for existing modules, because a new one comes into being only when
            // a picture is picked and cropped.
            var save = Small("Save", new SolidColorBrush(Color.FromRgb(88, 101, 242)));
            save.IsDefault = true;
            save.Click += (_, _) =>
            {
                // Save changes only the size; the picture itself is changed only through the pick
                // button and the crop overlay.
                var size = PicsSizes[Math.Max(0, sizeCombo.SelectedIndex)].Size;
                SetPicsSize(onServer, id!, size);

                box.Close();
            };
            buttons.Children.Add(save);
        }
        var cancel = Small(key == null ? "Cancel" : "Close", darkBtn);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => box.Close();

        buttons.Children.Add(cancel);

        var dock = new DockPanel();
        var buttonBar = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(24, 27, 33)),
            CornerRadius = new CornerRadius(0, 0, 10, 10),
            Padding = new Thickness(16, 12, 16, 12),
            Child = buttons,
        };
        // The bottom bar is docked and added first, so that the content border added after it, as
        // the last child, fills the remaining space.
        DockPanel.SetDock(buttonBar, Dock.Bottom);
        dock.Children.Add(buttonBar);
        dock.Children.Add(new Border
        {
            Padding = new Thickness(24, 20, 24, 12),
            Child = panel,
        });

        var content = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(30, 33, 41)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(52, 58, 72)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.55, Color = Colors.Black },
            Margin = new Thickness(18),
            Child = dock,
        };
        // The window has no title bar, so a press anywhere on the content drags it.
        content.MouseLeftButtonDown += (_, _) => box.DragMove();
        box.Content = content;
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                box.Close();
            }
        };
        // ShowDialog blocks until the window closes; every button handler above runs while it is
        // open, and each one that acts also closes it.
        box.ShowDialog();

        // A local helper so every button in the dialog shares one look and differs only in text
        // and colour.
        static Button Small(string text, System.Windows.Media.Brush background) => new Button
        {
            Content = text,
            Height = 30,
            Padding = new Thickness(12, 0, 12, 0),
            Margin = new Thickness(0, 0, 8, 8),
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            Background = background,
            Cursor = Cursors.Hand,
        };
    }

    /// <summary>Asks for a picture and opens the crop overlay to cut it to the module's shape.</summary>
    private void ChoosePicsPicture(bool onServer, string id, string size)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a picture for your Pics module",
            Filter = ImageFileFilter,
        };
        if (dlg.ShowDialog() == true)
        {
            // Remembers which module and shape the crop is for; ApplyPicsPicture reads this once
            // the overlay is done, with a null id meaning a new module.
            _picsCropping = (onServer, id, size);
            ShowCropOverlay(dlg.FileName, CropTarget.Pics);
        }
    }

    private void ApplyPicsPicture(string filePath)
    {
        // Without a pending crop target there is nothing to apply, so a stray call does nothing.
        if (_picsCropping is not { } cropping)
        {
            return;
        }

        // The target is cleared before any early return below, so a failed or refused apply can
        // never be reused by a later crop.
        _picsCropping = null;

        if (!cropping.OnServer)
        {
            // The list is new but its entries are the same objects as in settings, so updating the
            // stale entry changes the stored module directly.
            var mine = (_settings!.HomePics ?? []).ToList();
            var stale = cropping.Id == null ? null : mine.FirstOrDefault(p => p.Id == cropping.Id);
            if (stale != null)
            {
                stale.ImagePath = filePath;
                stale.Size = cropping.Size;
            }
            else
            {
                // A new home picture is dropped without a message once six exist, the same limit
                // that hides the "+ Pics" tile.
                if (HomePics().Count >= 6)
                {
                    return;
                }

                mine.Add(new HomePicsInfo { Id = NewPicsId(), Size = cropping.Size, ImagePath = filePath });
            }

            _settings!.HomePics = mine;
            SaveSettings();
            SyncHomePics();
            return;
        }

        // Server Pics - the Owner's picture, seen by everyone.
        if (!IsServerOwner)
        {
            // The owner check is made again at apply time, because the owner may have lost the
            // role or the connection while cropping.
            MessageBox.Show(this, "Only the org's Owner can change its Pics - and you need to be connected to it.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string encoded;
        try
        {
            // Server Pics travel as base64 text inside the module data; if the cropped file can't
            // be read, the change is abandoned without a message.
            encoded = Convert.ToBase64String(File.ReadAllBytes(filePath));
        }
        catch
        {
            return;
        }

        // The limit is on the encoded length, which is about four thirds of the file's byte count.
        if (encoded.Length > MostPicsBase64)
        {
            MessageBox.Show(this, "That picture is too big to send to every member, even after making it smaller. Try a simpler picture.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Edits are made on the result of Copy() and are only put back into settings inside
        // SaveServerPics.
        var modules = _settings!.ServerModules?.Copy() ?? new ServerModulesInfo();
        // When the stored modules carry no Pics list yet, one is seeded from copies of the current
        // server pictures so that existing ones are kept.
        modules.Pics ??= ServerPics().Select(p => p.Copy()).ToList();
        var onTheServer = cropping.Id == null ? null : modules.Pics.FirstOrDefault(p => p.Id == cropping.Id);
        if (onTheServer != null)
        {
            onTheServer.ImageBase64 = encoded;
            onTheServer.Size = cropping.Size;
        }
        else
        {
            // As with home pictures, a seventh server picture is dropped without a message.
            if (modules.Pics.Count >= 6)
            {
                return;
            }

            var newId = NewPicsId();
            modules.Pics.Add(new PicsModuleInfo { Id = newId, Size = cropping.Size, ImageBase64 = encoded });
            // The new key goes to the end of the module order; removing it first keeps it from
            // appearing twice.
            var order = CurrentModuleOrder();
            order.Remove(PicsPrefix + newId);
            order.Add(PicsPrefix + newId);
            modules.Order = order;
        }

        SaveServerPics(modules);
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, and the first 12 become the id.
    /// </summary>
    private static string NewPicsId() => Guid.NewGuid().ToString("N")[..12];

    /// <summary>Changes the size a Pics module is shown at.</summary>
    private void SetPicsSize(bool onServer, string id, string size)
    {
        if (!onServer)
        {
            // A missing module, or a size that isn't changing, returns before any save or redraw.
            if (_settings!.HomePics?.FirstOrDefault(p => p.Id == id) is not { } mine || mine.Size == size)
            {
                return;
            }

            mine.Size = size;
            SaveSettings();
            SyncHomePics();
            return;
        }

        if (!IsServerOwner)
        {
            return;
        }

        var modules = _settings!.ServerModules?.Copy() ?? new ServerModulesInfo();
        // Same rule for server modules: no copy is stored and nothing is pushed unless the size
        // actually changes.
        if (modules.Pics?.FirstOrDefault(p => p.Id == id) is not { } onTheServer || onTheServer.Size == size)
        {
            return;
        }

        onTheServer.Size = size;
        SaveServerPics(modules);
    }

    private void DeletePics(bool onServer, string id)
    {
        if (!onServer)
        {
            // Filtering out an id that doesn't exist leaves the list as it was, but it is still
            // saved and redrawn.
            _settings!.HomePics = (_settings.HomePics ?? []).Where(p => p.Id != id).ToList();
            SaveSettings();
            SyncHomePics();
            return;
        }

        // Only the Owner can remove a module from Org Home.
        if (!IsServerOwner)
        {
            return;
        }

        var modules = _settings!.ServerModules?.Copy() ?? new ServerModulesInfo();
        // The picture is removed from both the Pics list and the module order; an order that was
        // null stays null.
        modules.Pics = (modules.Pics ?? []).Where(p => p.Id != id).ToList();
        modules.Order = modules.Order?.Where(k => k != PicsPrefix + id).ToList();
        SaveServerPics(modules);
    }

    private void MovePics(string key, int by)
    {
        var order = CurrentModuleOrder();
        // IndexOf gives -1 for a key that isn't in the order, for example one whose module was
        // deleted in the meantime.
        var i = order.IndexOf(key);
        if (i < 0)
        {
            return;
        }

        // Clamping keeps the move inside the list: with three keys, moving the first earlier gives
        // target 0, equal to i, so nothing is saved.
        var target = Math.Clamp(i + by, 0, order.Count - 1);
        if (i == target)
        {
            return;
        }

        // Removing first and then inserting at target puts the key at i+by: in [a,b,c], moving a
        // by +1 gives [b,c] and then [b,a,c].
        order.RemoveAt(i);
        order.Insert(target, key);
        SaveModuleOrder(order);
    }

    private void SaveServerPics(ServerModulesInfo modules)
    {
        // The order matters: store the modules, persist them, redraw the grid from them, then push
        // them to the members.
        _settings!.ServerModules = modules;
        SaveSettings();
        ApplyServerModules();
        PushServerIdentityAsync();
    }

    /// <summary>
    /// On null this returns a new empty list that isn't stored, so adding to it changes nothing in
    /// settings.
    /// </summary>
    private List<HomePicsInfo> HomePics() => _settings!.HomePics ?? [];

    private List<PicsModuleInfo> ServerPics() => _settings!.ServerModules?.Pics ?? [];

    /// <summary>My Home's Pics tiles in step with your list of them.</summary>
    private void SyncHomePics()
    {
        // The image path serves as the tile's version, so a tile reloads its picture only when its
        // path changes; Load returns null when the file can't be decoded.
        SyncPicsTiles(HomeModuleGrid, HomePicsPrefix, HomePics().Select(p => (p.Id, p.Size, p.ImagePath,
            (Func<ImageSource?>)(() => TryLoadImage(p.ImagePath, out var picture) ? picture : null))).ToList());
        RefreshAddPicsButtons();
    }

    /// <summary>One grid's Pics tiles in step with its list: a tile for each picture, at its size, the
    /// gone ones taken off. A click on one opens its editor.</summary>
    private void SyncPicsTiles(Panel grid, string prefix, List<(string Id, string Size, string Version, Func<ImageSource?> Load)> pics)
    {
        // The keys are copied with ToList first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var gone in _picsElements.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && pics.All(p => prefix + p.Id != k)).ToList())
        {
            grid.Children.Remove(_picsElements[gone]);
            _picsElements.Remove(gone);
            _picsImages.Remove(gone);
        }

        foreach (var (id, size, version, load) in pics)
        {
            var key = prefix + id;
            if (!_picsElements.TryGetValue(key, out var tile))
            {
                // New tiles are created once per key and then reused, so their click handlers and
                // grid position survive later syncs.
                tile = new Button { Tag = key, Style = (Style)FindResource("Tile"), Padding = new Thickness(0), Cursor = Cursors.Hand };
                tile.Click += (_, _) =>
                {
                    // A click that ends a module drag doesn't open the editor.
                    if (!_moduleDragged)
                    {
                        OpenPicsEditor(key);
                    }
                };
                grid.Children.Add(tile);
                _picsElements[key] = tile;
            }

            // A size missing from PicsSizes gives the default tuple, and so the default Kind.
            ModuleGrid.SetSize(tile, PicsSizes.FirstOrDefault(s => s.Size == size).Kind);
            // The loader runs only when no picture is cached or its version differs; if loading
            // fails, the previously shown picture is kept.
            if ((!_picsImages.TryGetValue(key, out var shown) || shown.Version != version) && load() is { } picture)
            {
                _picsImages[key] = shown = (version, picture);
            }

            // A key that never loaded has a default entry whose Image is null, so its tile is
            // drawn with no background.
            tile.Background = shown.Image is null ? null : new ImageBrush(shown.Image) { Stretch = Stretch.UniformToFill };
        }
    }

    /// <summary>The "+ Pics" tile at the end of each grid: Pics are for developers for now, the org's
    /// only for its Owner, and six to a grid at most.</summary>
    private void RefreshAddPicsButtons()
    {
        // Both grids are handled the same way; the flag marks the server grid for the owner and
        // count checks.
        foreach (var (grid, onServer) in new[] { (HomeModuleGrid, false), (ServerModuleGrid, true) })
        {
            // The tile is found by its tag, so it is built once per grid and reused after that.
            var add = grid.Children.OfType<Button>().FirstOrDefault(b => Equals(b.Tag, "addpics"));
            if (add == null)
            {
                add = new Button { Tag = "addpics", Content = "+ Pics", ToolTip = "Add a picture module", Style = (Style)FindResource("Tile"), Cursor = Cursors.Hand };
                add.Click += (_, _) => OpenPicsEditor(null!, onServer);
            }

            // Removing it and adding it again moves it after any tiles added since; Remove does
            // nothing when it isn't a child yet.
            grid.Children.Remove(add);
            grid.Children.Add(add); // always the last tile
            var room = (onServer ? ServerPics().Count : HomePics().Count) < 6;
            // The tile shows only for developers, only while the grid has fewer than six pictures,
            // and on the server grid only for the owner.
            add.Visibility = _isDeveloper && room && (!onServer || IsServerOwner) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>The crop box for the Pics picture being cut: its tile's shape, at most 320 px either way.</summary>
    private (double, double) PicsCropBox()
    {
        var size = _picsCropping?.Size;
        // Square covers two columns and two rows, Tall one column and two rows, and any other size
        // a single unit; gaps are counted only between units.
        double columns = size == "Square" ? 2 : 1, rows = size is "Tall" or "Square" ? 2 : 1;
        var width = columns * ModuleGrid.SmallWidth + (columns - 1) * ModuleGrid.Gap;
        var height = rows * ModuleGrid.SmallHeight + (rows - 1) * ModuleGrid.Gap;
        // The fit only ever shrinks the box: if the longer side is 640 the fit is 0.5, and if it
        // is 200 the fit stays 1.
        var fit = Math.Min(1, 320 / Math.Max(width, height));
        return (Math.Round(width * fit), Math.Round(height * fit));
    }

    /// <summary>The widest a Pics picture is kept: its tile at the widest the grid draws it, twice over
    /// for sharp screens.</summary>
    private int PicsMostWidth()
    {
        var columns = _picsCropping?.Size == "Square" ? 2 : 1;
        // Doubled so the kept picture stays sharp on high-density screens; only Square spans two
        // columns.
        return (int)(2 * (columns * ServerModuleGrid.MaxUnitWidth + (columns - 1) * ModuleGrid.Gap));
    }

    /// ===== Pictures =====

    /// The picture a context menu is about: the viewer's picture when the menu is on the viewer,
    /// else the message (or conversation message) being right-clicked. Null when there's no picture there.
    private MenuPicture? PictureForMenu(object sender)
    {
        // Opened passes the menu itself; a click passes the menu item, whose parent is the menu.
        var menu = sender as ContextMenu ?? (sender as MenuItem)?.Parent as ContextMenu;
        // When the menu is on the viewer, its picture comes from the bytes already loaded there
        // rather than from a fetch.
        if (menu?.PlacementTarget == PictureViewerImage)
        {
            if (_viewerBytes is not { } bytes || _viewerImage is not { } image)
            {
                return null;
            }

            // The viewer's bytes are returned at once and marked as not gone.
            return new MenuPicture(image, () => Task.FromResult<(byte[]? Bytes, bool Gone)>((bytes, false)));
        }

        switch ((sender as FrameworkElement)?.DataContext)
        {
            // These cases match only messages that carry a picture; any other data context gives
            // null.
            case ChatMessage { Image: { } image }:
                return new MenuPicture(image, () => GetPictureAsync(image.Id, full: true));

            // Conversation pictures need the partner's username for the fetch, so without an open
            // conversation there is no picture.
            case DirectMessageInfo { Image: { } image }
                when _currentDmUsername is { } withUsername:
                return new MenuPicture(image, () => GetDmPictureAsync(withUsername, image.Id, full: true));

            default:
                return null;
        }
    }

    private void PictureMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
        {
            return;
        }

        // All items in the menu are enabled or disabled together, depending on whether a picture
        // was found.
        var hasPicture = PictureForMenu(menu) != null;
        foreach (var item in menu.Items.OfType<MenuItem>())
        {
            item.IsEnabled = hasPicture;
        }
    }

    private async void PictureCopy_Click(object sender, RoutedEventArgs e)
    {
        if (PictureForMenu(sender) is not { } picture)
        {
            return;
        }

        // A null result has already been explained to the user by FullPictureForMenuAsync.
        if (await FullPictureForMenuAsync(picture) is { } bytes)
        {
            await CopyPictureAsync(bytes, picture.Info.Kind);
        }
    }

    private async void PictureSave_Click(object sender, RoutedEventArgs e)
    {
        if (PictureForMenu(sender) is not { } picture)
        {
            return;
        }

        if (await FullPictureForMenuAsync(picture) is { } bytes)
        {
            SavePictureBytes(bytes, picture.Info.Kind);
        }
    }

    /// <summary>The full-size picture for the menu, or null with a message saying why not.</summary>
    private async Task<byte[]?> FullPictureForMenuAsync(MenuPicture picture)
    {
        (byte[]? Bytes, bool Gone) result;
        try
        {
            // Any exception from the fetch counts as a temporary failure, not as a picture that is
            // gone, so the user is told to try again.
            result = await picture.Fetch();
        }
        catch
        {
            result = (null, false);
        }

        if (result.Bytes == null)
        {
            MessageBox.Show(this,
                result.Gone ? "This picture is no longer available." : "The picture couldn't be loaded. Try again in a moment.",
                "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        return result.Bytes;
    }

    private async Task CopyPictureAsync(byte[] bytes, string kind)
    {
        // Decoding runs off the UI thread; a result that isn't a BitmapSource stops the copy with
        // a message.
        if (await Task.Run(() => PicturePreparer.Decode(bytes)) is not System.Windows.Media.Imaging.BitmapSource source)
        {
            MessageBox.Show(this, "That picture couldn't be read, so it wasn't copied.", "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The same types a browser puts on the clipboard when you copy an image: a bitmap (CF_DIB)
        // for anything that still takes one, and PNG - lossless, and what chat apps paste images as -
        // or transparency would be lost in them.
        byte[] png;
        if (kind == "png")
        {
            png = bytes; // Already PNG - no reason to re-encode it.
        }
        else
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
            using var pngStream = new MemoryStream();
            encoder.Save(pngStream);
            png = pngStream.ToArray();
        }

        // One data object carries both formats, the bitmap through SetImage and the PNG bytes
        // under the "PNG" name.
        var data = new System.Windows.DataObject();
        data.SetImage(source);
        data.SetData("PNG", new MemoryStream(png));
        // The loop makes up to five attempts, waiting 100 ms after each of the first four
        // failures; a fifth failure shows the message and gives up.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // Passing true asks for the data to stay on the clipboard after this program
                // exits.
                System.Windows.Clipboard.SetDataObject(data, true);
                break;
            }
            catch (ExternalException) when (attempt < 5)
            {
                await Task.Delay(100); // Another program has the clipboard right now - it never is for long.
            }
            catch (ExternalException)
            {
                MessageBox.Show(this, "Couldn't copy it - another program is using the clipboard. Try again in a moment.",
                    "MIVOVO", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
            }
        }
    }

    /// <summary>Pictures can be posted when the server supports them, you're connected, and your role can.</summary>
    private bool CanPostPictures =>
        _serverFeatures?.Pictures == true
        && _chatClient.IsConnected
        && Can("PostPictures") && Can("SendMessages")
        && !IsReadOnlyChannel(_currentTextChannel);

    /// <summary>
    /// Returns the first reason that applies, checked in order, or null when pictures can be
    /// posted; the checks match CanPostPictures and add the standalone-server case.
    /// </summary>
    private string? WhyNoPictures(bool forChannel)
    {
        if (!forChannel)
        {
            return WhyNoDmPictures(); // The conversation's server - not the channel's - decides.
        }

        if (!_chatClient.IsConnected)
        {
            return "You're not connected to a server.";
        }

        if (!_currentIsCentral)
        {
            return "Pictures work on servers on the MIVOVO service - this one is a standalone server.";
        }

        if (_serverFeatures == null)
        {
            return "The MIVOVO service this server is on is an older version that doesn't take pictures. If it's your own account server, close it and start the rebuilt one (its window should say \"Protocol version: 5\").";
        }

        if (!_serverFeatures.Pictures)
        {
            return "This server can't take pictures.";
        }

        if (!Can("SendMessages"))
        {
            return "Your role can't send messages in this server.";
        }

        if (!Can("PostPictures"))
        {
            return "Your role can't post pictures in this server.";
        }

        if (IsReadOnlyChannel(_currentTextChannel))
        {
            return $"#{_currentTextChannel} is read-only for your role.";
        }

        return null;
    }

    private void InitializePictures()
    {
        // Feature messages may arrive on each new connection, so the handler checks which
        // connection they came from.
        _chatClient.ServerFeaturesReceived += OnServerFeaturesReceived;

        // Escape closes the picture viewer, same as its X button.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && PictureViewerOverlay.Visibility == Visibility.Visible)
            {
                ClosePictureViewer();
                e.Handled = true;
                return;
            }

            // Ctrl+C copies the picture open in the viewer, using the same path as the context
            // menu.
            if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control
                && PictureViewerOverlay.Visibility == Visibility.Visible
                && _viewerBytes is { } viewerBytes && _viewerImage is { } viewerImage)
            {
                _ = CopyPictureAsync(viewerBytes, viewerImage.Kind);
                e.Handled = true;
            }
        };

        // The picture cache is trimmed in the background to 500 MiB, which is 524,288,000 bytes.
        _ = Task.Run(() => _pictureCache.Trim(500L * 1024 * 1024));
    }

    private void OnServerFeaturesReceived(ServerFeaturesPayload features, int generation)
    {
        // The feature state and the UI are updated on the window's dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            // The generation tags each connection, so features from one that has since been
            // replaced are ignored.
            if (generation != _chatClient.CurrentGeneration)
            {
                return; // A connection that's already gone.
            }

            // Only after the features are stored are the message actions, share buttons and voice
            // sidebar refreshed, so they read the new values.
            _serverFeatures = features;
            RefreshAllMessageActions();
            RefreshShareButtons();
            RefreshVoiceSidebar();
        });
    }

    private void ForgetServerFeatures()
    {
        // Clears everything that belonged to the last connection, so nothing from it carries over
        // to the next one.
        _serverFeatures = null;
        StopAllStreams();
        ClearChannelAccess(); // A new connection means possibly a different org.
        ClearPendingPicture();
        ClosePictureViewer();
        ForgetSoundboard();
        ForgetTrades();
    }

    /// ===== Attached pictures (list, post, drag-and-drop, clipboard paste) =====

    private void UploadPicture_Click(object sender, RoutedEventArgs e)
    {
        // The popup is closed first so it doesn't stay open behind the file dialog.
        AddPopup.IsOpen = false;

        // When the popup was opened for the conversation box, the conversation's own picture
        // picker takes over.
        if (ReferenceEquals(_addTarget, DmMessageTextBox))
        {
            ChooseDmPicture();
            return;
        }

        // When posting isn't allowed here, the click does nothing.
        if (!CanPostPictures)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a picture to send",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|All files|*.*",
        };
        if (dialog.ShowDialog(this) == true)
        {
            // Staging runs without being awaited, so the window stays responsive while the file is
            // read and prepared.
            _ = StagePictureFileAsync(dialog.FileName);
        }
    }
}
