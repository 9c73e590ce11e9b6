/*
 * Exercises the OttInput control headlessly: Show puts one in a shown window, gives it focus and
 * records every OnComplete event, while Press sends each key to the window as a press followed by
 * a release. The tests check that only digit keys fill the six boxes. They check that completion
 * is raised when the sixth digit arrives and again on Enter once the code is complete. They also
 * check how Backspace, the arrow keys and Reset move the focus within the filled boxes.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using UiControlsNg;

namespace CloudSignerNg.Tests;

public class OttInputTests
{
	private static (Window, OttInput, List<OttCompleteEventArgs>) Show()
	{
		var ott = new OttInput();
		var completions = new List<OttCompleteEventArgs>();
		// The list keeps the events in the order they were raised, so tests index it to tell the
		// automatic completion from the Enter one.
		ott.OnComplete += (_, e) => completions.Add(e);
		var window = new Window { Content = ott };
		window.Show();
		ott.Focus();
		return (window, ott, completions);
	}

	private static void Press(Window window, params Key[] keys)
	{
		foreach (var key in keys)
		{
			window.KeyPress(key, RawInputModifiers.None, PhysicalKey.None, null);
			window.KeyRelease(key, RawInputModifiers.None, PhysicalKey.None, null);
		}
	}

	[AvaloniaFact]
	public void Digits_fill_the_boxes_and_complete_once_and_enter_confirms()
	{
		var (window, ott, completions) = Show();

		// Key.A is skipped while main-row and numpad digits both count, so six presses give
		// "12345".
		Press(window, Key.D1, Key.A, Key.NumPad2, Key.D3, Key.D4, Key.D5);
		Assert.Equal(("12345", false), (ott.Value, ott.Complete));
		Press(window, Key.Enter);
		// Enter on an incomplete code raises nothing.
		Assert.Empty(completions);

		Press(window, Key.NumPad6);
		Assert.Equal(("123456", true), (ott.Value, ott.Complete));
		// The last box keeps the focus, so a further digit overwrites it; complete stays raised once.
		Press(window, Key.D7);
		Assert.Equal("123457", ott.Value);
		Assert.Single(completions);
		Assert.False(completions[0].Enter);

		Press(window, Key.Enter);
		Assert.Equal(2, completions.Count);
		Assert.True(completions[1].Enter);
		window.Close();
	}

	[AvaloniaFact]
	public void Backspace_removes_the_last_digit_and_arrows_stay_within_the_filled_boxes()
	{
		var (window, ott, completions) = Show();
		Press(window, Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.Back);
		Assert.Equal(("12345", false), (ott.Value, ott.Complete));

		// Two steps left, overwrite the fourth digit in place, then on to the end.
		Press(window, Key.Left, Key.Left, Key.D9);
		Assert.Equal("12395", ott.Value);
		// After the 9 the focus is on the fifth box; the first Right reaches the sixth, empty box
		// and the other two are held there, so 0 fills it.
		Press(window, Key.Right, Key.Right, Key.Right, Key.D0);
		Assert.Equal(("123950", true), (ott.Value, ott.Complete));
		// Complete again after it was lost.
		Assert.Equal(2, completions.Count);

		ott.Reset();
		Assert.False(ott.Complete);
		// After Reset, Back and Left on empty boxes leave the focus on the first box, so 8 becomes
		// the whole value.
		Press(window, Key.Back, Key.Left, Key.D8);
		Assert.Equal("8", ott.Value);
		window.Close();
	}
}
