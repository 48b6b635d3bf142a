/*
 * Runs the console front end for Spiral Game System markdown storage files. With no arguments it
 * shows a numbered menu of choices, picks a file and a mode, and remembers the file in a
 * recent-files list. With arguments it parses them with System.CommandLine. Both paths load the
 * file into a Storage through MdSerializer, then either hand it to an Interactive session or back
 * up the file and write the storage back over it.
 */
using SGSCore;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SGSConsole {
	class Program {
		[STAThread]
		static int Main(string[] args) {
			// The menu path runs only when nothing was passed on the command line; otherwise the
			// System.CommandLine branch handles parsing.
			if (args == null || args.Length == 0) {

				var oldForeground = Console.ForegroundColor;
				var oldBackground = Console.BackgroundColor;

				Console.ForegroundColor = ConsoleColor.Black;
				Console.BackgroundColor = ConsoleColor.Magenta;
				Console.WriteLine(new string('=', Console.BufferWidth-1));
				Console.WriteLine($" Spiral Game System: SGSConsole.exe".PadRight(Console.BufferWidth-1));
				Console.WriteLine(new string('=', Console.BufferWidth-1));

				Console.ForegroundColor = oldForeground;
				Console.BackgroundColor = oldBackground;

				Console.WriteLine("Pick a File to work on");
				var fileOptions = new Dictionary<int, string>();
				fileOptions[0] = "new file";
				fileOptions[1] = "enter file path manually";

				// .md files are looked up beside the executable, not in the working directory.
				string currentDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

				var currentDirFiles = Directory.GetFiles(currentDir, "*.md");
				// Skips timestamped backups, whose names end in the date format written during
				// compile, so they don't fill the menu.
				currentDirFiles = currentDirFiles.Where(x => !Regex.Match(x, @"\d+-\d+-\d+ \d+-\d+-\d+").Success).ToArray();

				for (int i = 0; i < currentDirFiles.Length; i++) {
					fileOptions[i + 2] = currentDirFiles[i];
				}
				// This relative path resolves against the working directory, unlike the executable
				// folder scanned above.
				var recentFilesFile = "recentFiles.txt";
				var recentFiles = new List<string>();
				if (File.Exists(recentFilesFile)) {
					var txt = File.ReadAllText(recentFilesFile);
					recentFiles = txt.Replace("\r", "").Split("\n").Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().ToList();

					// Keys so far run 0 to Count-1 without gaps, so Count is the next free key.
					// With three .md files, keys 0–4 are used and recent files start at 5. A
					// recent file may appear twice if it also sits in the executable folder.
					int offset = fileOptions.Count;

					for (int i = 0; i < recentFiles.Count; i++) {
						var recentFile = recentFiles[i];
						fileOptions[offset + i] = recentFile;			
					}
				}

				foreach (var kvp in fileOptions) {
					Console.WriteLine($"{kvp.Key,3}: {kvp.Value}");
				}

				var fileName = "";
				bool? isInteractive = null;
				// Loops until an option yields a name. A bad number, a missing manual path or an
				// unparsable answer just re-prompts.
				while (fileName == "") {
					var answer = Console.ReadLine();

					var parsed = int.TryParse(answer, out var result);

					if (!parsed) {
						Console.WriteLine($"Could not parse your answer: `{answer}`. Please enter a number from the list above.");

					} else if (result == 0) {
						Console.WriteLine("Name your new file");
						fileName = Console.ReadLine();
						// Strips every ".md" and adds one back, so "notes" and "notes.md" both
						// become "notes.md".
						fileName = fileName.Replace(".md", "") + ".md";
						// A new file has nothing to compile, so interactive mode is chosen and the
						// mode prompt is skipped.
						isInteractive = true;

					} else if (result == 1) {
						Console.WriteLine("Enter the entire path to your file");
						var pathName = Console.ReadLine();
						if (File.Exists(pathName)) {
							fileName = pathName;
						} else {
							Console.WriteLine($"File not found: `{pathName}`.");
						}

					} else {
						if (fileOptions.ContainsKey(result)) {
							fileName = fileOptions[result];
						} else {
							Console.WriteLine($"Entry `{result}` not found.");
						}
					}
				}
				Console.WriteLine($"Opening file: `{fileName}`");
				// Only "c" or "i", in either case, ends this loop. Any other key asks again.
				while(!isInteractive.HasValue) {
					Console.WriteLine($"Do you wish to enter (I)nteractive Mode or (C)ompile the file instantly?");
					var key = Console.ReadKey().KeyChar.ToString().ToLower();
					if (key == "c") {
						isInteractive = false;
					} else if (key == "i") {
						isInteractive = true;
					}
					Console.WriteLine();
				}

				var storage = MdSerializer.DeserlializeToStorage(fileName);

				// Putting the chosen file first and then taking Distinct moves it to the top of
				// the list, dropping its older copy.
				recentFiles.Insert(0, fileName);
				
				try{
					File.WriteAllLines(recentFilesFile, recentFiles.Distinct());
				}
				catch(Exception ex){
					Console.WriteLine($"could not save recent files: {ex}");
				}

				if (isInteractive == true) {
					var interactive = new Interactive(storage, fileName);
					interactive.Loop();
					Console.WriteLine($"Press any key to exit.");
					Console.Read();

				} else {
					var originalFile = new FileInfo(fileName);
					// Back up before overwriting. CopyTo without overwrite throws if a backup with
					// the same second-resolution name exists; only the file's own ".md" is replaced.
					originalFile.CopyTo(Regex.Replace(originalFile.FullName, @"\.md$", " backup ") + DateTime.Now.ToString("yyyy-M-dd HH-mm-ss") + ".md");
					MdSerializer.SerializeToMdFile(originalFile.FullName, storage);
				}
				return 0;

			} else {
				// Defaults to false, so without the flag the file is compiled in place.
				var interactiveOption = new Option<bool>("--interactive", () => false, "Run SGS Console in interactive mode, allowing you to browse and edit your entities.");

				var markdownFile = new Argument<FileInfo>("mdfile", "The target markdown storage file that stores your rules and entities.");

				var root = new RootCommand("") {
					interactiveOption,
					markdownFile
				};
				root.Description = "Parse & manipulate Spiral Game System content.";

				// The lambda parameter names match the "mdfile" argument and the "--interactive"
				// option, which is how their parsed values reach it.
				root.Handler = CommandHandler.Create<FileInfo, bool>((FileInfo mdFile, bool interactive) => {
					if (args.Length == 0) {
						Console.WriteLine($"You provided no command line arguments.");
						return 1;
					}

					var storage = new Storage();

					if (interactive) {
						// In interactive mode a missing argument falls back to a default file name
						// in the working directory.
						if (mdFile == null) mdFile = new FileInfo("unnamed SGS file.md");
						storage = MdSerializer.DeserlializeToStorage(mdFile.FullName);
						var interactiveSession = new Interactive(storage, mdFile.FullName);
						interactiveSession.Loop();

					} else {
						if (!string.IsNullOrWhiteSpace(mdFile.FullName)) {
							try {
								storage = MdSerializer.DeserlializeToStorage(mdFile.FullName);
								// Deserializing comes before the backup and write, so a parse
								// failure leaves the file untouched and returns exit code 1.
								mdFile.CopyTo(Regex.Replace(mdFile.FullName, @"\.md$", " backup ") + DateTime.Now.ToString("yyyy-M-dd HH-mm-ss") + ".md");	
								MdSerializer.SerializeToMdFile(mdFile.FullName, storage);


							} catch (Exception ex) {
								Console.WriteLine("Exeption Encountered:\n" + ex);

								Console.ForegroundColor = ConsoleColor.Red;
								Console.WriteLine("Please seek help on the project Discord, or submit a bug report at https://issues.example/sgs-apps");
								Console.WriteLine("\n\nMAKE SURE TO INCLUDE YOURE MARKDOWN FILE, AND THE ABOVE ERROR!\n");
								Console.ResetColor();

								Console.WriteLine($"Press Enter to close window.");
								Console.Read();
								return 1;
							}
						} else {
							Console.WriteLine("Filename was null");
						}
					}
					return 0;
				});
				// Blocks on the async invocation and returns the handler's exit code.
				return root.InvokeAsync(args).Result;
			}
		}
	}
}
