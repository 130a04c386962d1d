using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WPFExplorer.FS
{
	/// <summary>
	/// Reads what Windows has registered for a file extension.
	/// </summary>
	public static class InteropFS
	{
		/// <summary>
		/// The ASSOCSTR values of the strings asked for.
		/// </summary>
		public enum AssocStr
		{
			Executable = 2,
			FriendlyDocName = 3,
			FriendlyAppName = 4,
		}

		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		private static extern int AssocQueryString(int flags, AssocStr str, string pszAssoc, string pszExtra, [Out] StringBuilder pszOut, ref uint pcchOut);

		/// <summary>
		/// Returns "Unknown" when nothing can be read for the extension, which callers test for.
		/// </summary>
		public static string AssocQueryString(AssocStr str, string extension)
		{
			try
			{
				uint length = 1024;
				StringBuilder sb = new StringBuilder((int)length);
				if (AssocQueryString(0, str, extension, null, sb, ref length) == 0)
				{
					return sb.ToString();
				}
			}
			catch (Exception)
			{
			}
			return "Unknown";
		}
	}
}
