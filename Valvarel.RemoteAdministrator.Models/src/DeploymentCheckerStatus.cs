/*
 * Outcomes of a deployment check, combining whether an installer or deployment exists with whether
 * an update was found for each.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DeploymentCheckerStatus
{
    Undefined = 0,
    NoUpdateFound = 1,
    InstallerNotExist = 2,
    InstallerUpdateFound = 3,
    DeploymentUpdateFound = 4,
    NoDeploymentNoInstaller = 5,
    HasInstallerButNoDeployment = 6,
    HasUpdateDeploymentAndHasUpdateInstaller = 7,
    NoUpdateDeploymentAndHasUpdateInstaller = 8
}
