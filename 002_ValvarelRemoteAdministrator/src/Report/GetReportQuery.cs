using AutoMapper;

namespace Valvarel.RemoteAdministrator.Report
{
    /// <summary>
    /// Holds a static mapper that is set through Init.
    /// </summary>
    public class GetReportQuery
    {
        private static IMapper _mapper;
        public static void Init(IMapper mapper)
        {
            _mapper = mapper;
        }
    }
}
