/*
 * Deployment progress states; Resolving takes the implicit value 5.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum DeploymentStatus
{
    Undefined = 0,
    Waiting = 1,
    Started = 2,
    Finished = 3,
    Failed = 4,
    Resolving
}
