/*
 * Runs Setup.exe under mono with HOME pointed at a fresh temporary folder, so its per-user
 * registry entries land as files in mono's file-based registry there. It checks those files after
 * install and uninstall. A second test calls Setup's private bitness reader through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

public class SetupTests {
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    static int Run(string home, string argument) {
        var start = new ProcessStartInfo("mono", "Setup.exe " + argument) { UseShellExecute = false, WorkingDirectory = Folder };
        // Mono keeps HKEY_CURRENT_USER under HOME, which is why the registry paths in the test
        // begin there.
        start.EnvironmentVariables["HOME"] = home;
        using (Process setup = Process.Start(start)) { setup.WaitForExit(); return setup.ExitCode; }
    }

    [Fact]
    public void InstallsAndUninstallsForTheCurrentUser() {
        string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        string registry = Path.Combine(home, ".mono", "registry", "CurrentUser", "software");
        string word = Path.Combine(registry, "microsoft", "office", "word", "addins", "wordequationtools.connect", "values.xml");
        string server = Path.Combine(registry, "classes", "clsid", "{846b61eb-df9d-4e60-bdb9-4d57af1b4e18}", "inprocserver32", "values.xml");
        Assert.Equal(0, Run(home, "--install"));
        string library = Directory.GetFiles(Path.Combine(home, ".local", "share", "WordEquationTools"), "WordEquationTools.dll", SearchOption.AllDirectories)[0];
        // Newlines become spaces so that the int value 3 for LoadBehavior is found however
        // values.xml is laid out.
        Assert.Contains("type=\"int\">3<", File.ReadAllText(word).Replace("\n", " "));
        Assert.Contains(new Uri(library).AbsoluteUri, File.ReadAllText(server));
        Assert.Equal(0, Run(home, "--uninstall"));
        Assert.False(File.Exists(word) || File.Exists(server));
        Assert.Equal(2, Run(home, "--repair"));
    }

    [Fact]
    public void ReadsWordsBitnessFromItsPeHeader() {
        MethodInfo read = Assembly.Load("Setup").GetType("WordEquationTools.Setup").GetMethod("ReadWordBitness", BindingFlags.NonPublic | BindingFlags.Static);
        // Setup.exe itself reads as 32-bit even when its path is quoted; a file that is not an
        // executable and a missing file both give null.
        Assert.Equal("32 位", read.Invoke(null, new object[] { "\"" + Path.Combine(Folder, "Setup.exe") + "\"" }));
        Assert.Null(read.Invoke(null, new object[] { Path.Combine(Folder, "Setup.exe.config") }));
        Assert.Null(read.Invoke(null, new object[] { Path.Combine(Folder, "missing.exe") }));
    }
}
