/*
 * Runs PPCInstall.exe under mono with setup.ini and a MONO_REGISTRY_PATH folder made for each
 * test, checking its exit code of 0 and its printed output. One test writes a registry value in
 * that folder's layout, pointing the ceappmgr.exe app path at the CEAPPMGR.EXE found under stubs;
 * the other gives an empty registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BabelTests
{
	/// <summary>
	/// PPCInstall run as its users run it, against a registry folder of its own (MONO_REGISTRY_PATH).
	/// </summary>
	public class InstallTests
	{
		static string Run(string Registry)
		{
			string here = Path.GetDirectoryName(typeof(InstallTests).Assembly.Location);
			ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(here, "PPCInstall.exe") + "\" setup.ini");
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
			Process install = Process.Start(start);
			string output = install.StandardOutput.ReadToEnd();
			install.WaitForExit();
			Assert.Equal(0, install.ExitCode);
			return output.Trim();
		}

		[Fact]
		public void StartsTheRegisteredAppManagerWithTheSetupFile()
		{
			string stubs = Path.GetDirectoryName(typeof(InstallTests).Assembly.Location);
			// Walks up from the test assembly's folder to the first folder that holds stubs.
			while (!Directory.Exists(Path.Combine(stubs, "stubs")))
				stubs = Path.GetDirectoryName(stubs);
			string registry = Data.Folder();
			string key = Path.Combine(registry, "LocalMachine/software/microsoft/windows/currentversion/app paths/ceappmgr.exe");
			Directory.CreateDirectory(key);
			File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"\" type=\"string\">" + Path.Combine(stubs, "stubs", "CEAPPMGR.EXE") + "</value></values>");
			Assert.Equal("CEAPPMGR.EXE: installing from setup.ini", Run(registry));
		}

		[Fact]
		public void EndsQuietlyWithoutAppManager()
		{
			// With no app manager key the run prints nothing and still exits with 0.
			Assert.Equal("", Run(Data.Folder()));
		}
	}
}
