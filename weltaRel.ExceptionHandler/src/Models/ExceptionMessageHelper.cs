/*
 * Turns an exception's short type name into a MessageHelper whose text is a localized explanation
 * and whose code is built from the matching ExceptionType member. Message maps each known name to
 * that member through a switch. It then hands the member both to GetExceptionExplain, which picks
 * the English or Turkish explanation table by language, and to the MessageHelper constructor,
 * which derives the code. Because both uses get the same member, the text and code always refer to
 * the same entry. Names the switch does not list fall through to ExceptionType.Undefined, so every
 * call returns a new MessageHelper and never null.
 */
using weltaRel.ExceptionHandler.Languages;
using System;

namespace weltaRel.ExceptionHandler.Models
{
    public class ExceptionMessageHelper
    {
        /// <summary>
        /// Matching is exact and case-sensitive on the name alone, with no namespace and no
        /// inheritance check. A custom class derived from ArgumentException has its own type name,
        /// so it lands in the default branch, and "argumentexception" in lower case misses as well.
        /// A null name matches no case label and also reaches the default branch. The label string
        /// and the ExceptionType member are written separately. The explanation tables are keyed by
        /// the member name that GetExceptionExplain passes, not by this label.
        /// </summary>
        public static MessageHelper Message(string exceptionName, Language language)
        {
            switch (exceptionName)
            {
                // Every case follows one pattern: the same ExceptionType member goes first to
                // GetExceptionExplain for the text and then to the MessageHelper constructor for
                // the code. A new case must repeat one member in both places, or its code would
                // describe a different entry than its text.
                case "CannotUnloadAppDomainException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.CannotUnloadAppDomainException), ExceptionType.CannotUnloadAppDomainException);
                case "AccessViolationException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.AccessViolationException), ExceptionType.AccessViolationException);
                case "AggregateException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.AggregateException), ExceptionType.AggregateException);
                case "AppDomainUnloadedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.AppDomainUnloadedException), ExceptionType.AppDomainUnloadedException);
                case "ApplicationException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ApplicationException), ExceptionType.ApplicationException);
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException in the framework. Because matching uses the concrete type
                // name, each gets its own member, explanation and code rather than the base one.
                case "ArgumentException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ArgumentException), ExceptionType.ArgumentException);
                case "ArgumentNullException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ArgumentNullException), ExceptionType.ArgumentNullException);
                case "ArgumentOutOfRangeException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ArgumentOutOfRangeException), ExceptionType.ArgumentOutOfRangeException);
                // DivideByZeroException and OverflowException are ArithmeticException subclasses
                // with their own labels, so an instance of either never reaches this label. It
                // matches only when that exact type is thrown.
                case "ArithmeticException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ArithmeticException), ExceptionType.ArithmeticException);
                case "ArrayTypeMismatchException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ArrayTypeMismatchException), ExceptionType.ArrayTypeMismatchException);
                case "BadImageFormatException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.BadImageFormatException), ExceptionType.BadImageFormatException);
                case "ContextMarshalException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ContextMarshalException), ExceptionType.ContextMarshalException);
                case "DataMisalignedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DataMisalignedException), ExceptionType.DataMisalignedException);
                case "DivideByZeroException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DivideByZeroException), ExceptionType.DivideByZeroException);
                case "DllNotFoundException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DllNotFoundException), ExceptionType.DllNotFoundException);
                case "DuplicateWaitObjectException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DuplicateWaitObjectException), ExceptionType.DuplicateWaitObjectException);
                case "EntryPointNotFoundException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.EntryPointNotFoundException), ExceptionType.EntryPointNotFoundException);
                case "ExecutionEngineException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ExecutionEngineException), ExceptionType.ExecutionEngineException);
                case "FieldAccessException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.FieldAccessException), ExceptionType.FieldAccessException);
                case "FormatException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.FormatException), ExceptionType.FormatException);
                case "IndexOutOfRangeException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.IndexOutOfRangeException), ExceptionType.IndexOutOfRangeException);
                case "InsufficientMemoryException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InsufficientMemoryException), ExceptionType.InsufficientMemoryException);
                case "InvalidCastException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InvalidCastException), ExceptionType.InvalidCastException);
                // Matches only the exact type; ObjectDisposedException, which derives from it, has
                // its own label further down.
                case "InvalidOperationException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InvalidOperationException), ExceptionType.InvalidOperationException);
                case "InvalidProgramException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InvalidProgramException), ExceptionType.InvalidProgramException);
                case "InvalidTimeZoneException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InvalidTimeZoneException), ExceptionType.InvalidTimeZoneException);
                // MemberAccessException is the base of FieldAccessException, MethodAccessException
                // and MissingMemberException, and MissingMemberException is the base of
                // MissingFieldException and MissingMethodException. Each of these has a separate
                // label, so this one covers only direct throws of the base type.
                case "MemberAccessException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.MemberAccessException), ExceptionType.MemberAccessException);
                case "MethodAccessException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.MethodAccessException), ExceptionType.MethodAccessException);
                case "MissingFieldException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.MissingFieldException), ExceptionType.MissingFieldException);
                case "MissingMemberException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.MissingMemberException), ExceptionType.MissingMemberException);
                case "MissingMethodException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.MissingMethodException), ExceptionType.MissingMethodException);
                case "MulticastNotSupportedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.MulticastNotSupportedException), ExceptionType.MulticastNotSupportedException);
                case "NotCancelableException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.NotCancelableException), ExceptionType.NotCancelableException);
                case "NotFiniteNumberException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.NotFiniteNumberException), ExceptionType.NotFiniteNumberException);
                case "NotImplementedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.NotImplementedException), ExceptionType.NotImplementedException);
                case "NotSupportedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.NotSupportedException), ExceptionType.NotSupportedException);
                case "NullReferenceException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.NullReferenceException), ExceptionType.NullReferenceException);
                case "ObjectDisposedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ObjectDisposedException), ExceptionType.ObjectDisposedException);
                // In the framework TaskCanceledException derives from OperationCanceledException.
                // That derived name is not listed, so it maps to Undefined instead of this label.
                case "OperationCanceledException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.OperationCanceledException), ExceptionType.OperationCanceledException);
                case "OutOfMemoryException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.OutOfMemoryException), ExceptionType.OutOfMemoryException);
                case "OverflowException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.OverflowException), ExceptionType.OverflowException);
                case "PlatformNotSupportedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.PlatformNotSupportedException), ExceptionType.PlatformNotSupportedException);
                case "RankException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.RankException), ExceptionType.RankException);
                case "StackOverflowException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.StackOverflowException), ExceptionType.StackOverflowException);
                // SystemException and ApplicationException match only when thrown as those exact
                // types. Most framework exceptions derive from SystemException, yet each resolves
                // through its own label or, if unlisted, through the default branch.
                case "SystemException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.SystemException), ExceptionType.SystemException);
                case "TimeoutException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.TimeoutException), ExceptionType.TimeoutException);
                case "TimeZoneNotFoundException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.TimeZoneNotFoundException), ExceptionType.TimeZoneNotFoundException);
                case "TypeAccessException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.TypeAccessException), ExceptionType.TypeAccessException);
                case "TypeInitializationException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.TypeInitializationException), ExceptionType.TypeInitializationException);
                case "TypeLoadException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.TypeLoadException), ExceptionType.TypeLoadException);
                case "TypeUnloadedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.TypeUnloadedException), ExceptionType.TypeUnloadedException);
                case "UnauthorizedAccessException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.UnauthorizedAccessException), ExceptionType.UnauthorizedAccessException);
                case "UriFormatException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.UriFormatException), ExceptionType.UriFormatException);

                // The labels from here share names with System.Data exception types. They are
                // plain string comparisons, so resolving them does not need that assembly to be
                // loaded.
                case "ConstraintException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ConstraintException), ExceptionType.ConstraintException);
                case "DataException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DataException), ExceptionType.DataException);
                // The label keeps the framework casing DBConcurrencyException. Since matching is
                // case-sensitive, writing it as DbConcurrencyException would send these exceptions
                // to the default branch.
                case "DBConcurrencyException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DBConcurrencyException), ExceptionType.DBConcurrencyException);
                case "DeleteRowInaccessibleException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DeleteRowInaccessibleException), ExceptionType.DeleteRowInaccessibleException);
                case "DuplicateNameException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DuplicateNameException), ExceptionType.DuplicateNameException);
                case "EvaluateException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.EvaluateException), ExceptionType.EvaluateException);
                case "InRowChangingEventException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InRowChangingEventException), ExceptionType.InRowChangingEventException);
                case "InvalidConstraintException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InvalidConstraintException), ExceptionType.InvalidConstraintException);
                // EvaluateException and SyntaxErrorException derive from
                // InvalidExpressionException but keep their own labels, so the base and derived
                // names yield different codes.
                case "InvalidExpressionException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InvalidExpressionException), ExceptionType.InvalidExpressionException);
                case "MissingPrimaryKeyException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.MissingPrimaryKeyException), ExceptionType.MissingPrimaryKeyException);
                case "NoNullAllowedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.NoNullAllowedException), ExceptionType.NoNullAllowedException);
                case "OperationAbortedException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.OperationAbortedException), ExceptionType.OperationAbortedException);
                case "ReadOnlyException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.ReadOnlyException), ExceptionType.ReadOnlyException);
                case "RowNotInTableException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.RowNotInTableException), ExceptionType.RowNotInTableException);
                case "StrongTypingException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.StrongTypingException), ExceptionType.StrongTypingException);
                case "SyntaxErrorException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.SyntaxErrorException), ExceptionType.SyntaxErrorException);
                case "TypedDataSetGeneratorException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.TypedDataSetGeneratorException), ExceptionType.TypedDataSetGeneratorException);
                case "VersionNotFoundException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.VersionNotFoundException), ExceptionType.VersionNotFoundException);

                // These labels share names with I/O exception types. As with the data group, no
                // derived name falls back to its base label.
                case "DirectoryNotFoundException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DirectoryNotFoundException), ExceptionType.DirectoryNotFoundException);
                case "DriveNotFoundException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.DriveNotFoundException), ExceptionType.DriveNotFoundException);
                case "EndOfStreamException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.EndOfStreamException), ExceptionType.EndOfStreamException);
                case "FileFormatException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.FileFormatException), ExceptionType.FileFormatException);
                case "FileLoadException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.FileLoadException), ExceptionType.FileLoadException);
                case "FileNotFoundException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.FileNotFoundException), ExceptionType.FileNotFoundException);
                case "InvalidDataException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InvalidDataException), ExceptionType.InvalidDataException);
                // Matches only the exact base type. DirectoryNotFoundException,
                // FileNotFoundException, EndOfStreamException, PathTooLongException and the other
                // derived names above have their own labels, and any unlisted IOException subclass
                // reaches Undefined rather than this label.
                case "IOException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.IOException), ExceptionType.IOException);
                case "PathTooLongException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.PathTooLongException), ExceptionType.PathTooLongException);
                case "PipeException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.PipeException), ExceptionType.PipeException);
                case "InternalBufferOverflowException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.InternalBufferOverflowException), ExceptionType.InternalBufferOverflowException);

                // Last named case. Supporting another exception needs a label here plus an
                // ExceptionType member, so that GetExceptionExplain has a member name to look up;
                // otherwise the default branch handles it.
                case "CommunicationsException":
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.CommunicationsException), ExceptionType.CommunicationsException);
                // Every unknown or null name, including custom exception types and derived
                // framework types not listed above, goes through ExceptionType.Undefined, so all
                // of them share one explanation and one code.
                default:
                    return new MessageHelper(GetExceptionExplain(language, ExceptionType.Undefined), ExceptionType.Undefined);
            }
        }

        /// <summary>
        /// Picks the explanation table from the language and looks the text up by the member's name
        /// string, so renaming an ExceptionType member changes the key each table receives. A
        /// numeric value with no named member becomes its digits under ToString and is looked up
        /// that way.
        /// </summary>
        public static string GetExceptionExplain(Language language, ExceptionType type)
        {
            // Only an exact match on Language.English selects the English table. HasAll and HasAny
            // are not used here, so a combined value such as English plus another flag is not
            // equal to English and falls through.
            if (language == Language.English)
                return ExceptionExplainEn.GetExpalin(type.ToString());

            // Every other Language value gets the Turkish text, including Turkish (the default in
            // GetExceptionMessage) and any unrecognized or combined value.
            return ExceptionExplainTr.GetExpalin(type.ToString());
        }
    }
}
