// Stand-in for the RalreVex GPU test suite (RalreVexGpuTestSuite.exe), a separate program that is not
// in this repository: an empty exe whose FileVersion is 4.10.0.0, embedded in EvvaTix.exe as its payload.
internal static class Program
{
  private static void Main() { }
}
