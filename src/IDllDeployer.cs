/*
 * Contract for deploying, loading, listing and cleaning up the embedded DLLs, with the deployment
 * result.
 */
using System.Collections.Generic;

namespace BelneLia.AspenUFS
{
    internal interface IDllDeployer
    {
        bool DeployDlls();
        void CleanUpDlls();
        bool IsDeployedOk
        {
            get;
        }

        List<DeployedDll> LstDeployedDlls
        {
            get;
        }

        
    }
}
