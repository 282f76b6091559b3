using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuabeNix.Data;

namespace QuabeNix.AllaLia;

/// <summary>
/// The program files of the deploy runner: file name → gzip content, read from the top level of a
/// folder (all files, or those matching searchPattern; none when folder is null), identified by a hash.
/// Empty Files means "download DeployVersion from the server".
/// </summary>
[Serializable]
public sealed class DeployRunnerProgramFiles
{
    public DeployRunnerProgramFiles(DirectoryInfo folder, string deployVersion, string searchPattern)
    {
        DeployVersion = deployVersion;
        var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        using var sha = SHA256.Create();
        if (folder != null)
        {
            foreach (var file in folder.GetFiles(searchPattern ?? "*").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                var data = File.ReadAllBytes(file.FullName);
                files.Add(file.Name, Compression.CompressToGzip(data));
                var name = Encoding.UTF8.GetBytes(file.Name.ToLowerInvariant() + "\0");
                sha.TransformBlock(name, 0, name.Length, null, 0);
                sha.TransformBlock(data, 0, data.Length, null, 0);
            }
        }
        sha.TransformFinalBlock(new byte[0], 0, 0);
        Files = files;
        Hash = string.Concat(sha.Hash.Select(b => b.ToString("x2")));
    }

    public string DeployVersion { get; }

    public IReadOnlyDictionary<string, byte[]> Files { get; }

    /// <summary>SHA-256 over the file names (lower case) and contents.</summary>
    public string Hash { get; }
}
