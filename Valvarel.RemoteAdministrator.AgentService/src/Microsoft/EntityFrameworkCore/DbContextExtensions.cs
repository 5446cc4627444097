/*
 * Runs one parameterized UPDATE against the table mapped to TEntity, setting a column for each
 * public property of an arbitrary object and filtering on a single column value. BatchUpdateAsync
 * gets the SQL text and positional values from BuildBatchUpdateCommand. That method reads the
 * object's properties once and hands the same array to BuildBatchUpdate for the text and to
 * GetQueryParameters for the values, so placeholders and values share one order. The statement
 * runs through EF Core's raw-SQL services rather than change tracking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>
    /// 数据库扩展方法
    /// </summary>
    public static class DbContextExtensions
    {
        /// <summary>
        /// 更新
        /// </summary>
        public static async Task<int> BatchUpdateAsync<TEntity>(this DbContext context, object partialEntity, string predicateColumnName,
            object predicateColumnValue)
        {
            var sql = BuildBatchUpdateCommand<TEntity>(context, partialEntity, predicateColumnName,
                predicateColumnValue, out var parameters);

            var facade = context.Database;
            // Entering the concurrency detector's critical section lets EF Core report any other
            // operation started on the same context while this command runs.
            using (facade.GetService<IConcurrencyDetector>().EnterCriticalSection())
            {
                var rawSqlCommand = facade
                    .GetService<IRawSqlCommandBuilder>()
                    .Build(sql, parameters);
                // The parameter object's remaining arguments are passed as null; the awaited
                // result is the number of rows the database reports as affected.
                return await rawSqlCommand
                    .RelationalCommand
                    .ExecuteNonQueryAsync(
                        new RelationalCommandParameterObject(
                            facade.GetService<IRelationalConnection>(),
                            rawSqlCommand.ParameterValues,
                            null,
                            null,
                            null));
            }
        }

        /// <summary>
        /// 构造update语句
        /// </summary>
        private static string BuildBatchUpdateCommand<TEntity>(this DbContext context, object partialEntity,
            string predicateColumnName,
            object predicateColumnValue, out object[] parameters)
        {
            if (partialEntity == null)
            {
                throw new ArgumentNullException(nameof(partialEntity));
            }
            // Property names are used as column names as they stand, so the object's properties
            // must match columns of the mapped table.
            var partialProperties = partialEntity.GetType().GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance); //更新过的值
            var entityDescriptor = context.Model.FindEntityType(typeof(TEntity)); //类型描述
            var tableName = entityDescriptor.GetTableName(); //获取表名
            var directSql = BuildBatchUpdate(tableName, partialProperties, predicateColumnName);
            parameters = GetQueryParameters(partialEntity, partialProperties, predicateColumnValue);
            return directSql;
        }

        /// <summary>
        /// 根据下标获取参数名
        /// </summary>
        private static string GetNextParameterName(ref int parameterIndex)
        {
            var parameterName = $"@p{parameterIndex}";
            parameterIndex++;
            return parameterName;
        }

        private static object[] GetQueryParameters(object partialEntity, PropertyInfo[] partialProperties,
            object predicateColumnValue)
        {
            var parameters = new List<object>();
            foreach (var propertie in partialProperties)
            {
                parameters.Add(propertie.GetValue(partialEntity));
            }
            parameters.Add(predicateColumnValue);
            return parameters.ToArray();
        }

        /// <summary>
        /// 构造完整批量更新sql
        /// </summary>
        private static string BuildBatchUpdate(string tableName, PropertyInfo[] partialProperties,
            string predicateColumnName)
        {
            var sb = new StringBuilder();
            sb.Append($"UPDATE [{tableName}] SET ");
            // paramIndex both numbers the placeholders and tells whether a comma is needed before
            // the next assignment.
            int paramIndex = 0;
            foreach (var propertie in partialProperties)
            {
                var propertieName = propertie.Name;
                if (paramIndex > 0)
                {
                    sb.Append($", ");
                }
                string paramName = GetNextParameterName(ref paramIndex);
                sb.Append($"[{propertieName}]={paramName}");
            }

            // The predicate takes the next free index. With properties Name and IsActive and
            // predicate column Id, the text becomes UPDATE [table] SET [Name]=@p0, [IsActive]=@p1
            // WHERE [Id]=@p2. Any ']' in the predicate column name is doubled so the bracket
            // quoting holds.
            var predicateParam = GetNextParameterName(ref paramIndex);
            sb.Append($" WHERE [{predicateColumnName?.Replace("]", "]]")}]={predicateParam}");
            return sb.ToString();
        }
    }
}
