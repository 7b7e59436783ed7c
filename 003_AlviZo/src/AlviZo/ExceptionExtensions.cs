using System;
using System.Text;

namespace AlviZo
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception's message and, when includeInner is set, those of its inner exceptions,
        /// one a line.
        /// </summary>
        public static string BuildMessage(this Exception exception, bool includeInner)
        {
            var builder = new StringBuilder(exception.Message);
            for (var inner = exception.InnerException; includeInner && inner != null; inner = inner.InnerException)
                builder.AppendLine().Append(inner.Message);
            return builder.ToString();
        }
    }
}
