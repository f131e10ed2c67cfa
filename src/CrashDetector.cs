/*
 * Watches a media element for a frozen picture. Init stores the element and a callback. Detect is
 * polled, and once the scheduled time passes, Check renders the element to PNG, hashes it with MD5
 * and compares it with the previous hash. Three matching checks in a row fire the callback. The
 * third such callback relaunches the executable and exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static Rendering_Window.WinApi;

namespace Rendering_Window {
	static class CrashDetector {
		private static MediaElementKit.MediaElementPro target;
		private static Action OnCrash;
		private static DateTime NextCheck;

		/// <summary>
		/// Must run before Detect; the first comparison waits 30 seconds after this call.
		/// </summary>
		public static void Init(MediaElementKit.MediaElementPro targetElement, Action OnCrashEvent) {
			target = targetElement;
			OnCrash = OnCrashEvent;
			NextCheck = DateTime.Now + TimeSpan.FromSeconds(30);
		}

		/// <summary>
		/// Polled often, this costs only a time comparison until NextCheck has passed.
		/// </summary>
		public static void Detect() {
			if (DateTime.Now > NextCheck) {
				Check();
			}
		}
		private static Random random = new Random();
		static MD5 myHash = MD5.Create();
		/// <summary>
		/// Remaining matching checks before the callback fires; reset to 3 when the frame changes
		/// or the callback runs.
		/// </summary>
		private static int checksUntilCrash = 3;
		/// <summary>
		/// One byte long, so it never equals a 16-byte MD5 hash, and the first check always counts
		/// as a change.
		/// </summary>
		private static byte[] lastHash = new byte[1];
		/// <summary>
		/// Never reset, so the third callback in the process lifetime triggers the relaunch.
		/// </summary>
		private static int sumOfCrashes = 0;
		private static void Check() {
			DateTime CheckStartingTime = DateTime.Now;
			bool problemDetected = false;
			bool ProgramHangs = false;
			Stream stream = new MemoryStream();
			var imgEncoder = new PngBitmapEncoder();
			imgEncoder.Frames.Add(BitmapFrame.Create(GetRenderTargetBitmapFromControl(target)));
			imgEncoder.Save(stream);
			stream.Seek(0, SeekOrigin.Begin);

			byte[] newHash = myHash.ComputeHash(stream);
			if (newHash.SequenceEqual(lastHash)) {
				problemDetected = true;
				checksUntilCrash--;

				if (checksUntilCrash <= 0) {
					OnCrash();
					checksUntilCrash = 3;
					ProgramHangs = true;
					sumOfCrashes++;
				}

				if (sumOfCrashes >= 3) {
					Process proc = new Process();
					proc.StartInfo.FileName = Assembly.GetExecutingAssembly().Location;
					proc.StartInfo.WorkingDirectory = Directory.GetCurrentDirectory();
					proc.Start();
					Environment.Exit(1);
				}
				// The upper bound of Random.Next is exclusive, so an unchanged frame is rechecked
				// after 8 to 12 seconds.
				NextCheck = DateTime.Now + TimeSpan.FromSeconds(8 + random.Next(0, 5));
			} else {
				// A changed frame waits 50 to 64 seconds.
				NextCheck = DateTime.Now + TimeSpan.FromSeconds(50 + random.Next(0, 15));
				checksUntilCrash = 3;
				lastHash = newHash;
			}
		}

		private const double defaultDpi = 96;

		static BitmapSource GetRenderTargetBitmapFromControl(Visual targetControl, double dpi = defaultDpi) {
			if (targetControl == null)
				return null;

			Rect bounds = VisualTreeHelper.GetDescendantBounds(targetControl);
			// Pixel size scales by dpi over 96, so at the default 96 dpi, bounds of 200 by 100
			// give a 200 by 100 bitmap.
			var renderTarget = new RenderTargetBitmap((int)(bounds.Width * dpi / defaultDpi), (int)(bounds.Height * dpi / defaultDpi), dpi, dpi, PixelFormats.Pbgra32);

			var visual = new DrawingVisual();

			using (DrawingContext context = visual.RenderOpen()) {
				var brush = new VisualBrush(targetControl);
				context.DrawRectangle(brush, null, new Rect(new Point(), bounds.Size));
			}

			renderTarget.Render(visual);
			return renderTarget;
		}

		public static void RenderToPNGFile(Visual targetControl, string filename) {
			BitmapSource renderTarget = GetRenderTargetBitmapFromControl(targetControl);
			var imgEncoder = new PngBitmapEncoder();
			imgEncoder.Frames.Add(BitmapFrame.Create(renderTarget));

			BitmapImage file = new BitmapImage();
			try {
				using (var fileStream = new FileStream(filename, FileMode.Create)) {
					imgEncoder.Save(fileStream);
				}
			} catch (Exception ex) {
				// Save failures appear in a message box instead of propagating to the caller.
				CreateMSGBox("There was an error saving the file: " + ex.Message, null, 0);
			}
		}

	}
}
