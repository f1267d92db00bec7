/*
 * Lets the executable run without separate dependency files. Managed dependencies are embedded as
 * deflate-compressed resources and loaded from memory on demand through AssemblyResolve. The
 * native SQLite interop library for the current bitness is extracted to a temp folder named by a
 * hash and loaded with LoadLibrary. The static constructor fills the lookup tables, and Attach,
 * which runs once per process, preloads the native libraries and then registers the resolver.
 * Resolution tries already-loaded assemblies first, then files in the temp folder, then the
 * embedded resources, and it remembers names it could not find.
 */
using System.Collections;

using System;using System.Collections.Generic;using System.Diagnostics;using System.Globalization;using System.IO;using System.IO.Compression;using System.Linq;using System.Reflection;using System.Runtime.InteropServices;using System.Security.AccessControl;using System.Security.Cryptography;using System.Security.Principal;using System.Text;using System.Threading;
#pragma warning disable 1591
namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads at once.
        /// </summary>
        static readonly object nullCacheLock = new object();

        /// <summary>
        /// Requested full names that failed to resolve; later requests for them return null at
        /// once.
        /// </summary>
        static Dictionary<string, bool> nullCache =
                new Dictionary<string, bool>();

        /// <summary>
        /// Set once by Attach before the resolve handler is registered.
        /// </summary>
        static string tempBasePath;

        /// <summary>
        /// Maps a lower-case assembly name, prefixed with its culture for satellite assemblies, to
        /// its manifest resource name.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
         
        /// <summary>
        /// Uses the same keys as assemblyNames, mapping to symbol resources that are loaded
        /// alongside an assembly when present.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        

        /// <summary>
        /// Native library resources to extract and load in a 32-bit process.
        /// </summary>
        static List<string> preload32List = new List<string>();

        /// <summary>
        /// Native library resources to extract and load in a 64-bit process.
        /// </summary>
        static List<string> preload64List = new List<string>();

        /// <summary>
        /// Expected upper-case hex SHA-1 of each extracted native file, keyed by resource name.
        /// </summary>
        static Dictionary<string, string> checksums = new Dictionary<string, string>();

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, int dwFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Returns an empty string for a null culture, so a null culture and the invariant culture
        /// (whose Name is empty) compare equal.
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
        /// Returns an assembly already loaded in this AppDomain whose simple name and culture
        /// match, ignoring case and version, so a request for any version resolves to the loaded
        /// copy.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                 
                        AssemblyName assemblyName = assembly.GetName();

                        if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                            && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                        {
                            return assembly;
                        }
                 
            }

            return null;
        }

        /// <summary>
        /// Builds a lower-case key with a culture prefix for satellites (e.g. de.mylib), then
        /// checks name.dll and name.exe in the temp folder, then the same names in its 32 or 64
        /// subfolder. Returns null when none exist.
        /// </summary>
        private static Assembly ReadFromDiskCache(string tempBasePath, AssemblyName requestedAssemblyName)
        {
            // Get the properties of the assembly
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }

            string bitness = IntPtr.Size == 8 ? "64" : "32";


            // Try to read the assemly into a pre-determined place on the disk.
 
                    var path = Path.Combine(tempBasePath, name + ".dll");
                    if (File.Exists(path))
                    {
                        return Assembly.LoadFile(path);
                    }

                    path = Path.ChangeExtension(path, "exe");
                    if (File.Exists(path))
                    {
                        return Assembly.LoadFile(path);
                    }
                 
            
            var folderPath = Path.Combine(tempBasePath, bitness);
            
                    path = Path.Combine(folderPath, name + ".dll");
                    if (File.Exists(path))
                    {
                        return Assembly.LoadFile(path);
                    }

                    path = Path.ChangeExtension(path, "exe");
                    if (File.Exists(path))
                    {
                        return Assembly.LoadFile(path);
                    }
                 

            return null;
        }

        /// <summary>
        /// Copies through an 81920-byte buffer until Read returns 0.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A resource ending in .compressed is fully inflated into a MemoryStream rewound to
        /// position 0, so the caller gets a seekable stream with a known Length. Any other resource
        /// is returned as the raw manifest stream.
        /// </summary>
        private static Stream LoadStream(string fullname)
        {
            var current = Assembly.GetExecutingAssembly();
            if (fullname.EndsWith(".compressed"))
            {
                using (var manifestResourceStream = current.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(manifestResourceStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return current.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the dictionary has no entry for name.
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Allocates a buffer of the stream's Length and fills it with a single Read call.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        /// <summary>
        /// Uses the same key scheme as ReadFromDiskCache and returns null when no assembly resource
        /// matches. When a matching symbol resource also exists, both byte arrays are passed to
        /// Assembly.Load.
        /// </summary>
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }

            byte[] assemblyData;
            using (var assemblyStream = LoadStream(assemblyNames, name))
            {
                if (assemblyStream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(assemblyStream);
            }

            using (var pdbStream = LoadStream(symbolNames, name))
            {
                if (pdbStream != null)
                {
                    var pdbData = ReadStream(pdbStream);
                    return Assembly.Load(assemblyData, pdbData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// AssemblyResolve handler. It checks the failure cache, then loaded assemblies, then the
        /// temp folder, then embedded resources. A miss is recorded under the full requested name,
        /// and then Assembly.Load gets one last try for a retargetable reference.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            var requestedAssemblyName = new AssemblyName(e.Name);

            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var cached = ReadFromDiskCache(tempBasePath, requestedAssemblyName);
            if (cached != null)
            {
                return cached;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            

            if (assembly == null)
            {
                  lock (nullCacheLock)
                  {
                      nullCache[e.Name] = true;
                  }

                // Maybe a retargetable reference?
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }
            return assembly;
        }

        /// <summary>
        /// Registers the embedded managed assemblies by lower-case name, the native interop
        /// resource for each bitness, and the checksums used to validate copies already extracted.
        /// </summary>
        static AssemblyLoader()
        {
            // Fill the dictionary of embedded assemblies.
           
                    assemblyNames.Add("entityframework", "costura.entityframework.dll.compressed");
                
                    assemblyNames.Add("entityframework.sqlserver", "costura.entityframework.sqlserver.dll.compressed");
                
                    assemblyNames.Add("bravetor.github", "costura.bravetor.github.dll.compressed");
                
                    assemblyNames.Add("system.data.sqlite", "costura.system.data.sqlite.dll.compressed");
                
                    assemblyNames.Add("system.data.sqlite.ef6", "costura.system.data.sqlite.ef6.dll.compressed");
                
                    assemblyNames.Add("system.data.sqlite.linq", "costura.system.data.sqlite.linq.dll.compressed");
                
                    assemblyNames.Add("system.net.http", "costura.system.net.http.dll.compressed");
                 
            
            
            
            
                    preload32List.Add("costura32.sqlite.interop.dll");
                
            
                    preload64List.Add("costura64.sqlite.interop.dll");
                 
            

            // Checksums are used to detect bad DLLs already extracted (e.g. anti-virus product deleting just one DLL)

            
                    checksums.Add("costura32.sqlite.interop.dll", "4466E57C7B7EBF8450022888376BDDCE8F694B54");
                
            
                    checksums.Add("costura64.sqlite.interop.dll", "A190B79735FD9FBDD130475955C98642712F6A0B");
                 
            
        }

        static void CreateDirectory(string tempBasePath)
        {
            if (!Directory.Exists(tempBasePath))
            {
                Directory.CreateDirectory(tempBasePath);
            }
        }


        /// <summary>
        /// Maps a resource name to a path relative to the temp folder. On a 64-bit process
        /// costura64.x.dll becomes 64\x.dll and costura.x.dll becomes x.dll, and a trailing
        /// .compressed is removed. A prefix for the other bitness is left in place.
        /// </summary>
        static string ResourceNameToPath(string lib)
        {
            var bitness = IntPtr.Size == 8 ? "64" : "32";
            string result = lib;

            if (lib.StartsWith("costura" + bitness + "."))
            {
                // 10 is the length of the costura32. or costura64. prefix.
                result = Path.Combine(bitness, lib.Substring(10));
            }
            else if (lib.StartsWith("costura."))
            {
                result = lib.Substring(8);
            }
            if (result.EndsWith(".compressed"))
            {
                result = result.Substring(0, result.Length - ".compressed".Length);
            }
            return result;
        }

        /// <summary>
        /// Returns the file's SHA-1 as upper-case hex, two digits per byte (40 characters for 20
        /// bytes), the same format used in checksums. The file is opened with shared read, write
        /// and delete access so other processes holding it do not block the check.
        /// </summary>
        static string CalculateChecksum(string filename)
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var bufferedStream = new BufferedStream(stream))
            using (var sha1 = new SHA1CryptoServiceProvider())
            {
                byte[] hash = sha1.ComputeHash(bufferedStream);
                StringBuilder formatted = new StringBuilder(2 * hash.Length);
                foreach (byte b in hash)
                {
                    formatted.AppendFormat("{0:X2}", b);
                }

                return formatted.ToString();
            }
        }

        /// <summary>
        /// Each existing file whose checksum does not match its table entry is deleted. Each
        /// missing file is written from its resource and scheduled for removal at reboot. The
        /// folder then becomes the DLL search directory, and every .dll is loaded so later native
        /// calls find it already in memory.
        /// </summary>
        static void InternalPreloadUnmanagedLibraries(string tempBasePath, IEnumerable<string> libs, Dictionary<string, string> checksums)
        {
            foreach (string i in libs)
            {                

                var resourceName = ResourceNameToPath(i);
                var filename = Path.Combine(tempBasePath, resourceName);

                if (File.Exists(filename))
                {
                    if (CalculateChecksum(filename) != checksums[i])
                    {
                        File.Delete(filename);
                    }
                }

                if (!File.Exists(filename))
                {
                    using (var input = LoadStream(i))
                    using (var output = File.OpenWrite(filename))
                    {
                        CopyTo(input, output);
                    }

                    // The MOVEFILE_DELAY_UNTIL_REBOOT flag with a null target schedules the
                    // extracted file for deletion at the next reboot.
                    MoveFileEx(filename, null, /*MOVEFILE_DELAY_UNTIL_REBOOT*/ 0x4);
                }
            }

            // Adds the temp folder to the native DLL search path so dependencies placed beside the
            // preloaded libraries can be found.
            SetDllDirectory(tempBasePath);

            foreach (string i in libs)
            {
                var resourceName = ResourceNameToPath(i);

                if (resourceName.EndsWith(".dll"))
                {
                    LoadLibrary(Path.Combine(tempBasePath, resourceName));
                }
            }
        }

        /// <summary>
        /// Serialises extraction across processes with a global named mutex derived from the hash.
        /// Full control is granted to the world SID so processes under other accounts can open the
        /// same mutex. The wait lasts up to 60 seconds and otherwise throws TimeoutException; an
        /// abandoned mutex counts as acquired. The mutex is released only if it was obtained.
        /// </summary>
        static void PreloadUnmanagedLibraries(string hash, string tempBasePath, IEnumerable<string> libs, Dictionary<string, string> checksums)
        {
            var mutexId = string.Format("Global\\Costura{0}", hash);
            using (var mutex = new Mutex(false, mutexId))
            {
                var access = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
                var securitySettings = new MutexSecurity();
                securitySettings.AddAccessRule(access);
                mutex.SetAccessControl(securitySettings);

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
                        hasHandle = true;
                    }

                    var bitness = IntPtr.Size == 8 ? "64" : "32";
                    // The bitness subfolder must exist before InternalPreloadUnmanagedLibraries
                    // writes files into it.
                    CreateDirectory(Path.Combine(tempBasePath, bitness));

                    InternalPreloadUnmanagedLibraries(tempBasePath, libs, checksums);
                }
                finally
                {
                    if (hasHandle)
                        mutex.ReleaseMutex();
                }
            }
        }


        /// <summary>
        /// 0 until Attach first runs; it is then set atomically to 1.
        /// </summary>
        private static int isAttached;

        /// <summary>
        /// Only the first call does any work; later or concurrent calls get 1 back from
        /// Interlocked.Exchange and return. The temp folder is Costura\&lt;hash&gt; under the user
        /// temp path. Native libraries are preloaded before the resolve handler is added.
        /// </summary>
        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }
            
            var hash = "B39F53225C3EB865CFDCE4D203A1300C";
            tempBasePath = Path.Combine(Path.Combine(Path.GetTempPath(), "Costura"), hash);

            // An IntPtr.Size of 8 means a 64-bit process, which selects the 64-bit preload list.
            var preload = IntPtr.Size == 8 ? preload64List : preload32List;
            PreloadUnmanagedLibraries(hash, tempBasePath, preload, checksums);

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
#pragma warning restore 1591
 

/// <summary>
/// Marker type that holds the weaver and Costura version strings as constants.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "2.0.0";
    internal const string Costura = "1.6.2.0";
}
