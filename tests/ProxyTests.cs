using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each case runs the host stand-in under Mono in a folder of its own, since a class builds and
// loads its proxy DLL once per process.
public class ProxyTests : IDisposable
{
    static readonly string HostFolder = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/host/bin/Debug/net48");
    readonly string folder = Directory.CreateTempSubdirectory("subassembly").FullName;

    public ProxyTests()
    {
        foreach (string file in new[] { "Host.exe", "Subassembly.dll", "ProxyDllTemplate.tpl" })
            File.Copy(Path.Combine(HostFolder, file), Path.Combine(folder, file));
    }

    public void Dispose() => Directory.Delete(folder, true);

    string Template => Path.Combine(folder, "ProxyDllTemplate.tpl");

    (int exitCode, string output, string errors) Run(params string[] names)
    {
        var start = new ProcessStartInfo("mono", "Host.exe " + string.Join(" ", names))
        {
            WorkingDirectory = folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(start);
        // Standard error is read asynchronously while standard output is read to the end, so a
        // full error pipe cannot stall the child while the test waits on output.
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, errors.Result);
    }

    [Theory]
    [InlineData("LinkWidthSlope", "760f4babd39547b9ad2e11399dc7c06f")]
    [InlineData("Link2MarkPoint", "a54656660e51426bafc71548526e4452")]
    [InlineData("GeneralCurb", "0aa11b7b0508453ca4db53b2dda5c67b")]
    [InlineData("SidewalkWithBlvdFromROW_Metric", "886f8f6ba22847ed868045366d97ddf2")]
    [InlineData("MultILayerLane2MarkPoint", "c56ba7f5294c548fb0cbac4225fba913")]
    [InlineData("PRIDERIOCurb", "3078a1edf43e482b8451455dfa407a1a")]
    [InlineData("SidewalkWithBlvdFromROW", "79aef52f1f5c468aad8ceed4f17b2486")]
    [InlineData("SidewalkWithBoulevard", "37a83b15325741ed8b4ffb9cc80e2bbe")]
    [InlineData("LinkSlope2Surface_Metric", "8f83dd93ae9d4f53b1b909078df8c866")]
    public void EachSubassemblyBuildsItsProxyAndForwardsTheFourCalls(string name, string definition)
    {
        var (exitCode, output, errors) = Run(name);

        Assert.True(exitCode == 0, errors);
        string[] calls = { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" };
        Assert.Equal(
            Array.ConvertAll(calls, call => $"{name}.{call} from {definition}.xaml, version 11.0.659.0"),
            output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.True(File.Exists(Path.Combine(folder, definition + "_Proxy.dll")));
    }

    [Fact]
    public void ProxyDllIsReusedUntilTheTemplateIsWrittenLater()
    {
        string dll = Path.Combine(folder, "0aa11b7b0508453ca4db53b2dda5c67b_Proxy.dll");
        Run("GeneralCurb");
        DateTime built = File.GetLastWriteTime(dll);

        // An unchanged write time after a second run shows the DLL was loaded, not rebuilt.
        Assert.Equal(0, Run("GeneralCurb").exitCode);
        Assert.Equal(built, File.GetLastWriteTime(dll));

        // Marks the template's text so a rebuilt DLL shows in the output, and dates the template a
        // minute after the DLL so it counts as newer.
        File.WriteAllText(Template, File.ReadAllText(Template).Replace(" from ", " rebuilt from "));
        File.SetLastWriteTime(Template, built.AddMinutes(1));
        var (exitCode, output, _) = Run("GeneralCurb");
        Assert.Equal(0, exitCode);
        Assert.Contains("GeneralCurb.Draw rebuilt from 0aa11b7b0508453ca4db53b2dda5c67b.xaml", output);
    }

    [Theory]
    [InlineData("not C#", "Failed to compile assembly from source!")]
    [InlineData(null, "ProxyDllTemplate.tpl")]
    public void WithoutAUsableTemplateTheClassFailsAndLeavesNoDll(string template, string message)
    {
        // Null stands for a deleted template; the error must then name the template file.
        if (template == null)
            File.Delete(Template);
        else
            File.WriteAllText(Template, template);

        var (exitCode, _, errors) = Run("GeneralCurb");

        Assert.NotEqual(0, exitCode);
        Assert.Contains(message, errors);
        Assert.False(File.Exists(Path.Combine(folder, "0aa11b7b0508453ca4db53b2dda5c67b_Proxy.dll")));
    }

    [Fact]
    public void EachSubassemblyLoadsItsBuiltDllWhenTheTemplateIsGone()
    {
        string[] names = { "LinkWidthSlope", "Link2MarkPoint", "GeneralCurb", "SidewalkWithBlvdFromROW_Metric",
            "MultILayerLane2MarkPoint", "PRIDERIOCurb", "SidewalkWithBlvdFromROW", "SidewalkWithBoulevard", "LinkSlope2Surface_Metric" };
        // The first run builds all nine DLLs, so the second run can only succeed by loading them
        // without the template.
        Run(names);
        File.Delete(Template);

        var (exitCode, output, errors) = Run(names);

        Assert.True(exitCode == 0, errors);
        foreach (string name in names)
            Assert.Contains(name + ".Draw from ", output);
    }
}
