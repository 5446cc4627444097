/*
 * Analysis progress of a file, from started to analyzed, with zero unset.
 */
namespace Valvarel.RemoteAdministrator.Models;

public enum FileStatus
{
    Undefined = 0,
    AnalysisStarted = 1,
    Analyzing = 2,
    Analyzed = 3
}
