/*
 * Turns an encrypted embedded resource into a loaded assembly and uses it, through reflection, to
 * check files before loading them. The constructor calls Init, which finds the first manifest
 * resource ending in "data.bin", decrypts it with AesEncryption.Decrypt, loads it from memory,
 * then looks up type BelneLia.AspenUFS.AspenUFSCore and its VerifyFileIsAspenSigned method. Any
 * failure sets FailedAssemblyLoad and ErrMsg, and from then on the public methods return false or
 * null instead of throwing. VerifyFileIsAspenSigned and LoadAspenAssembly create a fresh instance
 * of the loaded type for each call and invoke the cached method; LoadAspenAssembly loads a file
 * from disk only when that check returns true.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BelneLia.AspenUFS
{
    public class AspenUFSWrapper
    {
        /// <summary>
        /// Static, so the decrypted assembly is loaded once per process; later instances skip
        /// decryption in LoadAssemblyInternal and only fill their own type and method fields
        /// through LoadMethods.
        /// </summary>
        private static Assembly _assemUFS = null;
        private Type _typeAspenUFS = null;
        private MethodInfo _miVerifyFileIsAspenSigned = null;
        /// <summary>
        /// Once set, no load or verify method on this instance tries again; they return false or
        /// null.
        /// </summary>
        private bool _failedAssemblyLoad = false;
        private byte[][] _name;
        private DllDeployer _dllDeployer;

        /// <summary>
        /// Fills a caller-allocated buffer with the encrypted payload; LoadAssembly sizes that
        /// buffer from GetUFSDataSize.
        /// </summary>
        [DllImport("AspenUFSData.Dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetUFSData(byte[] buffer, int key);

        [DllImport("AspenUFSData.Dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetUFSShortData(byte[] buffer, int key);

        /// <summary>
        /// LoadAssembly reports a result of 0 as invalid data.
        /// </summary>
        [DllImport("AspenUFSData.Dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetUFSDataSize();

        /// <summary>
        /// LoadAspenAssembly clears this at the start of each call, while the load methods only
        /// overwrite it.
        /// </summary>
        private string _errMsg = string.Empty;
        
        public AspenUFSWrapper()
        {
            Init();
        }

        public string ErrMsg
        {
            get
            {
                return _errMsg;
            }
            set
            {
                _errMsg = value;
            }
        }

        internal bool FailedAssemblyLoad
        {
            get
            {
                return _failedAssemblyLoad;
            }
            private set
            {
                _failedAssemblyLoad = value;
            }
        }

        /// <summary>
        /// Returns false without throwing when loading failed, when the method was not found, or
        /// when the invoke throws, so a false result doesn't say which happened; ErrMsg is not
        /// touched here.
        /// </summary>
        public bool VerifyFileIsAspenSigned(string fileToCheck)
        {
            bool rtn = false;
            if (FailedAssemblyLoad)
            {
                return false;
            }
            if (_miVerifyFileIsAspenSigned == null)
            {
                return false;
            }

            try
            {
                // The target is an instance method, so each call needs an object to invoke it on.
                object typeInstance = Activator.CreateInstance(_typeAspenUFS);
                // The unboxing cast throws if the method returns anything but a bool, and the
                // catch turns that into false as well.
                rtn = (bool)_miVerifyFileIsAspenSigned.Invoke(typeInstance, new object[] { fileToCheck });
            }
            catch (Exception)
            {
                rtn = false;
            }
            return rtn;
        }

        /// <summary>
        /// Returns null on every failure with the reason in ErrMsg, except when the check simply
        /// returns false, which gives null with ErrMsg left empty.
        /// </summary>
        public Assembly LoadAspenAssembly(string assemblyFile)
        {
            ErrMsg = string.Empty;
            Assembly assemToReturn = null;
            if (FailedAssemblyLoad)
            {
                ErrMsg = "Failed to load AspenUFS assembly";
                return null;
            }
            if (_miVerifyFileIsAspenSigned == null)
            {
                ErrMsg = "Failed to initialize function to verify that file signed by Aspen.";
                return null;
            }
            bool rtn = false;
            try
            {
                object typeInstance = Activator.CreateInstance(_typeAspenUFS);
                rtn = (bool)_miVerifyFileIsAspenSigned.Invoke(typeInstance, new object[] { assemblyFile });
            }
            catch (Exception exX)
            {
                ErrMsg = string.Format("Error invoking function to verify that file signed by Aspen: {0}", exX.Message);
                assemToReturn = null;
            }

            // Also reached after an invoke exception, since rtn stays false, so a check that threw
            // never leads to loading the file.
            if (!rtn)
            {
                return null;
            }

            try
            {
                // Loads from exactly the path that just passed the check.
                assemToReturn = Assembly.LoadFile(assemblyFile);
            }
            catch (Exception exX)
            {
                ErrMsg = string.Format("Error loading Aspen signed assembly: {0}", exX.Message);
            }

            return assemToReturn;

        }

        /// <summary>
        /// Takes the encrypted bytes from the native library instead of a manifest resource; it
        /// returns at once if a load already failed or the static assembly already exists.
        /// </summary>
        private void LoadAssembly()
        {
            if (FailedAssemblyLoad)
            {
                return;
            }
            else if (_assemUFS != null)
            {
                return;
            }
            int dataSize = 0;
            try
            {
                // A missing native DLL or entry point surfaces here as an exception, which is
                // recorded as a load failure.
                dataSize = GetUFSDataSize();
            }
            catch (Exception exX)
            {
                ErrMsg = "Error - " + exX.Message;
                FailedAssemblyLoad = true;
            }

            if (dataSize == 0)
            {
                ErrMsg = "Invalid data found for UFS utility";
                FailedAssemblyLoad = true;
            }

            try
            {
                byte[] ufsData = new byte[dataSize];
                GetUFSData(ufsData, 17);
                var aesEncryption = new AesEncryption();

                // Uses the same key and IV as LoadAssemblyInternal; Decrypt returns whatever bytes
                // it produced even when the final block fails, so a bad payload shows up as an
                // exception from Assembly.Load.
                ufsData = aesEncryption.Decrypt(ufsData, FirstName(), LastName());

                _assemUFS = Assembly.Load(ufsData);

                // If either reflection lookup fails, LoadMethods sets the failure flag and ErrMsg
                // itself.
                LoadMethods();

                if (_assemUFS == null)
                {
                    ErrMsg = "Failed to load UFS assembly.";
                    FailedAssemblyLoad = true;
                }


            }
            catch (Exception exX)
            {
                ErrMsg = "Error loading UFS utilities: " + exX.Message;
                FailedAssemblyLoad = true;
            }
                       
        }

        /// <summary>
        /// Loading step of Init: the resource name match is case-insensitive and the first match
        /// wins.
        /// </summary>
        private void LoadAssemblyInternal()
        {
            if (FailedAssemblyLoad)
            {
                return;
            }
            else if (_assemUFS != null)
            {
                return;
            }

            try
            {
                var aesEncryption = new AesEncryption();

                var assem = Assembly.GetExecutingAssembly();

                string resourceName = assem.GetManifestResourceNames()
                  .FirstOrDefault(rn => rn.EndsWith("data.bin", StringComparison.InvariantCultureIgnoreCase));
                // This sets ErrMsg but not FailedAssemblyLoad, so Init still calls LoadMethods,
                // which returns early because _assemUFS is null.
                if (string.IsNullOrWhiteSpace(resourceName))
                {
                    ErrMsg = "Did not find internal assembly resource name";
                    return;
                }

                var data = new byte[0];
                // Copied through a MemoryStream because Decrypt takes a whole byte array.
                using (var stream = assem.GetManifestResourceStream(resourceName))
                {
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        data = ms.ToArray();
                    }
                }

                _assemUFS = Assembly.Load(aesEncryption.Decrypt(data, FirstName(), LastName()));

                LoadMethods();

                if (_assemUFS == null)
                {
                    ErrMsg = "Failed to load UFS assembly.";
                    FailedAssemblyLoad = true;
                }
            }
            catch (Exception exX)
            {
                ErrMsg = "Error loading UFS utilities: " + exX.Message;
                FailedAssemblyLoad = true;
            }
        }

        /// <summary>
        /// Each field is filled only while still null, so the second call from Init after
        /// LoadAssemblyInternal repeats no reflection.
        /// </summary>
        private void LoadMethods()
        {
            if (FailedAssemblyLoad)
            {
                return;
            }
            if (_assemUFS == null)
            {
                return;
            }
            if (_typeAspenUFS == null)
            {
                try
                {
                    // This overload returns null when the type is absent; that case reaches
                    // GetMethod below, whose NullReferenceException lands in the second catch.
                    _typeAspenUFS = _assemUFS.GetType("BelneLia.AspenUFS.AspenUFSCore");
                }
                catch (Exception exX)
                {
                    ErrMsg = "Error retrieving type AspenUFS: " + exX.Message;
                    FailedAssemblyLoad = true;
                    return;
                }
            }
            if (_miVerifyFileIsAspenSigned == null)
            {
                try
                {
                    // Lookup by name alone throws AmbiguousMatchException if the type has
                    // overloads of this name; that is caught and recorded like any other lookup
                    // failure.
                    _miVerifyFileIsAspenSigned = _typeAspenUFS.GetMethod("VerifyFileIsAspenSigned");
                }
                catch (Exception exX)
                {
                    ErrMsg = "Error retrieving method info for VerifyFileIsAspenSigned: " + exX.Message;
                    FailedAssemblyLoad = true;
                    return;
                }
                if (_miVerifyFileIsAspenSigned == null)
                {
                    ErrMsg = "Problem retrieving method info for VerifyFileIsAspenSigned.  Method info does not exist.";
                    FailedAssemblyLoad = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Supplies the 32-byte AES key passed to Decrypt; LastName supplies the 16-byte IV, which
        /// is one AES block.
        /// </summary>
        private byte[] FirstName()
        {
            return (new byte[32]);
        }

        private byte[] LastName()
        {
            return (new byte[16]);
        }

        /// <summary>
        /// On the first instance the second LoadMethods call changes nothing; on later instances
        /// LoadAssemblyInternal returns early because the static assembly exists, and this call is
        /// what fills the instance's type and method.
        /// </summary>
        private void Init()
        {
            LoadAssemblyInternal();
            if (!FailedAssemblyLoad)
            {
                LoadMethods();
            }
        }
    }
}
