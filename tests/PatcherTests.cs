/*
 * Runs the built patcher as a separate mono process against fake install folders and checks its
 * exit code, its output and which files it leaves behind. Install builds a folder whose
 * QuicDoc.exe carries a chosen file version. Patch feeds the patcher text on stdin and returns
 * what it reports. HoldsPayload checks an installed file byte for byte against the copy under
 * Payloads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace QuicDoc._1205.Patch.Tests
{
	// Each test runs the built patcher under mono in a fresh folder, with stubs/ on PATH for regsvr32.
	public class PatcherTests : IDisposable
	{
		static readonly string[] Payloads = { "QDProDBUpdate.exe", "QDSPrtNote12.dll", "qdwschd.exe", "QuicDoc.exe", "QuicDocD.exe" };
		/// <summary>
		/// Each test instance gets its own random temp folder, which is also the patcher's working
		/// directory; Dispose deletes it recursively.
		/// </summary>
		readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public void Dispose() => Directory.Delete(dir, true);

		// Makes folder/QuicDoc.exe with the given file version, or only the folder when version is null.
		string Install(string folder, string version)
		{
			var path = Directory.CreateDirectory(Path.Combine(dir, folder)).FullName;
			if (version == null) return path;
			// Save access writes the dynamic assembly into the install folder, so the patcher
			// finds a real file there.
			var asm = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("QuicDoc"), AssemblyBuilderAccess.Save, path);
			asm.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
			asm.DefineDynamicModule("QuicDoc.exe", "QuicDoc.exe");
			// Turns the AssemblyFileVersion attribute into a version resource, which is where the
			// file version the patcher reads is stored.
			asm.DefineVersionInfoResource();
			asm.Save("QuicDoc.exe");
			return path;
		}

		(int exitCode, string output) Patch(string input = "")
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuicDoc.1205.Patch.exe");
			var info = new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
			using (var proc = Process.Start(info))
			{
				proc.StandardInput.Write(input);
				// Closing stdin lets a prompt that reads past the given input see end of input
				// rather than wait forever.
				proc.StandardInput.Close();
				var output = proc.StandardOutput.ReadToEnd();
				proc.WaitForExit();
				// Reading the low byte as signed maps an exit status of 255 to -1 and 254 to -2,
				// matching the negative codes the tests expect.
				return (unchecked((sbyte)proc.ExitCode), output);
			}
		}

		static bool HoldsPayload(string install, string file) =>
			File.Exists(Path.Combine(install, file)) &&
			File.ReadAllBytes(Path.Combine(install, file)).SequenceEqual(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Payloads", file)));

		[Fact]
		public void PatchesTheDefaultInstall()
		{
			var install = Install("QuicDoc9", "12.0.0.4");
			var (exitCode, output) = Patch();
			Assert.Equal(0, exitCode);
			Assert.Contains("Patch installed successfully.", output);
			Assert.All(Payloads, file => Assert.True(HoldsPayload(install, file), file));
		}

		[Fact]
		public void AsksForTheInstallFolderWhenTheDefaultIsMissing()
		{
			var install = Install("Quic Doc", "12.0.0.5");
			// No QuicDoc9 folder exists here, so the patcher is expected to use the path typed on
			// stdin.
			Assert.Equal(0, Patch(install + "\n").exitCode);
			Assert.All(Payloads, file => Assert.True(HoldsPayload(install, file), file));

			var (exitCode, output) = Patch(Path.Combine(dir, "missing") + "\n");
			Assert.Equal(-1, exitCode);
			Assert.Contains("Installation path unknown", output);
		}

		[Theory]
		[InlineData(null, -8)]
		[InlineData("12.0.0.2", -2)]
		[InlineData("12.0.0.6", -3)]
		[InlineData("11.0.0.4", -6)]
		public void RefusesWhatItMustNotPatchAndWritesNothing(string version, int expected)
		{
			var install = Install("QuicDoc9", version);
			Assert.Equal(expected, Patch().exitCode);
			Assert.DoesNotContain(Payloads, file => HoldsPayload(install, file));
		}

		[Fact]
		public void StopsAtAFailedWrite()
		{
			var install = Install("QuicDoc9", "12.0.0.4");
			// A directory with the second payload's name makes that write fail, so the first
			// payload is written and the later ones are not.
			Directory.CreateDirectory(Path.Combine(install, "QDSPrtNote12.dll"));
			var (exitCode, output) = Patch();
			Assert.Equal(-4, exitCode);
			Assert.Contains("Could not write file", output);
			Assert.True(HoldsPayload(install, "QDProDBUpdate.exe"));
			Assert.DoesNotContain(Payloads.Skip(2), file => HoldsPayload(install, file));
		}
	}
}
