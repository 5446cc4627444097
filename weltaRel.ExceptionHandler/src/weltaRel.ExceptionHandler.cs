/*
 * Records exceptions in a database and turns them into user-facing text with a code. Init stores
 * the connection string, app type and database kind in static fields, and SetAppVersion stores the
 * version. Both should run before GetExceptionMessage, which reads these fields to build an
 * ExceptionLog with an encrypted message and stack trace, writes it through the insert method for
 * the configured database, and then returns the localized text followed by its code. Decrypt
 * reverses the encryption for a stored record. This state is process-wide and shared by all
 * callers.
 */
using weltaRel.ExceptionHandler.Languages;
using weltaRel.ExceptionHandler.Models;
using Valvarel.RemoteAdministrator.Common.Security;
using MySql.Data.MySqlClient;
using Npgsql;
using System;
using System.Data.SqlClient;

namespace weltaRel.ExceptionHandler
{
    public static class ExceptionHandler
    {
        private static string _connectionString;
        private static AppType _appType;
        private static string _version;
        private static DatabaseType _databaseType;

        /// <summary>
        /// The integers are cast without range checks, so a number with no named member is stored
        /// as it is.
        /// </summary>
        public static void Init(string connectionString, int appType, int databaseType = 0)
        {
            _appType = (AppType)appType;
            _connectionString = connectionString;
            _databaseType = (DatabaseType)databaseType;
        }

        public static void SetAppVersion(string version)
        {
            _version = version;
        }

        /// <summary>
        /// Because StringEncryptor gives the same output for the same input, repeats of one
        /// exception produce identical encrypted columns, and the insert methods match on those
        /// columns to count repeats. The log is written before the message is built. Example: a
        /// FormatException with the default language returns the Turkish FormatException
        /// explanation, a space, then the CMRA- code for that member.
        /// </summary>
        public static string GetExceptionMessage(this Exception exception, Language language = Language.Turkish)
        {
            var log = new ExceptionLog
            {
                AppType = _appType,
                ExceptionMessage = StringEncryptor.Encrypt(exception.Message),
                StackTrace = StringEncryptor.Encrypt(exception.StackTrace),
                Version = _version
            };

            // The insert's true or false result is not used. Undefined and any value outside the
            // three database cases write no log.
            switch (_databaseType)
            {
                case DatabaseType.SqlServer:
                    InsertALog(log);
                    break;
                case DatabaseType.PostgreSql:
                    InsertPostgreSqlLog(log);
                    break;
                case DatabaseType.MySql:
                    InsertMySqlLog(log);
                    break;
                case DatabaseType.Undefined:
                    break;
                default:
                    break;
            }

            var exceptionMessage = ExceptionMessage(exception, language);

            return $"{exceptionMessage.Text} {exceptionMessage.Code}";
        }

        /// <summary>
        /// Builds a new record instead of changing the argument. Only AppType, message, stack trace
        /// and version are carried over, so Id, both times and RepeatCount on the result are the
        /// fresh values from the ExceptionLog constructor.
        /// </summary>
        public static ExceptionLog Decrypt(ExceptionLog exceptionLog)
        {
            return new ExceptionLog
            {
                AppType = exceptionLog.AppType,
                ExceptionMessage = StringEncryptor.Decrypt(exceptionLog.ExceptionMessage),
                StackTrace = StringEncryptor.Decrypt(exceptionLog.StackTrace),
                Version = exceptionLog.Version
            };
        }

        /// <summary>
        /// Each insert method replaces single quotes in the message with double quotes. It then
        /// sends one batch that updates ModificationTime and adds RepeatCount when a row with the
        /// same app type, message, stack trace and version exists, and inserts a new row otherwise.
        /// </summary>
        private static bool InsertMySqlLog(ExceptionLog log)
        {
            log.ExceptionMessage = log.ExceptionMessage.Replace("'", "\"");
            // Here the Guid is written as 16 bytes through UNHEX after its hyphens are removed,
            // and the table is qualified with the connection's database name in lower case.
            var cmd = $@"
                                IF EXISTS(SELECT * FROM ExceptionLogs WHERE AppType = {log.AppType.GetHashCode()} AND ExceptionMessage = @ExceptionMessage AND StackTrace = @StackTrace AND Version = @Version)
                                BEGIN
                                    UPDATE ExceptionLogs SET ModificationTime = {log.ModificationTime}, RepeatCount = RepeatCount + {log.RepeatCount}  WHERE AppType = {log.AppType.GetHashCode()} AND ExceptionMessage = @ExceptionMessage AND StackTrace = @StackTrace AND Version = @Version AND RepeatCount = (SELECT MAX(RepeatCount) FROM ExceptionLogs)
                                END
                                ELSE
                                BEGIN
                                    INSERT INTO {new MySqlConnection(_connectionString).Database.ToLower()}.ExceptionLogs(Id, CreationTime, ModificationTime, AppType, Version, StackTrace, ExceptionMessage, RepeatCount) VALUES(UNHEX(REPLACE('{log.Id}', '-','')), {log.CreationTime}, {log.ModificationTime}, {log.AppType.GetHashCode()}, @Version,@StackTrace, @ExceptionMessage, {log.RepeatCount})
                                END;";

            bool response;

            using (var db = new MySqlConnection(_connectionString))
            {
                var command = new MySqlCommand(cmd) { Connection = db };
                command.Parameters.AddWithValue("@ExceptionMessage", log.ExceptionMessage);
                command.Parameters.AddWithValue("@StackTrace", log.StackTrace);
                command.Parameters.AddWithValue("@Version", log.Version ?? string.Empty);

                // Only Open and ExecuteNonQuery are inside the try. A failure there is printed to
                // the console and reported as false; otherwise the result is true unless
                // ExecuteNonQuery reports -1.
                try
                {
                    db.Open();
                    response = command.ExecuteNonQuery() != -1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }

                db.Close();
            }

            return response;
        }

