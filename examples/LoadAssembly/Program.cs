/*
 * Registers the ZANG loader, then calls Assembly.Load on each command-line name and prints the
 * full name and file location, or the name and exception message when loading fails.
 */
using System;
using System.Reflection;
using ZANG_AssemblyLoader;

namespace LoadAssembly
{
    public static class Program
    {
        public static void Main(String[] args)
        {
            new ZANG_AssemblyLoader.ZANG_AssemblyLoader().Initialize();

            foreach (String name in args)
            {
                DiagLogger.Log("LoadAssembly:  name={0}", new Object[] { name });
                try
                {
                    Assembly assembly = Assembly.Load(name);
                    Console.WriteLine("{0}  {1}", assembly.FullName, assembly.Location);
                }
                catch (Exception e)
                {
                    // A failing name is reported and the loop moves on to the next argument
                    // instead of stopping.
                    Console.WriteLine("{0}  {1}", name, e.Message);
                }
            }
        }
    }
}
