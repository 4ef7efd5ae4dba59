/*
 * Tells the base SecureAssemblyLoader which signer names and assembly names it accepts, and where
 * to look for assemblies. The install path comes from the 32-bit view of HKLM; if no string value
 * can be read there, it falls back to a default under Program Files (x86). Initialize derives the
 * Common directory from that path, calls InitializeLogging, and then appends Common, Common\x86
 * and Common\x64, in that order, through AppendPath.
 */
using System;
using System.IO;
using Microsoft.Win32;
using CommonAssemblyLoader;

namespace ZANG_AssemblyLoader
{
    public class ZANG_AssemblyLoader : SecureAssemblyLoader
    {
        private const String COMMON_DIR = "Common";
        private const String COMMON_x86 = "x86";
        private const String COMMON_x64 = "x64";
        //
        // Registry constants
        //
        private const String REG_PATH_ZANG = @"Software\WeldeVel\ZANG";
        private const String REG_ENTRY_ZANG_INSTALL_PATH = "InstallPath";
        /// <summary>
        /// Built once for each instance from the x86 Program Files folder, so on a typical 64-bit
        /// system it resolves to "Program Files (x86)\WeldeVel\ZANG".
        /// </summary>
        private readonly String DEFAULT_INSTALL_DIR =  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                                                   @"WeldeVel\ZANG");

        protected override string[] ValidSigners
        {
            get
            {
                // Each read builds a new array holding two accepted signer names.
                return new String[] { "WeldeVel Software Technologies Ltd.",
                                      "WeldeVel Software Technologies Inc."};
            }
        }

        protected override string[] ValidAssemblyNames
        {
            get
            {
                // Names are simple assembly names with no file extension, and a new array of
                // sixteen names is built on each read.
                return new String[] { "AsyncIO",
                                      "CommonConfig",
                                      "CommonDotNET",
                                      "CommonStore",
                                      "Data",
                                      "Google.Protobuf",
                                      "log4net",
                                      "MsgAPI",
                                      "MsgDefs",
                                      "NetMQ",
                                      "ProductInfo",
                                      "System.Data.SQLite",
                                      "SQLite.Interop",
                                      "ZANG_Common",
                                      "MsgAPI_MgrSvc",
                                      "ZANG_Licensing"};

            }
        }

        /// <summary>
        /// The registry wins whenever it yields a non-null string, even if that path does not
        /// exist. The default is used only when the read gives null.
        /// </summary>
        protected override string InstallPath
        {
            get
            {
                //
                // If we can read the installation path from the registry, then use that; other wise
                // default to our standard installation path.
                //
                String installPath = InstallPathFromRegistry ?? DEFAULT_INSTALL_DIR;
                DiagLogger.Log("InstallPath:  Result=" + installPath);
                return installPath;
            }
        }

        /// <summary>
        /// Both the x86 and x64 subdirectories are appended whatever the process bitness, so each
        /// run searches all three directories under Common.
        /// </summary>
        public override void Initialize()
        {
            //
            // Determine our root / base installation path.
            //
            String basePath = Path.Combine(InstallPath, COMMON_DIR);
            DiagLogger.Log("Initialize:  basePath=" + basePath);

            // Runs after basePath is computed, so the InstallPath lookup and its DiagLogger output
            // come before logging is set up.
            InitializeLogging();

            //
            // Add the "Common" directory that contains assemblies that work
            // for both x86 and x64.
            //
            AppendPath(basePath);

            //
            // Add the first of two build-specific directories: the "Common\x86"
            // subdirectory that contains code that works on x86.
            //
            String buildSubdirPath = Path.Combine(basePath, COMMON_x86);
            DiagLogger.Log("Initialize:  common (x86) path=" + buildSubdirPath);
            AppendPath(buildSubdirPath);

            //
            // Add the second of two build-specific directories: the "Common\x64"
            // subdirectory that contains code that works on x64.
            //
            buildSubdirPath = Path.Combine(basePath, COMMON_x64);
            DiagLogger.Log("Initialize:  common (x64) path=" + buildSubdirPath);
            AppendPath(buildSubdirPath);
        }

        //==================================================
        // ======== Private / Internal Functions ==========
        //==================================================


        private static String InstallPathFromRegistry
        {
            get
            {
                try
                {
                    // Registry32 makes a 64-bit process read the same WOW6432Node location that a
                    // 32-bit installer writes to.
                    using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                    RegistryView.Registry32))
                    {
                        using (RegistryKey subkey = key.OpenSubKey(REG_PATH_ZANG, writable: false))
                        {
                            // Yields null if the subkey is absent, or if the value is missing or
                            // not a string.
                            String entryValue = subkey?.GetValue(REG_ENTRY_ZANG_INSTALL_PATH) as String;
                            DiagLogger.Log("InstallPathFromRegistry: Result=" + entryValue);
                            return entryValue;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any registry failure is written to the console, not DiagLogger, and turned
                    // into null, so InstallPath falls back to the default directory.
                    Console.WriteLine(e.Message + Environment.NewLine + e.StackTrace);
                    return null;
                }
            }

        }
    }
}
