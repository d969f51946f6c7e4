using System.Diagnostics;
using Xunit;

// The tests drive real windows found by title, so they must run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ewaybilltally.Tests;

// Each test runs the built Ewaybilltally.exe under Mono as a user does, answers its dialogs with
// xdotool and checks what it left in a fresh Tally folder.
public class InstallTests : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    static readonly string StubTally = Path.Combine(Root, "stubs", "tally", "bin", "Debug", "net48", "tally.exe");
    const string Ini = "[Tally]\r\nDefault Companies=Yes\r\nUser TDL=No\r\nTDL=Other.tcp\r\n";
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);

    readonly string tally = Directory.CreateTempSubdirectory("tally").FullName;
    readonly HashSet<string> answered = new();

    public InstallTests()
    {
        File.Copy(StubTally, Path.Combine(tally, "tally.exe"));
        File.WriteAllText(Path.Combine(tally, "tally.ini"), Ini);
    }

    public void Dispose()
    {
        Directory.Delete(tally, true);
        if (Directory.Exists(tally + "-bin")) Directory.Delete(tally + "-bin", true);
    }

    [Theory]
    [InlineData(null, "ewaybill.tcp", "RenlarelGST_Online.exe")]
    [InlineData("ewaybill", "ewaybill.tcp", "RenlarelGST_Online.exe")]
    [InlineData("XLS", "RenlarelGST_XLS.tcp", "Excel/GSTR1.xls", "Excel/GSTR2.xls")]
    [InlineData("EInv", "eInvoice_Tdl.tcp", "co_einv.exe")]
    public void EachMode_CopiesItsFilesAndRegistersItsAddOn(string? mode, string tcp, params string[] others)
    {
        Install("CalriMex Online", mode);

        foreach (var file in others.Append(tcp))
            Assert.True(File.Exists(Path.Combine(tally, file)), file);
        Assert.Equal(mode != "XLS", File.Exists(Path.Combine(tally, "RenlarelGST_Online.exe")));
        Assert.Equal(["[Tally]", "Default Companies=Yes", "User TDL=Yes", "TDL=Other.tcp", "TDL=" + tcp], IniLines());
    }

    [Fact]
    public void EInvoice_ForTallyFileVersion1130_InstallsThe30AddOn()
    {
        var build = Directory.CreateTempSubdirectory("tally113").FullName;
        try
        {
            Exec("dotnet", "build", Path.Combine(Root, "stubs", "tally", "tally.csproj"), "-p:FileVersion=1.1.3.0",
                 "-p:IntermediateOutputPath=" + Path.Combine(build, "obj") + "/", "-o", build);
            File.Copy(Path.Combine(build, "tally.exe"), Path.Combine(tally, "tally.exe"), true);
        }
        finally { Directory.Delete(build, true); }

        Install("CalriMex Online", "EInv");

        Assert.True(File.Exists(Path.Combine(tally, "eInvoice_Tdl 3.0.tcp")));
        Assert.False(File.Exists(Path.Combine(tally, "eInvoice_Tdl.tcp")));
        Assert.Contains("TDL=eInvoice_Tdl 3.0.tcp", IniLines());
    }

    [Theory]
    // An add-on already listed is not added again, and "User TDL=No" still becomes Yes.
    [InlineData("[Tally]\r\nUser TDL=No\r\nTDL=ewaybill.tcp\r\n", "[Tally]|User TDL=Yes|TDL=ewaybill.tcp")]
    // With no User TDL line, or a bare one, the switch goes first and the old TDL lines stay.
    [InlineData("[Tally]\r\nTDL=Other.tcp\r\n", "[Tally]|User TDL=Yes|TDL=Other.tcp|TDL=ewaybill.tcp")]
    [InlineData("[Tally]\r\nUser TDL=\r\nTDL=Other.tcp\r\nTDL=ewaybill.tcp\r\n", "[Tally]|User TDL=Yes|TDL=Other.tcp|TDL=ewaybill.tcp")]
    public void TallyIni_IsRewrittenByItsRules(string ini, string expected)
    {
        File.WriteAllText(Path.Combine(tally, "tally.ini"), ini);

        Install("CalriMex Online");

        Assert.Equal(expected.Split('|'), IniLines());
    }

    [Fact]
    public void FolderWithoutTallyIni_IsRefusedAndNothingChanges()
    {
        File.Delete(Path.Combine(tally, "tally.ini"));

        Install("RenlarelGST");

        Assert.Equal(["tally.exe"], Directory.GetFileSystemEntries(tally).Select(Path.GetFileName));
    }

    [Fact]
    public void WhileTallyRuns_RetryAsksAgain_AndCancelEndsWithNothingChanged()
    {
        using var running = StartTally();
        try
        {
            using var p = Start();
            try
            {
                Answer("RenlarelGst", "Return");
                Answer("RenlarelGst", "Escape");
            }
            finally { End(p); }
        }
        finally { running.Kill(); }

        AssertUnchanged();
    }

    [Fact]
    public void RetryGoesOnOnceTallyCloses_AndCancelAtTheFirstPromptChangesNothing()
    {
        using var p = Start();
        try
        {
            using (var running = StartTally())
            {
                try { Answer("RenlarelGst", "Return"); }
                finally { running.Kill(); }
            }
            Answer("RenlarelGST", "Escape");
        }
        finally { End(p); }

        AssertUnchanged();
    }

    void AssertUnchanged()
    {
        Assert.Equal(2, Directory.GetFileSystemEntries(tally).Length);
        Assert.Equal(Ini, File.ReadAllText(Path.Combine(tally, "tally.ini")));
    }

    string[] IniLines() =>
        File.ReadAllLines(Path.Combine(tally, "tally.ini")).Select(l => l.Trim()).Where(l => l != "").ToArray();

    // OK at the first prompt, the file typed into the dialog, then Return on the last box.
    void Install(string lastBox, string? mode = null)
    {
        using var p = Start(mode);
        try
        {
            Answer("RenlarelGST", "Return");
            Answer("Select Tally.exe ", "type", Path.Combine(tally, "tally.exe"));
            Xdo("key", "Return");
            Answer(lastBox, "Return");
        }
        finally { End(p); }
    }

    Process Start(string? mode = null)
    {
        var psi = new ProcessStartInfo("mono") { ArgumentList = { Path.Combine(Root, "src", "bin", "Debug", "net48", "Ewaybilltally.exe") } };
        if (mode != null) psi.ArgumentList.Add(mode);
        psi.Environment["MONO_IOMAP"] = "all";
        return Process.Start(psi)!;
    }

    // A copy of sleep named tally, seen by the program as a running Tally.
    Process StartTally()
    {
        var exe = Path.Combine(Directory.CreateDirectory(tally + "-bin").FullName, "tally");
        File.Copy("/bin/sleep", exe, true);
        return Process.Start(exe, "60");
    }

    // A program that does not end by itself is killed, and the test fails.
    static void End(Process p)
    {
        bool ended = p.WaitForExit(Wait);
        if (!ended) p.Kill(true);
        Assert.True(ended, "the program did not end");
    }

    // Waits for a visible window of that title not answered before, focuses it, then sends the keys
    // or types the text. Window titles are matched case-insensitively by xdotool.
    void Answer(string title, params string[] input)
    {
        var deadline = DateTime.Now + Wait;
        string? id;
        while ((id = Xdo("search", "--onlyvisible", "--name", "^" + title + "$").Split('\n').FirstOrDefault(w => w != "" && !answered.Contains(w))) == null)
        {
            Assert.True(DateTime.Now < deadline, "no window " + title);
            Thread.Sleep(200);
        }
        answered.Add(id);
        Xdo("windowfocus", "--sync", id);
        Xdo(input.Length == 1 ? ["key", input[0]] : input);
    }

    static string Xdo(params string[] args) => Exec("xdotool", args);

    static string Exec(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(TimeSpan.FromMinutes(2))) { p.Kill(true); throw new TimeoutException(file); }
        return output.Result;
    }

    static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "Ewaybilltally.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);
}
