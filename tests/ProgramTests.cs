/*
 * Drives the RIF2HTML program end to end by invoking its entry point with command-line arguments,
 * capturing console output and the exit code. Each conversion writes into its own temporary
 * folder. The tests check the banner, usage text, the generated page and copied objects,
 * date-named output files, the -open option and error reporting for unreadable input.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class ProgramTests
{
    static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.rif");

    // Runs the program's own Main as a user would; returns what it printed and its exit code.
    static (string output, int exitCode) Run(params string[] args)
    {
        // Console.Out is process-wide, so it is swapped for a StringWriter and restored in finally
        // even if Main throws.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The array is wrapped so args reaches Main as its single string[] parameter.
            Assembly.Load("RIF2HTML").EntryPoint.Invoke(null, new object[] { args });
        }
        finally
        {
            Console.SetOut(console);
        }
        int exitCode = Environment.ExitCode;
        // ExitCode is process-wide; resetting it keeps one run's code from leaking into the next.
        Environment.ExitCode = 0;
        return (output.ToString(), exitCode);
    }

    static string NewFolder()
    {
        // Each call gets a fresh, uniquely named folder, so runs don't see each other's files.
        return Directory.CreateTempSubdirectory("rif2html").FullName;
    }

    [Fact]
    public void InfoPrintsTheBanner()
    {
        Assert.Contains("RIF2HTML Version 0.91", Run("-info").output);
    }

    [Fact]
    public void MissingOutputFilePrintsTheUsage()
    {
        Assert.Contains("USAGE: RIF2HTML -IF=InputFile", Run("-IF=" + Sample).output);
    }

    [Fact]
    public void ConvertsTheSampleIntoAFolder()
    {
        string folder = NewFolder();
        // A trailing "/" makes the output a folder, into which index.html is written.
        var (output, exitCode) = Run("-IF=" + Sample, "-OF=" + folder + "/");

        Assert.Equal(0, exitCode);
        // The sample is expected to yield two objects read and one rejected.
        Assert.Contains("Stats (success/error):2/1", output);
        string page = File.ReadAllText(Path.Combine(folder, "index.html"));
        Assert.Contains("<TH>TITLE</TH><TD>Brake control</TD>", page);
        Assert.Contains("<th>Name</th><th>Priority</th><th>Text</th>", page);
        Assert.Contains("<td>Brake below speed &lt; 50</td><td>High</td>", page);
        Assert.Contains("<div>The brake <b>must</b> hold. <object data=\"objects/pic.png\"", page);
        Assert.True(File.Exists(Path.Combine(folder, "objects", "pic.png")));
    }

    [Fact]
    public void DatePlaceholderNamesTheFile()
    {
        string folder = NewFolder();
        Run("-IF=" + Sample, "-OF=" + Path.Combine(folder, "r_##DATE##.html"));

        // Single also asserts that exactly one file was written.
        string page = Path.GetFileName(Directory.GetFiles(folder).Single());
        Assert.Matches(@"^r_\d{8}_\d{6}\.html$", page);
    }

    [Fact]
    public void OpenHandsThePageToTheBrowser()
    {
        // BROWSER names the true command, which exits at once, for the -open run.
        Environment.SetEnvironmentVariable("BROWSER", "true");
        var (output, exitCode) = Run("-IF=" + Sample, "-OF=" + NewFolder() + "/", "-open");

        Assert.Equal(0, exitCode);
        Assert.Contains("Stats (success/error):2/1", output);
    }

    [Fact]
    public void UnreadableDocumentsAreReported()
    {
        string folder = NewFolder();
        string notRif = Path.Combine(folder, "page.xml");
        File.WriteAllText(notRif, "<html/>");

        // Both a missing file and XML that is not RIF must print the error and exit with 1.
        foreach (string input in new[] { Path.Combine(folder, "missing.rif"), notRif })
        {
            var (output, exitCode) = Run("-IF=" + input, "-OF=" + folder + "/");
            Assert.Contains("Error processing document", output);
            Assert.Equal(1, exitCode);
        }
        // A relative input is expected to be reported joined to the current directory, with "..\"
        // kept.
        Assert.Contains(Environment.CurrentDirectory + @"\..\missing.rif", Run(@"-IF=.\..\missing.rif", "-OF=" + folder + "/").output);
    }
}
