using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TELTATRO.CoreKit
{
	/// <summary>
	/// File operations on Urls
	/// </summary>
	public class FileSystem
	{
		private static FileSystem smShared = new FileSystem();

		/// <summary> The one file system </summary>
		public static FileSystem Shared
		{
			get { return smShared; }
		}

		/// <summary>
		/// Copies the file, overwriting the target and creating its folder
		/// </summary>
		public void CopyFile(IUrl from, IUrl to)
		{
			Directory.CreateDirectory(to.ToFolder().ToFileSystemPath());
			File.Copy(from.ToFileSystemPath(), to.ToFileSystemPath(), true);
		}

		/// <summary>
		/// Copies the file into the folder under its own name
		/// </summary>
		public void CopyFileToFolder(IUrl file, IUrl folder)
		{
			CopyFile(file, folder.AddFile(Path.GetFileName(file.PlainPath)));
		}

		/// <summary>
		/// Sets or clears the file's read-only flag
		/// </summary>
		public void SetReadOnly(IUrl file, bool readOnly)
		{
			new FileInfo(file.ToFileSystemPath()).IsReadOnly = readOnly;
		}
	}

	/// <summary>
	/// Extensions of strings
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// The runs of letters and digits joined by the joiner: "My Topic (v2)" gives "My_Topic_v2"
		/// </summary>
		public static string ToAlphaNumericString(this string s, string joiner)
		{
			StringBuilder result = new StringBuilder();
			foreach (Match run in Regex.Matches(s, @"[\p{L}\p{Nd}]+"))
			{
				if (result.Length > 0) result.Append(joiner);
				result.Append(run.Value);
			}
			return result.ToString();
		}
	}
}