        /// <summary>
        /// Same flow as the MySQL version, with identifiers in double quotes and the Id inserted as
        /// the Guid's text form.
        /// </summary>
        private static bool InsertPostgreSqlLog(ExceptionLog log)
        {
            log.ExceptionMessage = log.ExceptionMessage.Replace("'", "\"");
            var cmd = $@"
                               IF EXISTS(SELECT * FROM ExceptionLogs WHERE ""AppType"" = {log.AppType.GetHashCode()} AND ""ExceptionMessage"" = @ExceptionMessage AND ""StackTrace"" = @StackTrace AND ""Version"" = @Version)
                               BEGIN
                                   UPDATE ExceptionLogs SET ""ModificationTime"" = {log.ModificationTime}, ""RepeatCount"" = ""RepeatCount"" + {log.RepeatCount}  WHERE ""AppType"" = {log.AppType.GetHashCode()} AND ""ExceptionMessage"" = @ExceptionMessage AND ""StackTrace"" = @StackTrace AND ""Version"" = @Version AND RepeatCount = (SELECT MAX(RepeatCount) FROM ExceptionLogs)
                               END
                               ELSE
                               BEGIN
                                   INSERT INTO ""ExceptionLogs""(""Id"", ""CreationTime"",""ModificationTime"", ""AppType"", ""Version"", ""StackTrace"", ""ExceptionMessage"", ""RepeatCount"" ) VALUES('{log.Id}', {log.CreationTime}, {log.ModificationTime}, {log.AppType.GetHashCode()}, @Version,@StackTrace, @ExceptionMessage,{log.RepeatCount})
                               END;";

            bool response;

            using (var db = new NpgsqlConnection(_connectionString))
            {
                var command = new NpgsqlCommand(cmd) { Connection = db };
                command.Parameters.AddWithValue("@ExceptionMessage", log.ExceptionMessage);
                command.Parameters.AddWithValue("@StackTrace", log.StackTrace);
                command.Parameters.AddWithValue("@Version", log.Version ?? string.Empty);

                try
                {
                    db.Open();
                    response = command.ExecuteNonQuery() != -1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }

                db.Close();
            }

            return response;
        }

        /// <summary>
        /// Same flow for SQL Server. The update touches only the matching row whose RepeatCount is
        /// largest among rows with the same app type, message, stack trace and version, so one row
        /// collects the count.
        /// </summary>
        private static bool InsertALog(ExceptionLog log)
        {
            log.ExceptionMessage = log.ExceptionMessage.Replace("'", "\"");

            var cmd = $@"
                    IF EXISTS(SELECT * FROM ExceptionLogs WHERE AppType = {log.AppType.GetHashCode()} AND ExceptionMessage = @ExceptionMessage AND StackTrace = @StackTrace AND Version = @Version)
                    BEGIN
                        UPDATE ExceptionLogs SET ModificationTime = {log.ModificationTime}, RepeatCount = RepeatCount + {log.RepeatCount} WHERE AppType = {log.AppType.GetHashCode()} AND ExceptionMessage = @ExceptionMessage AND StackTrace = @StackTrace AND Version = @Version AND RepeatCount = (SELECT MAX(RepeatCount) FROM ExceptionLogs WHERE AppType = {log.AppType.GetHashCode()} AND ExceptionMessage = @ExceptionMessage AND StackTrace = @StackTrace AND Version = @Version)
                    END
                    ELSE
                    BEGIN
                        INSERT INTO ExceptionLogs (Id, CreationTime, ModificationTime, AppType, ExceptionMessage, StackTrace, Version, RepeatCount) VALUES('{log.Id}', {log.CreationTime}, {log.ModificationTime}, {log.AppType.GetHashCode()}, @ExceptionMessage,@StackTrace, @Version, {log.RepeatCount})
                    END;";

            bool response;

            using (var db = new SqlConnection(_connectionString))
            {
                var command = new SqlCommand(cmd) { Connection = db };
                command.Parameters.AddWithValue("@ExceptionMessage", log.ExceptionMessage);
                command.Parameters.AddWithValue("@StackTrace", log.StackTrace);
                command.Parameters.AddWithValue("@Version", log.Version ?? string.Empty);

                try
                {
                    db.Open();
                    response = command.ExecuteNonQuery() != -1;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return false;
                }

                db.Close();
            }

            return response;
        }

        /// <summary>
        /// Maps by the runtime type's short name, so a derived exception is described by its own
        /// name and not by its base class.
        /// </summary>
        public static MessageHelper ExceptionMessage(Exception exception, Language language)
        {
            return ExceptionMessageHelper.Message(exception.GetType().Name, language);
        }
    }
}
