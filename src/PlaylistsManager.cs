using System;
using System.Collections.Generic;
using System.IO;

namespace Rendering_Window
{
    public static class PlaylistsManager
    {
        static Random random = new Random();

        // Returns one of the playlist's projects, in the display JSON's "Project" form
        public static string selectFromPlaylist(string folder)
        {
            // No "Projects" key throws KeyNotFoundException; an empty list throws, since Next(0)
            // gives 0.
            List<dynamic> projects = JSON.getData(File.ReadAllText(Path.Combine(folder, "config.json")))["Projects"];
            return projects[random.Next(projects.Count)];
        }
    }
}
