/*
 * Records one embedded native DLL: its resource name, the path it is written to, and the module
 * handle from loading it. DllDeployer sets the paths and calls Load, and later passes Ptr to
 * FreeLibrary.
 */
using System;
using System.Reflection;

namespace BelneLia.AspenUFS
{
    public class DeployedDll
    {
        private string _resourceFullPath = "";
        private string _deployedFullPath = "";
        private System.Reflection.Assembly _loadedAssembly;

        /// <summary>
        /// Stays IntPtr.Zero until Load runs; LoadLibrary also returns zero when it fails.
        /// </summary>
        private IntPtr _ptr = IntPtr.Zero;

        public string ResourceFullPath
        {
            get
            {
                return _resourceFullPath;
            }
            set
            {
                _resourceFullPath = value;
            }
        }

        public string DeployedFullPath
        {
            get
            {
                return _deployedFullPath;
            }
            set
            {
                _deployedFullPath = value;
            }
        }

        public Assembly LoadedAssembly
        {
            get
            {
                return _loadedAssembly;
            }
            set
            {
                _loadedAssembly = value;
            }
        }

        public IntPtr Ptr
        {
            get
            {
                return _ptr;
            }
            set
            {
                _ptr = value;
            }
        }

        /// <summary>
        /// The result only tells whether the call threw; the returned handle is logged and stored
        /// in Ptr without being checked.
        /// </summary>
        public bool Load()
        {
            Global.LogDb(string.Format("DeployedDll.Load().  DLL name is {0}", DeployedFullPath));
            
            try
            {
                Global.LogDb("About to call LoadLibrary");
                Ptr = NativeMethods.LoadLibrary(DeployedFullPath);
                Global.LogDb("LoadLibrary no exception.  Ptr is " + Ptr.ToString());
            }
            catch (Exception ex)
            {

                Global.LogDb("Exception in LoadLibrary: " + ex.Message);
                if (ex.InnerException != null)
                {
                    Global.LogDb("Inner LoadLibrary Exception: " + ex.InnerException.Message);
                }
                
                return false;
            }
            return true;
        }
    }

}
