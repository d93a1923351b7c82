using System;
using BelneLia.AspenUFS;

namespace Example
{
    /// <summary>
    /// For each path on the command line: is the file Aspen-signed, and what LoadAspenAssembly
    /// returned, with ErrMsg when it is not empty.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var wrapper = new AspenUFSWrapper();
            if (!string.IsNullOrEmpty(wrapper.ErrMsg))
            {
                Console.WriteLine("ErrMsg: " + wrapper.ErrMsg);
            }
            foreach (string path in args)
            {
                Console.WriteLine("{0}: Aspen-signed {1}", path, wrapper.VerifyFileIsAspenSigned(path));
                var assembly = wrapper.LoadAspenAssembly(path);
                Console.WriteLine("  LoadAspenAssembly: {0}", assembly == null ? "null" : assembly.FullName);
                if (!string.IsNullOrEmpty(wrapper.ErrMsg))
                {
                    Console.WriteLine("  ErrMsg: " + wrapper.ErrMsg);
                }
            }
        }
    }
}
