/*
 * Runs the built example as its own dotnet process, once for each page address, and compares the
 * console output. Both cases read the one address passed as the program's argument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

/// <summary>
/// The example as a process: the plug-in reads a page address once per process.
/// </summary>
public class ExampleTests
{
    [Fact]
    public void ThePageAddressGivesTheTargetAndTheHostsSessionThePermissions()
    {
        // The GetSystemConfiguration check is False on the first permissions line and True on the
        // second. TargetPort 3582 replaces the page's 3580 in every address, and UseProxy=yes
        // gives True.
        Assert.Equal(
            "Permissions: SetSystemConfiguration, Restart (GetSystemConfiguration: False)\n" +
            "Permissions: SetSystemConfiguration, Restart (GetSystemConfiguration: True)\n" +
            "Target: http://localhost:3582/\n" +
            "Alternates: http://alpha:3582/ http://beta:3582/\n" +
            "Last working target: http://localhost:3582/\n" +
            "MAC address: 00:80:2F:12:34:56\n" +
            "Server port: 3582, proxy: True\n" +
            "Hosted: True, user: admin\n",
            Example("http://localhost:3580/plugin.html?RedirectTarget=localhost&TargetPort=3582&AlternateRedirectTargets=alpha;beta&TargetMacAddress=00:80:2F:12:34:56&UseProxy=yes"));
    }

    [Fact]
    public void WithoutTargetParametersThePageItselfIsTheTarget()
    {
        // "port" is no number, so the page's own port, 3580, stays. "YES" in capitals gives proxy
        // False, so only the lower-case spelling counts.
        string output = Example("http://plugin-page:3580/plugin.html?TargetPort=port&UseProxy=YES");
        Assert.Contains("\nTarget: http://plugin-page:3580/\nAlternates: \n", output);
        Assert.Contains("\nMAC address: \nServer port: 3580, proxy: False\n", output);
        // The last permissions line before the target still shows GetSystemConfiguration as
        // granted.
        Assert.Contains("(GetSystemConfiguration: True)\nTarget", output);
    }

    private static string Example(string pageAddress)
    {
        return Processes.Run("dotnet", new Dictionary<string, string>(), Path.Combine(AppContext.BaseDirectory, "Example.dll"), pageAddress);
    }
}
