/*
 * Describes one retired add-in manifest: path, hashes, backup location, entry counts, plus
 * internal bytes, pending path and applied state.
 */
using System.Security.Cryptography;
namespace ModelInput.Setup{
public sealed class RetiredManifest{public string path{get;set;}public string sha256{get;set;}public string replacementSha256{get;set;}public string backup{get;set;}public int removedEntries{get;set;}public int preservedEntries{get;set;}internal byte[] Original;internal byte[] Replacement;internal string Pending;internal bool Applied;}
}
