/*
 * Tests the ZANG loader end to end. The static constructor points the registry and configuration
 * folders into a random temp folder and creates test certificates with OpenSSL. Place compiles an
 * empty assembly and either copies it or signs it into a folder. Initialize sets or removes the
 * InstallPath registry value before creating a loader. The facts then check which copy
 * Assembly.Load picks, the default install folder fallback and the shared log file.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CSharp;
using Microsoft.Win32;
using Xunit;

namespace ZANG_AssemblyLoader.Tests
{
    //
    // Fixtures, Mono's registry and trust store live in a temp folder.
    //
    public class ZANG_AssemblyLoaderTests
    {
        /// <summary>
        /// One random folder is shared by every fact. The three folders below are the Common, x86
        /// and x64 locations the first fact expects to be searched in that order.
        /// </summary>
        private static readonly String Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private static readonly String Common = Path.Combine(Root, "Common");
        private static readonly String X86 = Path.Combine(Common, "x86");
        private static readonly String X64 = Path.Combine(Common, "x64");

        static ZANG_AssemblyLoaderTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
            Run("openssl", "req -x509 -nodes -subj \"/CN=Somebody Else\" -keyout Other.key -out Other.pem");
            // This certificate is issued by Other, so it chains to the root installed below.
            Run("openssl", "req -x509 -CA Other.pem -CAkey Other.key -nodes -subj \"/CN=WeldeVel Software Technologies Ltd.\" -keyout WeldeVel.key -out WeldeVel.pem");
            // Same common name, but self-signed and untrusted, so a matching name alone must not
            // pass.
            Run("openssl", "req -x509 -nodes -subj \"/CN=WeldeVel Software Technologies Ltd.\" -keyout Fake.key -out Fake.pem");
            Run("install", "-D Other.pem .mono/certs/Trust/Other.cer");
        }

        [Fact]
        public void LoadsListedWeldeVelSignedAssembliesFromCommonThenX86ThenX64()
        {
            Place("ProductInfo", Common, "WeldeVel");
            Place("Evil", Common, "WeldeVel");
            // The unsigned MsgAPI in Common is expected to be skipped, so the x86 copy should
            // load.
            Place("MsgAPI", Common, null);
            Place("MsgAPI", X86, "WeldeVel");
            Place("MsgAPI", X64, "WeldeVel");
            // MsgDefs signed by Other and by Fake are both expected to be rejected, leaving only
            // the x64 copy.
            Place("MsgDefs", Common, "Other");
            Place("MsgDefs", X86, "Fake");
            Place("MsgDefs", X64, "WeldeVel");
            Initialize(Root);
            Assert.Equal(Path.Combine(Common, "ProductInfo.dll"), Assembly.Load("ProductInfo").Location);
            Assert.Equal(Path.Combine(X86, "MsgAPI.dll"), Assembly.Load("MsgAPI").Location);
            Assert.Equal(Path.Combine(X64, "MsgDefs.dll"), Assembly.Load("MsgDefs").Location);
            // Evil is validly signed yet must fail, so only listed names may load.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("Evil"));
        }

        [Fact]
        public void UsesDefaultFolderWithoutRegistryValue()
        {
            String install = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"WeldeVel\ZANG");
            try
            {
                Place("ZANG_Common", Path.Combine(install, "Common"), "WeldeVel");
                Initialize(null);
                Assert.NotNull(Assembly.Load("ZANG_Common"));
            }
            finally
            {
                // Removes the fixture from the real Program Files folder even when an assertion
                // fails.
                Directory.Delete(install, true);
            }
        }

        [Fact]
        public void LogsTimeStampedLinesToTempFolderThroughOneListener()
        {
            Initialize(Root);
            // A second Initialize lets the last assertion confirm that no extra listener is added.
            Initialize(Root);
            DiagLogger.Log("Test:  Root={0}", new Object[] { Root });
            String log = File.ReadAllText(Path.Combine(Path.GetTempPath(), "ZANG_AssemblyLoader.log"));
            Assert.Matches(@"\d Initialize:  common \(x64\) path=" + X64 + "\n", log);
            Assert.Matches(@"\d Test:  Root=" + Root + "\n", log);
            Assert.Single(Debug.Listeners.OfType<TextWriterTraceListener>());
        }

        private static void Initialize(String installPath)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\WeldeVel\ZANG"))
            {
                if (installPath == null)
                {
                    // Passing false means a missing value does not throw.
                    key.DeleteValue("InstallPath", false);
                }
                else
                {
                    key.SetValue("InstallPath", installPath);
                }
            }
            new ZANG_AssemblyLoader().Initialize();
        }

        private static void Place(String name, String folder, String signer)
        {
            String built = Path.Combine(Root, name + ".dll");
            // Every build writes to the same path in Root, so each Place call overwrites the
            // previous build.
            new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = built }, "class C { }");
            String placed = Path.Combine(Directory.CreateDirectory(folder).FullName, name + ".dll");
            if (signer == null)
            {
                File.Copy(built, placed);
            }
            else
            {
                Run("osslsigncode", String.Format("sign -certs {0}.pem -key {0}.key -in {1} -out \"{2}\"", signer, built, placed));
            }
        }

        private static void Run(String program, String arguments)
        {
            // Root is the working directory, so the relative key and certificate file names
            // resolve there. A nonzero exit code fails the calling test.
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = Root, UseShellExecute = false });
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }
}
