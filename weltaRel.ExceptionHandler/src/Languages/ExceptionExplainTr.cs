/*
 * Maps an exception type name to a short Turkish message, in the same way as the English table in
 * ExceptionExplainEn. A single static dictionary, filled once on first use, holds each message
 * under the name of an ExceptionType member, and GetExpalin looks up that name exactly. The keys
 * match the English table entry for entry and in the same order, so a name that resolves in one
 * language resolves in the other. Several exceptions share one text: InvalidOperationException and
 * InvalidProgramException both give "Geçersiz veri hatası.", and most data-related names give
 * "Veri tabanı hatası.".
 */
using weltaRel.ExceptionHandler.Models;
using System.Collections.Generic;

namespace weltaRel.ExceptionHandler.Languages
{
    /// <summary>
    /// Has only static members and keeps no per-instance data, so it is used through the class name
    /// and every caller reads the same table.
    /// </summary>
    public class ExceptionExplainTr
    {
        /// <summary>
        /// Keys are built with ExceptionType.ToString(), which gives the member name, so the entry
        /// for "IOException" returns "G/Ç hatası.". Because the initializer adds the pairs one by
        /// one, a repeated key would throw during type initialization and leave the class unusable,
        /// so each ExceptionType member may appear here at most once. Matching uses the default
        /// case-sensitive string comparer, so the name must be spelled exactly as the enum member.
        /// Undefined holds the generic "Hata oluştu." text.
        /// </summary>
        private static Dictionary<string, string> _dictionary = new Dictionary<string, string>()
        {
            { ExceptionType.Undefined.ToString(), "Hata oluştu." },
            { ExceptionType.CannotUnloadAppDomainException.ToString(), "İşlem başarısız oldu." },
            { ExceptionType.AccessViolationException.ToString(), "Erişim hatası" },
            { ExceptionType.AggregateException.ToString(), "Uygulama yürütülemedi." },
            { ExceptionType.AppDomainUnloadedException.ToString(), "Uygulama bulunamadı." },
            { ExceptionType.ApplicationException.ToString(), "Uygulama hatası." },
            { ExceptionType.ArgumentException.ToString(), "Bağımsız değişken hatası." },
            { ExceptionType.ArgumentNullException.ToString(), "Bağımsız değişken boş." },
            { ExceptionType.ArgumentOutOfRangeException.ToString(), "Bağımsız değişken hatası." },
            { ExceptionType.ArithmeticException.ToString(), "Aritmetik işlem hatası." },
            { ExceptionType.ArrayTypeMismatchException.ToString(), "Yanlış dizi ataması." },
            { ExceptionType.BadImageFormatException.ToString(), "Dosya biçimi hatası." },
            { ExceptionType.ContextMarshalException.ToString(), "Nesne sıralama başarısız oldu." },
            { ExceptionType.DataMisalignedException.ToString(), "Veri okuma veya yazma başarısız oldu." },
            { ExceptionType.DivideByZeroException.ToString(), "Bölme işlemi hatası." },
            { ExceptionType.DllNotFoundException.ToString(), "Dosya bulunamadı." },
            { ExceptionType.DuplicateWaitObjectException.ToString(), "Dizide nesne çoğaltma hatası." },
            { ExceptionType.EntryPointNotFoundException.ToString(), "Sınıf yükleme hatası." },
            { ExceptionType.ExecutionEngineException.ToString(), "Yürütme hatası." },
            { ExceptionType.FieldAccessException.ToString(), "Geçersiz erişim." },
            { ExceptionType.FormatException.ToString(), "Format hatası." },
            { ExceptionType.IndexOutOfRangeException.ToString(), "Bir nesneye geçersiz erişim." },
            { ExceptionType.InsufficientMemoryException.ToString(), "Hafıza kontrolü başarısız oldu." },
            { ExceptionType.InvalidCastException.ToString(), "Yayın hatası." },
            { ExceptionType.InvalidOperationException.ToString(), "Geçersiz veri hatası." },
            { ExceptionType.InvalidProgramException.ToString(), "Geçersiz veri hatası." },
            { ExceptionType.InvalidTimeZoneException.ToString(), "Saat dilimi bilgileri geçersiz." },
            { ExceptionType.MemberAccessException.ToString(), "Geçersiz erişim." },
            { ExceptionType.MethodAccessException.ToString(), "Geçersiz erişim." },
            { ExceptionType.MissingFieldException.ToString(), "Geçersiz erişim." },
            { ExceptionType.MissingMemberException.ToString(), "Geçersiz erişim." },
            { ExceptionType.MissingMethodException.ToString(), "Geçersiz erişim." },
            { ExceptionType.MulticastNotSupportedException.ToString(), "Tür hatası." },
            { ExceptionType.NotCancelableException.ToString(), "İşlem iptal hatası" },
            { ExceptionType.NotFiniteNumberException.ToString(), "Değer hatası." },
            { ExceptionType.NotImplementedException.ToString(), "İşlem hatası." },
            { ExceptionType.NotSupportedException.ToString(), "İşlem desteklenmiyor" },
            { ExceptionType.NullReferenceException.ToString(), "Boş nesne hatası." },
            { ExceptionType.ObjectDisposedException.ToString(), "İşlem hatası." },
            { ExceptionType.OperationCanceledException.ToString(), "İşlem iptal hatası." },
            { ExceptionType.OutOfMemoryException.ToString(), "Hafıza hatası." },
            { ExceptionType.OverflowException.ToString(), "Aritmetik işlem hatası." },
            { ExceptionType.PlatformNotSupportedException.ToString(), "Özellik çalıştırma hatası." },
            { ExceptionType.RankException.ToString(), "Dizi hatası." },
            { ExceptionType.StackOverflowException.ToString(), "Yığın taşma hatası." },
            { ExceptionType.SystemException.ToString(), "Sistem istisnası." },
            { ExceptionType.TimeoutException.ToString(), "Zaman aşımı hatası." },
            { ExceptionType.TimeZoneNotFoundException.ToString(), "Saat dilimi hatası." },
            { ExceptionType.TypeAccessException.ToString(), "Erişim hatası." },
            { ExceptionType.TypeInitializationException.ToString(), "Tip başlatma hatası." },
            { ExceptionType.TypeLoadException.ToString(), "Tip yükleme hatası." },
            { ExceptionType.TypeUnloadedException.ToString(), "Erişim hatası." },
            { ExceptionType.UnauthorizedAccessException.ToString(), "Yetkisiz erişim istisnası" },
            { ExceptionType.UriFormatException.ToString(), "URL format hatası." },
            { ExceptionType.ConstraintException.ToString(), "Kısıtlama hatası." },
            { ExceptionType.DataException.ToString(), "Kısıtlama hatası." },
            { ExceptionType.DBConcurrencyException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.DeleteRowInaccessibleException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.DuplicateNameException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.EvaluateException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.InRowChangingEventException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.InvalidConstraintException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.InvalidExpressionException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.MissingPrimaryKeyException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.NoNullAllowedException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.OperationAbortedException.ToString(), "İşlem hatası." },
            { ExceptionType.ReadOnlyException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.RowNotInTableException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.StrongTypingException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.SyntaxErrorException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.TypedDataSetGeneratorException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.VersionNotFoundException.ToString(), "Veri tabanı hatası." },
            { ExceptionType.DirectoryNotFoundException.ToString(), "Dosya veya dizin bulunamadı." },
            { ExceptionType.DriveNotFoundException.ToString(), "Sürücü bulunamadı." },
            { ExceptionType.EndOfStreamException.ToString(), "Okuma hatası." },
            { ExceptionType.FileFormatException.ToString(), "Dosya veya veri akışı hatası." },
            { ExceptionType.FileLoadException.ToString(), "Yönetilen derleme bulunamadı." },
            { ExceptionType.FileNotFoundException.ToString(), "Dosya erişim hatası." },
            { ExceptionType.InvalidDataException.ToString(), "Geçersiz format hatası." },
            { ExceptionType.IOException.ToString(), "G/Ç hatası." },
            { ExceptionType.PathTooLongException.ToString(), "Maksimum uzunluk hatası." },
            { ExceptionType.PipeException.ToString(), "Boru istisnası." },
            { ExceptionType.InternalBufferOverflowException.ToString(), "Dahili arabellek hatası. " },
            { ExceptionType.CommunicationsException.ToString(), "Syslog Server bağlantı hatası." },
        };

        /// <summary>
        /// Returns the Turkish message stored under the given exception name; for example,
        /// "NullReferenceException" yields "Boş nesne hatası.". Only the bare member name matches,
        /// with no namespace and no fallback to a base exception type, so a name such as
        /// "SocketException", which has no entry, is not mapped to a parent type's text. It has the
        /// same signature as the English lookup, so a caller can choose between the two by language
        /// and pass the same name.
        /// </summary>
        public static string GetExpalin(string exceptionName)
        {
            // A missing key throws KeyNotFoundException and a null name throws
            // ArgumentNullException; the Undefined text is never substituted automatically, so any
            // fallback must come from the caller.
            return _dictionary[exceptionName];
        }
    }
}
