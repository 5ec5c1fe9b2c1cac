using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameModeRounds.Tests;

// Plays typed commands in a fresh stand-in game process (the plug-in keeps static state and
// Harmony patches per process) and returns what the players would see.
internal static class HostRun
{
    internal static string Play(string commands)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(commands.Replace("\r", ""));
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120_000), "the stand-in game did not stop");
        Assert.Equal(0, process.ExitCode);
        return output + error.Result;
    }

    // The text after the command's echo line ("> command") up to the next echo.
    internal static string After(string output, string command, int occurrence = 1)
    {
        var index = -1;
        for (var i = 0; i < occurrence; i++)
            index = output.IndexOf("> " + command + "\n", index + 1, StringComparison.Ordinal);
        Assert.True(index >= 0, $"no '{command}' in the output");
        var start = index + command.Length + 3;
        var end = output.IndexOf("\n> ", start, StringComparison.Ordinal);
        return end < 0 ? output[start..] : output[start..(end + 1)];
    }
}
