using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DarkMagic.Tests;

public class HostTests
{
    // The start command without the soft dependencies: the plugin loads, both of their patches are
    // skipped quietly and the ability is there.
    [Fact]
    public void HostStartsWithoutSoftDependencies()
    {
        string host = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "host.txt")).Trim();
        var start = new ProcessStartInfo("dotnet", $"\"{host}\"")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        using Process p = Process.Start(start);
        p.StandardInput.Write("list\ntext \"Dark Magic\" Turkish\n");
        p.StandardInput.Close();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();

        Assert.Contains("Dark Magic 1.0.0 yuklendi.", output);
        Assert.DoesNotContain("Patch uygulanamadi", output);
        Assert.DoesNotContain("Self Stab", output);
        Assert.Contains("Dark Magic (64x64)", output);
        Assert.Contains("kara büyü", output);
    }
}
