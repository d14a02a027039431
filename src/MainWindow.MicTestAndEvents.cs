/*
 * Runs the microphone test on the Microphone page, the mic volume and auto-boost controls, and the
 * events tile with its answer buttons and crew view. The mic test toggles `_micTester`, and a
 * reused 33 ms timer polls its level into a meter that falls off slowly. When a test stops with
 * automatic gain, the gain it learnt goes back into `_audioClient.MicGain` and the settings if
 * you're not in a voice channel. The volume slider and auto-boost box write to the settings, the
 * live client gain and any running tester's gain together. Event answer tallies arrive from
 * `_chatClient`, are kept in `_eventTallies` and redraw the tile. A click on an answer changes
 * that store straight away, and then sends the answer to the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Mivovo.Models;
using Mivovo.Services;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfControlsPath = System.Windows.Shapes.Path;
using WpfDataFormats = System.Windows.DataFormats;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace Mivovo;

public partial class MainWindow : Window
{
	// MICROPHONE TEST (its own page, but it's part of the microphone setup)

	// A brush, frozen so it can be shared safely between the threads that use it
	private static Brush MakeMeterBrush(byte r, byte g, byte b)
	{
		var brush = new SolidColorBrush(WpfColor.FromRgb(r, g, b));
		brush.Freeze();
		return brush;
	}

	// LET'S CHECK - test your microphone, with your choices from Settings (output
	// device, noise reduction) applied. It listens to you, sends what you say to your
	// own headphones, and says what it's hearing in the box below
	private void MicTest_Click(object sender, RoutedEventArgs e)
	{
		// The same button starts and stops the test, and `RefreshMicTestDisplay` relabels it to
		// match.
		if (_micTester.Running) StopMicTest();
		else StartMicTest();
	}

	// "Let me hear myself" - applies to the running mic check as soon as you change it
	private void MicTestHearMyself_Click(object sender, RoutedEventArgs e) => RestartMicTestIfRunning();

	// PLAY TEST SOUND - a chime on your output device, so you can check you've set it right
	private void PlayTestSound_Click(object sender, RoutedEventArgs e)
	{
		// This uses the output device the audio client holds now, so it checks the current choice
		// without a running mic test.
		SoundEffects.PlayTest(_audioClient.OutputDeviceNumber);
		MicTestStatusText.Text = "Playing a chime on your output device. If you heard nothing, check the Output Device above and your volume.";
	}

	private void StartMicTest()
	{
		// `IsChecked` is a nullable bool, so an unset box counts as off.
		bool hearMyself = MicTestHearMyselfCheckBox.IsChecked == true;
		// Volume is kept as a percent in settings, so 150 becomes 1.5 here. The gain starts from
		// the client's current learnt dB, so auto-boost carries on from where it was.
		var gain = new MicGain { Automatic = _settings.MicAutoGain, Volume = _settings.MicVolume / 100f, GainDb = _audioClient.MicGain.GainDb };
		// `Start` returns null on success and a message otherwise.
		string error = _micTester.Start(_audioClient.InputDeviceNumber, _audioClient.OutputDeviceNumber, _settings.NoiseReduction, hearMyself, gain);
		if (error != null)
		{
			// On failure the meter timer is never started, so the bar stays still.
			MicTestStatusText.Text = "Couldn't open your microphone: " + error;
			RefreshMicTestDisplay();
			return;
		}

		// The timer and its Tick handler are made once and reused, so stopping and starting again
		// doesn't stack handlers.
		if (_micTestMeterTimer == null)
		{
			_micTestMeterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
			_micTestMeterTimer.Tick += (_, _) =>
			{
				float raw = _micTester.TakeLevel();
				// The reading is held at its peak and decays, so the bar doesn't flicker. A louder
				// reading shows at once, and silence shrinks it by 15% a tick: 0.8, then 0.68,
				// then 0.578.
				_micTestShownLevel = Math.Max(raw, _micTestShownLevel * 0.85);
				MicTestMeterScale.ScaleX = _micTestShownLevel;
				// The fill colour follows the tester's Speaking flag on every tick.
				MicTestMeterFill.Background = _micTester.Speaking ? MeterVoiceBrush : MeterQuietBrush;
			};
		}
		_micTestMeterTimer.Start();

		string how = _settings.NoiseReduction ? "with noise reduction on" : "with noise reduction off";
		MicTestStatusText.Text = hearMyself
			? $"Testing ({how}) - say something, you should see the bar move and hear yourself."
			: $"Testing ({how}) - say something, you should see the bar move.";
		// The tester runs while you may also be live in a channel, so the message warns that
		// others hear you when you're unmuted.
		if (_audioClient.CurrentChannel != null && !_audioClient.Muted)
			MicTestStatusText.Text += " You're in a voice channel, so people there can hear you too.";
		RefreshMicTestDisplay();
	}

	private void StopMicTest()
	{
		// This guard keeps a second stop from copying the gain or saving the settings again.
		if (!_micTester.Running) return;
		// keep the gain it learnt, if you're not in a voice channel (so its readings
		// there don't jump around)
		MicGain usedGain = _micTester.Gain;
		// The gain is copied to the live client and to the saved settings, so the next test or
		// voice session starts at it.
		if (usedGain != null && usedGain.Automatic && _audioClient.CurrentChannel == null)
		{
			_audioClient.MicGain.GainDb = usedGain.GainDb;
			_settings.MicAutoGainDb = usedGain.GainDb;
			SaveSettings();
		}
		_micTester.Stop();
		_micTestMeterTimer?.Stop();
		// Resetting the shown level means the next test's meter starts at zero instead of decaying
		// from this run's peak.
		_micTestShownLevel = 0;
		MicTestMeterScale.ScaleX = 0;
		MicTestStatusText.Text = "";
		RefreshMicTestDisplay();
	}

	/// <summary>
	/// A full stop and start is how new options reach `Start`. `StopMicTest` may store the learnt
	/// gain first, and `StartMicTest` reads it back, so the boost isn't lost.
	/// </summary>
	private void RestartMicTestIfRunning()
	{
		if (!_micTester.Running) return;
		StopMicTest();
		StartMicTest();
	}

	private void RefreshMicTestDisplay() =>
		MicTestButton.Content = _micTester.Running ? "Stop Testing" : "Let's Check";


	// THE MIC VOLUME AND AUTO-BOOST, on the Microphone page

	private void InitializeMicVolume()
	{
		// Apply the saved values
		_audioClient.MicGain.Automatic = _settings.MicAutoGain;
		// The value is clamped to 0–200 percent, then turned into a multiplier, so a saved 250
		// becomes 2.0.
		_audioClient.MicGain.Volume = Math.Clamp(_settings.MicVolume, 0, 200) / 100f;
		_audioClient.MicGain.GainDb = _settings.MicAutoGainDb;

		// While this flag is set, `MicVolumeSlider_ValueChanged` only updates the text, so loading
		// the saved values doesn't write them back and save again.
		_loadingMicVolume = true;
		MicVolumeSlider.Value = Math.Clamp(_settings.MicVolume, 0, 200);
		MicAutoGainCheckBox.IsChecked = _settings.MicAutoGain;
		_loadingMicVolume = false;
		MicVolumeText.Text = $"{_settings.MicVolume}%";
	}

	private void MicVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
	{
		// The slider can raise ValueChanged while the window is still being built, before the text
		// block exists.
		if (MicVolumeText == null) return;
		var volume = (int)Math.Round(MicVolumeSlider.Value);
		MicVolumeText.Text = $"{volume}%";
		// The label still follows the slider during loading, and only storing and saving are
		// skipped.
		if (_loadingMicVolume) return;
		_settings.MicVolume = volume;
		_audioClient.MicGain.Volume = volume / 100f;
		// A running tester has its own gain object, so it's updated too, and the test hears the
		// new volume without a restart.
		if (_micTester.Gain != null) _micTester.Gain.Volume = volume / 100f;
		SaveSettings();
	}

	private void MicAutoGainCheckBox_Click(object sender, RoutedEventArgs e)
	{
		_settings.MicAutoGain = MicAutoGainCheckBox.IsChecked == true;
		_audioClient.MicGain.Automatic = _settings.MicAutoGain;
		// As with volume, a running test switches auto-boost on or off at once.
		if (_micTester.Gain != null) _micTester.Gain.Automatic = _settings.MicAutoGain;
		SaveSettings();
	}

	// Stores the gain it's settled on, so it's where it should be next time
	private void SaveLearntMicGain()
	{
		// Changes under 0.01 dB don't count, which saves writing the settings for a gain that
		// hasn't really moved.
		if (Math.Abs(_settings.MicAutoGainDb - _audioClient.MicGain.GainDb) < 0.01f) return;
		_settings.MicAutoGainDb = _audioClient.MicGain.GainDb;
		SaveSettings();
	}

	// EVENTS

	// The events' pictures arrive as base64 - each one is decoded once and kept
	private System.Windows.Media.ImageSource EventPictureSource(string base64)
	{
		if (string.IsNullOrEmpty(base64)) return null;
		// The key is the text's length plus its hash, so the same picture text finds the same
		// entry without keeping the long string as a key.
		string key = $"{base64.Length}:{base64.GetHashCode()}";
		if (_eventPictureCache.TryGetValue(key, out ImageSource picture)) return picture;
		try
		{
			BitmapImage bitmap = new BitmapImage();
			bitmap.BeginInit();
			// With OnLoad the image is read fully during `EndInit`, so the stream isn't needed
			// afterwards.
			bitmap.CacheOption = BitmapCacheOption.OnLoad;
			bitmap.StreamSource = new MemoryStream(Convert.FromBase64String(base64));
			bitmap.EndInit();
			// Freezing makes the bitmap read-only, so one cached copy can back any number of
			// brushes.
			bitmap.Freeze();
			return _eventPictureCache[key] = bitmap;
		}
		catch { return null; }
	}

	// HOW MANY LIKED IT
	// The events' answers arrive from the server; each message replaces what we had
	private void InitializeEventResponses() => _chatClient.EventTalliesReceived += OnEventTalliesReceived;

	/// <summary>
	/// The generation travels with each message. Tallies whose generation isn't the chat client's
	/// current one are dropped, so a late message can't overwrite newer data.
	/// </summary>
	private void OnEventTalliesReceived(EventTalliesPayload payload, int generation)
	{
		// This handler can be called off the UI thread, and the work touches controls and
		// `_eventTallies`, so it moves to the dispatcher.
		Dispatcher.BeginInvoke(() =>
		{
			if (generation != _chatClient.CurrentGeneration) return;
			// A null list counts as empty, and entries without an Id are dropped. With duplicate
			// Ids the first wins, so two tallies for "a" keep the earlier one.
			_eventTallies = (payload.Events ?? new List<EventTally>())
				.Where(t => !string.IsNullOrEmpty(t.Id))
				.GroupBy(t => t.Id)
				.ToDictionary(g => g.Key, g => g.First());
			// Once tallies are known, event rows get answer buttons and the crew view shows names.
			_eventTalliesKnown = true;
			RefreshEventsList();
		});
	}

	/// <summary>
	/// Marking the tallies unknown hides the answer buttons on the next redraw until fresh tallies
	/// arrive.
	/// </summary>
	private void ResetEventResponses()
	{
		_eventTallies = new Dictionary<string, EventTally>();
		_eventTalliesKnown = false;
	}

	private void RefreshEventsTile()
	{
		EmojiText.SetLabel(EventsTitle, ModuleTitle(EventsModule));
		EventsIconImage.Source = ModuleIconSource(EventsModule);

		// The owner edits the module's events and icon by clicking the tile itself
		bool owner = IsServerOwner;
		EventsTile.Cursor = owner ? Cursors.Hand : Cursors.Arrow;
		EventsTile.ToolTip = owner ? "Click or right-click to edit this module - its events and icon" : null;

		RefreshEventsList();
	}

	private void RefreshEventsList()
	{
		// With no server modules the tile shows the "No events planned yet" line.
		List<ModuleEvent> events = _settings.ServerModules?.Events ?? new List<ModuleEvent>();
		SolidColorBrush dim = new SolidColorBrush(WpfColor.FromRgb(106, 115, 137));
		EventsList.Children.Clear();
		if (events.Count == 0)
		{
			EventsList.Children.Add(new TextBlock
			{
				Text = "No events planned yet",
				FontSize = 12,
				Foreground = dim,
				Margin = new Thickness(0, 4, 0, 0)
			});
			return;
		}

		// As many events as fit in the tile, then how many more there are
		bool wide = ModuleGrid.GetSize(EventsTile) == ModuleSize.Wide;
		// Wide tiles show every event, and others stop when the height runs out. Before layout the
		// width falls back to 180 and the height is 0.
		double width = EventsListArea.ActualWidth > 0 ? EventsListArea.ActualWidth : 180;
		double available = EventsListArea.ActualHeight;
		double spacing = 18;
		int shown = 0;
		double height = 0;
		for (int i = 0; i < events.Count; i++)
		{
			FrameworkElement row = EventRow(events[i]);
			// Rows are measured at the tile's width with unlimited height, to get their wrapped
			// height.
			row.Measure(new Size(width, double.PositiveInfinity));
			double rowHeight = row.DesiredSize.Height;
			bool last = i == events.Count - 1;
			// At least one row is always shown. Later rows must fit with 18 of spacing, unless
			// it's the last event. With 200 available, 150 used and a 40-high row that isn't last,
			// 150+40+18=208 is over, so it stops.
			if (!wide && shown > 0 && height + rowHeight + (last ? 0 : spacing) > available) break;
			EventsList.Children.Add(row);
			height += rowHeight;
			shown++;
		}
		// Events that didn't fit are counted into the "+N more" line. With height 0 before layout,
		// that's all but the first until `EventsListArea_SizeChanged` redraws.
		int more = events.Count - shown;
		if (more > 0) EventsList.Children.Add(new TextBlock
		{
			Text = $"+{more} more",
			FontSize = 12,
			FontWeight = FontWeights.SemiBold,
			Foreground = dim
		});
	}

	private FrameworkElement EventRow(ModuleEvent e)
	{
		StackPanel card = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
		TextBlock title = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
		EmojiText.SetLabel(title, e.Name);
		card.Children.Add(title);
		// An empty When adds no date line.
		if (e.When.Length > 0)
			card.Children.Add(new TextBlock
			{
				Text = e.When,
				FontSize = 11,
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(0, 1, 0, 0),
				Foreground = new SolidColorBrush(WpfColor.FromRgb(92, 198, 255))
			});
		// Answer buttons appear only when the server has sent tallies and the event has an Id to
		// answer.
		if (_eventTalliesKnown && e.Id.Length > 0)
		{
			// An event with no tally yet shows zero counts and no answer of yours.
			EventTally tally = _eventTallies.TryGetValue(e.Id, out EventTally known) ? known : new EventTally { Id = e.Id };
			StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
			buttons.Children.Add(AnswerButton(e.Id, AnswerUp, tally.Interested, tally.Mine == "interested"));
			buttons.Children.Add(AnswerButton(e.Id, AnswerMaybe, tally.Maybe, tally.Mine == "maybe"));
			buttons.Children.Add(AnswerButton(e.Id, AnswerDown, tally.Declined, tally.Mine == "declined"));
			card.Children.Add(buttons);
		}
		// If both the picture and the placeholder are null, the card has no picture frame.
		ImageSource picture = EventPictureSource(e.ImageBase64) ?? EventPlaceholder();
		if (picture != null)
		{
			double width = EventsListArea.ActualWidth > 0 ? EventsListArea.ActualWidth : 180;
			// The frame is 16:9 to the tile's width, so 180 gives 101.25, rounded to 101.
			Border frame = new Border
			{
				Height = Math.Round(width * 9 / 16),
				Margin = new Thickness(0, 6, 0, 0),
				CornerRadius = new CornerRadius(8),
				Background = new ImageBrush(picture) { Stretch = Stretch.UniformToFill },
				BorderBrush = new SolidColorBrush(WpfColor.FromRgb(42, 58, 84)),
				BorderThickness = new Thickness(1)
			};
			// The owner changes the picture by clicking it, instead of opening the tile's editor
			if (IsServerOwner)
			{
				frame.Cursor = Cursors.Hand;
				frame.ToolTip = "Click to change this event's picture";
				// Handling the press as well as the release keeps the tile underneath from getting
				// the click.
				frame.MouseLeftButtonDown += (_, args) => args.Handled = true;  // not the tile's "edit this module"
				frame.MouseLeftButtonUp += (_, args) =>
				{
					args.Handled = true;
					ChooseEventPictureOnModule(e);
				};
			}
			card.Children.Add(frame);
		}
		return card;
	}

	// The answers' pictures, drawn in code: a thumb (up, or flipped down) and a
	// question mark in a ring, each in its colour
	private static FrameworkElement Thumb(WpfColor colour, bool down) => new WpfControlsPath
	{
		Data = Geometry.Parse(ThumbPath),
		Fill = new SolidColorBrush(colour),
		Stretch = Stretch.Uniform,
		Width = 13,
		Height = 13,
		RenderTransformOrigin = new Point(0.5, 0.5),
		RenderTransform = new ScaleTransform(1, down ? -1 : 1)
	};

	/// <summary>
	/// This is a ring with a bold "?" centred in a 13×13 grid, the same size as the thumb.
	/// </summary>
	private static FrameworkElement QuestionMark(WpfColor colour)
	{
		SolidColorBrush brush = new SolidColorBrush(colour);
		WpfGrid grid = new WpfGrid { Width = 13, Height = 13 };
		grid.Children.Add(new Ellipse { Stroke = brush, StrokeThickness = 1.6 });
		grid.Children.Add(new TextBlock
		{
			Text = "?",
			Foreground = brush,
			FontSize = 9.5,
			FontWeight = FontWeights.Bold,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, -1, 0, 0)
		});
		return grid;
	}

	private Border AnswerButton(string eventId, EventAnswer answer, int count, bool mine)
	{
		StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
		FrameworkElement picture = answer.Picture();
		// The picture of an answer that isn't yours is faded to 60%.
		picture.Opacity = mine ? 1 : 0.6;
		picture.VerticalAlignment = VerticalAlignment.Center;
		row.Children.Add(picture);
		row.Children.Add(new TextBlock
		{
			Text = count.ToString(System.Globalization.CultureInfo.InvariantCulture),
			FontSize = 12,
			FontWeight = FontWeights.Bold,
			Margin = new Thickness(4, 0, 0, 0),
			VerticalAlignment = VerticalAlignment.Center,
			Foreground = mine ? new SolidColorBrush(answer.Colour) : new SolidColorBrush(WpfColor.FromRgb(201, 206, 216))
		});
		WpfColor tint = answer.Colour;
		Border button = new Border
		{
			Child = row,
			Padding = new Thickness(5, 2, 5, 2),
			Margin = new Thickness(0, 0, 4, 0),
			CornerRadius = new CornerRadius(6),
			BorderThickness = new Thickness(1),
			Background = mine
				? new SolidColorBrush(WpfColor.FromArgb(51, tint.R, tint.G, tint.B))
				: new SolidColorBrush(WpfColor.FromRgb(20, 23, 29)),
			BorderBrush = mine ? new SolidColorBrush(tint) : new SolidColorBrush(WpfColor.FromRgb(43, 47, 56)),
			Cursor = Cursors.Hand,
			ToolTip = $"{answer.Name}: {count} {(count == 1 ? "member" : "members")}{(mine ? " - your answer (click to take it back)" : "")}"
		};
		// Only answers that aren't yours change border on hover, since yours already has the
		// tinted border.
		button.MouseEnter += (_, _) => { if (!mine) button.BorderBrush = new SolidColorBrush(tint); };
		button.MouseLeave += (_, _) => { if (!mine) button.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(43, 47, 56)); };
		button.MouseLeftButtonDown += (_, e) => e.Handled = true;
		button.MouseLeftButtonUp += (_, e) =>
		{
			e.Handled = true;
			// Clicking your own answer sends an empty answer, which takes it back. The task isn't
			// awaited, and `AnswerEventAsync` catches its own send errors.
			_ = AnswerEventAsync(eventId, mine ? "" : answer.Value);
		};
		return button;
	}

	private async Task AnswerEventAsync(string eventId, string answer)
	{
		// When disconnected nothing changes, not even locally.
		if (!_chatClient.IsConnected) return;
		// Shown straight away, then made true by what the server sends back
		if (!_eventTallies.TryGetValue(eventId, out EventTally tally))
		{
			_eventTallies[eventId] = tally = new EventTally { Id = eventId };
		}
		// Your old answer comes off its count first, never below zero. If Mine was "maybe" with
		// Maybe 3, switching to interested leaves Maybe 2 and adds one to Interested.
		if (tally.Mine == "interested") tally.Interested = Math.Max(0, tally.Interested - 1);
		if (tally.Mine == "maybe") tally.Maybe = Math.Max(0, tally.Maybe - 1);
		if (tally.Mine == "declined") tally.Declined = Math.Max(0, tally.Declined - 1);
		tally.Mine = answer;
		if (answer == "interested") tally.Interested++;
		if (answer == "maybe") tally.Maybe++;
		if (answer == "declined") tally.Declined++;

		// The crew lists change the same way
		string username = _settings.Username;
		// Your name comes off all three lists and goes back on only the list for the new answer,
		// so an empty answer leaves it on none.
		tally.Going.Remove(username);
		tally.MaybeNames.Remove(username);
		tally.NotGoing.Remove(username);
		List<string> kept = answer switch
		{
			"interested" => tally.Going,
			"maybe" => tally.MaybeNames,
			"declined" => tally.NotGoing,
			_ => null
		};
		kept?.Add(username);
		// The tile redraws before the send, so the click shows at once.
		RefreshEventsList();

		// If sending fails, the local change stays and only the status reports it. The next
		// tallies message from the server replaces it.
		try { await _chatClient.SetEventRsvpAsync(eventId, answer); }
		catch (Exception ex) { SetConnectionStatus("Your answer to the event couldn't be sent: " + ex.Message); }
	}

	private void EventsListArea_SizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Changes under one pixel in both directions are ignored, so small layout shifts don't
		// rebuild the list.
		if (Math.Abs(e.NewSize.Height - e.PreviousSize.Height) < 1 && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) < 1) return;
		RefreshEventsList();
	}

	// The tile itself - for whoever owns the server, a click opens the module's editor
	private void EventsTile_Click(object sender, RoutedEventArgs e)
	{
		// `_moduleDragged` keeps the click that ends a tile drag from opening the editor.
		if (IsServerOwner && !_moduleDragged) OpenModuleEditor(EventsModule);
	}

	private void EventsTile_RightClick(object sender, MouseButtonEventArgs e)
	{
		if (!IsServerOwner) return;
		// Handling the right-click stops it from going on to anything else.
		e.Handled = true;
		OpenModuleEditor(EventsModule);
	}

	// The crew view - the same list of events, with who's going to each

	private void EventsCrew_Click(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		ShowEventCrew();
	}

	private void ShowEventCrew()
	{
		List<ModuleEvent> events = _settings.ServerModules?.Events ?? new List<ModuleEvent>();
		SolidColorBrush dim = new SolidColorBrush(WpfColor.FromRgb(106, 115, 137));
		EventCrewRows.Children.Clear();
		if (events.Count == 0)
		{
			EventCrewRows.Children.Add(new TextBlock { Text = "No events planned yet.", FontSize = 14, Foreground = dim });
		}
		else if (!_eventTalliesKnown)
		{
			// The server's too old to know who's going
			EventCrewRows.Children.Add(new TextBlock
			{
				Text = "Who's going shows here once the server has been updated to a version with event answers.",
				FontSize = 13,
				Foreground = dim,
				TextWrapping = TextWrapping.Wrap
			});
		}
		// Without tallies this loops over nothing, so only the message above shows.
		foreach (ModuleEvent e in _eventTalliesKnown ? events : new List<ModuleEvent>())
		{
			// An event with no tally gets empty lists.
			EventTally tally = _eventTallies.TryGetValue(e.Id, out EventTally known) ? known : new EventTally { Id = e.Id };
			StackPanel row = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
			TextBlock title = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
			EmojiText.SetLabel(title, e.Name);
			row.Children.Add(title);
			if (e.When.Length > 0) row.Children.Add(new TextBlock
			{
				Text = e.When,
				FontSize = 12,
				Foreground = new SolidColorBrush(WpfColor.FromRgb(92, 198, 255)),
				TextWrapping = TextWrapping.Wrap
			});
			row.Children.Add(CrewList(AnswerUp, "Going", tally.Going));
			row.Children.Add(CrewList(AnswerMaybe, "Maybe", tally.MaybeNames));
			row.Children.Add(CrewList(AnswerDown, "Not going", tally.NotGoing));
			EventCrewRows.Children.Add(row);
		}
		// The overlay is shown only after its rows are rebuilt, so it never shows the last open's
		// contents.
		EventCrewOverlay.Visibility = Visibility.Visible;
	}
}
