/*
 * Holds a named, described folder as plain data, with a Flags int and its last-change date and
 * user.
 */
using System;

namespace MftDbLib
  {
  public class DesktopFolder
    {
    public Guid DesktopFolderId { get; set; }
    public string FolderName { get; set; }
    public string FolderDescription { get; set; }
    public int Flags { get; set; }
    public DateTime AlterDate { get; set; }
    public string AlterUser { get; set; }
    }
  }
