/*
 * The rules the jobs rest on: reading setup.ini, splitting the cleanup command, expanding data
 * entries, and what deletion holds back.
 */
using System.IO;
using Xunit;

namespace Versus.Setup.Tests;

public class RuleTests
{
    private const string App = @"C:\Apps\X";

    [Fact]
    public void ParseSkipsCommentsSplitsAtTheFirstEqualsAndListsTrim()
    {
        Product p = Product.Parse(new StringReader(
            "# Name = comment\n\n  A = b=c  \nno equals\n= no key\nname = one\nNAME = two\nL = ; x ;; y ;  \n"));
        Assert.Equal(3, p.Values.Count);
        Assert.Equal("b=c", p["A"]);
        Assert.Equal("two", p.Name);
        Assert.Equal(new[] { "x", "y" }, p.List("L"));
        Assert.Equal("", p["Missing"]);
        Assert.Empty(p.List("Missing"));
    }

    [Theory]
    [InlineData("\"my tools\\clean.exe\" /a", @"C:\Apps\X\my tools\clean.exe", "/a")]
    [InlineData(@"C:\Apps\X\my tools.exec\clean.exe /restore", @"C:\Apps\X\my tools.exec\clean.exe", "/restore")]
    [InlineData(@"{app}\bin\clean.exe {app}\data", @"C:\Apps\X\bin\clean.exe", @"C:\Apps\X\data")]
    [InlineData(@"bin\clean --x", @"C:\Apps\X\bin\clean", "--x")]
    [InlineData("\"clean.exe /a", null, "")]
    [InlineData(@"C:\Other\clean.exe", null, "")]
    [InlineData(@"..\clean.exe", null, "")]
    public void SplitCommand(string command, string? exe, string args)
    {
        Assert.Equal(exe != null, Engine.SplitCommand(command, App, out string gotExe, out string gotArgs));
        Assert.Equal(exe, gotExe);
        if (exe != null) Assert.Equal(args, gotArgs);
    }

    [Theory]
    [InlineData(@"{app}\data", false, @"C:\Apps\X\data")]
    [InlineData(@"%TEMP%/VersusX/data\", false, @"%TEMP%\VersusX\data")]
    [InlineData(@"%TEMP%\VersusX\*.log", true, @"%TEMP%\VersusX\*.log")]
    [InlineData(@"%TEMP%\VersusX\*.log", false, null)]
    [InlineData(@"%TEMP%\Vers*\a.log", true, null)]
    [InlineData(@"%VERSUS_UNSET%\x", false, null)]
    [InlineData(@"{unknown}\x", true, null)]
    [InlineData(@"C:\Apps\X\..\Y", false, null)]
    [InlineData(@"C:\Apps\.\X", true, null)]
    [InlineData(@"C:\", true, null)]
    [InlineData(@"\\?\C:\Apps\X", true, null)]
    [InlineData(@"\\.\C:\Apps\X", true, null)]
    [InlineData(@"%USERPROFILE%", false, null)]
    [InlineData(@"C:\users", false, null)]
    [InlineData(@"%ProgramFiles%", false, null)]
    [InlineData(@"%ProgramFiles%", true, @"%ProgramFiles%")]
    public void ExpandPath(string entry, bool keep, string? expected)
    {
        Assert.Equal(expected == null ? null : System.Environment.ExpandEnvironmentVariables(expected),
            Engine.ExpandPath(entry, App, keep));
    }

    [Fact]
    public void KeepPathsAndIsKept()
    {
        string[] entries = { @"C:\D\kept", @"C:\D\save*" };
        Assert.Empty(Engine.KeepPaths(entries, App, true));
        Assert.Null(Engine.KeepPaths(new[] { @"C:\D\kept", @"%VERSUS_UNSET%\x" }, App, false));
        var keep = Engine.KeepPaths(entries, App, false);
        Assert.Equal(entries, keep);
        Assert.True(Engine.IsKept(@"C:\D\kept", keep));
        Assert.True(Engine.IsKept(@"C:\D\KEPT\a.txt", keep));
        Assert.False(Engine.IsKept(@"C:\D\kept2", keep));
        Assert.True(Engine.IsKept(@"C:\D\save1\a.txt", keep));
        Assert.False(Engine.IsKept(@"C:\D\x\save1", keep));
    }

    [Fact]
    public void OneUnreadableKeepEntryRemovesNoData()
    {
        string dir = JobTests.NewDir();
        string data = JobTests.NewDir();
        File.WriteAllText(Path.Combine(data, "a.txt"), "a");
        Product product = JobTests.Example("UninstallHookKeep = %VERSUS_UNSET%\\x\nUserData = " + data);
        try
        {
            new Engine(product).Uninstall(dir, true, (fraction, status) => { });
            Assert.True(File.Exists(Path.Combine(data, "a.txt")));
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public void DeleteTreeLeavesTheParentsOfAKeptChild()
    {
        string root = JobTests.NewDir();
        Directory.CreateDirectory(Path.Combine(root, "kept"));
        Directory.CreateDirectory(Path.Combine(root, "other"));
        File.WriteAllText(Path.Combine(root, "kept", "a.txt"), "a");
        File.WriteAllText(Path.Combine(root, "other", "b.txt"), "b");
        File.WriteAllText(Path.Combine(root, "c.txt"), "c");
        try
        {
            Engine.DeleteTree(root, new() { Path.Combine(root, "kept", "a.txt") });
            Assert.Equal(new[] { Path.Combine(root, "kept") }, Directory.GetFileSystemEntries(root));
            Assert.True(File.Exists(Path.Combine(root, "kept", "a.txt")));
            Engine.DeleteTree(root, new());
            Assert.False(Directory.Exists(root));
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }
}
