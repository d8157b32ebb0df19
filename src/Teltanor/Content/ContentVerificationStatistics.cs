/*
 * Serializable value type holding counters for hashed files and bytes, persistent and locked hits,
 * and total hashing time in milliseconds.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using Teltanor.Patching;
namespace Teltanor.Content
{
    [Serializable]
    public struct ContentVerificationStatistics
    {
        public long hashedFiles, hashedBytes, persistentHits, lockedHits;
        public double hashMilliseconds;
    }
}
