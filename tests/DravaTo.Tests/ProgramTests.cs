/*
 * Runs the built program end to end on a live X display: trayer provides the tray, mono starts the
 * program, and the test waits until the HTTP service answers the ping. It then right-clicks the
 * tray panel with xdotool and picks menu entries by key. One entry must open a window titled
 * Signing Service, and another must end the process and stop the service.
 */
using System.Diagnostics;
using System.Net.Http;
using Xunit;

namespace DravaTo.Tests;

/// <summary>
/// The program as a user starts it: mono DravaTo.exe under the X display, its icon in a tray
/// (trayer), driven through the icon's menu with xdotool.
/// </summary>
[Collection("program")]
public class ProgramTests
{
    private static string Run(string file, string arguments)
    {
        // Standard output is read to the end before WaitForExit, so a full pipe cannot block the
        // child while the test waits on it.
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    private static async Task<bool> PingsAsync()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try
        {
            var response = await http.PostAsync("http://127.0.0.1:9790/ping", new StringContent("{}"));
            // Only the exact message from the service counts as installed; a refused connection
            // counts as not answering.
            return (string)System.Text.Json.Nodes.JsonNode.Parse(await response.Content.ReadAsStringAsync())["message"] == "DravaTo đã được cài đặt";
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static void ChooseFromTrayMenu(string keys)
    {
        // xdotool --shell prints KEY=value lines, which become a map holding X, Y, WIDTH and
        // HEIGHT; timeout caps the --sync wait for the panel window at 10 seconds.
        var geometry = Run("timeout", "10 xdotool search --sync --name ^panel$ getwindowgeometry --shell")
            .Split('\n').Select(l => l.Split('=')).ToDictionary(p => p[0], p => int.Parse(p[1]));
        // Button 3 right-clicks the panel's centre, so X=1000 and WIDTH=64 give x=1032; the 700 ms
        // pause lets the menu open before the keys go to it.
        Run("xdotool", $"mousemove {geometry["X"] + geometry["WIDTH"] / 2} {geometry["Y"] + geometry["HEIGHT"] / 2} click 3");
        Thread.Sleep(700);
        Run("xdotool", "key " + keys);
    }

    [Fact]
    public async Task StartsWithTrayIcon_OpensTheLog_ExitStopsTheService()
    {
        using var tray = Process.Start("trayer", "--edge bottom --align right --widthtype request --height 32");
        using var program = Process.Start(new ProcessStartInfo("mono", "DravaTo.exe")
        {
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            UseShellExecute = false
        });
        try
        {
            // Polls at most 60 times with 500 ms between tries, so roughly 30 seconds plus ping
            // timeouts, for the service to come up.
            for (int i = 0; i < 60 && !await PingsAsync(); i++)
                Thread.Sleep(500);
            Assert.True(await PingsAsync());
            Thread.Sleep(1000);

            ChooseFromTrayMenu("Down Return");
            Assert.NotEmpty(Run("timeout", "10 xdotool search --sync --name \"Signing Service\""));

            ChooseFromTrayMenu("Up Return");
            Assert.True(program.WaitForExit(15000));
            Assert.False(await PingsAsync());
        }
        finally
        {
            if (!program.HasExited) program.Kill();
            tray.Kill();
        }
    }
}
