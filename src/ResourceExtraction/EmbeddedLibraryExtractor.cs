/*
 * Writes an embedded resource of the executing assembly to the temp folder under a name derived
 * from its SHA-1 hash and returns that path, caching it per resource name. A cached path is reused
 * while its file exists; otherwise the resource is read in full, hashed, and an existing temp file
 * with matching content is reused or the bytes are written.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.IO;
using System.Runtime.CompilerServices;

namespace ResourceExtraction
{
    internal class EmbeddedLibraryExtractor
    {
        /// <summary>
        /// Maps resource name to extracted path for the life of the process; an entry is dropped
        /// only when its file has disappeared.
        /// </summary>
        static Dictionary<string, string> extractedFiles;

        [MethodImpl(MethodImplOptions.NoInlining)]
        static EmbeddedLibraryExtractor()
        {
            extractedFiles = new Dictionary<string, string>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Extract(string resourceName, out string filePath)
        {
            filePath = string.Empty;
            if (extractedFiles.ContainsKey(resourceName))
            {
                filePath = extractedFiles[resourceName];
                if (File.Exists(filePath))
                {
                    return true;
                }
                else
                {
                    // Dropping the stale entry lets the resource be extracted again and re-added
                    // without a duplicate key.
                    extractedFiles.Remove(resourceName);
                }
            }
            byte[] bytes = null;
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            using (var stream = myAssembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    return false;
                }
                bytes = new byte[stream.Length];
                // A single Read must return the whole resource; a short read is treated as failure
                // rather than retried.
                var read = stream.Read(bytes, 0, (int)stream.Length);
                if (read != stream.Length)
                {
                    return false;
                }
            }

            string temp = string.Empty;
            using (SHA1CryptoServiceProvider alg = new SHA1CryptoServiceProvider())
            {
                // Uppercase hex of the 20-byte SHA-1 with dashes removed, so the file name is 40
                // hex characters plus .dll; for example bytes 0A FF print as 0A-FF and become
                // 0AFF.
                string hash = BitConverter.ToString(alg.ComputeHash(bytes)).Replace("-", string.Empty);
                temp = Path.GetTempPath() + hash + ".dll";
                if (File.Exists(temp))
                {
                    byte[] tbytes = File.ReadAllBytes(temp);
                    string thash = BitConverter.ToString(alg.ComputeHash(tbytes)).Replace("-", string.Empty);
                    // An existing file under this name with different content is not overwritten;
                    // Extract reports failure instead.
                    if (hash != thash)
                    {
                        return false;
                    }
                    filePath = temp;
                    extractedFiles.Add(resourceName, filePath);
                    return true;
                }
            }

            try
            {
                File.WriteAllBytes(temp, bytes);
            }
            catch
            {
                return false;
            }

            filePath = temp;
            extractedFiles.Add(resourceName, filePath);
            return true;
        }
    }
}
