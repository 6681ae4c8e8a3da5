/*
 * Scans the files in a folder that match a filter, follows quoted #include directives into headers
 * found in that same folder, and writes a flattened list of include lines to an output file. Main
 * reads the arguments, checks the output path, then calls ProcessFile once per matched file. Both
 * methods share the static lists below: expanded headers, lines emitted so far, the current
 * include chain, and the banned, root, missing and circular entries. A header's own #include line
 * is added after its nested lines, so headers come before the files that include them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ConsoleApplication2 {
  class Program {
    private static string InputFolderName;
    private static string FileFilter;
    private static string OutputFileName;
    /// <summary>
    /// Set by the -r option; adds the "referenced in" section.
    /// </summary>
    private static bool DoReferences = false;
    private static bool Quiet = false;
    /// <summary>
    /// Headers already expanded, so each header is processed at most once in the whole run.
    /// </summary>
    private static List<string> Includes = new List<string>();
    private static List<string> IncludeLines = new List<string>();
    private static List<string> Missing = new List<string>();
    private static List<string> Files = new List<string>();
    private static List<DoubleString> References = new List<DoubleString>();
    /// <summary>
    /// Stack of file titles on the current include path, used to detect cycles.
    /// </summary>
    private static List<string> Recursion = new List<string>();
    private static List<string> Circular = new List<string>();
    /// <summary>
    /// Files that closed a cycle; later ProcessFile calls on them return nothing.
    /// </summary>
    private static List<string> Ban = new List<string>();
    /// <summary>
    /// Files enumerated by Main; they get no #include line from ProcessFile because Main lists them
    /// in Files.
    /// </summary>
    private static List<string> Root = new List<string>();
    static List<string> ProcessFile(string filename) {
      // With no separator in the name, LastIndexOf gives -1 and the whole name is kept.
      string filetitle = filename.Substring(filename.LastIndexOf(Path.DirectorySeparatorChar) + 1);
      if (Ban.Contains(filetitle)) return new List<string>();
      // Pushed here; each later return path pops it again.
      Recursion.Add(filetitle);
      string[] lines = File.ReadAllLines(filename);
      if (!Quiet) {
        if (lines.Count() == 1) {
          Console.WriteLine("processing: " + filetitle + " (1 line)...");
        }
        else {
          Console.WriteLine("processing: " + filetitle + " (" + lines.Count() + " lines)...");
        }
      }
      List<string> nested = new List<string>();
      for (int i = 0; i < lines.Count(); i++) {
        string line = lines[i];
        if (line.Contains("#include")) {
          // Drops leading whitespace and the directive, e.g. `  #include "a.h"` becomes `"a.h"`.
          string include = line.TrimStart(' ', '\t').Substring("#include".Length).TrimStart(' ', '\t');
          if (include.StartsWith("\"") && include.EndsWith("\"")) {
            string header = include.Trim('"');
            // Each (header, includer) pair is recorded once, even if the header is not found.
            if (DoReferences) {
              bool found = false;
              foreach (var reference in References) {
                if (reference.Include == header && reference.Reference == filetitle) {
                  found = true;
                  break;
                }
              }
              if (!found) {
                DoubleString item = new DoubleString();
                item.Include = header;
                item.Reference = filetitle;
                References.Add(item);
              }
            }
            if (File.Exists(InputFolderName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + header)) {
              // The header is already on the chain. With chain [x.c, a.h, b.h] and b.h including
              // a.h, this writes x.c, a.h (marked with !) and b.h, each indented one space
              // further, then "-> a.h". It then bans b.h, pops it and drops the lines b.h has
              // gathered so far.
              if (Recursion.Contains(header)) {
                Circular.Add("// circular reference detected:");
                int space = 0;
                foreach (string title in Recursion) {
                  if (title == header) {
                    Circular.Add("// !  " + new string(' ', space++) + title);
                  }
                  else {
                    Circular.Add("//    " + new string(' ', space++) + title);
                  }
                }
                Circular.Add("// ! " + new string(' ', space++) + "-> " + header);
                Ban.Add(Recursion[Recursion.Count - 1]);
                Recursion.RemoveAt(Recursion.Count - 1);
                return new List<string>();
              }
              if (!Includes.Contains(header)) {
                // Added before recursing, so deeper includes of the same header are not expanded
                // again.
                Includes.Add(header);
                List<string> headerLines = ProcessFile(InputFolderName.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + header);
                foreach (var subline in headerLines) {
                  // Skips lines already emitted for earlier root files; duplicates within this
                  // pass are filtered later by Main.
                  if (!IncludeLines.Contains(subline)) {
                    nested.Add(subline);
                  }
                }
              }
            }
            else {
              // The line number is 1-based. Because the text names the includer and the line, one
              // header missing from two places gives two entries.
              string missing = "// not found: \"" + header + "\" (referenced in '" + filetitle + "', line " + (i + 1) + ")";
              if (!Missing.Contains(missing)) {
                Missing.Add(missing);
              }
            }
          }
          else if (include.StartsWith("<") && include.EndsWith(">")) {
            string system = include.Trim('<', '>');
            // System headers are kept only as commented lines.
            nested.Add("// #include <" + system + ">");
          }
        }
      }
      if (!Root.Contains(filetitle)) {
        nested.Add("#include \"" + filetitle + "\"");
      }
      // Pops this file off the chain.
      Recursion.RemoveAt(Recursion.Count - 1);
      return nested;
    }
    static void Main(string[] args) {
      // Needs three positional arguments; options after them are optional.
      if (args.Count() < 3) {
        Console.WriteLine("usage: include.exe <input folder> <filter> <output file> [-r|q]");
        return;
      }
      InputFolderName = args[0];
      FileFilter = args[1];
      OutputFileName = args[2];
      if (args.Count() > 3) {
        for (int a = 3; a < args.Count(); a++) {
          // Options are compared case-insensitively; unknown ones are ignored.
          if (args[a].ToLower() == "-r") {
            DoReferences = true;
          }
          if (args[a].ToLower() == "-q") {
            Quiet = true;
          }
        }
      }
      if (!Directory.Exists(InputFolderName)) {
        Console.WriteLine(string.Format("input folder '{0}' not found.", InputFolderName));
        Console.WriteLine("usage: include.exe <input folder> <filter> <output file> [-r|q]");
        return;
      }
      try {
        // In quiet mode an existing output file is overwritten without prompting.
        if (File.Exists(OutputFileName)) {
          if (!Quiet) {
            Console.WriteLine("output file '" + OutputFileName + "' exists. press ENTER to overwrite");
            ConsoleKeyInfo key = Console.ReadKey();
            // Any key other than Enter aborts.
            if (key.Key != ConsoleKey.Enter) return;
          }
          try {
            File.Delete(OutputFileName);
          }
          catch {
            Console.WriteLine("output file '" + OutputFileName + "' is in use.");
            return;
          }
        }
      }
      catch {
        Console.WriteLine("invalid output file '" + OutputFileName + "'.");
        return;
      }
      // Only the top folder is searched, not subfolders.
      foreach (var file in Directory.EnumerateFiles(InputFolderName, FileFilter)) {
        string include = file.Substring(file.LastIndexOf(Path.DirectorySeparatorChar) + 1);
        // A root file already expanded as a header of an earlier root is not listed again.
        if (!Includes.Contains(include)) {
          Files.Add("#include \"" + include + "\"");
        }
        // Each root starts with an empty include chain.
        Recursion.Clear();
        Root.Add(include);
        List<string> lines = ProcessFile(file);
        foreach (string line in lines) {
          // Keeps the first occurrence of each line, preserving dependency order.
          if (!IncludeLines.Contains(line)) {
            if (!Quiet) {
              Console.WriteLine("   " + line);
            }
            IncludeLines.Add(line);
          }
        }
      }
      // Each section is preceded by a blank line; root files are sorted by name.
      if (Files.Count() > 0) {
        IncludeLines.Add("");
        Files.Sort();
        IncludeLines.AddRange(Files);
      }
      if (Circular.Count() > 0) {
        IncludeLines.Add("");
        IncludeLines.AddRange(Circular);
        if (!Quiet) {
          Console.WriteLine("circular references detected.");
        }
      }
      if (Missing.Count() > 0) {
        IncludeLines.Add("");
        Missing.Sort();
        IncludeLines.AddRange(Missing);
        if (!Quiet) {
          if (Missing.Count() == 1) {
            Console.WriteLine("1 file not found.");
          }
          else {
            Console.WriteLine(Missing.Count() + " files not found.");
          }
        }
      }
      // Only headers found in the folder are in Includes. Each is listed with its includers,
      // sorted by name.
      if (DoReferences) {
        IncludeLines.Add("");
        Includes.Sort();
        foreach (var include in Includes) {
          IncludeLines.Add("// " + include + " referenced in:");
          foreach (var reference in References.Where(s => s.Include == include).OrderBy(s => s.Reference)) {
            IncludeLines.Add("//    " + reference.Reference);
          }
        }
      }
      try {
        if (!Quiet) {
          if (IncludeLines.Count() == 1) {
            Console.WriteLine("writing: '" + OutputFileName + "' (1 line)...");
          }
          else {
            Console.WriteLine("writing: '" + OutputFileName + "' (" + IncludeLines.Count() + " lines)...");
          }
        }
        // A write failure is reported but the program still ends normally.
        File.WriteAllLines(OutputFileName, IncludeLines);
      }
      catch {
        if (IncludeLines.Count() == 1) {
          Console.WriteLine("! failed writing '" + OutputFileName + "' (1 line).");
        }
        else {
          Console.WriteLine("! failed writing '" + OutputFileName + "' (" + IncludeLines.Count() + " lines).");
        }
      }
    }
  }
}
