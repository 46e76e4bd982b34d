/*
 * Raises itself to administrator, then finds the install folder under the 32-bit Program Files
 * folder or asks the user for it. It then reads the main executable's file version and, when that
 * version is accepted, overwrites five files with embedded resource bytes and registers the DLL
 * with regsvr32. A single exitCode local, which the Write local function captures, holds the first
 * failure. Once it is nonzero, later writes are skipped and registration is not attempted. The
 * process exits with that code after the user presses Enter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace QuicDoc._1205.Patch
{
	class Program
	{
		/// <summary>
		/// When true, Write returns before touching disk, yet exitCode stays 0, so registration
		/// still runs.
		/// </summary>
		static readonly bool test = false;

		static void Main(string[] args)
		{
			AdminRelauncher();

			Console.WriteLine("QuicDoc 12.0.5 Patcher\r\n\r\nNorneRo SelvaVo\r\n\r\nNorneRo LLC\r\n\r\nFor support please call 800-555-0100 or email support@supportdesk.example\r\n\r\n");

			string appDir = string.Empty;
			int exitCode = 0;

			var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
			appDir = System.IO.Path.Combine(pf86, "QuicDoc9");

			if (!Directory.Exists(appDir))
			{
				Console.WriteLine("Could not find QuicDoc installation folder.");
				Console.WriteLine("Please enter or paste the installation folder location.");
				Console.Write(" > ");
				appDir = Console.ReadLine();
			}
			// Checked again because the typed path may not exist either; ReadLine returns null at
			// end of input, and Directory.Exists(null) is false.
			if (!Directory.Exists(appDir))
			{
				Console.WriteLine("Installation path unknown, this program will exit.");
				Console.ReadLine();
				Environment.Exit(-1);
			}

			exitCode = 0;
			bool isReqVer = false;
			var quicDocPath = System.IO.Path.Combine(appDir, "QuicDoc.exe");
			if (!File.Exists(quicDocPath))
			{
				Console.WriteLine("Could not find QuicDoc.exe");
				exitCode = -8;
			}
			else
			{
				var client = FileVersionInfo.GetVersionInfo(quicDocPath);
				// Only major 12, minor 0 and a fourth field (FilePrivatePart) of 3 to 5 set
				// isReqVer; the build field is not checked. For example, 12.0.x.2 gives -2,
				// 12.0.x.6 gives -3 and 11.x gives -6.
				if (client.FileMajorPart == 12 && client.FileMinorPart == 0)
				{
					if (client.FilePrivatePart == 3 |
					client.FilePrivatePart == 4 |
					client.FilePrivatePart == 5)
					{
						isReqVer = true;
					}
					if (client.FilePrivatePart < 3)
					{
						Console.WriteLine("Prerequisite version is not installed. Must be on version 12.0.3.");
						exitCode = -2;
					}
					if (client.FilePrivatePart > 5)
					{
						Console.WriteLine("A newer version is installed.");
						exitCode = -3;
					}
				}
				else
				{
					Console.WriteLine("Invalid version detected. Ensure installed version is 12.0.3.");
					exitCode = -6;
				}
			}

			// isReqVer implies exitCode is still 0, so writes run in order until one fails; it
			// sets -4 and every remaining Write returns early.
			if (isReqVer)
			{
				Write(Path(@"QDProDBUpdate.exe"), Properties.Resources.QDProDBUpdate);
				Write(Path(@"QDSPrtNote12.dll"), Properties.Resources.QDSPrtNote12);
				Write(Path(@"qdwschd.exe"), Properties.Resources.qdwschd);
				Write(Path(@"QuicDoc.exe"), Properties.Resources.QuicDoc);
				Write(Path(@"QuicDocD.exe"), Properties.Resources.QuicDocD);

				// Registers only if every write succeeded; -s suppresses dialogs, the path is
				// quoted for spaces, and a nonzero regsvr32 exit becomes -5.
				if (exitCode == 0)
				{
					using (var proc = new Process())
					{
						var path = Path(@"QDSPrtNote12.dll");
						var x86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
						proc.StartInfo.FileName = System.IO.Path.Combine(x86, @"regsvr32.exe");
						proc.StartInfo.Arguments = " -s \"" + path + "\" ";
						proc.StartInfo.UseShellExecute = false;
						proc.Start();

						proc.WaitForExit();
						if (proc.ExitCode != 0)
						{
							Console.WriteLine(string.Format("RegSvr32 returned exit code: {0}", proc.ExitCode));
							exitCode = -5;
						}
					}
				}
			}

			if(exitCode == 0)
				Console.WriteLine("Patch installed successfully.");
			// Waits for Enter so the messages stay visible before the process ends.
			Console.ReadLine();
			Environment.Exit(exitCode);

			void Write(string fullPath, byte[] data)
			{
				if (exitCode != 0 | test == true) return;
				try
				{
					File.WriteAllBytes(fullPath, data);
				}
				catch (Exception e)
				{
					Console.WriteLine("Could not write file: " + fullPath + "\r\n" + e.Message);
					exitCode = -4;
				}
			}

			string Path(string fileName) => System.IO.Path.Combine(appDir, fileName);
		}

		/// <summary>
		/// If not an administrator, starts this executable again with the runas verb and exits 0;
		/// if starting throws, for example when elevation is refused, it exits -9.
		/// </summary>
		static void AdminRelauncher()
		{
			if (!IsRunAsAdmin())
			{
				ProcessStartInfo proc = new ProcessStartInfo();
				proc.UseShellExecute = true;
				proc.WorkingDirectory = Environment.CurrentDirectory;
				proc.FileName = Assembly.GetEntryAssembly().CodeBase;
				proc.Verb = "runas";
				try
				{
					Process.Start(proc);
					Environment.Exit(0);
				}
				catch (Exception)
				{
					Console.WriteLine("This program must be run as an administrator.");
					Console.ReadLine();
					Environment.Exit(-9);
				}
			}
		}

		/// <summary>
		/// Any failure reading the identity counts as not administrator, which leads to a relaunch.
		/// </summary>
		static bool IsRunAsAdmin()
		{
			try
			{
				WindowsIdentity id = WindowsIdentity.GetCurrent();
				WindowsPrincipal principal = new WindowsPrincipal(id);
				return principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
