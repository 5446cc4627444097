/*
 * Carries a scan log with its per-file entries, and the profile maps ScanLog to it purely by
 * member name.
 */
using AutoMapper;

namespace Valvarel.RemoteAdministrator.Models.DataContracts;

public class ScanLogDto
{
    public Guid Id { get; set; }
    public Guid AgentId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int ScanType { get; set; }
    public int ScannedObjectsCount { get; set; }
    public int InfectedObjectsCount { get; set; }
    public string TaskName { get; set; }

    /// <summary>
    /// Starts as an empty list, so an instance that was never mapped still has a non-null
    /// collection.
    /// </summary>
    public List<FileScanLogEntry> FileScanLogEntries { get; set; } = new List<FileScanLogEntry>();

    #region Auto Mapper

    public class ScanLogDtoProfile : Profile
    {
        public ScanLogDtoProfile()
        {
            CreateMap<ScanLog, ScanLogDto>();
        }
    }

    #endregion
}
