using System.IO;
using System.Reflection;

namespace EvvaTix
{
  /// <summary>
  /// The installer's terms of use, carried as the plain-text resource "InstallerLegalTerms.txt".
  /// </summary>
  internal static class InstallerLegalTerms
  {
    internal static string LoadFullText()
    {
      using (Stream terms = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallerLegalTerms.txt"))
      using (StreamReader reader = new StreamReader(terms))
        return reader.ReadToEnd();
    }
  }
}
