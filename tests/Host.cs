using System.Diagnostics;
using System.IO;

// Some tests call the plugins in this process, over the stand-ins' shared statics: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A working folder for the example: settings files put in before a start, and runs of a script.</summary>
public sealed class Host
{
  public readonly string Folder = Directory.CreateTempSubdirectory("fentetor-").FullName;
  public string Config => Path.Combine(Folder, "BepInEx", "config");

  public void Put(string file, string text)
  {
    Directory.CreateDirectory(Config);
    File.WriteAllText(Path.Combine(Config, file), text);
  }

  public string Read(string file) => File.ReadAllText(Path.Combine(Config, file));

  /// <summary>Runs the example on the script (one command a line) and returns what it printed.</summary>
  public string Run(string script, params string[] options)
  {
    var path = Path.Combine(Folder, "script.txt");
    File.WriteAllText(path, script);
    var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
    start.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "Example.dll"));
    start.ArgumentList.Add(path);
    foreach (var option in options)
      start.ArgumentList.Add(option);
    using var process = Process.Start(start)!;
    var errors = process.StandardError.ReadToEndAsync();
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return output + errors.Result;
  }

  /// <summary>A new host on the script, for a job that needs one start.</summary>
  public static string Once(string script, params string[] options) => new Host().Run(script, options);
}
