/*
 * Runs the host and its plugins end to end and checks the log lines they print and the config file
 * they leave. RunHost starts Host.dll under dotnet in a fresh temporary folder, which becomes the
 * working directory and so the root of BepInEx/config, and returns the output. Artifact finds each
 * built DLL in a sibling project's output folder. With no DLLs named, the host loads the fix, then
 * Plantations, then Producers; the tests that name DLLs choose the order or swap in a variant
 * target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

// The tests start the stand-in host in its own process and folder, as a user would: the plugins keep
// static state, so one start per process, and only the teardown test starts them in the test's own.
public sealed class HostTests
{
    /// <summary>
    /// The last folder name of the test's own output path, reused to find the matching folder under
    /// each sibling project.
    /// </summary>
    private static readonly string Pivot = new DirectoryInfo(AppContext.BaseDirectory).Name;

    [Fact]
    public void PlantationsFixPatchesSilvestresToTheBuiltInCategory()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string output = RunHost(folder);

        // With the default order the fix wakes before Plantations is loaded, so the waiting line
        // must come first and the patch line after it.
        int waiting = output.IndexOf("[CaldebexFix/PlantationsFix] Target assembly is not loaded yet; waiting for Plantations.", StringComparison.Ordinal);
        int patched = output.IndexOf("[CaldebexFix/PlantationsFix] SAFEGUARD OK: patched methods=1; replacements=1/1.", StringComparison.Ordinal);
        Assert.True(waiting >= 0 && patched > waiting, output);
        Assert.Contains("[Info   :Plantations] Piece category: Misc" + Environment.NewLine, output);

        // A first start writes the one shared file, with both switches on.
        string config = Path.Combine(folder, "BepInEx", "config", "CaldebexFix.cfg");
        // Exactly one file in the folder, so neither fix writes a config file of its own.
        Assert.Equal(new[] { config }, Directory.GetFiles(Path.GetDirectoryName(config)));
        string saved = File.ReadAllText(config);
        Assert.Contains("[Plantations]", saved);
        Assert.Contains("[Producers]", saved);
        Assert.DoesNotContain("Enabled = false", saved);
    }

    [Fact]
    public void ProducersFixKeepsCraftingOutOfTheCustomCategories()
    {
        string output = RunHost(Directory.CreateTempSubdirectory().FullName);

        Assert.Contains("[AlriLix/ProducersFix] SAFEGUARD OK" + Environment.NewLine, output);
        Assert.Contains("[Info   :Producers] Custom categories: Producers" + Environment.NewLine, output);
    }

    [Theory]
    [InlineData("Plantations", "[CaldebexFix/PlantationsFix] DISABLED BY CONFIG.", "Piece category: Silvestres", "[AlriLix/ProducersFix] SAFEGUARD OK", "Custom categories: Producers")]
    [InlineData("Producers", "[AlriLix/ProducersFix] DISABLED BY CONFIG.", "Custom categories: Crafting, Producers", "[CaldebexFix/PlantationsFix] SAFEGUARD OK", "Piece category: Misc")]
    public void EachSwitchIsReadFromTheOneSharedFile(string disabledSection, params string[] expectedLines)
    {
        // Unlike BepInEx's class, this gives the plugin no Config file of its own; only the
        // Logger, named from the attribute, is set up.
        string folder = Directory.CreateTempSubdirectory().FullName;
        string config = Path.Combine(folder, "BepInEx", "config", "CaldebexFix.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        // Only the disabled section's switch is given; the other section is missing and must take
        // its default of on.
        File.WriteAllText(config, "[" + disabledSection + "]\nEnabled = false\n");

        string output = RunHost(folder);

        foreach (string line in expectedLines)
        {
            Assert.Contains(line, output);
        }

        // The user's value stays in its section, and no other config file is written.
        string saved = File.ReadAllText(config);
        int section = saved.IndexOf("[" + disabledSection + "]", StringComparison.Ordinal);
        // The first "Enabled = " after the section header must be the false one. For example, a
        // Save that wrote the default true first would place "Enabled = true" earlier, and the two
        // indexes would differ.
        Assert.True(section >= 0 && saved.IndexOf("Enabled = ", section, StringComparison.Ordinal) == saved.IndexOf("Enabled = false", section, StringComparison.Ordinal), saved);
        Assert.Equal(new[] { config }, Directory.GetFiles(Path.GetDirectoryName(config)));
    }

    [Fact]
    public void PlantationsFixPatchesAtOnceWhenPlantationsIsAlreadyLoaded()
    {
        // Plantations is listed first, so it is already loaded when the fix wakes and the fix
        // patches without waiting.
        string output = RunHost(Directory.CreateTempSubdirectory().FullName, Artifact("Host", "Plantations.dll"), Artifact("Host", "CaldebexFix.dll"));

        Assert.Contains("[CaldebexFix/PlantationsFix] SAFEGUARD OK: patched methods=1; replacements=1/1.", output);
        Assert.DoesNotContain("waiting for Plantations", output);
    }

    // Each variant of a target stands in for the stand-in, under the same assembly name.
    [Theory]
    [InlineData("PlantationsNoCall", "Plantations.dll", "[CaldebexFix/PlantationsFix] No vulnerable 'Silvestres' Set(string) pattern found. Nothing was patched.")]
    [InlineData("PlantationsNoSafeSet", "Plantations.dll", "FAIL-CLOSED: no methods were patched.", "Piece category: Silvestres")]
    [InlineData("ProducersTwice", "Producers.dll", "[AlriLix/ProducersFix] SAFEGUARD SKIPPED", "Custom categories: Crafting")]
    public void FixesStandDownOnAShapeTheyDoNotKnow(string variant, string dll, params string[] expectedLines)
    {
        // The fix is loaded first, then the variant from its own project's output folder, so the
        // fix meets only the variant's shape.
        string output = RunHost(Directory.CreateTempSubdirectory().FullName, Artifact("Host", "CaldebexFix.dll"), Artifact(variant, dll));

        foreach (string line in expectedLines)
        {
            Assert.Contains(line, output);
        }
    }

    // The host never runs a target after the fixes' OnDestroy, so this one test drives it in-process.
    [Fact]
    public void OnDestroyLeavesThePatchedMethodsUnpatched()
    {
        // Main is skipped here, so the config path it would set is set directly.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        string[] targets = { Artifact("Host", "Plantations.dll"), Artifact("Host", "Producers.dll") };
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // Stop runs OnDestroy on the fixes and targets alike. The second Start loads the same
            // paths, and LoadFrom returns the assemblies already loaded, so static state carries
            // over: CustomCategories still holds "Producers" from the patched run, and the
            // unpatched run adds "Crafting" after it.
            Host.Stop(Host.Start(new[] { Artifact("Host", "CaldebexFix.dll") }.Concat(targets)));
            // The targets start again after both fixes are destroyed.
            Host.Start(targets);
        }
        finally
        {
            // Restored in finally, so a throw does not leave later output going into the
            // StringWriter.
            Console.SetOut(console);
        }

        string text = output.ToString();
        Assert.Contains("Piece category: Misc", text);
        // Misc comes from the patched first run, Silvestres from the run after both fixes are
        // destroyed.
        Assert.Contains("Piece category: Silvestres", text);
        Assert.Contains("Custom categories: Producers, Crafting", text);
    }

    private static string Artifact(string project, string file)
    {
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", project, Pivot, file));
    }

    private static string RunHost(string folder, params string[] dlls)
    {
        // The working directory sets where the host puts the config, since Main builds that path
        // from the current directory.
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true };
        start.ArgumentList.Add(Artifact("Host", "Host.dll"));
        foreach (string dll in dlls)
        {
            start.ArgumentList.Add(dll);
        }

        using (Process process = Process.Start(start))
        {
            // The output is read to the end before waiting, so a child that fills the pipe cannot
            // block on a reader that is not reading.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit fails the test with the captured output as its message.
            Assert.True(process.ExitCode == 0, output);
            return output;
        }
    }
}
