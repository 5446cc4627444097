/*
 * Accumulates string elements into one newline-separated string, which CstCanonicalizer uses to
 * build the text that gets signed.
 */
using System.Text;

namespace Valvarel.RemoteAdministrator.Authentication
{
    /// <summary>
    /// Class CanonicalizedString
    /// </summary>
    public class CanonicalizedString
    {
        /// <summary>
        /// The default capacity
        /// </summary>
        private const int DefaultCapacity = 300;
        /// <summary>
        /// The element delimiter
        /// </summary>
        private const char ElementDelimiter = '\n';
        /// <summary>
        /// The content
        /// </summary>
        private readonly StringBuilder _content;

        /// <summary>
        /// Initializes a new instance of the <see cref="CanonicalizedString"/> class.
        /// </summary>
        /// <param name="initialElement">The initial element.</param>
        /// <param name="capacity">The capacity.</param>
        public CanonicalizedString(string initialElement, int capacity = DefaultCapacity)
        {
            // The initial element is written with no leading delimiter, and capacity is only the
            // builder's starting size, which grows as needed.
            _content = new StringBuilder(initialElement, capacity);
        }

        /// <summary>
        /// Appends the specified element.
        /// </summary>
        /// <param name="element">The element.</param>
        public void Append(string element)
        {
            // The delimiter goes before each appended element, so new("GET"), Append(""),
            // Append("text/plain") yields "GET\n\ntext/plain". An empty or null element still adds
            // its delimiter, which keeps later elements at fixed positions.
            _content.Append(ElementDelimiter);
            _content.Append(element);
        }

        /// <summary>
        /// Converts to string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return _content.ToString();
        }
    }
}
