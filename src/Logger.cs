/*
 * Writes log lines to standard error, each prefixed with a level and a tag fixed when the logger
 * is made. The tag is given directly, taken from a type parameter, or read from the calling type
 * on the stack.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Google.Play.Games.Logging
{
    /// <summary>
    /// Writes tagged log lines to standard error.
    /// </summary>
    public sealed class Logger
    {
        private readonly string _tag;

        private Logger(string tag)
        {
            _tag = tag;
        }

        public static Logger ForTag(string tag)
        {
            return new Logger(tag);
        }

        public static Logger For<T>()
        {
            return ForTag(typeof(T).Name);
        }

        /// <summary>
        /// Returns a logger tagged with the type whose static field initialiser calls it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Logger ForEnclosingType()
        {
            // NoInlining keeps this method's own frame, so frame 1 is the caller. For Responder's
            // static field the tag is Responder`2, the runtime name of that generic type.
            return ForTag(new StackFrame(1).GetMethod().DeclaringType.Name);
        }

        public void Debug(params string[] message) => Write("DEBUG", message);

        public void Info(params string[] message) => Write("INFO", message);

        public void Warn(params string[] message) => Write("WARN", message);

        public void Error(params string[] message) => Write("ERROR", message);

        private void Write(string level, string[] message)
        {
            // The parts are joined with single spaces: Info("a", "b") with tag T prints "INFO T: a
            // b".
            Console.Error.WriteLine($"{level} {_tag}: {string.Join(" ", message)}");
        }
    }
}
