/*
 * Extends FileSystemEntry with three string fields, created and modified timestamps, and sub-file
 * and sub-folder counts that both start at -2.
 */
using System;
using System.Windows;
using Microsoft.WindowsAPICodePack.Shell;
using System.Windows.Interop;
using NativeOp;

namespace WPFExplorer
{
  public class FSFolder : FileSystemEntry
  {

    public string pimg1;
    public string pimg2;
    public string pimg3;

    public DateTime DateModified { get; set; }

    public DateTime DateCreated { get; set; }

    public int subFiles = -2;
    public int subFolders = -2;
  }
}
