/*
 * JSON helpers built on JavaScriptSerializer, with a 16 MiB text limit and a nesting limit of 64.
 * Parse turns a null result into an exception, so readers never receive null. The atomic writers
 * write UTF-8 without a BOM to a ".part" file beside the target, flush it to disk and then swap it
 * into place.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Teltanor.Launcher {
    static class JsonFiles {
        static JavaScriptSerializer Serializer() {
            // A new serializer is built for each call; 16 << 20 is 16,777,216 characters.
            return new JavaScriptSerializer { MaxJsonLength = 16 << 20, RecursionLimit = 64 };
        }

        public static T Read<T>(string path) {
            return Parse<T>(File.ReadAllText(path, Encoding.UTF8));
        }

        public static T Parse<T>(string json) {
            var value = Serializer().Deserialize<T>(json);
            // A document whose value is JSON null is rejected here, so callers need no null check.
            if (value == null) throw new InvalidDataException("Nieprawidłowy dokument JSON.");
            return value;
        }

        public static string Serialize(object value) {
            return Serializer().Serialize(value);
        }

        public static void WriteAtomic(string path, object value) {
            WriteTextAtomic(path, Serialize(value));
        }

        /// <summary>
        /// Steps: create the folder, refuse a .part that is a reparse point, write and flush to
        /// disk, then File.Replace over an existing target or File.Move into a new one. The target
        /// therefore changes only once its full new content is on disk.
        /// </summary>
        public static void WriteTextAtomic(string path, string text) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var partial = path + ".part";
            PatchEngine.RejectLink(partial);
            var bytes = new UTF8Encoding(false).GetBytes(text);
            using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(partial, path, null);
            else File.Move(partial, path);
        }
    }

}
