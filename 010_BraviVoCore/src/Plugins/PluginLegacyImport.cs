/*
 * Support for importing a legacy database: a three-way choice whose default is Cancel, and
 * contracts that inspect a database file by path and decrypt secret blobs.
 */
using System.Collections.Generic;

namespace BraviVo.Core.Plugins;

public enum CeteleImportChoice
{
    Cancel,
    Copy,
    Empty,
}

public interface ILegacyDbInspector
{
    IReadOnlyDictionary<string, long> Counts(string path);
    IReadOnlyList<KeyValuePair<string, string>> Secrets(string path);
    string Setting(string path, string key);
    bool RewriteSecrets(string path, IReadOnlyDictionary<string, string> changes);
    bool CleanCopy(string path);
}

public interface ILegacySecretReader
{
    string Decrypt(byte[] blob);
}
