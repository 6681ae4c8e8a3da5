/*
 * Runs the built include program as a child process against small C source trees written into a
 * temporary folder, then checks what it prints and the lines of the output file it writes. Each
 * test creates inputs with Write or WriteExample, calls Run with paths relative to the folder, and
 * reads out.txt through Output; Dispose removes everything afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ConsoleApplication2.Tests {
  /// <summary>
  /// Program keeps its state in static fields, so each test runs the built program as its own
  /// process in a fresh temporary folder.
  /// </summary>
  public class ProgramTests : IDisposable {
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own empty folder.
    /// </summary>
    private readonly string Folder = Directory.CreateTempSubdirectory("include-").FullName;

    public void Dispose() {
      // Recursive delete removes in/ and out.txt together.
      Directory.Delete(Folder, true);
    }

    private void Write(string name, params string[] lines) {
      // CreateDirectory does nothing if the folder exists, so Write can be called repeatedly.
      Directory.CreateDirectory(Path.Combine(Folder, "in"));
      File.WriteAllLines(Path.Combine(Folder, "in", name), lines);
    }

    private void WriteExample() {
      // gone.h is never written, so it is reported missing. c.h also includes b.h, so b.h must be
      // listed before both c.h and a.h.
      Write("main.c", "#include <stdio.h>", "#include \"a.h\"", "#include \"gone.h\"", "int main(void) { return 0; }");
      Write("a.h", "#include \"b.h\"", "#include \"c.h\"");
      Write("b.h", "#include <string.h>");
      Write("c.h", "#include \"b.h\"");
    }

    private string Run(params string[] args) {
      ProcessStartInfo info = new ProcessStartInfo("dotnet") {
        WorkingDirectory = Folder,
        RedirectStandardInput = true,
        RedirectStandardOutput = true
      };
      // ArgumentList passes each value as one argument without quoting.
      info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "include.dll"));
      foreach (string arg in args) info.ArgumentList.Add(arg);
      using (Process process = Process.Start(info)) {
        // Closing input at once makes any wait for a key press see end of input, which is how the
        // overwrite test keeps the old file.
        process.StandardInput.Close();
        // Reading everything before WaitForExit keeps the child from blocking on a full pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
      }
    }

    private string[] Output() {
      return File.ReadAllLines(Path.Combine(Folder, "out.txt"));
    }

    [Fact]
    public void WritesIncludesInDependencyOrderThenTheRootFiles() {
      WriteExample();
      // Only the first seven lines are compared, because the later lines hold the reports.
      Run("in", "*.c", "out.txt");
      Assert.Equal(new[] {
        "// #include <stdio.h>",
        "// #include <string.h>",
        "#include \"b.h\"",
        "#include \"c.h\"",
        "#include \"a.h\"",
        "",
        "#include \"main.c\""
      }, Output()[..7]);
      // The include is tab-indented and inside #ifdef, yet it is still listed. The -q flag lets
      // the second run replace the out.txt from the first run without a prompt.
      Write("ind.c", "#ifdef X", "\t#include \"b.h\"", "#endif");
      Run("in", "ind.c", "out.txt", "-q");
      Assert.Equal(new[] { "// #include <string.h>", "#include \"b.h\"", "", "#include \"ind.c\"" }, Output());
    }

    [Fact]
    public void ReportsACircularInclude() {
      Write("x.c", "#include \"p.h\"");
      Write("p.h", "#include \"q.h\"");
      Write("q.h", "#include \"p.h\"");
      // The cycle p.h to q.h to p.h is reported at the end of the file, so the last five lines are
      // compared.
      string console = Run("in", "*.c", "out.txt");
      Assert.Equal(new[] {
        "// circular reference detected:",
        "//    x.c",
        "// !   p.h",
        "//      q.h",
        "// !    -> p.h"
      }, Output()[^5..]);
      Assert.Contains("circular references detected.", console);
    }

    [Fact]
    public void ReportsAMissingHeader() {
      WriteExample();
      string console = Run("in", "*.c", "out.txt");
      Assert.Equal("// not found: \"gone.h\" (referenced in 'main.c', line 3)", Output()[^1]);
      Assert.Contains("1 file not found.", console);
    }

    [Fact]
    public void ListsTheIncludersOfEachHeaderWithR() {
      WriteExample();
      Run("in", "*.c", "out.txt", "-r");
      Assert.Equal(new[] {
        "// a.h referenced in:",
        "//    main.c",
        "// b.h referenced in:",
        "//    a.h",
        "//    c.h",
        "// c.h referenced in:",
        "//    a.h"
      }, Output()[^7..]);
    }

    [Fact]
    public void QuietPrintsNothingAndReplacesTheOutputFile() {
      WriteExample();
      File.WriteAllText(Path.Combine(Folder, "out.txt"), "old");
      Assert.Equal("", Run("in", "*.c", "out.txt", "-q"));
      Assert.Equal("// #include <stdio.h>", Output()[0]);
    }

    [Fact]
    public void AsksBeforeOverwritingAndKeepsTheFileWithoutAKeyPress() {
      WriteExample();
      File.WriteAllText(Path.Combine(Folder, "out.txt"), "old");
      Assert.Contains("output file 'out.txt' exists. press ENTER to overwrite", Run("in", "*.c", "out.txt"));
      Assert.Equal(new[] { "old" }, Output());
    }

    [Fact]
    public void ReportsMistakesInTheArguments() {
      const string usage = "usage: include.exe <input folder> <filter> <output file> [-r|q]";
      Assert.Equal(usage, Run("in", "*.c").Trim());
      Assert.Equal("input folder 'none' not found." + Environment.NewLine + usage, Run("none", "*.c", "out.txt").Trim());
      WriteExample();
      // The none folder does not exist under the temp folder, so the write fails.
      Assert.Contains("! failed writing 'none/out.txt'", Run("in", "*.c", "none/out.txt"));
    }
  }
}
