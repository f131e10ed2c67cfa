/*
 * Checks that JSON.getData keeps ints and doubles apart, converts nested values and rejects
 * malformed text, and that selectFromPlaylist picks from a config.json written to a fresh temp
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Rendering_Window;
using Xunit;

public class JsonAndPlaylistTests
{
    [Fact]
    public void getDataConvertsEachKindOfValue()
    {
        Dictionary<string, dynamic> dict = JSON.getData("{ \"Screen\": 1, \"Volume\": 0.5, \"Enabled\": true, \"Project\": \"\\\\Projects\\\\Picture\", \"List\": [2, \"a\"], \"Inner\": { \"None\": null } }");

        Assert.Equal(1, dict["Screen"]);
        // IsType fails on a double, which getData would return for a number outside Int32.
        Assert.IsType<int>(dict["Screen"]);
        Assert.Equal(0.5, dict["Volume"]);
        Assert.True(dict["Enabled"]);
        Assert.Equal("\\Projects\\Picture", dict["Project"]);
        // Assert.Equal compares the lists element by element, so both the order and the types of
        // the entries must match.
        Assert.Equal(new List<dynamic> { 2, "a" }, dict["List"]);
        Assert.Null(dict["Inner"]["None"]);
        // As mainWindow compares it
        Assert.True(dict["Screen"] == 1 && dict["Volume"] > 0);
    }

    [Fact]
    public void getDataThrowsOnMalformedText()
    {
        // ThrowsAny also accepts exception types derived from JsonException.
        Assert.ThrowsAny<JsonException>(() => JSON.getData("{ \"Enabled\": tru }"));
    }

    [Fact]
    public void selectFromPlaylistReturnsAListedProject()
    {
        string folder = writePlaylist("{ \"Projects\": [\"\\\\Projects\\\\Picture\", \"\\\\Projects\\\\Video\"] }");

        string project = PlaylistsManager.selectFromPlaylist(folder);

        // The pick is random, so the test only asserts that the result is one of the listed
        // projects.
        Assert.Contains(project, new[] { "\\Projects\\Picture", "\\Projects\\Video" });
    }

    [Fact]
    public void selectFromPlaylistFailsWithoutProjects()
    {
        string folder = writePlaylist("{ \"Main File\": \"\\\\Projects\\\\Picture\\\\picture.png\" }");

        // A config without "Projects" fails at the dictionary lookup.
        Assert.Throws<KeyNotFoundException>(() => PlaylistsManager.selectFromPlaylist(folder));
    }

    static string writePlaylist(string config)
    {
        // A new GUID folder for each call keeps the tests apart; the folders are not deleted.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "config.json"), config);
        return folder;
    }
}
