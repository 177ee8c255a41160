using System;
using System.IO;
using System.Text;

namespace ScreeRecSetup.Until
{
	/// <summary>
	/// File helpers for the role, channel and diagnostics files kept under the roaming AppData
	/// folder.
	/// </summary>
	public static class Utils
	{
		/// <summary>
		/// Returns the path of fileName in folder under the roaming AppData folder, creating the
		/// folder as needed. Returns "" on any failure.
		/// </summary>
		public static string CreatUserRoleFilePath(string fileName, string folder)
		{
			try
			{
				string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), folder);
				if (!Directory.Exists(folderPath))
				{
					Directory.CreateDirectory(folderPath);
				}
				return Path.Combine(folderPath, fileName);
			}
			catch (Exception)
			{
				return "";
			}
		}

		/// <summary>
		/// 覆盖写入文本文件(UTF-8)
		/// </summary>
		public static void TxtFileOverwrite(string path, string text)
		{
			File.WriteAllText(path, text ?? "", Encoding.UTF8);
		}
	}
}
