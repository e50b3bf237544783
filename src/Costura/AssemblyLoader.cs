/*
 * Unpacks libraries embedded as resources into a per-build folder under the system temp path, then
 * answers managed load requests from that folder. Attach runs once. It takes the resource list for
 * the process bitness plus the shared list and, while holding a named mutex, writes each resource
 * to disk. Resources ending in .compressed are inflated first, and a file whose SHA-1 differs from
 * the table is rewritten. It then loads every .dll with LoadLibrary and only after that hooks
 * AssemblyResolve. ResolveAssembly looks first at assemblies already in the domain, then at the
 * extracted files, and remembers names it could not find.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Costura
{
    static class AssemblyLoader
    {
        static object nullCacheLock = new object();
        /// <summary>
        /// Full names of requests that found no extracted file. A hit makes ResolveAssembly return
        /// null at once, skipping the domain scan and the disk probes. Only the key matters; the
        /// stored value is always true.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32.dll")]
        static extern uint SetErrorMode(uint uMode);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Maps a null culture to the empty string, so a missing culture and the neutral culture
        /// (whose Name is empty) compare equal in ReadExistingAssembly.
        /// </summary>
        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name and culture name match, ignoring
        /// case, or null. Version and public key are not compared, so a request for version 2.0 is
        /// met by a loaded 1.0 of the same name.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;

            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        /// <summary>
        /// Probes in this order: base\name.dll, base\name.exe, base\&lt;32|64&gt;\name.dll,
        /// base\&lt;32|64&gt;\name.exe. It loads the first one that exists, or returns null. The
        /// name is lowercased to match the extracted file names, so Microsoft.Web.WebView2.Core
        /// becomes microsoft.web.webview2.core.dll.
        /// </summary>
        static Assembly ReadFromDiskCache(string tempBasePath, AssemblyName requestedAssemblyName)
        {
            var name = requestedAssemblyName.Name.ToLowerInvariant();

            // A non-neutral culture is put in front of the name, so a request for Foo with culture
            // fr-FR looks for fr-FR.foo.dll.
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }

            var prefix = IntPtr.Size == 8 ? "64" : "32";
            var assemblyPath = Path.Combine(tempBasePath, name + ".dll");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            // If we can't find a dll with the given name, try looking for an exe.
            assemblyPath = Path.ChangeExtension(assemblyPath, "exe");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            assemblyPath = Path.Combine(Path.Combine(tempBasePath, prefix), name + ".dll");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            // If we can't find a dll with the given name, try looking for an exe.
            assemblyPath = Path.ChangeExtension(assemblyPath, "exe");

            if (File.Exists(assemblyPath))
            {
                return Assembly.LoadFile(assemblyPath);
            }

            return null;
        }

        /// <summary>
        /// AssemblyResolve handler. tempBasePath must already have been set by Attach before this
        /// runs.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                    return null;
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromDiskCache(tempBasePath, requestedAssemblyName);

            // The miss is recorded before the Retargetable attempt, so a later request with the
            // same full name returns null at the cache check and never reaches that attempt.
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        static string tempBasePath;
        static List<string> preloadList = new List<string>();
        static List<string> preload32List = new List<string>();
        static List<string> preload64List = new List<string>();
        /// <summary>
        /// Expected SHA-1 of each extracted file, as 40 uppercase hex characters, keyed by resource
        /// name. Every name in the preload lists needs an entry here, or the lookup during
        /// extraction throws.
        /// </summary>
        static Dictionary<string, string> checksums = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            checksums.Add("costura32.webview2loader.dll", "4992F889460DA4C97F8F8C33634A0A2F1CE17B76");
            checksums.Add("costura64.webview2loader.dll", "39D44B999C1D89C36136804A373D4D427BC7D679");
            checksums.Add("costura.costura.dll.compressed", "1BB14967938D99E768AF208FB54668109E81ABBB");
            checksums.Add("costura.microsoft.web.webview2.core.dll.compressed", "4176D5607859817A0B44A253C34F7EDB3A46F21E");
            checksums.Add("costura.microsoft.web.webview2.winforms.dll.compressed", "3CD10E0AFDD7955716A83D5F5D59859C6F7C7353");
            checksums.Add("costura.microsoft.web.webview2.wpf.dll.compressed", "515C6C1627775CE5149B410F4B19A2F25B41B2A8");

            preload32List.Add("costura32.webview2loader.dll");
            preload64List.Add("costura64.webview2loader.dll");
            preloadList.Add("costura.costura.dll.compressed");
            preloadList.Add("costura.microsoft.web.webview2.core.dll.compressed");
            preloadList.Add("costura.microsoft.web.webview2.winforms.dll.compressed");
            preloadList.Add("costura.microsoft.web.webview2.wpf.dll.compressed");
        }

        static void CreateDirectory(string tempBasePath)
        {
            if (!Directory.Exists(tempBasePath))
            {
                Directory.CreateDirectory(tempBasePath);
            }
        }

        /// <summary>
        /// Turns a resource name into a path relative to the extraction folder. On a 64-bit
        /// process, costura64.webview2loader.dll loses costura64. (10 characters) and becomes
        /// 64\webview2loader.dll. costura.microsoft.web.webview2.core.dll.compressed loses costura.
        /// (8 characters) and .compressed (11) and becomes microsoft.web.webview2.core.dll.
        /// </summary>
        static string ResourceNameToPath(string lib)
        {
            var prefix = IntPtr.Size == 8 ? "64" : "32";
            string path = lib;

            if (lib.StartsWith("costura" + prefix + "."))
            {
                path = Path.Combine(prefix, lib.Substring(10));
            }
            else if (lib.StartsWith("costura."))
            {
                path = lib.Substring(8);
            }

            if (path.EndsWith(".compressed"))
            {
                path = path.Substring(0, path.Length - 11);
            }

            return path;
        }

        /// <summary>
        /// Formats the hash as uppercase hex, two characters per byte. The comparison with the
        /// table is case-sensitive, so the format must stay X2. The share flags let other handles
        /// read, write or delete the file while it is hashed.
        /// </summary>
        static string CalculateChecksum(string filename)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var bs = new BufferedStream(fs))
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                var hash = sha1.ComputeHash(bs);
                var formatted = new StringBuilder(2 * hash.Length);
                foreach (byte b in hash)
                {
                    formatted.AppendFormat("{0:X2}", b);
                }

                return formatted.ToString();
            }
        }

        static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[81920];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Names ending in .compressed are inflated as raw Deflate data into a MemoryStream,
        /// rewound to position 0 so the caller reads from the start. The caller disposes the
        /// returned stream.
        /// </summary>
        static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = currentAssembly.GetManifestResourceStream(fullName))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var target = new MemoryStream();
                    CopyTo(compressStream, target);
                    target.Position = 0;

                    return target;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        static void InternalPreloadUnmanagedLibraries(string tempBasePath, IList<string> libs, Dictionary<string, string> checksums)
        {
            string path;

            foreach (var dll in libs)
            {
                path = ResourceNameToPath(dll);

                var libFile = Path.Combine(tempBasePath, path);

                // If the file already exists, but doesn't have the right checksum, we want to delete it and replace it with the current version.
                if (File.Exists(libFile) && CalculateChecksum(libFile) != checksums[dll])
                {
                    File.Delete(libFile);
                }

                // File.OpenWrite does not truncate. Writing only when the file is absent, whether
                // never written or just deleted, keeps stale bytes from trailing the new content.
                if (!File.Exists(libFile))
                {
                    using (var input = LoadStream(dll))
                    {
                        using (FileStream output = File.OpenWrite(libFile))
                        {
                            CopyTo(input, output);
                        }
                    }
                }
            }

            SetDllDirectory(tempBasePath);

            const uint Flags = 0x0001 | 0x0002 | 0x8000;
            // The previous error mode is saved and restored after the loads, so the change covers
            // only this loop.
            uint oldMode = SetErrorMode(Flags);

            foreach (var dll in libs)
            {
                path = ResourceNameToPath(dll);

                if (!path.EndsWith(".dll"))
                {
                    continue;
                }

                LoadLibrary(Path.Combine(tempBasePath, path));
            }

            SetErrorMode(oldMode);
        }

        /// <summary>
        /// Serializes extraction across processes with a system-wide mutex named from the build
        /// hash. It waits up to 60000 ms and throws TimeoutException if the mutex stays held.
        /// </summary>
        static void PreloadUnmanagedLibraries(string hash, string tempBasePath, List<string> libs, Dictionary<string, string> checksums)
        {
            var mutexId = string.Format("Costura{0}", hash);
            using (var mutex = new Mutex(false, mutexId))
            {
                var hasHandle = false;
                try
                {
                    try
                    {
                        hasHandle = mutex.WaitOne(60000, false);
                        if (hasHandle == false)
                            throw new TimeoutException("Timeout waiting for exclusive access");
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still acquired by this thread, so it counts as
                        // held and is released in finally.
                        hasHandle = true;
                    }

                    var prefix = IntPtr.Size == 8 ? "64" : "32";
                    CreateDirectory(Path.Combine(tempBasePath, prefix));
                    InternalPreloadUnmanagedLibraries(tempBasePath, libs, checksums);
                }
                finally
                {
                    if (hasHandle)
                        mutex.ReleaseMutex();
                }
            }
        }

        static int isAttached;

        public static void Attach()
        {
            // Exchange returns the old value, so only the first caller goes on, even among racing
            // threads.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            var hash = "E859E67290D5D3A4E27C848C41242E5E";

            // The folder is <temp>\Costura\<hash>. The same hash names the mutex, so processes of
            // one build share both.
            tempBasePath = Path.Combine(Path.Combine(Path.GetTempPath(), "Costura"), hash);

            var list = IntPtr.Size == 8 ? preload64List : preload32List;

            var paths = new List<string>();
            paths.AddRange(list);
            paths.AddRange(preloadList);

            PreloadUnmanagedLibraries(hash, tempBasePath, paths, checksums);

            // Subscribed last, because ResolveAssembly needs tempBasePath and the extracted files
            // in place.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
