/*
 * Gives each test its own temporary folder and sheet file, runs the interactive mode or the
 * program's entry point on scripted console input, and returns what they printed. Console input
 * and output are swapped for the whole process, so test parallelization is turned off.
 */
using System;
using System.IO;
using SGSConsole;
using SGSCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SGSTests
{
    /// <summary>
    /// A temporary folder holding one sheet, driven the way the program drives it.
    /// </summary>
    public sealed class Sheet : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form keeps each test's folder apart from any other.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sgs-" + Guid.NewGuid().ToString("N"));
        public readonly string FilePath;

        public Sheet(string name = "party.md", string content = null)
        {
            Directory.CreateDirectory(Dir);
            FilePath = Path.Combine(Dir, name);
            // With null content no file is written, so a test can start without a sheet file.
            if (content != null) File.WriteAllText(FilePath, content);
        }

        /// <summary>Runs the interactive mode on the sheet with the given input lines.</summary>
        public string Interactive(params string[] lines)
        {
            return RunOnConsole(lines, () => new Interactive(MdSerializer.DeserlializeToStorage(FilePath), FilePath).Loop());
        }

        /// <summary>Runs the program's entry point with the given arguments and input lines.</summary>
        public static string Program(string[] args, params string[] lines)
        {
            return RunOnConsole(lines, () => typeof(Interactive).Assembly.EntryPoint.Invoke(null, new object[] { args }));
        }

        static string RunOnConsole(string[] lines, Action run)
        {
            var oldIn = Console.In;
            var oldOut = Console.Out;
            var output = new StringWriter();
            // The trailing newline lets the last scripted line be read as a complete line.
            Console.SetIn(new StringReader(string.Join("\n", lines) + "\n"));
            Console.SetOut(output);
            // The finally block restores the real console even when the run throws, so later tests
            // print normally.
            try { run(); }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }
            return output.ToString();
        }

        /// <summary>
        /// Returns bare file names, not full paths.
        /// </summary>
        public string[] Files(string pattern = "*") =>
            Array.ConvertAll(Directory.GetFiles(Dir, pattern), System.IO.Path.GetFileName);

        public string Text => File.ReadAllText(FilePath);

        public void Dispose()
        {
            // If the folder can't be deleted, it is left behind rather than failing the test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
