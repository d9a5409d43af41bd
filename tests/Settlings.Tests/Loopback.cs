using System.Runtime.CompilerServices;

namespace Settlings.Tests;

internal static class Loopback
{
    /// <summary>Router searches from the tests, and from the programs they start, go to this machine only.</summary>
    [ModuleInitializer]
    internal static void KeepSearchesHere() => Environment.SetEnvironmentVariable("SETTLINGS_SSDP", "127.0.0.1:1900");
}
