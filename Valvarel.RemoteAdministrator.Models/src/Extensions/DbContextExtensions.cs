/*
 * Runs one SQL UPDATE against the table of an EF Core entity type. It sets the columns named by
 * the public properties of any object and filters on one column equal to a given value. Both
 * public methods call BuildBatchUpdateCommand, which builds the SQL text with provider-delimited
 * identifiers and an ordered parameter array. BuildBatchUpdate and GetQueryParameters walk the
 * same property array in the same order, so @pN in the text matches the Nth value. The synchronous
 * path goes through ExecuteSqlRaw, while the async path builds and runs the raw command itself
 * inside the context's concurrency critical section.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace Valvarel.RemoteAdministrator.Models.Extensions
{
    public static class DbContextExtensions
    {
        public static int BatchUpdate<TEntity>(this DbContext context, object partialEntity,
            string predicateColumnName, object predicateColumnValue)
        {
            var sqlCommand =
                context.BuildBatchUpdateCommand<TEntity>(partialEntity, predicateColumnName, predicateColumnValue,
                    out var parameters);
            return context.Database.ExecuteSqlRaw(sqlCommand, parameters);
        }

        public static async Task<int> BatchUpdateAsync<TEntity>(this DbContext context, object partialEntity,
            string predicateColumnName, object predicateColumnValue)
        {
            var sqlCommand =
                context.BuildBatchUpdateCommand<TEntity>(partialEntity, predicateColumnName, predicateColumnValue,
                    out var parameters);
            var database = context.Database;
            // The critical section makes a second operation running at the same time on this
            // context fail, instead of interleaving on the same connection.
            using (database.GetService<IConcurrencyDetector>().EnterCriticalSection())
            {
                var command = database.GetService<IRawSqlCommandBuilder>()
                    .Build(sqlCommand, parameters);

                var parameterObject = new RelationalCommandParameterObject(
                    database.GetService<IRelationalConnection>(),
                    command.ParameterValues,
                    null,
                    null,
                    null);

                return await command.RelationalCommand
                    .ExecuteNonQueryAsync(parameterObject);
            }
        }

        private static string BuildBatchUpdateCommand<TEntity>(this DbContext context, object partialEntity,
            string predicateColumnName, object predicateColumnValue, out object[] parameters)
        {
            // An object is required because its properties supply both the SET columns and their
            // values.
            if (partialEntity == null)
            {
                throw new ArgumentNullException(nameof(partialEntity));
            }

            // Only public instance properties are read, and the order reflection returns fixes
            // both the SET order and the parameter order.
            PropertyInfo[] partialProperties = partialEntity.GetType()
                .GetTypeInfo()
                .GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // FindEntityType returns null when TEntity is not in the model, and GetTableName then
            // throws.
            var tableName = context.Model.FindEntityType(typeof(TEntity)).GetTableName();
            var sqlCommand = BuildBatchUpdate(tableName, partialProperties, predicateColumnName,
                context.GetService<ISqlGenerationHelper>().DelimitIdentifier);
            parameters = GetQueryParameters(partialEntity, partialProperties, predicateColumnValue);
            return sqlCommand;
        }

        private static string GetNextParameterName(ref int parameterIndex)
        {
            var nextParameterName = $"@p{parameterIndex}";
            parameterIndex++;
            return nextParameterName;
        }

        private static object[] GetQueryParameters(object partialEntity, PropertyInfo[] partialProperties,
            object predicateColumnValue)
        {
            var queryParameters = new List<object>();
            foreach (var property in partialProperties)
            {
                queryParameters.Add(property.GetValue(partialEntity));
            }

            // The predicate value goes last to match the WHERE parameter, which BuildBatchUpdate
            // names after all the SET parameters.
            queryParameters.Add(predicateColumnValue);

            return queryParameters.ToArray();
        }

        private static string BuildBatchUpdate(string tableName, PropertyInfo[] partialProperties,
            string predicateColumnName, Func<string, string> delimit)
        {
            var builder = new StringBuilder();
            builder.Append($"UPDATE {delimit(tableName)} SET ");
            var parameterIndex = 0;

            foreach (var property in partialProperties)
            {
                var columnName = property.Name;
                // A separator goes before every assignment except the first, since the index is
                // still 0 only for the first.
                if (parameterIndex > 0)
                {
                    builder.Append(", ");
                }

                var nextParameterName = GetNextParameterName(ref parameterIndex);
                builder.Append($"{delimit(columnName)}={nextParameterName}");
            }

            // With two SET columns this becomes @p2.
            var predicateParameterName = GetNextParameterName(ref parameterIndex);
            builder.Append($" WHERE {delimit(predicateColumnName)}={predicateParameterName}");
            return builder.ToString();
        }
    }
}
