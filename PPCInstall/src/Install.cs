using System;

namespace PPCInstall
{
	/// <summary>
	/// Launches the cab install
	/// </summary>
	public class Install
	{
		[STAThread]
		static void Main(string[] Args)
		{
			// Look up the location of CE App Manager in the registry
			try
			{
				// A missing key makes OpenSubKey return null, so the next read throws and the
				// catch below exits silently.
				Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\CEAPPMGR.EXE");
				string sCEAPP;
				// The empty name reads the key's default value, which holds the manager's full
				// path.
				sCEAPP = (string)reg.GetValue("");
				// Launch CE App Manager and pass it the arguments passed in.
				System.Diagnostics.Process.Start( sCEAPP, Args[0]);
			}
			catch(Exception ex)
			{
				// Yeah, we're not doing anything special here. If CE App Manager isn't found
				// a exception is thrown and we just bail. This shouldn't happen.
			}
		}
	}
}
