/*
 * Checks that release files on disk match their expected size and SHA-256 before use, and
 * remembers successful checks in two ways. One is an open read-only handle per path, called a
 * lease, which blocks writers while it is held. The other is a per-path stamp built from NTFS file
 * identity and timestamps. The constructor loads earlier stamps from a DPAPI-protected receipt
 * under the content root, and Save writes the stamp table back. Verify checks leases first, then
 * stamps, and hashes only when neither matches. Both tables are guarded by one lock, and after
 * Dispose closes all leases, Verify throws.
 */
using System.Collections.Generic;
using Teltanor.Patching;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
namespace Teltanor.Content
{
public sealed class RuntimeContentVerification:System.IDisposable
{
/// <summary>
/// When true, stored stamps are ignored, so every verification that misses a lease rehashes;
/// successful results are still recorded and can be saved.
/// </summary>
readonly bool forceHashes;
/// <summary>
/// Guards entries, leases and the disposed transition.
/// </summary>
readonly object gate=new object();
/// <summary>
/// Serializes Save calls so two writers never race on the receipt file; it is always taken before
/// gate, never inside it.
/// </summary>
readonly object saveGate=new object();
/// <summary>
/// Keys are release-relative paths compared case-insensitively, so 'Content/A.bin' and
/// 'content/a.bin' share one entry.
/// </summary>
readonly Dictionary<string,Entry>entries=new Dictionary<string,Entry>(System.StringComparer.OrdinalIgnoreCase);
readonly Dictionary<string,Lease>leases=new Dictionary<string,Lease>(System.StringComparer.OrdinalIgnoreCase);
readonly string root;
readonly string receiptPath;
/// <summary>
/// SHA-256 of a fixed label plus the upper-cased root, passed to DPAPI as entropy, so a receipt
/// copied under a different root fails to decrypt.
/// </summary>
readonly byte[]entropy;
volatile bool disposed;
/// <summary>
/// Updated with Interlocked outside the lock; Statistics reads each counter separately, so a
/// snapshot may mix values from concurrent verifications.
/// </summary>
long hashedFiles,hashedBytes,persistentHits,lockedHits,hashTicks;
[DllImport("crypt32.dll",SetLastError=true,CharSet=CharSet.Unicode,ExactSpelling=true)]static extern bool CryptProtectData(ref Blob input,string description,ref Blob entropy,System.IntPtr reserved,System.IntPtr prompt,int flags,out Blob output);
[DllImport("crypt32.dll",SetLastError=true,ExactSpelling=true)]static extern bool CryptUnprotectData(ref Blob input,System.IntPtr description,ref Blob entropy,System.IntPtr reserved,System.IntPtr prompt,int flags,out Blob output);
[DllImport("kernel32.dll")]static extern System.IntPtr LocalFree(System.IntPtr pointer);
/// <summary>
/// Converts Stopwatch ticks to milliseconds, e.g. 20,000,000 ticks at a frequency of 10,000,000
/// gives 2000 ms.
/// </summary>
public ContentVerificationStatistics Statistics{get{return new ContentVerificationStatistics{
hashedFiles=Interlocked.Read(ref hashedFiles),
hashedBytes=Interlocked.Read(ref hashedBytes),
persistentHits=Interlocked.Read(ref persistentHits),
lockedHits=Interlocked.Read(ref lockedHits),
hashMilliseconds=(double)Interlocked.Read(ref hashTicks)*1000/System.Diagnostics.Stopwatch.Frequency
};}}
public RuntimeContentVerification(string directory):this(directory,false){}
public RuntimeContentVerification(string directory,bool force)
{
forceHashes=force;
// Trailing separators are trimmed so "C:\Game\" and "C:\Game" give the same entropy and receipt
// path.
root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
receiptPath=ContentProtocol.Combine(root,".teltanor/runtime-verified-data-v1.bin");
using(var sha=SHA256.Create())entropy=sha.ComputeHash(Encoding.UTF8.GetBytes("Teltanor-runtime-content-v1\n"+root.ToUpperInvariant()));
// Stamps and DPAPI are Windows-only; elsewhere the table starts empty and every Verify hashes,
// because FileStamp.Read returns null.
if(System.Environment.OSVersion.Platform!=System.PlatformID.Win32NT)return;
try{if(!File.Exists(receiptPath)||new FileInfo(receiptPath).Length>16777216)return;
var unprotectedBytes=Protect(File.ReadAllBytes(receiptPath),false);
if(unprotectedBytes.Length>16777216)return;
var receipt=Deserialize(unprotectedBytes);
if(receipt==null||receipt.version!=1||receipt.files==null||receipt.files.Count>20000)return;
var loaded=new Dictionary<string,Entry>(System.StringComparer.OrdinalIgnoreCase);
// Any malformed record rejects the whole receipt: paths must sit under Content/, hashes must be 64
// hex characters, and stamps must be non-empty and at most 256 characters; the throw lands in the
// catch below, which clears entries.
foreach(var f in receipt.files){if(f==null||f.path==null||!f.path.StartsWith("Content/",System.StringComparison.Ordinal)||f.size<0||f.sha256==null||f.sha256.Length!=64||f.sha256.Any(c=>!System.Uri.IsHexDigit(c))||string.IsNullOrEmpty(f.stamp)||f.stamp.Length>256)throw new System.IO.InvalidDataException("Invalid content verification receipt.");
// Relative is called only to validate, throwing on a path it rejects; a case-insensitive duplicate
// makes Add throw ArgumentException, which also discards the receipt, since records reach entries
// only after all pass.
ContentProtocol.Relative(f.path);loaded.Add(f.path,f);}
foreach(var p in loaded)entries.Add(p.Key,p.Value);
}catch(System.Exception ex)when(ex is System.IO.IOException||ex is System.IO.InvalidDataException||ex is System.UnauthorizedAccessException||ex is System.Security.Cryptography.CryptographicException||ex is System.ArgumentException||ex is System.ComponentModel.Win32Exception){entries.Clear();}
}
/// <summary>
/// Returns the absolute path once the file matches file.size and file.sha256, otherwise throws; on
/// success with a non-null stamp the opened stream is kept as a lease until the next Verify of that
/// path or Dispose.
/// </summary>
public string Verify(ReleaseFile file)
{
if(file==null)throw new System.ArgumentNullException("file");
var path=ContentProtocol.Combine(root,file.relativePath);
// Only Content/ paths enter the persistent table; other files can still hold leases but are hashed
// on every fresh verification.
var cacheable=file.relativePath.StartsWith("Content/",System.StringComparison.Ordinal);
Lease locked=null;bool publish=false;
lock(gate)
{
if(disposed)throw new System.ObjectDisposedException("RuntimeContentVerification");
Lease existing;
// Lease fast path: the expected size and hash must equal the lease's, and a stamp re-read by path
// must equal the leased one; ReadPath returns null on IO errors, which never matches because
// leases are stored only with non-null stamps.
if(leases.TryGetValue(file.relativePath,out existing)&&existing.size==file.size&&string.Equals(existing.sha256,file.sha256,System.StringComparison.OrdinalIgnoreCase)&&existing.stamp!=null&&existing.stamp==FileStamp.ReadPath(path))
{
Interlocked.Increment(ref lockedHits);
return path;
}
}
// Opening and hashing happen outside gate so slow disk work doesn't block other Verify calls.
locked=new Lease();
try
{
// FileShare.Read admits other readers but denies writers while this handle stays open.
locked.stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1,FileOptions.None);
if(locked.stream.Length!=file.size)throw new System.IO.InvalidDataException("Zasób wymaga naprawy przez patcher: "+file.relativePath);
// Stamp is read from the held handle before hashing so it describes exactly the file being
// verified.
locked.stamp=FileStamp.Read(locked.stream.SafeFileHandle);
locked.sha256=file.sha256;locked.size=file.size;
bool persistent;
lock(gate)
{
if(disposed)throw new System.ObjectDisposedException("RuntimeContentVerification");
Entry entry;
// Skips hashing only when the stored entry's size, hash and stamp all equal the current ones; e.g.
// a file rewritten with the same size still gets a new change time and so a different stamp.
persistent=cacheable&&!forceHashes&&locked.stamp!=null&&entries.TryGetValue(file.relativePath,out entry)&&entry.size==file.size&&string.Equals(entry.sha256,file.sha256,System.StringComparison.OrdinalIgnoreCase)&&entry.stamp==locked.stamp;
}
if(persistent)Interlocked.Increment(ref persistentHits);
else
{
var started=System.Diagnostics.Stopwatch.GetTimestamp();
var actual=ContentProtocol.Sha256(path);
Interlocked.Add(ref hashTicks,System.Diagnostics.Stopwatch.GetTimestamp()-started);
Interlocked.Increment(ref hashedFiles);Interlocked.Add(ref hashedBytes,file.size);
if(!string.Equals(actual,file.sha256,System.StringComparison.OrdinalIgnoreCase))throw new System.IO.InvalidDataException("Zasób wymaga naprawy przez patcher: "+file.relativePath);
}
// A stamp that moved during hashing means the hash can't be tied to this stamp, so the call fails
// instead of recording it.
var finalStamp=FileStamp.Read(locked.stream.SafeFileHandle);
if(locked.stamp!=null&&locked.stamp!=finalStamp)throw new System.IO.IOException("Content changed while being verified.");
lock(gate)
{
if(disposed)throw new System.ObjectDisposedException("RuntimeContentVerification");
// Overwrites any earlier entry with the post-hash stamp, including when forceHashes made this call
// hash.
if(cacheable&&finalStamp!=null)entries[file.relativePath]=new Entry{path=file.relativePath,size=file.size,sha256=file.sha256,stamp=finalStamp};
if(finalStamp!=null)
{
// The previous lease is closed before replacement, so each path holds at most one open handle.
Lease old;if(leases.TryGetValue(file.relativePath,out old))old.Dispose();
leases[file.relativePath]=locked;
// Tells the finally block to keep the stream open; on a throw or a null stamp the handle is
// closed.
publish=true;
}
}
return path;
}
finally{if(!publish)locked.Dispose();}
}
/// <summary>
/// Copies entries under gate, then encrypts and writes outside it so Verify isn't held up by disk
/// IO; ordinal sorting makes identical tables serialize identically, an empty table leaves any
/// existing receipt alone, and IO, access, DPAPI and Win32 failures are swallowed.
/// </summary>
public void Save()
{
if(System.Environment.OSVersion.Platform!=System.PlatformID.Win32NT||disposed)return;
try{lock(saveGate){Receipt receipt;
lock(gate)
{
if(disposed)return;
receipt=new Receipt{files=entries.Values.OrderBy(v=>v.path,System.StringComparer.Ordinal).ToList()};
}
if(receipt.files.Count==0)return;
var protectedBytes=Protect(Serialize(receipt),true);var target=ContentProtocol.Combine(root,".teltanor/runtime-verified-data-v1.bin");Directory.CreateDirectory(Path.GetDirectoryName(target));
// The uniquely named temporary file is flushed to disk and then swapped in with Replace or Move;
// the finally deletes it if the swap didn't consume it.
var temporary=target+"."+System.Guid.NewGuid().ToString("N")+".tmp";
try{using(var temp=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){temp.Write(protectedBytes,0,protectedBytes.Length);temp.Flush(true);}if(File.Exists(target))File.Replace(temporary,target,null);else File.Move(temporary,target);}finally{if(File.Exists(temporary))File.Delete(temporary);}
}}catch(System.Exception ex)when(ex is System.IO.IOException||ex is System.UnauthorizedAccessException||ex is System.Security.Cryptography.CryptographicException||ex is System.ComponentModel.Win32Exception){}
}
/// <summary>
/// Layout: magic, version 1, a count of 0 to 20000, then per entry path, sha256 and stamp as
/// length-prefixed UTF-8 strings and size as Int64; trailing bytes are rejected, and a short buffer
/// throws EndOfStreamException, which the constructor catches as IOException.
/// </summary>
static Receipt Deserialize(byte[]raw)
{
using(var stream=new MemoryStream(raw))using(var reader=new BinaryReader(stream,Encoding.UTF8))
{
if(reader.ReadInt32()!=MagicValue||reader.ReadInt32()!=1)throw new InvalidDataException("Unknown verification receipt.");
var count=reader.ReadInt32();if(count<0||count>20000)throw new InvalidDataException("Oversized verification receipt.");
var result=new Receipt();
for(int i=0;i<count;i++)result.files.Add(new Entry{path=reader.ReadString(),sha256=reader.ReadString(),stamp=reader.ReadString(),size=reader.ReadInt64()});
if(stream.Position!=stream.Length)throw new InvalidDataException("Trailing verification receipt data.");
return result;
}
}
/// <summary>
/// Field order must stay in step with Deserialize.
/// </summary>
static byte[]Serialize(Receipt receipt)
{
using(var stream=new MemoryStream())using(var writer=new BinaryWriter(stream,Encoding.UTF8))
{
writer.Write(MagicValue);writer.Write(1);writer.Write(receipt.files.Count);
foreach(var f in receipt.files){writer.Write(f.path);writer.Write(f.sha256);writer.Write(f.stamp);writer.Write(f.size);}
writer.Flush();return stream.ToArray();
}
}
/// <summary>
/// Repeated calls return early; clearing entries without Save drops results not yet written.
/// </summary>
public void Dispose()
{
lock(gate)
{
if(disposed)return;
disposed=true;
foreach(var lease in leases.Values)lease.Dispose();
leases.Clear();entries.Clear();
}
}
/// <summary>
/// Calls CryptProtectData when encrypt is true and CryptUnprotectData otherwise, with the per-root
/// entropy and prompts forbidden; inputs go into HGlobal memory freed in finally, DPAPI's output is
/// released with LocalFree, and failure or output outside 1 byte to 16 MiB throws
/// CryptographicException.
/// </summary>
byte[]Protect(byte[]raw,bool encrypt)
{
var input=new Blob{length=raw.Length,bytes=Marshal.AllocHGlobal(raw.Length)};
var optionalEntropy=new Blob{length=entropy.Length,bytes=Marshal.AllocHGlobal(entropy.Length)};
var output=new Blob();
try
{
Marshal.Copy(raw,0,input.bytes,raw.Length);
Marshal.Copy(entropy,0,optionalEntropy.bytes,entropy.Length);
bool ok=encrypt?CryptProtectData(ref input,"Teltanor verified local content",ref optionalEntropy,System.IntPtr.Zero,System.IntPtr.Zero,CryptProtectUiForbidden,out output):CryptUnprotectData(ref input,System.IntPtr.Zero,ref optionalEntropy,System.IntPtr.Zero,System.IntPtr.Zero,CryptProtectUiForbidden,out output);
if(!ok)throw new System.Security.Cryptography.CryptographicException("DPAPI receipt authentication failed.");
if(output.length<1||output.length>16777216)throw new System.Security.Cryptography.CryptographicException("Invalid receipt size.");
var result=new byte[output.length];Marshal.Copy(output.bytes,result,0,result.Length);return result;
}
finally{Marshal.FreeHGlobal(input.bytes);Marshal.FreeHGlobal(optionalEntropy.bytes);if(output.bytes!=System.IntPtr.Zero)LocalFree(output.bytes);}
}
/// <summary>
/// Matches the DATA_BLOB layout: a DWORD length followed by a pointer.
/// </summary>
struct Blob{public int length;public System.IntPtr bytes;}
sealed class Lease:System.IDisposable
{
public FileStream stream;
public string sha256;
public string stamp;
public long size;
public void Dispose(){if(stream!=null)stream.Dispose();stream=null;}
}
/// <summary>
/// One remembered verification, where stamp ties the hash to a specific file identity and set of
/// timestamps.
/// </summary>
sealed class Entry{public string path;public string sha256;public string stamp;public long size;}
sealed class Receipt{public int version=1;public List<Entry>files=new List<Entry>();}
/// <summary>
/// Builds a string from an open handle identifying the file and its timestamps, or returns null
/// when the platform, file system or file gives none.
/// </summary>
static class FileStamp
{
[StructLayout(LayoutKind.Sequential)]struct Info
{
public System.UInt32 attributes;
public System.Runtime.InteropServices.ComTypes.FILETIME creation,access,write;
public System.UInt32 volume,sizeHigh,sizeLow,links,indexHigh,indexLow;
}
/// <summary>
/// Mirrors FILE_BASIC_INFO, requested with class 0 (FileBasicInfo).
/// </summary>
[StructLayout(LayoutKind.Sequential)]struct Basic
{
public System.Int64 creation,access,write,change;
public System.UInt32 attributes;
}
[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetFileInformationByHandle(SafeFileHandle file,out Info info);
[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetFileInformationByHandleEx(SafeFileHandle file,int kind,out Basic info,uint size);
[DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode,ExactSpelling=true)]static extern bool GetVolumeInformationByHandleW(SafeFileHandle file,System.Text.StringBuilder volume,int volumeSize,out uint serial,out uint maxComponent,out uint flags,System.Text.StringBuilder system,int systemSize);
/// <summary>
/// Keyed by volume serial and shared by all instances, so each volume's file system name is queried
/// once per process.
/// </summary>
static readonly Dictionary<uint,bool>supportedVolumes=new Dictionary<uint,bool>();
static readonly object volumeGate=new object();
public static string ReadPath(string path)
{try{using(var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1,FileOptions.None))return Read(file.SafeFileHandle);}catch(System.IO.IOException){return null;}catch(System.UnauthorizedAccessException){return null;}}
public static string Read(SafeFileHandle file)
{
if(System.Environment.OSVersion.Platform!=System.PlatformID.Win32NT)return null;
Info info;Basic basic;
if(!GetFileInformationByHandle(file,out info)||!GetFileInformationByHandleEx(file,0,out basic,(uint)Marshal.SizeOf(typeof(Basic))))return null;
bool suitable;
lock(volumeGate)
{
if(!supportedVolumes.TryGetValue(info.volume,out suitable))
{
var system=new System.Text.StringBuilder(32);uint serial,maxComponent,flags;
// Only NTFS volumes produce stamps.
suitable=GetVolumeInformationByHandleW(file,null,0,out serial,out maxComponent,out flags,system,system.Capacity)&&system.ToString()=="NTFS";
supportedVolumes[info.volume]=suitable;
}
}
// 0x400 is FILE_ATTRIBUTE_REPARSE_POINT, so reparse points get no stamp, nor do files without a
// positive change time.
if(!suitable||(info.attributes&0x400u)!=0||basic.change<=0)return null;
// Format is volume:index:size:creation:write:change, e.g. volume 0x1A2B3C4D, index 0x5F and size
// 1024 give "1a2b3c4d:000000000000005f:1024:..." followed by the decimal FILETIME values.
return info.volume.ToString("x8")+":"+info.indexHigh.ToString("x8")+info.indexLow.ToString("x8")+":"+(((ulong)info.sizeHigh<<32)|info.sizeLow).ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+basic.creation.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+basic.write.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+basic.change.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
}
/// <summary>
/// First Int32 of every receipt; Deserialize rejects any other value.
/// </summary>
const int MagicValue=827737677;
/// <summary>
/// CRYPTPROTECT_UI_FORBIDDEN: DPAPI fails rather than show a prompt.
/// </summary>
const int CryptProtectUiForbidden=1;
}
}
