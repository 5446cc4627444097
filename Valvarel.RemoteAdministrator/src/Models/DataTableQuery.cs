using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Valvarel.RemoteAdministrator.Extensions;

namespace Valvarel.RemoteAdministrator.Models
{
    using Expr = System.Linq.Expressions.Expression;

    /// <summary>
    /// One page of a server-side table: the rows of the page and the row counts before and after the search.
    /// </summary>
    public class DataTableQueryResult<T>
    {
        /// <summary>A page with the row count after the search and the row count before it.</summary>
        public DataTableQueryResult(IEnumerable<T> pagedRows, int filteredRowCount, int totalRowCount)
        {
            PagedRows = pagedRows ?? new List<T>();
            FilteredRowCount = filteredRowCount;
            TotalRowCount = totalRowCount;
        }

        /// <summary>The rows of the requested page.</summary>
        public IEnumerable<T> PagedRows { get; set; }

        /// <summary>Rows before the search.</summary>
        public int TotalRowCount { get; set; }

        /// <summary>Rows that match the search.</summary>
        public int FilteredRowCount { get; set; }

        /// <summary>TotalRowCount under the name the console's table reads.</summary>
        public int iTotalRecords { get => TotalRowCount; set => TotalRowCount = value; }

        /// <summary>FilteredRowCount under the name the console's table reads.</summary>
        public int iTotalDisplayRecords { get => FilteredRowCount; set => FilteredRowCount = value; }
    }

    /// <summary>
    /// Server-side paging, sorting and searching of a table's rows from the request: the console's
    /// <c>skip</c>, <c>limit</c>, <c>order</c> (a column name, "-" in front for descending) and <c>filter</c>,
    /// or DataTables' <c>start</c>, <c>length</c>, <c>order[0][column]</c>/<c>order[0][dir]</c> with
    /// <c>columns[i][data]</c> and <c>search[value]</c>; from the query string or a posted form. The search keeps
    /// the rows where any text column contains the value (case-insensitive). Without a limit every row is
    /// returned. A database query is counted and paged in the database; the selector runs on the page's rows.
    /// </summary>
    public static class DataTableQuery
    {
        /// <param name="withQueryStringPost">true when the rows are already one page (the caller's query did the
        /// paging): they are not skipped or taken again.</param>
        /// <param name="fixColumnNameBeforeExecute">true: the sort column's name gets its first letter upper-cased
        /// (the console sends camelCase names); false: it is used as sent.</param>
        public static Task<DataTableQueryResult<TResult>> ExecuteAsync<TSource, TResult>(ControllerBase controller,
            IEnumerable<TSource> source, Func<TSource, TResult> selector, bool withQueryStringPost = false,
            bool fixColumnNameBeforeExecute = true)
            => RunAsync(controller, source, selector, null, withQueryStringPost, fixColumnNameBeforeExecute, true);

        /// <param name="totalCount">the row count before the search, counted by the caller.</param>
        public static Task<DataTableQueryResult<TResult>> ExecuteAsync<TSource, TResult>(ControllerBase controller,
            IEnumerable<TSource> source, Func<TSource, TResult> selector, int totalCount, bool withQueryStringPost = false)
            => RunAsync(controller, source, selector, totalCount, withQueryStringPost, true, true);

        /// <summary>As ExecuteAsync, run synchronously (for rows that are not an EF query).</summary>
        public static DataTableQueryResult<TResult> Execute<TSource, TResult>(ControllerBase controller,
            IEnumerable<TSource> source, Func<TSource, TResult> selector, bool withQueryStringPost = false,
            bool fixColumnNameBeforeExecute = true)
            => RunAsync(controller, source, selector, null, withQueryStringPost, fixColumnNameBeforeExecute, false)
                .GetAwaiter().GetResult();

        /// <summary>
        /// The public API's paging: skip and limit as given, the search from the query string's <c>filter</c>
        /// and the sort from its <c>order</c>.
        /// </summary>
        public static async Task<DataTableQueryResult<TResult>> ExecuteApiAsync<TSource, TResult>(ControllerBase controller,
            IEnumerable<TSource> source, Func<TSource, TResult> selector, int skip, int limit,
            bool withQueryStringPost = false)
        {
            var query = controller.Request.Query;
            var request = new Request(skip, limit, query["order"].ToString(), query["filter"].ToString());
            return await RunAsync(source, selector, null, withQueryStringPost, true, true, request);
        }

        private sealed record Request(int Skip, int? Limit, string Order, string Search);

        private static async Task<DataTableQueryResult<TResult>> RunAsync<TSource, TResult>(ControllerBase controller,
            IEnumerable<TSource> source, Func<TSource, TResult> selector, int? totalCount, bool withQueryStringPost,
            bool fixColumnName, bool runAsync)
        {
            var request = await ReadRequestAsync(controller, runAsync);
            return await RunAsync(source, selector, totalCount, withQueryStringPost, fixColumnName, runAsync, request);
        }

