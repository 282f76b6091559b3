using System.Collections.Generic;
using System.IO;

namespace QuabeNix.AllaLia;

public sealed class DeployRunnerProgramFiles
{
    public DeployRunnerProgramFiles(DirectoryInfo folder, string a, string b) { }
    public string DeployVersion { get; }
    public IReadOnlyDictionary<string, byte[]> Files { get; }
    public string Hash { get; }
}
