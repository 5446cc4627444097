/*
 * Maps an exception type name to a short English message that can be shown to a user in place of
 * the raw exception text. One static table holds every message, keyed by the name of an
 * ExceptionType member, and the one public method reads from it by exact key. The table is built
 * once, when the class is first used, and nothing in this class changes it afterwards, so callers
 * need no setup and no particular call order. Many related exceptions share a generic message:
 * every data-related name from DBConcurrencyException to VersionNotFoundException reads "Database
 * error.", except OperationAbortedException, which reads "Process error.".
 */
using weltaRel.ExceptionHandler.Models;
using System.Collections.Generic;

namespace weltaRel.ExceptionHandler.Languages
{
    /// <summary>
    /// Holds no instance state: both members are static, so callers use the class name directly and
    /// creating an instance gains nothing.
    /// </summary>
    public class ExceptionExplainEn
    {
        /// <summary>
        /// Each key comes from ExceptionType.ToString(), which yields the enum member's name, so
        /// the key "DivideByZeroException" maps to "Division operation error.". The collection
        /// initializer calls Add for each pair, so two entries with the same key would throw while
        /// the type initializes, and every later use of the class would then fail with
        /// TypeInitializationException. Keys use the default ordinal, case-sensitive comparer, so
        /// "dividebyzeroexception" finds no entry. Undefined maps to "Error occurred.", the most
        /// generic text in the table.
        /// </summary>
        private static Dictionary<string, string> _dictionary = new Dictionary<string, string>()
        {
            { ExceptionType.Undefined.ToString(), "Error occurred." },
            { ExceptionType.CannotUnloadAppDomainException.ToString(), "Process failed." },
            { ExceptionType.AccessViolationException.ToString(), "Invalid access." },
            { ExceptionType.AggregateException.ToString(), "The application could not be executed." },
            { ExceptionType.AppDomainUnloadedException.ToString(), "Application not found." },
            { ExceptionType.ApplicationException.ToString(), "Application error." },
            { ExceptionType.ArgumentException.ToString(), "Argument error." },
            { ExceptionType.ArgumentNullException.ToString(), "Argument is empty." },
            { ExceptionType.ArgumentOutOfRangeException.ToString(), "Argument error." },
            { ExceptionType.ArithmeticException.ToString(), "Arithmetic operation error." },
            { ExceptionType.ArrayTypeMismatchException.ToString(), "Incorrect array assignment." },
            { ExceptionType.BadImageFormatException.ToString(), "File format error." },
            { ExceptionType.ContextMarshalException.ToString(), "Object sorting failed." },
            { ExceptionType.DataMisalignedException.ToString(), "Data reading or writing failed." },
            { ExceptionType.DivideByZeroException.ToString(), "Division operation error." },
            { ExceptionType.DllNotFoundException.ToString(), "File not found." },
            { ExceptionType.DuplicateWaitObjectException.ToString(), "An object duplication error on an array." },
            { ExceptionType.EntryPointNotFoundException.ToString(), "Error load a class." },
            { ExceptionType.ExecutionEngineException.ToString(), "Execution error." },
            { ExceptionType.FieldAccessException.ToString(), "Invalid access." },
            { ExceptionType.FormatException.ToString(), "Format error." },
            { ExceptionType.IndexOutOfRangeException.ToString(), "Invalid access to an object." },
            { ExceptionType.InsufficientMemoryException.ToString(), "Memory check is failed." },
            { ExceptionType.InvalidCastException.ToString(), "Cast error." },
            { ExceptionType.InvalidOperationException.ToString(), "Invalid program error." },
            { ExceptionType.InvalidProgramException.ToString(), "Invalid program error." },
            { ExceptionType.InvalidTimeZoneException.ToString(), "Time zone information is invalid." },
            { ExceptionType.MemberAccessException.ToString(), "Invalid access." },
            { ExceptionType.MethodAccessException.ToString(), "Invalid access." },
            { ExceptionType.MissingFieldException.ToString(), "Invalid access." },
            { ExceptionType.MissingMemberException.ToString(), "Invalid access." },
            { ExceptionType.MissingMethodException.ToString(), "Invalid access." },
            { ExceptionType.MulticastNotSupportedException.ToString(), "Type error." },
            { ExceptionType.NotCancelableException.ToString(), "Process cancel error" },
            { ExceptionType.NotFiniteNumberException.ToString(), "Value error." },
            { ExceptionType.NotImplementedException.ToString(), "Operation error." },
            { ExceptionType.NotSupportedException.ToString(), "Operation not supported" },
            { ExceptionType.NullReferenceException.ToString(), "Null object error." },
            { ExceptionType.ObjectDisposedException.ToString(), "Operation error." },
            { ExceptionType.OperationCanceledException.ToString(), "Process cancel error." },
            { ExceptionType.OutOfMemoryException.ToString(), "Memory error." },
            { ExceptionType.OverflowException.ToString(), "Arithmetic operation error." },
            { ExceptionType.PlatformNotSupportedException.ToString(), "The feature run error." },
            { ExceptionType.RankException.ToString(), "Array error." },
            { ExceptionType.StackOverflowException.ToString(), "Stack overflow error." },
            { ExceptionType.SystemException.ToString(), "System exception." },
            { ExceptionType.TimeoutException.ToString(), "Timeout error." },
            { ExceptionType.TimeZoneNotFoundException.ToString(), "The Time zone error." },
            { ExceptionType.TypeAccessException.ToString(), "Access error." },
            { ExceptionType.TypeInitializationException.ToString(), "Type initialization exception." },
            { ExceptionType.TypeLoadException.ToString(), "Type-loading error." },
            { ExceptionType.TypeUnloadedException.ToString(), "Access error." },
            { ExceptionType.UnauthorizedAccessException.ToString(), "Unauthorized access exception." },
            { ExceptionType.UriFormatException.ToString(), "URL format exception" },
            { ExceptionType.ConstraintException.ToString(), "Constraint error." },
            { ExceptionType.DataException.ToString(), "Constraint error." },
            { ExceptionType.DBConcurrencyException.ToString(), "Database error." },
            { ExceptionType.DeleteRowInaccessibleException.ToString(), "Database error." },
            { ExceptionType.DuplicateNameException.ToString(), "Database error." },
            { ExceptionType.EvaluateException.ToString(), "Database error." },
            { ExceptionType.InRowChangingEventException.ToString(), "Database error." },
            { ExceptionType.InvalidConstraintException.ToString(), "Database error." },
            { ExceptionType.InvalidExpressionException.ToString(), "Database error." },
            { ExceptionType.MissingPrimaryKeyException.ToString(), "Database error." },
            { ExceptionType.NoNullAllowedException.ToString(), "Database error." },
            { ExceptionType.OperationAbortedException.ToString(), "Process error." },
            { ExceptionType.ReadOnlyException.ToString(), "Database error." },
            { ExceptionType.RowNotInTableException.ToString(), "Database error." },
            { ExceptionType.StrongTypingException.ToString(), "Database error." },
            { ExceptionType.SyntaxErrorException.ToString(), "Database error." },
            { ExceptionType.TypedDataSetGeneratorException.ToString(), "Database error." },
            { ExceptionType.VersionNotFoundException.ToString(), "Database error." },
            { ExceptionType.DirectoryNotFoundException.ToString(), "File or directory not found." },
            { ExceptionType.DriveNotFoundException.ToString(), "Drive not found." },
            { ExceptionType.EndOfStreamException.ToString(), "Read error." },
            { ExceptionType.FileFormatException.ToString(), "File or a data stream error." },
            { ExceptionType.FileLoadException.ToString(), "Managed assembly not found." },
            { ExceptionType.FileNotFoundException.ToString(), "File access error." },
            { ExceptionType.InvalidDataException.ToString(), "Invalid format error." },
            { ExceptionType.IOException.ToString(), "I/O error." },
            { ExceptionType.PathTooLongException.ToString(), "Maximum length error." },
            { ExceptionType.PipeException.ToString(), "Pipe exception." },
            { ExceptionType.InternalBufferOverflowException.ToString(), "The internal buffer error." },
            { ExceptionType.CommunicationsException.ToString(), "Syslog Server connection error." },
        };

        /// <summary>
        /// Returns the English message for an exact ExceptionType member name; for example,
        /// "TimeoutException" gives "Timeout error.". The lookup does not walk base types and does
        /// not strip namespaces, so a full name such as one that starts with "System." finds no
        /// entry. ExceptionExplainTr.GetExpalin has the same signature, and its table holds the
        /// same keys in the same order, so any name that resolves here also resolves there.
        /// </summary>
        public static string GetExpalin(string exceptionName)
        {
            // The indexer throws KeyNotFoundException for a name with no entry and
            // ArgumentNullException for null, rather than returning null or the Undefined text. A
            // caller that wants "Error occurred." for unknown names must check the name or catch
            // the exception itself.
            return _dictionary[exceptionName];
        }
    }
}
