/*
 * Writes embedded native DLLs to disk and loads them. The constructor runs GetDllInfo to list
 * every manifest resource under the "BelneLia.AspenUFS.Files." prefix that ends in ".dll" and
 * contains "Aspen", then DeployDlls, whose result becomes IsDeployedOk. DeployDlls copies each one
 * into the AspenUFS folder under the user's ApplicationData\BelneLia folder and loads it with
 * LoadLibrary, filling DeployedFullPath and Ptr on the shared DeployedDll entries. CleanUpDlls
 * uses those same entries to free the handles and delete the files, so it has to run after
 * deployment and once the modules are no longer needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace BelneLia.AspenUFS
{
    internal class DllDeployer : IDllDeployer
    {
        /// <summary>
        /// Used both to select resources in GetDllInfo and, when stripped, to make the file name on
        /// disk.
        /// </summary>
        private readonly string _embeddedPath = "BelneLia.AspenUFS.Files.";
        private string _taskSchedId = string.Empty;
        private string _vbsResultFile = string.Empty;
        private string _vbsRunFile = string.Empty;
        private string _deployFolder = "";

        /// <summary>
        /// Filled once by GetDllInfo in the constructor; DeployDlls and CleanUpDlls walk it in the
        /// same order.
        /// </summary>
        private List<DeployedDll> _lstDeployedDlls = new List<DeployedDll>();
        private string _cleanBat = string.Empty;

        public DllDeployer()
        {
            Global.LogDb("DllDeployer contructor - start");
            GetDllInfo();
            Global.LogDb("DllDeployer contructor - about to call DeployDlls()");
            IsDeployedOk = DeployDlls();
            Global.LogDb("DllDeployer contructor - finish");
        }

        /// <summary>
        /// Stops at the first failure: a folder that can't be created, a write error, or a Load
        /// that returns false. Later entries stay unwritten with no DeployedFullPath, while earlier
        /// ones stay on disk and loaded.
        /// </summary>
        public bool DeployDlls()
        {
            string appDataFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string appDataBelneLia = Path.Combine(appDataFolder, "BelneLia");
            // Creation exceptions are only logged; the Exists check after the attempt decides
            // whether the method goes on.
            if (!Directory.Exists(appDataBelneLia))
            {
                Global.LogDb("BelneLia dir in appData doesn't exist so will try to create...");
                try
                {
                    Directory.CreateDirectory(appDataBelneLia);
                }
                catch (Exception exX)
                {
                    Global.LogDb("Exception creating directory for app data belneLia: " + exX.Message);
                }
                if (!Directory.Exists(appDataBelneLia))
                {
                    Global.LogDb("Failed to create directory for app data belneLia");
                    return false;
                }
            }
            string appDataAspenUFS = Path.Combine(appDataBelneLia, "AspenUFS");
            if (!Directory.Exists(appDataAspenUFS))
            {
                
                try
                {
                    Global.LogDb("AspenUFS dir in appData-BelneLia doesn't exist so will try to create...");
                    Directory.CreateDirectory(appDataAspenUFS);
                }
                catch (Exception exX)
                {
                    Global.LogDb("Exception creating directory for app data AspenUFS " + exX.Message);
                }
                if (!Directory.Exists(appDataAspenUFS))
                {
                    Global.LogDb("Failed to create directory for app data AspenUFS ");
                    return false;
                }
            }
            _deployFolder = appDataAspenUFS;
            if (!Directory.Exists(_deployFolder))
            {
                return false;
            }

            Global.LogDb("Ready to start to deploy");
            for (int i = 0; i < _lstDeployedDlls.Count; i++)
            {
                DeployedDll dDll = _lstDeployedDlls[i];
                // Strips the resource prefix to get the file name, so
                // "BelneLia.AspenUFS.Files.AspenX.dll" becomes "AspenX.dll".
                string dllFile = dDll.ResourceFullPath.Replace(_embeddedPath, "");
                string destFilename = Path.Combine(_deployFolder, dllFile);

                dDll.DeployedFullPath = destFilename;
                
                Global.LogDb("destFilename=" + destFilename);
                
                // A failed delete is only logged; if the old file is still locked, FileMode.Create
                // below throws and the method returns false.
                if (File.Exists(destFilename))
                {
                    Global.LogDb("destFilename exists so will delete -- " + destFilename);
                    try
                    {
                        File.Delete(destFilename);
                    }
                    catch (Exception exDeleteX)
                    {
                        Global.LogDb("Exception deleting file: " + exDeleteX.Message);
                    }
                }
                try
                {
                    // Rebuilding the resource name from prefix and file name gives back
                    // ResourceFullPath. A missing stream makes stream.Length throw, which the
                    // catch turns into false.
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(_embeddedPath + dllFile))
                    {
                        using (FileStream outStream = new FileStream(destFilename, FileMode.Create))
                        {
                            // Bounded by the resource length, so ReadByte never reaches the end of
                            // the stream and never returns -1 here.
                            for (int j = 0; j < stream.Length; j++)
                            {
                                outStream.WriteByte((byte)stream.ReadByte());
                            }
                            outStream.Close();
                        }
                    }
                }
                catch (Exception exX)
                {
                    Global.LogDb("destFilename exception deploying -- " + exX.Message);
                    return false;
                }

                try
                {
                    // Each DLL is loaded right after it is written, so its handle is in Ptr before
                    // the next entry starts.
                    if (!dDll.Load())
                    {
                        Global.LogDb("destFilename failed to load");
                        return false;
                    }
                }
                catch (Exception exQ)
                {
                    Global.LogDb("destFilename exception while loading: " + exQ.Message);
                    return false;
                }
                Global.LogDb("destFilename loaded.  About to leave DeployDlls()"); 
            } 
            return true;
        }
        
        /// <summary>
        /// Errors in both retry loops are swallowed, so this never throws and never reports a
        /// handle or file that remained.
        /// </summary>
        public void CleanUpDlls()
        {
            Global.LogDb("Enter CleanupDlls()");
            foreach (DeployedDll ddll in _lstDeployedDlls)
            {
                // i runs from 1 to 4, giving four FreeLibrary attempts 5 ms apart that stop at the
                // first success.
                for (int i = 1; i < 5; i++)
                {
                    try
                    {
                        if (NativeMethods.FreeLibrary(ddll.Ptr))
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(5);
                    }
                    catch
                    {
                    }
                }
                // After a delete, continue goes round again so the next Exists check sees the file
                // gone and breaks; a delete that throws is retried after 5 ms, four passes at
                // most.
                for (int i = 1; i < 5; i++)
                {
                    try
                    {
                        if (File.Exists(ddll.DeployedFullPath))
                        {
                            if (i > 1)
                            {
                                System.Threading.Thread.Sleep(5);
                            }
                            File.Delete(ddll.DeployedFullPath);
                            continue;
                        }
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            Global.LogDb("Exit CleanupDlls()");
        }
        

        /// <summary>
        /// Set only by the constructor; calling DeployDlls again later doesn't update it.
        /// </summary>
        public bool IsDeployedOk
        {
            get;
            private set;
        }

        public List<DeployedDll> LstDeployedDlls
        {
            get
            {
                return _lstDeployedDlls;
            }
        }

        /// <summary>
        /// StartsWith and Contains compare case-sensitively and EndsWith ignores case, so
        /// "BelneLia.AspenUFS.Files.AspenX.DLL" passes but "belnelia.AspenUFS.Files.AspenX.dll"
        /// does not.
        /// </summary>
        private void GetDllInfo()
        {
            Global.LogDb("GetDllInfo - start");
            var theDLLs = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string theDLL in theDLLs)
            {
                if (theDLL.StartsWith(_embeddedPath)
                    && theDLL.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                    && theDLL.Contains("Aspen")
                    )
                {
                    Global.LogDb("GetDllInfo - file found as resource.  To create DeployDLL,  Name: " + theDLL);
                    DeployedDll ddll = new DeployedDll();
                    ddll.ResourceFullPath = theDLL;
                    _lstDeployedDlls.Add(ddll);
                    Global.LogDb("Added dll path from resource to list: " + ddll);
                }
            }

            Global.LogDb("GetDllInfo - finish");
        }
    }
}
