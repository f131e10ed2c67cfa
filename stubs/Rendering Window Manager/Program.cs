// Stands in for the product's Rendering Window Manager: the window runs only while a process
// of this name does, and pauses its video while the shared "Status" byte is false.
using System;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace Rendering_Window_Manager
{
    class Program
    {
        // Arguments: the path of Rendering Window.exe and a display's folder
        static void Main(string[] args)
        {
            using (MemoryMappedFile status = MemoryMappedFile.CreateNew("Status", 1))
            using (MemoryMappedViewAccessor accessor = status.CreateViewAccessor())
            {
                accessor.Write(0, true);
                Process window = Process.Start(new ProcessStartInfo(args[0])
                {
                    WorkingDirectory = args[1],
                    UseShellExecute = false
                });
                window.EnableRaisingEvents = true;
                window.Exited += (sender, e) => Environment.Exit(0);
                Console.WriteLine("Enter flips the Status (rendering allowed)");
                while (Console.ReadLine() != null)
                {
                    bool allowed = !accessor.ReadBoolean(0);
                    accessor.Write(0, allowed);
                    Console.WriteLine("Status: " + allowed);
                }
                window.WaitForExit();
            }
        }
    }
}
