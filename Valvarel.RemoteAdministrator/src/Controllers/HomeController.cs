/*
 * Builds the data for a chart of daily threat counts over the last 30 days. The base source holds
 * the database context. The daily source fixes its date window when it is constructed, and Labels
 * formats those dates. GetDataAsync counts threat log rows per day with raw SQL, then lines the
 * counts up with the fixed dates.
 */
using Valvarel.RemoteAdministrator.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Controllers
{
    /// <summary>
    /// Values in Data follow the same order as the source's Labels, one value per label.
    /// </summary>
    public class ChartDataset
    {

        public ChartDataset(string label, IEnumerable<decimal> data)
        {
            Label = label;
            Data = data;
        }

        public string Label { get; }
        public IEnumerable<decimal> Data { get; }
    }
    public class TimeSeriePoint
    {
        public DateTime X { get; set; }
        public decimal Y { get; set; }
    }

    public abstract class ChartDataSource
    {


        public abstract IEnumerable<string> Labels
        {
            get;
        }



        public abstract Task<IEnumerable<ChartDataset>> GetDataAsync();





        public ChartDataSource(ValvarelDbContext context)
        {
            Context = context;
        }

        public ValvarelDbContext Context
        {
            get;
        }
    }
    public class TemporaryDashboardData
    {
        public DateTime Time { get; set; }
        public int AffectedDeviceCount { get; set; }

        public int ReportCount { get; set; }
    }

    public class DailyThreatsChartDataSource : ChartDataSource
    {
        /// <summary>
        /// Newest first: index 0 is today's UTC date and index 29 is 29 days earlier.
        /// </summary>
        private readonly DateTime[] _dateArray;


        private const int MaxRange = 30;


        public DailyThreatsChartDataSource(ValvarelDbContext context)
            : base(context)
        {


            // The time part is dropped so each entry equals the midnight dates the query returns
            // per day.
            var startDate = DateTime.UtcNow.Date;
            _dateArray = Enumerable
                .Range(0, MaxRange)
                .Select(
                    i =>
                    {
                        return startDate.AddDays(-i);
                    })
                .ToArray();
        }

        /// <summary>
        /// The "d" format gives the short date pattern of the current culture.
        /// </summary>
        public override IEnumerable<string> Labels => _dateArray.Select(t => t.ToString("d")).ToArray();

        public override async Task<IEnumerable<ChartDataset>> GetDataAsync()
        {
            // Only days that have at least one row appear, so days with no threats are missing
            // from the results.
            var stats = Context.Database.GetModelFromQuery<TimeSeriePoint>
                (@"
SELECT TOP (30) [t2].[value2] AS [X], [t2].[value] AS [Y]
FROM(
    SELECT COUNT(*) AS[value], [t1].[value] AS[value2]
    FROM(
        SELECT CONVERT(DATE, [t0].[DetectedAt]) AS[value]
        FROM[ThreatLogs] AS[t0]
        ) AS[t1]
    GROUP BY[t1].[value]
    ) AS[t2]
ORDER BY[t2].[value2] DESC", "");



            // A date with no matching row gets zero. For example, if only yesterday had 4 threats,
            // the values are [0, 4, 0, …].
            var c = _dateArray
                .Select(
                    t =>
                    {
                        return stats.FirstOrDefault(x => x.X == t)?.Y ?? decimal.Zero;
                    }).ToArray();

            return new[]
            {
                new ChartDataset("Threats", c)
            };
        }
    }
}
