/*
 * Supplies assemblies the runtime cannot find on its own. The constructor hooks
 * AppDomain.AssemblyResolve, and subclasses provide the allowed names, the allowed signer names
 * and the folders to search through AppendPath. A request is answered from the first folder
 * holding a file whose Authenticode certificate chains and carries a listed signer name. Any other
 * request gets null, so the load fails as usual.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CommonAssemblyLoader
{
    public abstract class SecureAssemblyLoader
    {
        private readonly List<String> searchPaths = new List<String>();

        protected SecureAssemblyLoader()
        {
            // Each instance adds its own handler, so creating two loaders registers the handler
            // twice.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        protected abstract String[] ValidSigners { get; }

        protected abstract String[] ValidAssemblyNames { get; }

        protected abstract String InstallPath { get; }

        public abstract void Initialize();

        protected void AppendPath(String path)
        {
            searchPaths.Add(path);
        }

        protected void InitializeLogging()
        {
            String name = GetType().Name;
            // The listener is keyed by the runtime type name, so repeated calls reuse one listener
            // and one log file.
            if (Debug.Listeners[name] == null)
            {
                Debug.Listeners.Add(new TextWriterTraceListener(Path.Combine(Path.GetTempPath(), name + ".log"), name));
                Debug.AutoFlush = true;
            }
        }

        private Assembly ResolveAssembly(Object sender, ResolveEventArgs args)
        {
            //
            // A listed assembly, from the first search path holding one signed by a valid, trusted signer.
            //
            String name = new AssemblyName(args.Name).Name;
            if (!Array.Exists(ValidAssemblyNames, valid => String.Equals(valid, name, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            // Folders are tried in AppendPath order. A present but unsigned or wrongly signed file
            // is skipped, and the next folder is tried.
            foreach (String path in searchPaths)
            {
                String file = Path.Combine(path, name + ".dll");
                if (File.Exists(file) && IsSignedByValidSigner(file))
                {
                    return Assembly.LoadFrom(file);
                }
            }
            return null;
        }

        private Boolean IsSignedByValidSigner(String file)
        {
            try
            {
                X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // The chain is built without revocation checks. The signer's common name must also
                // equal a ValidSigners entry exactly, and this match is case-sensitive, unlike the
                // name check above.
                return chain.Build(signer) && Array.IndexOf(ValidSigners, signer.GetNameInfo(X509NameType.SimpleName, false)) >= 0;
            }
            catch (CryptographicException)
            {
                // Unsigned or unreadable files throw here and count as not validly signed.
                return false;
            }
        }
    }
}
