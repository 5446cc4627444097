/*
 * Runs raw SQL through EF Core's relational services and maps each result row onto a new T.
 * ExecuteSqlQuery builds and executes the command and returns its reader. GetModelFromQuery reads
 * that reader to the end. For each writable property it finds the column named by a [Column]
 * attribute, or else by the property name, converts the value to the property type and assigns it.
 * Properties with no matching column keep their initial values, and rows that cannot be filled are
 * dropped.
 */
using Valvarel.RemoteAdministrator.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;

namespace Microsoft.EntityFrameworkCore
{
    public static class RelationalDatabaseFacadeExtensions
    {
        /// <summary>
        /// 执行Select返回RelationalDataReader
        /// </summary>
        public static RelationalDataReader ExecuteSqlQuery(this DatabaseFacade databaseFacade, string sql,
            params object[] parameters)
        {
            var concurrencyDetector = databaseFacade.GetService<IConcurrencyDetector>();

            using (concurrencyDetector.EnterCriticalSection())
            {
                var rawSqlCommand = databaseFacade
                    .GetService<IRawSqlCommandBuilder>()
                    .Build(sql, parameters);

                return rawSqlCommand
                    .RelationalCommand
                    .ExecuteReader(
                        new RelationalCommandParameterObject(
                            databaseFacade.GetService<IRelationalConnection>(),
                            rawSqlCommand.ParameterValues,
                            null,
                            null,
                            null));
            }
        }

        /// <summary>
        /// 将返回结果转为EntityList
        /// </summary>
        public static IEnumerable<T> GetModelFromQuery<T>(this DatabaseFacade databaseFacade, string sql,
            params object[] parameters) where T : new()
        {
            using (DbDataReader reader = ExecuteSqlQuery(databaseFacade, sql, parameters).DbDataReader)
            {
                List<T> entity = new List<T>();
                var Properties = typeof(T).GetProperties();
                while (reader.Read())
                {
                    T t = new T();
                    var cols = reader.GetColumnSchema().Select(o => o.ColumnName);
                    var bValid = true;

                    for (var i = 0; i < Properties.Length; i++)
                    {
                        System.Reflection.PropertyInfo prop = Properties[i];
                        if (!prop.CanWrite) continue;

                        var colAttr = prop.GetCustomAttributes(typeof(System.ComponentModel.DataAnnotations.Schema.ColumnAttribute), true).FirstOrDefault() as System.ComponentModel.DataAnnotations.Schema.ColumnAttribute;
                        // A [Column] attribute with a non-empty name wins, so a property Id marked
                        // [Column("user_id")] reads column user_id.
                        var col = (colAttr != null && !string.IsNullOrEmpty(colAttr.Name)) ? colAttr.Name : prop.Name; 
                        if (prop is null || !cols.Contains(col))
                        {
                            continue;
                        }
                        object val = reader[col];
                        Type type = prop.PropertyType;
                        var isNullable = type.GetTypeInfo().IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>);
                        if (val == DBNull.Value)
                        {
                            val = null;
                        }
                        //为NULL并且不是可空类型则赋值为默认值
                        if (val == null && type.GetTypeInfo().IsValueType && !isNullable)
                        {
                            val = Activator.CreateInstance(type);
                        }
                        // 解决枚举类型的转换错误
                        Type convertType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                        // A null for a Nullable<> property leaves it at its default null.
                        if (val == null && isNullable)
                        {
                            continue;
                        }
                        // Only reference-type properties reach here with null, for example a
                        // string property whose column holds NULL; the whole row is then left out
                        // of the result.
                        if (val == null && !isNullable)
                        {
                            bValid = false;
                            continue;
                        }
                        // For example, a long column value 5 is converted for an int property, and
                        // a stored 2 for an enum property becomes that enum's value 2.
                        val = convertType.IsEnum ? Enum.ToObject(convertType, val) : Convert.ChangeType(val, convertType);
                        prop.SetValue(t, val);
                    }
                    if (bValid)
                    {
                        entity.Add(t);
                    }
                }

                return entity;
            }
        }
    }
}
