using MIRIVO.Cross.Logging;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Win32;

namespace MIRIVO.Cross.Logging
{
	public enum LoggingLevel { Verbose, Information, Error, Critical }
}

namespace MIRIVO.Bg.CommonLib
{
	public static class BgLoggingHelper
	{
		/// <summary>Writes one line to the console: time, level, message.</summary>
		public static void Log(string biMessageKey, LoggingLevel level) =>
			Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {biMessageKey}");
	}

	public class ForegroundAppDetect
	{
		/// <summary>The process name of the window in front; null when no window is in front.</summary>
		public string GetActiveWindowName()
		{
			User32.GetWindowThreadProcessId(User32.GetForegroundWindow(), out var processId);
			try
			{
				return processId == 0 ? null : Process.GetProcessById((int)processId).ProcessName;
			}
			catch (ArgumentException)
			{
				// The process of the window has ended.
				return null;
			}
		}
	}

	public static class GetIcon
	{
		/// <summary>The icon associated with the file at path, 16 pixels square when smallIcon; null when it has none.</summary>
		public static ImageSource GetAppItemIcon(string path, bool smallIcon, bool grayscale)
		{
			if (!File.Exists(path))
			{
				return null;
			}

			using (var icon = Icon.ExtractAssociatedIcon(path))
			{
				if (icon == null)
				{
					return null;
				}

				var size = smallIcon ? 16 : icon.Width;
				var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(size, size));
				return grayscale ? new FormatConvertedBitmap(source, PixelFormats.Gray8, null, 0) : source;
			}
		}
	}
}
