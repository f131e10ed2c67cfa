/*
 * Hosts a WebView2 browser inside the given window handle, sized to one screen, and navigates it
 * to a local path.
 */
using System;
using Microsoft.Web.WebView2.Core;

namespace Rendering_Window
{
    public class Html_Manager
    {
        // Referenced for the window's life, or the page would go with the collected controller
        static CoreWebView2Controller controller;

        public Html_Manager(string path, IntPtr handle, ScreenInfo info)
        {
            // show is async void, so the constructor returns before the page exists, and
            // exceptions from the setup never reach the caller.
            show(path, handle, info);
        }

        async void show(string path, IntPtr handle, ScreenInfo info)
        {
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync();
            controller = await environment.CreateCoreWebView2ControllerAsync(handle);
            controller.Bounds = new System.Drawing.Rectangle(0, 0, info.width, info.height);
            controller.CoreWebView2.Navigate(new Uri(path).AbsoluteUri);
        }
    }
}
