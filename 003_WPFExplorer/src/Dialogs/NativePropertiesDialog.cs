/*
 * Opens the Windows shell properties sheet for a path. Most paths go through ShellExecuteEx with
 * the properties verb. The desktop and personal folder paths instead go through the
 * Shell.Application object: the parent folder's namespace is opened and the item is found there by
 * name. Any failure is silently ignored.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.WindowsAPICodePack.Shell;

namespace WPFExplorer.Dialogs
{
	class NativePropertiesDialog
	{
		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		private extern static bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);
		const int SW_SHOW = 5;
		const uint SEE_MASK_INVOKEIDLIST = 12;
		public static void Open(string path)
		{
			try
			{
				if (path != FSNavigator.pathDesktop && path != FSNavigator.pathPersonalFolders)
				{
					SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
					// The shell reads cbSize to know the layout of the structure it receives.
					info.cbSize = Marshal.SizeOf(info);
					info.lpVerb = "properties";
					info.lpFile = path;
					info.nShow = SW_SHOW;
					info.fMask = SEE_MASK_INVOKEIDLIST;
					ShellExecuteEx(ref info);
				}
				else
				{
					Type shell5Type = Type.GetTypeFromProgID("Shell.Application");
					Shell32.IShellDispatch5 shell5 = (Shell32.IShellDispatch5)Activator.CreateInstance(shell5Type);
					DirectoryInfo dirInfo = new DirectoryInfo(path);
					// A path with no parent throws here, and the catch below absorbs it.
					string folderPath = dirInfo.Parent.FullName;
					string folderName = dirInfo.Name;
					shell5.NameSpace(folderPath).ParseName(folderName).InvokeVerb("properties");
				}
			}
			catch (Exception)
			{

			}
		}
	}
}
