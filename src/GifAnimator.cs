/*
 * Decodes a GIF up front into fully composed frames and their delays, then loops over them on a
 * background thread by setting an Image's Source through its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rendering_Window
{
    public class GifAnimator
    {
        Image image;
        List<BitmapSource> frames = new List<BitmapSource>();
        List<int> delays = new List<int>();

        // Composes every frame onto the full-size canvas, so that partial frames of optimised GIFs show right
        public GifAnimator(string path, Image image)
        {
            this.image = image;
            GifBitmapDecoder decoder = new GifBitmapDecoder(new Uri(path), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            // When the metadata lacks the logical screen size, the first frame's pixel size is
            // used for the canvas.
            int width = query(decoder.Metadata, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
            int height = query(decoder.Metadata, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);
            BitmapSource previous = null;
            foreach (BitmapFrame frame in decoder.Frames)
            {
                BitmapMetadata metadata = (BitmapMetadata)frame.Metadata;
                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    if (previous != null)
                    {
                        context.DrawImage(previous, new Rect(0, 0, width, height));
                    }
                    context.DrawImage(frame, new Rect(query(metadata, "/imgdesc/Left", 0), query(metadata, "/imgdesc/Top", 0), frame.PixelWidth, frame.PixelHeight));
                }
                // At 96 DPI one device-independent unit is one pixel, so the rectangles above map
                // to pixels; Freeze lets the animation thread hand the bitmap to the UI thread.
                RenderTargetBitmap composed = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
                composed.Render(visual);
                composed.Freeze();
                frames.Add(composed);

                // The delay is in hundredths of a second
                int delay = query(metadata, "/grctlext/Delay", 0);
                // A delay of 5 becomes 50 ms; a missing or zero delay becomes 100 ms.
                delays.Add(delay > 0 ? delay * 10 : 100);
                // Disposal method 2 starts the next frame on an empty canvas; any other value
                // keeps this composed frame underneath it.
                previous = query(metadata, "/grctlext/Disposal", 0) == 2 ? null : composed;
            }
        }

        static int query(BitmapMetadata metadata, string name, int fallback)
        {
            object value = metadata?.GetQuery(name);
            return value == null ? fallback : Convert.ToInt32(value);
        }

        public void startAnimationThread()
        {
            Thread thread = new Thread(() =>
            {
                // The index wraps with modulo, so the frames loop forever; Invoke waits until the
                // UI thread has set the source before the sleep starts.
                for (int i = 0; ; i = (i + 1) % frames.Count)
                {
                    BitmapSource frame = frames[i];
                    image.Dispatcher.Invoke(() => image.Source = frame);
                    Thread.Sleep(delays[i]);
                }
            });
            // A background thread does not keep the process alive once the windows close.
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
