/*
 * Sets Windows process shutdown behavior and reapplies the application's theme variant to certain
 * open windows.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Interactivity;
using CloudSignerNg.Interfaces;
using System;
using System.Runtime.InteropServices;
using System.Linq;

namespace CloudSignerNg.Util
{
	public class WindowsUtil
	{
		[DllImport("kernel32.dll")]
		private static extern bool SetProcessShutdownParameters(uint dwLevel, uint dwFlags);

		public const uint SHUTDOWN_NORETRY = 0x00000001;

		public static void SetupProcessShutdownParameters()
		{
			// SHUTDOWN_NORETRY stops the system from offering a retry if this process times out
			// during shutdown. Nothing happens off Windows.
			if (OperatingSystem.IsWindows())
				SetProcessShutdownParameters(0x3ff, SHUTDOWN_NORETRY);
		}

		public static void UpdateLayout()
		{
			var app = Application.Current;
			if (app?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
			{
				// Only windows whose DataContext implements IRepoChangedNotification get the
				// application's current theme variant and a layout pass.
				var windows = lifetime.Windows.Where(v => v.DataContext is IRepoChangedNotification).ToList();
				foreach (var v in windows)
				{
					v.RequestedThemeVariant = app.RequestedThemeVariant;
					v.UpdateLayout();					
				}
			}
		}
	}
}
