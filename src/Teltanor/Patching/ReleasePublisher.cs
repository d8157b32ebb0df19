/*
 * Declares the serializable data shapes used by patching: a signed document carrying a payload and
 * signature under a key id, trust settings listing public keys as modulus and exponent strings,
 * and a release manifest with packages, per-file expectations and removed paths.
 */
using System;
using System.Collections.Generic;

namespace Teltanor.Patching
{
    [Serializable] public sealed class SignedDocument { public int schemaVersion; public string keyId; public string payload; public string signature; }
    [Serializable] public sealed class PublicPatchKey { public string id; public string modulus; public string exponent; }
    [Serializable] public sealed class PatchTrust { public int schemaVersion = 1; public int apiVersion = 3; public int appearanceVersion = 1; public string compatibilityId = "unity6000.5.7f1-win64-client-base-v1"; public List<PublicPatchKey> keys = new List<PublicPatchKey>(); public bool allowLocalSources; }
    /// <summary>
    /// RuntimeContentVerification.Verify checks these fields: relativePath is joined to the content
    /// root, and size and sha256 must match the bytes on disk.
    /// </summary>
    [Serializable] public sealed class ReleaseFile { public string relativePath; public string sha256; public long size; public string url; public string packageId; }
    [Serializable] public sealed class ContentPackage { public string id; public string revision; public string catalogPath; public string[] dependencies = new string[0]; }
    [Serializable] public sealed class ReleaseManifest
    {
        public int formatVersion = 3, apiVersion = 3, appearanceVersion = 1;
        public long sequence;
        public string releaseId, version, baseCodeVersion, compatibilityId, kind, initializationPath, gameExecutable = "TeltanorOnline.exe";
        public List<ContentPackage> packages = new List<ContentPackage>();
        public List<ReleaseFile> files = new List<ReleaseFile>();
        public List<string> removedFiles = new List<string>();
    }
}