        private static async Task<Request> ReadRequestAsync(ControllerBase controller, bool runAsync)
        {
            var httpRequest = controller.Request;
            var form = httpRequest.HasFormContentType
                ? (runAsync ? await httpRequest.ReadFormAsync() : httpRequest.Form)
                : null;
            string Get(string key)
            {
                var value = httpRequest.Query[key].ToString();
                return string.IsNullOrEmpty(value) && form != null ? form[key].ToString() : value;
            }
            string First(params string[] keys) => keys.Select(Get).FirstOrDefault(x => !string.IsNullOrEmpty(x));

            int skip = int.TryParse(First("skip", "start"), out var s) && s > 0 ? s : 0;
            int? limit = int.TryParse(First("limit", "length"), out var l) && l > 0 ? l : null;

            string order = Get("order");
            var column = Get("order[0][column]");
            if (string.IsNullOrEmpty(order) && !string.IsNullOrEmpty(column))
            {
                var name = Get($"columns[{column}][data]");
                if (!string.IsNullOrEmpty(name))
                    order = (string.Equals(Get("order[0][dir]"), "desc", StringComparison.OrdinalIgnoreCase) ? "-" : "") + name;
            }

            return new Request(skip, limit, order, First("filter", "search[value]"));
        }

        private static async Task<DataTableQueryResult<TResult>> RunAsync<TSource, TResult>(IEnumerable<TSource> source,
            Func<TSource, TResult> selector, int? totalCount, bool withQueryStringPost, bool fixColumnName, bool runAsync,
            Request request)
        {
            var query = source as IQueryable<TSource> ?? (source ?? Enumerable.Empty<TSource>()).AsQueryable();
            bool isDatabase = runAsync && query.Provider is IAsyncQueryProvider;

            int total = totalCount ?? await CountAsync(query, isDatabase);

            var search = SearchExpression<TSource>(request.Search);
            var filtered = search == null ? query : query.Where(search);
            int filteredCount = search == null && totalCount == null ? total : await CountAsync(filtered, isDatabase);

            var ordered = OrderBy(filtered, request.Order, fixColumnName);
            if (!withQueryStringPost)
            {
                if (request.Skip > 0)
                    ordered = ordered.Skip(request.Skip);
                if (request.Limit.HasValue)
                    ordered = ordered.Take(request.Limit.Value);
            }

            var rows = isDatabase ? await ordered.ToListAsync() : ordered.ToList();
            return new DataTableQueryResult<TResult>(rows.Select(selector).ToList(), filteredCount, total);
        }

        private static async Task<int> CountAsync<T>(IQueryable<T> query, bool isDatabase)
            => isDatabase ? await query.CountAsync() : query.Count();

        /// <summary>Rows whose readable text properties contain the value, ignoring case.</summary>
        private static Expression<Func<T, bool>> SearchExpression<T>(string search)
        {
            if (string.IsNullOrWhiteSpace(search))
                return null;

            var value = Expr.Constant(search.Trim().ToLowerInvariant());
            var row = Expr.Parameter(typeof(T), "x");
            var toLower = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes);
            var contains = typeof(string).GetMethod(nameof(string.Contains), new[] { typeof(string) });

            Expr body = null;
            foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.PropertyType != typeof(string) || !property.CanRead || property.GetIndexParameters().Length > 0
                    || property.IsDefined(typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute)))
                    continue;
                var member = Expr.Property(row, property);
                var test = Expr.AndAlso(Expr.NotEqual(member, Expr.Constant(null, typeof(string))),
                    Expr.Call(Expr.Call(member, toLower), contains, value));
                body = body == null ? test : Expr.OrElse(body, test);
            }

            return Expr.Lambda<Func<T, bool>>(body ?? Expr.Constant(false), row);
        }

        /// <summary>Sorts by a property path ("name", "-name" for descending, "agent.name"); an unknown name leaves the order.</summary>
        private static IQueryable<T> OrderBy<T>(IQueryable<T> query, string order, bool fixColumnName)
        {
            if (string.IsNullOrWhiteSpace(order))
                return query;

            bool descending = order.StartsWith('-');
            var path = order.TrimStart('-', '+').Trim();
            var row = Expr.Parameter(typeof(T), "x");
            Expr member = row;
            foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                var name = fixColumnName ? part.FirstCharToUpper() : part;
                var property = member.Type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (property == null)
                    return query;
                member = Expr.Property(member, property);
            }
            if (member == row)
                return query;

            var method = typeof(Queryable).GetMethods()
                .Single(m => m.Name == (descending ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy))
                             && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(T), member.Type);
            return (IQueryable<T>)method.Invoke(null, new object[] { query, Expr.Lambda(member, row) });
        }
    }
}
