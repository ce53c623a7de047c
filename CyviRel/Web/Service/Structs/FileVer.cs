/*
 * Serializable copy of a file's ID and version, converted from the API type by the constructor and
 * back by toMFType.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
  [Serializable]
  public class FileVer
  {
    public int ID;
    public int Version;

    public FileVer(CyviRelAPI.FileVer fileVer)
    {
      ID = fileVer.ID;
      Version = fileVer.Version;
    }

    public FileVer() { }

    public CyviRelAPI.FileVer toMFType()
    {
      // Each call builds a new API object, so later edits to it leave this instance unchanged.
      CyviRelAPI.FileVer ret = new CyviRelAPI.FileVerClass();
      ret.ID = this.ID;
      ret.Version = this.Version;
      return ret;
    }
  }
}
