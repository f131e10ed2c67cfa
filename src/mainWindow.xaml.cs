/*
 * Runs one wallpaper window per screen: it reads a local JSON settings file, picks a project
 * (optionally from a playlist) and shows its main file as an image, animated GIF, HTML page, or a
 * video played by an external ffplay process embedded in this window. The constructor loads
 * content before SetAsWallpaper runs on Loaded, so ffplay is already started when its window is
 * reparented. For video, a timer drives Interval, which reads a shared flag from the "Status"
 * memory-mapped file, checks CPU/GPU load, the foreground window and visibility, and pauses,
 * resumes or fades ffplay by posting key messages to it. The process exits when the manager
 * process is gone or ffplay exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Timers;
using System.Linq.Expressions;
using System.Globalization;

namespace Rendering_Window
{
    /// <summary>
    /// Interaktionslogik für MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Static so other code can reach the target screen; set by loadData from the "Screen"
        /// index before selectContent and SetAsWallpaper use its width and height.
        /// </summary>
        public static ScreenInfo info;
        public int index;
        public static string rootFolder;
        /// <summary>
        /// Timer period in milliseconds while the video plays; selectContent lowers it to 1000 for
        /// audio mode 2 and 200 for audio mode 1, and 2000 stays for mode 0.
        /// </summary>
        public int interval = 2000;
        public bool useDesktopAudioMode = false;
        Timer timer;
        public bool isVideo=false;
        bool isMirrored = false;
        GifAnimator gif;
        bool isHtml = false;
        IntPtr handle;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern bool PostMessage(IntPtr hWnd, uint Msg, uint wParam, int lParam);
        PerformanceCounter cpuCounter;
        PerformanceCounter ramCounter;
        MemoryMappedFile mmf;
        MemoryMappedViewAccessor accessor;
        string path;
        string ffplayArgs;
        Process ffplay;
        double videoVolume = 0;

        /// <summary>
        /// Last three load samples, newest first, each the larger of CPU and GPU usage; slots start
        /// at zero, so early averages read low.
        /// </summary>
        private float[] usageHistory = new float[3];
        /// <summary>
        /// Time left until the next load sample, counted down by the timer period on each tick.
        /// </summary>
        TimeSpan waitForHistoryUpdate = new TimeSpan();
        private bool isVisible = true;
        private bool forcedStop = false;
        double fadeTime = 1;
        const uint WM_KEYDOWN = 0x0100;
        const uint WM_KEYUP = 0x0101;
        private Timer fadeTimer;
        /// <summary>
        /// Fade direction, -1 to lower and 1 to raise the volume; Fade steps volume by twice this
        /// value.
        /// </summary>
        private int fadeDir = -1;
        /// <summary>
        /// Volume in percent as tracked here, not read back from ffplay; it stays 0 unless audio
        /// mode 1 sets it to 100, so CheckVisibility's volume test only holds back pausing in that
        /// mode.
        /// </summary>
        private int volume = 0;

        bool isPlaying = false;
        public MainWindow()
        {
            // Without the manager process running, this window closes and the process ends before
            // any content is loaded.
            if (Process.GetProcessesByName("Rendering Window Manager").Length == 0)
            {
                Close();
                Environment.Exit(0);
            }
            InitializeComponent();
            AppDomain MyDomain = AppDomain.CurrentDomain;
            MyDomain.UnhandledException += UnhandledExceptionHandler;
            WinApi.initializeWindow();
            WinApi.getDisplaysData();
            Window_Visibility_Check.WindowVisibilityChecker.init(false);
            // Must run before loadData, which builds every content path from rootFolder.
            getRootFolder();
            loadData();
            
            Loaded += SetAsWallpaper;
            // isVideo is only true here because loadData has already called selectContent; image,
            // GIF and HTML content get no timer, counters or shared memory.
            if (isVideo)
            {
                // Kills ffplay and waits for it when this process exits, so the player does not
                // outlive the wallpaper.
                MyDomain.ProcessExit += delegate (object sender, EventArgs e)
                {
                    if (ffplay != null)
                    {
                        ffplay.Kill();
                        ffplay.WaitForExit();
                    }
                };
                cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                ramCounter = new PerformanceCounter("Memory", "Available MBytes");
                // Opens the existing "Status" mapping, which fails if no other process has created
                // it; offset 0 holds the run flag that Interval reads on every tick.
                mmf = MemoryMappedFile.OpenExisting("Status");
                accessor = mmf.CreateViewAccessor();
                accessor.Write(0x00, true);
                timer = new Timer();
                timer.Interval = interval;
                // The timer is only started at the end of SetAsWallpaper, after ffplay's window is
                // embedded, so Interval never runs before that.
                timer.Elapsed += TimerExceptionHandler;
            }
               
        }

        void getRootFolder()
        {
            string tmp = Directory.GetCurrentDirectory();
            // Drops the last two path segments of the working directory, e.g. C:\A\B\C becomes
            // C:\A, which is accepted only if it has a Projects folder.
            for (int i = 0; i < 2; i++)
            {
                tmp = tmp.Remove(tmp.LastIndexOf("\\"), tmp.Length - tmp.LastIndexOf("\\"));
            }
            if (Directory.Exists(tmp + "\\Projects"))
            {
                rootFolder = tmp;
            }
            else
            {
                // Otherwise a fixed folder is used if it exists and the user is told about the
                // fallback; if neither exists, rootFolder stays unset.
                if (Directory.Exists(@"C:\Users\Taltelio\Desktop\Wallpaper Animator"))
                {
                    rootFolder = @"C:\Users\Taltelio\Desktop\Wallpaper Animator";
                    WinApi.CreateMSGBox("Failed to find Rootfolder\n Fallback to " + rootFolder);
                }
                else
                {
                    WinApi.CreateMSGBox("Failed to find Rootfolder");
                }
            }


        }

        public void SetAsWallpaper(object sender, RoutedEventArgs e)//Loaded
        {
            // The window handle only exists once the window is loaded, which is why this work runs
            // on Loaded and not in the constructor.
            handle = new WindowInteropHelper(this).Handle;

            if (isHtml == true)
            {
                WindowStyle = WindowStyle.None;
                new Html_Manager(path, handle, info);
            }
            if (gif != null)
            {
                gif.startAnimationThread();
            }

            if (isVideo == true)
            {
                // Polls every 10 ms until ffplay has created its main window; this blocks the UI
                // thread and has no timeout.
                while (ffplay.MainWindowHandle == IntPtr.Zero)
                {
                    System.Threading.Thread.Sleep(10);
                }
                // Makes the ffplay window a child of this one and stretches it to the full screen
                // size at the top-left corner.
                WinApi.SetParent(ffplay.MainWindowHandle, handle);
                WinApi.MoveWindow(ffplay.MainWindowHandle, 0, 0, info.width, info.height, true);
            }

            WinApi.SetWindowAsWallpaper(handle, info);

            if (isVideo == true)
            {
                GPUWatcher.init();
                timer.Start();
            }
        }

        public void selectContent(string path, Dictionary<string, dynamic> dict)
        {
            Console.WriteLine(path);

            this.path = path;
            // Takes the file name without folder or extension: for C:\p\clip.mp4 the start is
            // after the last backslash and the length is the dot index minus that start, giving
            // "clip".
            Title += " - " + path.Substring(path.LastIndexOf("\\") + 1, path.Length - (path.LastIndexOf("\\") + 1) - (path.Length - path.LastIndexOf(".")));

            if (path.EndsWith(".mp4") || path.EndsWith(".mov"))
            {
                try
                {
                    string ffplayPath = JSON.getData(File.ReadAllText(rootFolder + "/Display Data/General.json"))["PathToFFPLAY"];
                    ffplay = new Process()
                    {
                        StartInfo = new ProcessStartInfo()
                        {
                            FileName = ffplayPath,
                            CreateNoWindow = true,
                            UseShellExecute = false
                        }
                    };
                    ffplay.EnableRaisingEvents = true;
                    // When ffplay ends for any reason, this process exits with code 1.
                    ffplay.Exited += (object o, EventArgs e) => Environment.Exit(1);
                    isPlaying = true;
                    // Loops the video forever, hides the border and sizes it to the screen; the
                    // left offset comes from the display bounds plus WinApi.width.
                    ffplayArgs = $"-i \"{path}\" -loop 0 -window_title \"FFPLAY {System.IO.Path.GetFileName(path)}\" -noborder -left {DisplayInfo.bounds[0] + WinApi.width} -x {info.width} -y {info.height}";
                    TaskSwitcher.init();

                    if (isMirrored == true)
                    {
                        ffplayArgs += " -vf hflip";
                    }
                    // Audio mode 2 plays at a fixed volume; mode 1 fades audio with desktop focus;
                    // mode 0 plays silently.
                    if (dict["Audio Mode"] == 2)
                    {
                        interval = 1000;
                        videoVolume = dict["Volume"];
                    }
                    if (dict["Audio Mode"] == 1)
                    {
                        useDesktopAudioMode = true;
                        interval = 200;
                        videoVolume = dict["Volume"];
                        fadeTime = dict["FadeTime"];
                        volume = 100;
                        fadeTimer = new Timer();
                        fadeTimer.Elapsed += Fade;
                        // Fade moves volume by 2 per tick, so 50 ticks cover the range; with
                        // FadeTime 1 the tick is 20 ms and a full fade lasts one second.
                        fadeTimer.Interval = fadeTime * 1000 / 50;
                    }
                    if (dict["Audio Mode"] > 0)
                    {
                        // Invariant culture keeps a dot as decimal separator regardless of locale,
                        // e.g. 0.5 becomes volume=0.500.
                        ffplayArgs += " -af \"volume=" + videoVolume.ToString("0.000", CultureInfo.InvariantCulture) + "\"";
                    }
                    else
                    {
                        ffplayArgs += " -an";
                    }
                    Console.WriteLine(ffplayArgs);
                    ffplay.StartInfo.Arguments = ffplayArgs;
                    ffplay.Start();
                }
                catch (KeyNotFoundException e)
                {
                    // A missing setting is logged and, after a five second pause, loading goes on
                    // with isVideo set even though ffplay may not have been started.
                    Console.WriteLine(e.Message + " (Extra Info) " + e.Data.Keys);
                    System.Threading.Thread.Sleep(5000);
                }
                catch (Exception e)
                {
                    Close();
                    WinApi.CreateMSGBox("For some reason "+path+"\ncouldn't be loaded properly.\n Probably it is in a weird (lesser known)\nformat");
                    // Any other failure closes the window, shows a message and rethrows with only
                    // the original message.
                    throw new Exception(e.Message);
                }
                isVideo = true;
            }
            else if (path.EndsWith(".html"))
            {
                isHtml = true;
            }
            else if (path.EndsWith(".gif"))
            {
                gif = new GifAnimator(path, MainImage);
            }
            else
            {
                MainImage.Source = new BitmapImage(new Uri(path));
                if (isMirrored)
                {
                    // Scale -1 on X with origin at half the width mirrors the image about its
                    // vertical center; videos get the hflip filter instead.
                    MainImage.RenderTransform = new ScaleTransform(-1, 1);
                    MainImage.RenderTransformOrigin = new Point(0.5, 0.0);
                }

                MainImage.IsEnabled = true;
            }
        }

        void loadData()
        {
            // Reads the first file in the working directory whose name ends in json; if there is
            // none, indexing throws.
            Dictionary<string, dynamic> dict = JSON.getData(System.IO.File.ReadAllText(Directory.GetFiles(Directory.GetCurrentDirectory(), "*json")[0]));
            if (!dict["Enabled"])
            {
                // A disabled screen closes the window and loads nothing, so isVideo stays false
                // and no timer is created.
                Close();
                return;
            }
            info = DisplayInfo.Screens[dict["Screen"]];
            index = dict["Screen"];
            try
            {
                // Mirrored and IsPlaylist are optional keys; a missing key throws and the empty
                // catch keeps the default.
                isMirrored = dict["Mirrored"];
            }
            catch
            {

            }

            
            string path = rootFolder + dict["Project"] + "\\config.json";

            try
            {
                if (dict["IsPlaylist"] == true)
                {
                    // For a playlist, the project folder is replaced by the entry PlaylistsManager
                    // picks from it.
                    path = rootFolder + PlaylistsManager.selectFromPlaylist(rootFolder + dict["Project"]) + "\\config.json";
                }
            }
            catch
            {

            }

            if (!File.Exists(path))
            {
                
                WinApi.CreateMSGBox("File " + path +" not found");
                Environment.Exit(-1);
            }

            // The project's config.json replaces the screen settings; its Main File is resolved
            // against rootFolder and the same dictionary supplies the audio options.
            dict = JSON.getData(System.IO.File.ReadAllText(path));
            selectContent(rootFolder + dict["Main File"], dict);
        }

        /// <summary>
        /// Runs on a timer thread via TimerExceptionHandler, once per timer period.
        /// </summary>
        void Interval()
        {
            if (Process.GetProcessesByName("Rendering Window Manager").Length == 0)
            {
                Environment.Exit(0);
            }

            // A false flag in the shared Status memory pauses the video and skips every other
            // check until it turns true again.
            if (accessor.ReadBoolean(0x00) == true)
            {
                StopOnTooMuchUsage();
                // While overloaded the video is paused and neither visibility nor audio checks
                // run, so it stays paused until the load average drops.
                if (forcedStop == true)
                {
                    if (isPlaying)
                    {
                        Pause();
                    }
                }
                else
                {
                    if (useDesktopAudioMode)//Fade on desktop focus
                    {
                        DesktopAudioMode();
                    }
                    CheckVisibility();
                }
            }
            else
            {
                if (isPlaying == true)
                {
                    Pause();
                }
                return;
            }
        }

        void CheckVisibility()
        {
            bool isInTaskbarArea = false;
            WinApi.POINT mousePos;
            WinApi.GetCursorPos(out mousePos);
            // Counts the cursor as a reason to play when it sits in a strip the height of the
            // taskbar at the bottom of the screen and within 5 pixels of the right edge.
            if (mousePos.Y >= DisplayInfo.bounds[1] + WinApi.height - Window_Visibility_Check.WindowVisibilityChecker.sizeOfTaskbar && mousePos.Y <= DisplayInfo.bounds[1] + WinApi.height && mousePos.X >= DisplayInfo.bounds[0] + WinApi.width - 5 && mousePos.X <= DisplayInfo.bounds[0] + WinApi.width)
            {
                isInTaskbarArea = true;
            }
            isVisible = TaskSwitcher.isInAeroPeek || isInTaskbarArea || Window_Visibility_Check.WindowVisibilityChecker.IsWindowVisibleOnScreen(ffplay.MainWindowHandle);

            // Resuming restores the normal period; pausing switches to 50 ms so the window is
            // checked often and playback comes back quickly.
            if (isVisible == true && isPlaying == false)
            {
                Play();
                timer.Interval = interval;
            }

            // A video still fading out is not paused until its tracked volume reaches 0.
            if (isVisible == false && isPlaying == true && volume == 0)
            {
                Pause();
                timer.Interval = 50;
            }
        }

        void StopOnTooMuchUsage()
        {
            // A new sample is taken once the whole-seconds part of the remaining wait reaches
            // zero; at a 1000 ms period that is every fifth tick.
            if (waitForHistoryUpdate.Seconds <= 0)
            {
                float cpuUsage = cpuCounter.NextValue();
                double gpuUsage = GPUWatcher.update();

                usageHistory[2] = usageHistory[1];
                usageHistory[1] = usageHistory[0];
                usageHistory[0] = Math.Max(cpuUsage, (float)gpuUsage);
                waitForHistoryUpdate = TimeSpan.FromSeconds(5);

                // The pause has hysteresis: it starts when the three-sample average exceeds 70 and
                // ends only when it falls below 65, e.g. samples 80, 75, 60 average 71.7 and stop
                // playback.
                float average = (usageHistory[0] + usageHistory[1] + usageHistory[2]) / usageHistory.Length;

                if (forcedStop == true && average < 65f)
                {
                    forcedStop = false;
                }
                else if (forcedStop == false && average > 70f)
                {
                    forcedStop = true;
                }
            }
            else
            {
                waitForHistoryUpdate -= TimeSpan.FromMilliseconds(timer.Interval);
            }
        }
        void DesktopAudioMode()
        {
            StringBuilder classNameBuffer = new StringBuilder(256);
            IntPtr foreground = WinApi.GetForegroundWindow();
            WinApi.GetClassName(foreground, classNameBuffer, 255);
            string classname = classNameBuffer.ToString();

            // The desktop, the taskbar, the overflow area and a core window count as desktop focus
            // and fade audio in; any other foreground window fades it out.
            if (foreground == WinApi.desktopHandle || (classname.Contains("Shell") && classname.Contains("TrayWnd")) || classname == "Windows.UI.Core.CoreWindow" || classname == "NotifyIconOverflowWindow")//Window is Desktop or classname fits task bar
            {
                if (volume < 100)
                {
                    fadeDir = 1;
                    // Playback is resumed first so the fade is audible even if the video was
                    // paused.
                    Play();
                    FadeAudio();
                }
            }
            else
            {
                if (volume > 0)
                {
                    fadeDir = -1;
                    Play();
                    FadeAudio();
                }
            }
        }

        void Play()
        {
            if (isPlaying) return;
            // isPlaying guards Play, so the key pair is sent only once per pause; Pause has no
            // such guard and its callers check isPlaying themselves.
            PostMessage(ffplay.MainWindowHandle, WM_KEYDOWN, 0x20, 3735553);
            PostMessage(ffplay.MainWindowHandle, WM_KEYUP, 0x20, unchecked((int)3224961025));
            isPlaying = true;
        }

        /// <summary>
        /// Posts three key-down/key-up pairs to the ffplay window and marks playback as stopped;
        /// the messages are posted, so ffplay handles them later.
        /// </summary>
        void Pause()
        {
            PostMessage(ffplay.MainWindowHandle, WM_KEYDOWN, 0x4D, 3276801);
            PostMessage(ffplay.MainWindowHandle, WM_KEYUP, 0x4D, unchecked((int)3224502273));
            PostMessage(ffplay.MainWindowHandle, WM_KEYDOWN, 0x53, 2031617);
            PostMessage(ffplay.MainWindowHandle, WM_KEYUP, 0x53, unchecked((int)3223257089));
            PostMessage(ffplay.MainWindowHandle, WM_KEYDOWN, 0x4D, 3276801);
            PostMessage(ffplay.MainWindowHandle, WM_KEYUP, 0x4D, unchecked((int)3224502273));
            isPlaying = false;
        }

        void FadeAudio()
        {
            //Start leaves a running fade alone, so checks faster than its tick don't keep resetting it
            fadeTimer.Start();
        }

        void Fade(object sender, ElapsedEventArgs e)
        {
            // Each tick posts one key pair to lower or raise ffplay's volume, matching one step of
            // the tracked volume.
            if (fadeDir == -1)
            {
                PostMessage(ffplay.MainWindowHandle, WM_KEYDOWN, 0x39, 655361);
                PostMessage(ffplay.MainWindowHandle, WM_KEYUP, 0x39, unchecked((int)3221880833));
            }
            else
            {
                PostMessage(ffplay.MainWindowHandle, WM_KEYDOWN, 0x30, 720897);
                PostMessage(ffplay.MainWindowHandle, WM_KEYUP, 0x30, unchecked((int)3221946369));
            }

            volume += fadeDir * 2;

            // The fade stops at either end; fadeDir can flip mid-fade and the running timer just
            // turns around.
            if (volume <= 0)
            {
                fadeTimer.Stop();
            }
            if (volume >= 100)
            {
                fadeTimer.Stop();
            }
        }

        void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            string message = (args.ExceptionObject as Exception).Message;
            StackTrace trace = new StackTrace(args.ExceptionObject as Exception, true);

            // File.Create overwrites the log each time, so only the latest unhandled exception is
            // kept, written as ASCII.
            FileStream myStream = File.Create("Unhandled Exception.txt");
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(message + "\n" + trace.ToString());
            myStream.Write(bytes, 0, bytes.Length);
            myStream.Close();
        }

        /// <summary>
        /// Wraps Interval so an exception on one tick is written to a file and the timer keeps
        /// running.
        /// </summary>
        void TimerExceptionHandler(object sender, EventArgs args)
        {
            try
            {
               Interval();
            }
            catch(Exception e)
            {
                FileStream myStream = File.Create("Unhandled Exception In Timer.txt");
                myStream.Write(System.Text.Encoding.ASCII.GetBytes(e.Message), 0, e.Message.Length);
                myStream.Close();
            }
        }
    }
}
