/*
 * Tests guimake end to end by writing the given files into a fresh temporary folder, starting the
 * built program through dotnet inside it, and reading back what it printed and wrote. Run does the
 * setup, launch and cleanup and returns the exit code, the printed text and the contents of
 * out.txt. Expand wraps Run for runs that must succeed. The error cases instead check the exit
 * code, the start of the printed message, and that out.txt was never created.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace GuiMake.Tests
{
	// Each test runs the built guimake as a separate process, as a user does: the macro table is
	// static and an error waits for a key and exits.
	public class JobTests
	{
		/**************************************************************************
		 * Writes the files, given as name and text pairs, into a new folder and
		 * runs guimake there with the given arguments and standard input closed.
		 * Output is the text of out.txt, or null when none was written.
		 **************************************************************************/
		static (int Code, string Printed, string Output) Run(string[] args, params string[] files)
		{
			string dir = Directory.CreateTempSubdirectory("guimake").FullName;
			// Steps by two because the files alternate name and text, so ("in.txt", "a",
			// "lib.txt", "b") writes two files.
			for (int i = 0; i < files.Length; i += 2)
			{
				File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
			}
			
			ProcessStartInfo info = new ProcessStartInfo("dotnet")
			{
				WorkingDirectory = dir,
				RedirectStandardInput = true,
				RedirectStandardOutput = true
			};
			// The program's own assembly path, given to dotnet, runs the built guimake with the
			// arguments that follow.
			info.ArgumentList.Add(typeof(FileParser).Assembly.Location);
			foreach (string arg in args)
			{
				info.ArgumentList.Add(arg);
			}
			
			using (Process process = Process.Start(info))
			{
				// With standard input closed, the key wait after an error reads end of input and
				// returns, so the test does not hang.
				process.StandardInput.Close();
				// Reading all output before WaitForExit keeps a full output pipe from blocking the
				// child process.
				string printed = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				
				string outFile = Path.Combine(dir, "out.txt");
				string output = File.Exists(outFile) ? File.ReadAllText(outFile) : null;
				// The folder is removed only after out.txt has been read, and the exit code stays
				// readable while the process object is alive.
				Directory.Delete(dir, true);
				return (process.ExitCode, printed, output);
			}
		}
		
		/**************************************************************************
		 * Expands in.txt, one of the files, into out.txt.
		 **************************************************************************/
		static string Expand(params string[] files)
		{
			var result = Run(new[] { "in.txt", "out.txt" }, files);
			Assert.Equal(0, result.Code);
			return result.Output;
		}
		
		/**************************************************************************
		 **************************************************************************/
		[Fact]
		public void Job1_MacrosInOneFile()
		{
			string input =
				"#define greet(name, place)Hello name from place, renamed!#end\n" +
				"#define pair(a, b)<a|b>#end\n" +
				"#define bang !#end\n" +
				"#greet( Ann , \"Oslo, Norway\")\n" +
				"#pair(' x, y ', z)\n" +
				"#pair(,b)\n" +
				"#pair('q')\n" +
				"#bang after\n" +
				"#bang, more\n" +
				"#nothing here\n";
			
			// Each #define line leaves its newline, hence the three leading blank lines. Missing
			// arguments become empty, quotes are stripped, commas inside quotes stay, and an
			// unknown #nothing is copied unchanged.
			Assert.Equal(
				"\n\n\nHello Ann from Oslo, Norway, renamed!\n< x, y |z>\n<|b>\n<q|>\n" +
				"!after\n!, more\n#nothing here\n",
				Expand("in.txt", input));
		}
		
		/**************************************************************************
		 **************************************************************************/
		[Fact]
		public void Job2_NestedCalls()
		{
			string input =
				"#define greet(name, place)Hello name from place!#end\n" +
				"#define wrap(x, y)[#greet(x, y)]#end\n" +
				"#wrap(Carl, Rome)\n" +
				"#wrap(Carl)\n";
			
			// With one argument, wrap passes an empty y, so greet's place comes out empty.
			Assert.Equal("\n\n[Hello Carl from Rome!]\n[Hello Carl from !]\n", Expand("in.txt", input));
		}
		
		/**************************************************************************
		 **************************************************************************/
		[Fact]
		public void Job3_ImportOutsideBody()
		{
			// Each #import puts lib.txt's expansion in place, with its define line reduced to an
			// empty line, so importing twice repeats "lib line".
			Assert.Equal(
				"start\n\nlib line\n\n\nlib line\n\nHi Bo\nend\n",
				Expand(
					"in.txt", "start\n#import lib.txt\n#import lib.txt\n#hi(Bo)\nend\n",
					"lib.txt", "#define hi(n)Hi n#end\nlib line\n"));
		}
		
		/**************************************************************************
		 **************************************************************************/
		[Fact]
		public void Job4_ImportParamInsideBody()
		{
			// The parameter is substituted before the import runs, so #box(a.txt) imports a.txt.
			// The space before ] in the body is kept.
			Assert.Equal(
				"\n\n[part A ]\n[part B ]\n[part A ]\n<part B >\n",
				Expand(
					"in.txt",
					"#define box(f)[#import f ]#end\n#define note()<#import b.txt >#end\n" +
					"#box(a.txt)\n#box(b.txt)\n#box(a.txt)\n#note()\n",
					"a.txt", "part A",
					"b.txt", "part B"));
		}
		
		/**************************************************************************
		 **************************************************************************/
		[Theory]
		[InlineData(null, "Usage: guimake <input file> <output file>")]
		[InlineData("#import lib.txt", "The file 'lib.txt' does not exist.")]
		[InlineData("#define box(f)[#import f ]#end #box(lib.txt)", "The file 'lib.txt' does not exist.")]
		[InlineData("#define (a)x#end", "Function def has no name: ")]
		public void Job5_MistakesPrintWaitAndExit(string input, string message)
		{
			// A null input starts the program with no arguments to get the usage message.
			var result = input == null
				? Run(new string[0])
				: Run(new[] { "in.txt", "out.txt" }, "in.txt", input);
			
			Assert.Equal(255, result.Code);
			Assert.StartsWith(message, result.Printed);
			Assert.Null(result.Output);
		}
	}
}
