/*
 * Shows the kept moments of play as a strip of thumbnails with a slider, lets mouse, keyboard or
 * gamepad pick one, and rewinds the game to it. The constructor reads the moment list and the
 * current frame once, and builds an item and a bitmap for each moment. Every way of picking a
 * moment goes through Choose. The _syncing flag stops the slider and the switch from reacting to
 * values set by code. Opening enters the UI pause and changes an SDL joystick hint; closing undoes
 * both and disposes the bitmaps.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SDL2;

namespace ASE
{
	// The time warp picker: back to any second of the last minute of play, and the game carries
	// on from there. While it is open the game is stopped (UI pause), so what is shown is what
	// will be returned to. Pressing Continue rewinds the game and closes this.
	public partial class TimeWarpWindow : Window
	{
		/// <summary>
		/// Set at the end of the constructor and cleared in OnClosed.
		/// </summary>
		public static TimeWarpWindow? Current { get; private set; }
		/// <summary>
		/// The hint's value from before opening, put back on close. When it was unset this is null,
		/// and "0" is restored instead.
		/// </summary>
		private string? _backgroundEvents;

		/// <summary>
		/// Shares its indexes with _items and _bitmaps: item i and bitmap i belong to moment i.
		/// </summary>
		private IReadOnlyList<TimeWarp.Moment> _moments = Array.Empty<TimeWarp.Moment>();
		private readonly List<Border> _items = new();
		private readonly List<WriteableBitmap> _bitmaps = new();
		/// <summary>
		/// The frame when the window was built, so every age is measured from one fixed point while
		/// the game stays paused.
		/// </summary>
		private readonly long _now;
		/// <summary>
		/// -1 means nothing is chosen, which is the case when the list is empty or the switch was
		/// turned off.
		/// </summary>
		private int _chosen;
		private bool _syncing;

		public TimeWarpWindow()
		{
			InitializeComponent();

			_moments = TimeWarp.Moments;
			_now = TimeWarp.Frame;
			foreach (var moment in _moments) PanelStrip.Children.Add(Item(moment));
			// Clamped so an empty list gives a maximum of 0 rather than -1.
			SliderMoment.Maximum = Math.Max(0, _moments.Count - 1);
			// With -1 here, Choose has no earlier item to unmark; on an empty list Choose(-1)
			// returns at once.
			_chosen = -1;
			Choose(_moments.Count - 1);

			// Setting IsChecked raises OnSwitchChanged, which returns early while the flag is set,
			// so opening never toggles the setting.
			_syncing = true;
			SwitchTimeWarp.IsChecked = TimeWarp.Enabled;
			_syncing = false;

			Current = this;
			// Tunnel routing lets the window see arrow, Home and End keys before the focused
			// slider or scroll area handles them.
			AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
			RefreshState();
		}

		private void RefreshState()
		{
			var problem = TimeWarp.Unavailable;
			// A problem is only warned about while the time warp is switched on.
			var off = TimeWarp.Enabled && problem != null;

			// Both controls stay disabled until there is no problem and at least one moment.
			SliderMoment.IsEnabled = ButtonContinue.IsEnabled = problem == null && _moments.Count > 0;
			PanelWarning.IsVisible = off;
			TextWarning.Text = off ? problem : "";

			TextSubtitle.Text = TimeWarp.Enabled
				? off
					? "Back to any second of the last minute of play, and the game carries on from there."
					: _moments.Count == 0
						? "Nothing is kept yet: a moment of the game is kept every second from now on. Close the window and play."
						: $"The last {AgeSeconds(_moments[0])} seconds of play, one moment a second. Pick one, and the game carries on from there."
				: "The time warp is off. Switch it on below, and from then on a moment of the game is kept every second." +
				  (Config.HostIsRaspberryPi && Config.ConfigOptions.RunninConfig.TimeWarpEnabled == null
					  ? " It starts off on a Raspberry Pi, where keeping them takes a real share of the processor and memory."
					  : "");
		}

		private void OnSwitchChanged(object sender, RoutedEventArgs e)
		{
			if (_syncing) return;
			var on = SwitchTimeWarp.IsChecked == true;
			TimeWarp.SetEnabled(on);

			// Off drops the moments it had kept, so nothing is listed any more.
			if (!on)
			{
				// The preview is released before the bitmaps are disposed, so it never shows a
				// disposed bitmap.
				ImagePreview.Source = null;
				TextChosen.Text = "";
				PanelStrip.Children.Clear();
				_items.Clear();
				foreach (var bitmap in _bitmaps) bitmap.Dispose();
				_bitmaps.Clear();
				_moments = Array.Empty<TimeWarp.Moment>();
				_chosen = -1;
			}

			RefreshState();
		}

		protected override void OnOpened(EventArgs e)
		{
			base.OnOpened(e);
			ASEMain.EnterUiPause();
			_backgroundEvents = SDL.SDL_GetHint(SDL.SDL_HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS);
			SDL.SDL_SetHint(SDL.SDL_HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS, "1");
			// The item was already brought into view in the constructor, before the window was
			// shown, so it is brought into view again now.
			if (_chosen >= 0) _items[_chosen].BringIntoView();
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			ASEMain.ExitUiPause();
			SDL.SDL_SetHint(SDL.SDL_HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS, _backgroundEvents ?? "0");
			Current = null;

			// Same order as in OnSwitchChanged: release the preview, then dispose.
			ImagePreview.Source = null;
			foreach (var bitmap in _bitmaps) bitmap.Dispose();
		}

		private Border Item(TimeWarp.Moment moment)
		{
			var bitmap = ToBitmap(moment);
			_bitmaps.Add(bitmap);

			// Items are added in the same order as the moments, so this captured position is also
			// the moment's index.
			var index = _items.Count;
			var panel = new StackPanel { Spacing = 3 };
			panel.Children.Add(new Image
			{
				Source = bitmap,
				Height = 72,
				Width = 72d * moment.ThumbWidth / moment.ThumbHeight,
				Stretch = Stretch.Fill
			});
			panel.Children.Add(new TextBlock { Text = AgeText(moment) });

			var item = new Border { Classes = { "moment" }, Child = panel };
			// The first press of a double click chooses the moment; the second press chooses it
			// again and then continues.
			item.PointerPressed += (_, e) =>
			{
				Choose(index);
				if (e.ClickCount == 2) Continue();
			};
			_items.Add(item);
			return item;
		}

		private void Choose(int index)
		{
			// Out-of-range indexes are ignored, so Left on the first item, Right on the last, or
			// any index on an empty list does nothing.
			if (index < 0 || index >= _moments.Count) return;

			if (_chosen >= 0) _items[_chosen].Classes.Remove("chosen");
			_chosen = index;
			_items[index].Classes.Add("chosen");
			_items[index].BringIntoView();

			ImagePreview.Source = _bitmaps[index];
			TextChosen.Text = AgeText(_moments[index]);

			// Moving the slider is what chooses; the slider is told the same way, without its
			// value changing getting round again.
			_syncing = true;
			SliderMoment.Value = index;
			_syncing = false;

			HideError();
		}

		private void OnSliderChanged(object? sender, RangeBaseValueChangedEventArgs e)
		{
			// Rounds fractional slider values, so 2.6 chooses index 3.
			if (!_syncing) Choose((int)Math.Round(e.NewValue));
		}

		public void Move(int step)
		{
			// Clamped rather than ignored. For example, a shoulder press (-5) from index 2 lands
			// on 0.
			if (_moments.Count > 0) Choose(Math.Clamp(_chosen + step, 0, _moments.Count - 1));
		}

		// The gamepad's buttons: the D-pad, or the shoulder buttons for five at a time, chooses,
		// A carries on, and B (or the shortcut for this window) backs out without using a moment.
		public void OnPadButton(SDL.SDL_GameControllerButton button)
		{
			switch (button)
			{
				case SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_LEFT:
					Move(-1);
					break;
				case SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_DPAD_RIGHT:
					Move(1);
					break;
				case SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_LEFTSHOULDER:
					Move(-5);
					break;
				case SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_RIGHTSHOULDER:
					Move(5);
					break;
				case SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_A:
					Continue();
					break;
				case SDL.SDL_GameControllerButton.SDL_CONTROLLER_BUTTON_B:
					Close();
					break;
				default:
					// The button mapped to open this window closes it, so the same button toggles
					// it.
					if (ASEMain.GamepadMapping(button) == Config.ConfigOptions.GamepadButtonsMapping.OpenTimeWarp) Close();
					break;
			}
		}

		private void OnKeyDown(object? sender, KeyEventArgs e)
		{
			void handled()
			{
				e.Handled = true;
			}

			switch (e.Key)
			{
				case Key.Left: Choose(_chosen - 1); handled(); break;
				case Key.Right: Choose(_chosen + 1); handled(); break;
				case Key.Home: Choose(0); handled(); break;
				case Key.End: Choose(_moments.Count - 1); handled(); break;
				case Key.Enter: Continue(); handled(); break;
				case Key.Escape: Close(); handled(); break;
				case Key.Up: break;
			}
		}

		private void OnContinueClick(object? sender, RoutedEventArgs e) => Continue();
		private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

		private void Continue()
		{
			// Nothing to go back to when nothing is chosen.
			if (_chosen < 0) return;
			var moment = _moments[_chosen];

			// On failure the window stays open and paused with the error shown; on success,
			// closing it ends the UI pause.
			if (!TimeWarp.GoTo(moment, out var problem))
			{
				ShowError(problem!);
				return;
			}

			ASEMain.MainWindow?.SetStatusBarText($"Time warp: back {AgeSeconds(moment)} s");
			Close();
		}

		private int AgeSeconds(TimeWarp.Moment moment)
		{
			// For example, 300 frames before _now at 60 frames per second gives 5.
			return (int)Math.Round((_now - moment.Frame) / TimeWarp.FramesPerSecond);
		}

		private string AgeText(TimeWarp.Moment moment)
		{
			var age = AgeSeconds(moment);
			// Ages under half a second round to 0.
			return age == 0 ? "Just now" : $"{age} s ago";
		}

		private static unsafe WriteableBitmap ToBitmap(TimeWarp.Moment moment)
		{
			int width = moment.ThumbWidth, height = moment.ThumbHeight;

			// The thumbnail is taken to be tightly packed RGBA, 4 bytes per pixel.
			var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
				PixelFormats.Rgba8888, AlphaFormat.Opaque);

			// Views the thumbnail's elements as raw bytes without copying them.
			var source = System.Runtime.InteropServices.MemoryMarshal.AsBytes(moment.Thumbnail.AsSpan());
			using (var buffer = bitmap.Lock())
			{
				for (var y = 0; y < height; y++)
				{
					// Copied row by row because the locked buffer's rows are RowBytes apart, which
					// can be more than width × 4. For example, at width 100 each 400-byte row goes
					// to y × RowBytes.
					source.Slice(y * width * 4, width * 4)
						.CopyTo(new Span<byte>((byte*)buffer.Address + y * buffer.RowBytes, width * 4));
				}
			}

			return bitmap;
		}

		// The error is shown on this window and stays until another moment is chosen.
		private void ShowError(string? text)
		{
			TextError.Text = text ?? "";
			// A null or empty text hides the error line, which is how HideError works.
			TextError.IsVisible = !string.IsNullOrEmpty(text);
		}

		private void HideError()
		{
			ShowError(null);
		}
	}
}
