/*
 * Runs AppendDAT.exe under mono against a temporary folder that holds a registry tree, a target
 * file and a DAT file, and checks what the tool prints and what it leaves in the target file.
 * xUnit makes a new instance for each test, so each test gets its own folder from the field
 * initializer, and Dispose deletes that folder afterwards. AppendDAT builds the command line and
 * points mono's registry at the folder, so the tool reads only the values the constructor wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// AppendDAT.exe under Mono, on a DAT file in the folder that a registry of the test's own names.
/// </summary>
public class AppendDATTests : IDisposable
{
    public AppendDATTests()
    {
        // The registry value VS7CommonDir points at _folder + "/vs/", and the file the tests
        // expect to change, _target, sits below it at Packages/Debugger/mcee_cs.dat.
        string key = Path.Combine(_folder, "registry/LocalMachine/software/microsoft/visualstudio/7.1/setup/vs");
        Directory.CreateDirectory(key);
        File.WriteAllText(Path.Combine(key, "values.xml"),
            "<values><value name=\"VS7CommonDir\" type=\"string\">" + _folder + "/vs/</value></values>");
        Directory.CreateDirectory(Path.GetDirectoryName(_target));
        // The target starts as two kept lines, and the DAT file holds the one block
        // "[label]\nx=1\n" that install and remove work with.
        File.WriteAllText(_target, "keep1\nkeep2\n");
        File.WriteAllText(_dat, "[label]\nx=1\n");
    }

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void InstallAppendsTheBlockBetweenBlankLinesToAReadOnlyFile()
    {
        // The target is made read-only first; the last assertion expects the attribute to be
        // cleared after the install.
        File.SetAttributes(_target, FileAttributes.ReadOnly);
        Assert.Equal(string.Empty, AppendDAT("install", _dat, "7.1"));
        // Example: "keep1\nkeep2\n" plus the block gives the old text, one blank line, the block
        // and one more blank line.
        Assert.Equal("keep1\nkeep2\n\n[label]\nx=1\n\n", File.ReadAllText(_target));
        Assert.Equal(0, (int)(File.GetAttributes(_target) & FileAttributes.ReadOnly));
    }

    [Fact]
    public void RemoveDropsEveryBlockAndKeepsTheRest()
    {
        // The block appears twice, once between blank lines and once at the end with no trailing
        // blank line; both go, along with one of the blank lines around the first, leaving
        // "keep1\n\nkeep2\n".
        File.WriteAllText(_target, "keep1\n\n[label]\nx=1\n\nkeep2\n[label]\nx=1\n");
        Assert.Equal(string.Empty, AppendDAT("remove", _dat, "7.1"));
        Assert.Equal("keep1\n\nkeep2\n", File.ReadAllText(_target));
    }

    [Fact]
    public void UsageErrorsPrintTheirMessageAndLeaveTheFileAlone()
    {
        string usage = "Invalid Arguments\nProper usage [install|remove] [Path to DAT File] [VSNET Version]\n";
        Assert.Equal(usage, AppendDAT("install", _dat));
        Assert.Equal(usage, AppendDAT("append", _dat, "7.1"));
        // The message joins the path straight after the colon, with no space, and shows the path
        // as it was given.
        Assert.Equal("Install directory does not exist:missing.dat\n", AppendDAT("install", "missing.dat", "7.1"));
        // StartsWith, because more text may follow the first line.
        Assert.StartsWith("Visual Studio 9.9 does not exist on this machine\n", AppendDAT("install", _dat, "9.9"));
        // None of the four failing runs touched the target.
        Assert.Equal("keep1\nkeep2\n", File.ReadAllText(_target));
    }

    private string AppendDAT(params string[] arguments)
    {
        Dictionary<string, string> environment = new Dictionary<string, string>
        {
            { "MONO_IOMAP", "all" },
            { "MONO_REGISTRY_PATH", Path.Combine(_folder, "registry") }
        };
        // The tool's path goes first and the test's arguments after it; the returned text is
        // compared with what the tool prints.
        string[] command = new string[arguments.Length + 1];
        command[0] = Path.Combine(AppContext.BaseDirectory, "AppendDAT.exe");
        arguments.CopyTo(command, 1);
        return Processes.Run("mono", environment, command);
    }

    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    private string _target
    {
        get { return Path.Combine(_folder, "vs/Packages/Debugger/mcee_cs.dat"); }
    }

    private string _dat
    {
        get { return Path.Combine(_folder, "my.dat"); }
    }
}
