using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Mivovo.Models;
using Mivovo.Services;

namespace Mivovo;

/// <summary>
/// The soundboard's add/edit form: picking a file (only the first 5 seconds are kept), its emoji,
/// its volume, a preview, and saving it to the server.
/// </summary>
public partial class MainWindow
{
    private void SoundChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a sound",
            Filter = "Sounds (*.mp3;*.wav;*.m4a;*.wma;*.aac)|*.mp3;*.wav;*.m4a;*.wma;*.aac|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;
        ShowSoundboardStatus("Reading the sound...", false);
        var path = dialog.FileName;
        Task.Run(() => SoundClip.Make(path)).ContinueWith(task => Dispatcher.BeginInvoke(() =>
        {
            var (made, error) = task.IsCompletedSuccessfully ? task.Result : (null, "That file couldn't be read as a sound.");
            if (made == null)
            {
                _chosenSoundClip = null;
                SoundFileText.Text = "No file chosen";
                ShowSoundboardStatus(error ?? "That file couldn't be read as a sound.", true);
                return;
            }
            _chosenSoundClip = made;
            SoundFileText.Text = $"{System.IO.Path.GetFileName(path)}  ·  {made.Seconds:0.#} s";
            if (SoundNameBox.Text.Trim().Length == 0)
            {
                var name = System.IO.Path.GetFileNameWithoutExtension(path).Replace('_', ' ').Replace('-', ' ').Trim();
                SoundNameBox.Text = name.Length > 32 ? name[..32].Trim() : name;
            }
            ShowSoundboardStatus(made.Cut ? "It's longer than 5 seconds - only the first 5 seconds are kept." : "", false);
        }));
    }

    private void SoundPickEmoji_Click(object sender, RoutedEventArgs e)
    {
        SoundEmojiBox.Text = "";
        OpenEmojiPicker(SoundEmojiBox, sender as UIElement);
    }

    private void SoundEmojiBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var typed = SoundEmojiBox.Text.Trim();
        if (typed.Length == 0) return;
        var emoji = EmojiCatalog.Instance.Split(typed).LastOrDefault(p => p.Item2 != null).Item1;
        _chosenSoundEmoji = string.IsNullOrEmpty(emoji) ? typed : emoji;
        if (_chosenSoundEmoji.Length > 16) _chosenSoundEmoji = null;
        ShowSoundEmoji();
    }

    private void SoundClearEmoji_Click(object sender, RoutedEventArgs e)
    {
        _chosenSoundEmoji = null;
        ShowSoundEmoji();
    }

    private void ShowSoundEmoji()
    {
        EmojiText.SetLabel(SoundEmojiPreview, _chosenSoundEmoji ?? "");
        SoundEmojiNoneText.Visibility = string.IsNullOrEmpty(_chosenSoundEmoji) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SoundVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (SoundVolumeText != null) SoundVolumeText.Text = $"{(int)Math.Round(SoundVolumeSlider.Value)}%";
    }

    private void SoundPreview_Click(object sender, RoutedEventArgs e)
    {
        var soundVolume = (int)Math.Round(SoundVolumeSlider.Value);
        if (_chosenSoundClip != null)
        {
            var samples = SoundClip.Read(_chosenSoundClip.Clip);
            if (samples != null)
                SoundboardPlayer.Play(samples, soundVolume / 100f * (Math.Clamp(_settings.SoundboardVolume, 0, 100) / 100f), _audioClient.OutputDeviceNumber);
        }
        else if (_editingSoundId != null) PlaySoundHere(_editingSoundId, soundVolume);
        else ShowSoundboardStatus("Choose a file first.", true);
    }

    private void SoundSave_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageSounds) { ShowSoundboardStatus("Your role can't change the soundboard here - and you need to be connected to the server.", true); return; }
        var name = SoundNameBox.Text.Trim();
        if (name.Length == 0) { ShowSoundboardStatus("Give the sound a name.", true); SoundNameBox.Focus(); return; }
        var soundVolume = (int)Math.Round(SoundVolumeSlider.Value);
        if (_editingSoundId != null)
        {
            SoundSaveButton.IsEnabled = false;
            ShowSoundboardStatus("Saving...", false);
            _chatClient.EditSoundAsync(_editingSoundId, name, _chosenSoundEmoji, soundVolume);
            return;
        }
        if (_chosenSoundClip == null) { ShowSoundboardStatus("Choose a sound file first.", true); return; }
        if ((_soundboard?.Sounds.Count ?? 0) >= (_soundboard?.Most ?? HostedMostSounds))
        { ShowSoundboardStatus("The soundboard is full. Remove a sound to make room.", true); return; }
        _soundboardStore.PutClip(IdOfClip(_chosenSoundClip.Clip), _chosenSoundClip.Clip);
        SoundSaveButton.IsEnabled = false;
        ShowSoundboardStatus("Adding...", false);
        _chatClient.AddSoundAsync(name, _chosenSoundEmoji, soundVolume, _chosenSoundClip.Clip);
    }

    private void ShowSoundboardStatus(string text, bool error)
    {
        SoundboardStatusText.Foreground = error ? new SolidColorBrush(Color.FromRgb(0xE0, 0x6C, 0x75)) : Brushes.LightGreen;
        SoundboardStatusText.Text = text;
    }
}
