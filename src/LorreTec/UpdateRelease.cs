/*
 * Holds one published update: parsed and display version, download address, notes and publication
 * time text.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Media;

namespace LorreTec
{
  internal sealed class UpdateRelease
  {
    public Version Version;
    public string VersionText;
    public Uri DownloadUrl;
    public string Notes;
    public string PublishedAt;
  }
}
