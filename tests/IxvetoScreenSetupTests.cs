/*
 * Tests a setup program in two ways: by calling its private static methods in process through
 * reflection, and by starting its executable under mono as a user would. In the second way,
 * xdotool finds each visible setup box by title and answers it with a key, and the test then
 * checks the exit code. A port from FreePort is released before use, so a run can aim the setup at
 * an address where nothing listens, or at a local python file server started first.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

// One class, so xunit runs these one at a time and the boxes of two runs never mix.
public class IxvetoScreenSetupTests
{
    private static readonly Assembly Setup = Assembly.Load("IxvetoScreenSetup");
    /// <summary>
    /// Passing true makes a missing type throw here, when the class is first used, rather than
    /// leave a null that fails later.
    /// </summary>
    private static readonly Type Program = Setup.GetType("IxvetoScreenSetup", true);
    private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IxvetoScreenSetup.exe");

    private static object Call(string method, params object[] args)
    {
        // Invoke wraps whatever the method throws, so the inner exception is rethrown to let
        // Assert.Throws see the real type.
        try { return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port; the listener is stopped at once, so nothing
        // listens there afterwards.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string XdoTool(string arguments)
    {
        ProcessStartInfo psi = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return output;
        }
    }

    private static string VisibleBox()
    {
        // xdotool prints one window id per line; with no match the output is empty, and Split
        // gives [""].
        return XdoTool("search --onlyvisible --name \"Ixveto Check-in Setup\"").Split('\n')[0];
    }

    // Answers the visible setup box with a key (Return for OK, Escape for Cancel) and waits until it is gone.
    private static void Answer(string key)
    {
        string window = "";
        // Polls for up to about 20 seconds, 200 tries at 100 ms each.
        for (int i = 0; i < 200 && window == ""; i++) { Thread.Sleep(100); window = VisibleBox(); }
        Assert.NotEqual("", window);
        Thread.Sleep(300);
        // windowfocus --sync waits until the box has focus, so the key reaches it.
        XdoTool("windowfocus --sync " + window + " key " + key);
        // Waits up to about 10 seconds for that id to leave the visible list, so the next Answer
        // does not find the same box again.
        for (int i = 0; i < 100 && VisibleBox() == window; i++) Thread.Sleep(100);
    }

    // Starts the setup as a user does, with IXVETO_BASE at baseUrl, answers its boxes in turn and returns its exit code.
    private static int RunSetup(string baseUrl, params string[] keys)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false };
        psi.EnvironmentVariables["IXVETO_BASE"] = baseUrl;
        using (Process setup = Process.Start(psi))
        {
            try
            {
                foreach (string key in keys) Answer(key);
                // The finally below kills a setup that is still running, even when an assert
                // fails.
                Assert.True(setup.WaitForExit(30000), "setup did not exit");
                return setup.ExitCode;
            }
            finally { if (!setup.HasExited) setup.Kill(); }
        }
    }

    [Fact]
    public void InstallRefusesTheStandInScriptAtItsSecurityCheck()
    {
        string scriptPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IxvetoCheckin", "ixveto-screen.ps1");
        // File.Delete does not throw when the file is absent, and clearing it first makes the
        // final check reflect this run only.
        File.Delete(scriptPath);
        string downloads = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(downloads, "stubs", "downloads"))) downloads = Path.GetDirectoryName(downloads);
        int port = FreePort();
        ProcessStartInfo psi = new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory \"" + Path.Combine(downloads, "stubs", "downloads") + "\"") { UseShellExecute = false };
        using (Process server = Process.Start(psi))
        {
            try
            {
                // Waits up to about 10 seconds for the server to accept a connection; the loop
                // goes on even if it never does.
                for (int i = 0; i < 100; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) break; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                // Two Return answers with the server reachable must end with exit code 2.
                Assert.Equal(2, RunSetup("http://127.0.0.1:" + port, "Return", "Return"));
            }
            finally { server.Kill(); }
        }
        // The script must not be left installed.
        Assert.False(File.Exists(scriptPath));
    }

    [Fact]
    public void InstallDeclinedExitsOne()
    {
        Assert.Equal(1, RunSetup("http://127.0.0.1:" + FreePort(), "Escape"));
    }

    [Fact]
    public void InstallWithTheServerUnreachableExitsFour()
    {
        // The same two answers with no server on the port must give 4 instead.
        Assert.Equal(4, RunSetup("http://127.0.0.1:" + FreePort(), "Return", "Return"));
    }

    [Fact]
    public void GrantHelperRejectsBadSidsAndMissingHives()
    {
        // The first two SIDs must give 10 and the third 11.
        Assert.Equal(10, Call("Main", (object)new[] { "--grant-policy-key", "S-1-5-32-544" }));
        Assert.Equal(10, Call("Main", (object)new[] { "--grant-policy-key", "S-1-5-21-7-8-9" }));
        Assert.Equal(11, Call("Main", (object)new[] { "--grant-policy-key", "S-1-5-21-7-8-9-4242" }));
    }

    [Fact]
    public void RunInstallerReturnsTheExitCodeOrThrowsTheStartFailure()
    {
        Assert.Equal(3, Call("RunInstaller", new ProcessStartInfo("sh", "-c \"exit 3\"") { UseShellExecute = false }));
        // Process.Start throws Win32Exception for an unknown program, and Call passes it on
        // unwrapped.
        Assert.Throws<Win32Exception>(() => Call("RunInstaller", new ProcessStartInfo("no-such-program-here") { UseShellExecute = false }));
    }
}
