// STAND-IN for the client of the game's web site service (the site's server can't be had here).
// It does what the site would be asked to do with an upload: it keeps the tower's XML, as a file
// named after the tower, in a local folder. The folder is the BABEL_UPLOAD_DIR environment
// variable, or "uploads" in the working directory.
using System;
using System.IO;
using System.Text;

namespace Babel
{
	/// <summary>
	/// Stand-in for the web site's service client; only UploadTower is called.
	/// </summary>
	public class BabelService
	{
		public void UploadTower(string User, string Password, string TowerName, string TowerSource, string EnvironmentName)
		{
			string Folder = Environment.GetEnvironmentVariable("BABEL_UPLOAD_DIR");
			if ((Folder == null) || (Folder == ""))
			{
				Folder = "uploads";
			}
			Directory.CreateDirectory(Folder);
			File.WriteAllText(Path.Combine(Folder, TowerName + ".xtw"), TowerSource, Encoding.ASCII);
		}
	}
}
