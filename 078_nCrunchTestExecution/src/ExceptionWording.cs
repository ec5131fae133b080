/*
 * Holds the pieces of wording used to lay out stack-trace frames: the "at" word, the prefix before
 * the file, the prefix before the line number, and the text after it. The pieces can be cut from a
 * format string such as "in {0}:line {1}" by splitting around the placeholders, or they can be
 * supplied directly. There are two serialization paths. Serialize and Deserialize write the at
 * word and the suffix as raw strings and pass the other two through the known-type serializer.
 * Read and Write put all four on a buffer as plain strings in the same order.
 */
using System;
using nCrunch.Common.Buffering;
using nCrunch.Common.Serialization;

namespace nCrunch.TestExecution
{
    public class ExceptionWording : ISelfSerializable
    {
        private string _atString;
        [CacheForSerialization]
        private string _inString;
        [CacheForSerialization]
        private string _lineString;
        private string _lineSuffix;

        /// <summary>
        /// The fields must be written in the order Deserialize reads them back, or they land in the
        /// wrong fields.
        /// </summary>
        public void Serialize(SerializationContext context)
        {
            context.Writer.Write(_atString);
            context.Serializer.SerializeKnownType<string>(context, _inString);
            context.Serializer.SerializeKnownType<string>(context, _lineString);
            context.Writer.Write(_lineSuffix);
        }

        public void Deserialize(DeserializationContext context)
        {
            _atString = context.Reader.ReadString();
            _inString = context.Serializer.DeserializeKnownType<string>(context);
            _lineString = context.Serializer.DeserializeKnownType<string>(context);
            _lineSuffix = context.Reader.ReadString();
        }

        private ExceptionWording()
        {
        }

        public ExceptionWording(string atString, string format)
        {
            _atString = atString;
            _inString = getInFormatString(format);
            _lineString = getLineFormatString(format);
            _lineSuffix = getLineSuffixString(format);
        }

        public ExceptionWording(string atString, string inString, string lineString, string lineSuffix)
        {
            _atString = atString;
            _inString = inString;
            _lineString = lineString;
            _lineSuffix = lineSuffix;
        }

        /// <summary>
        /// Reads the four strings in the order Write emits them: at, in, line, suffix.
        /// </summary>
        public static ExceptionWording Read(BufferReader reader)
        {
            return new ExceptionWording(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString());
        }

        public void Write(BufferWriter writer)
        {
            writer.Write(AtString);
            writer.Write(InString);
            writer.Write(LineString);
            writer.Write(LineSuffix);
        }

        public string AtString
        {
            get { return _atString; }
        }

        public string InString
        {
            get { return _inString; }
        }

        public string LineString
        {
            get { return _lineString; }
        }

        public string LineSuffix
        {
            get { return _lineSuffix; }
        }

        /// <summary>
        /// Takes the text before "{0}" and adds a leading space. For "in {0}:line {1}", "{0}" is at
        /// index 3, which gives " in ". When there is no "{0}", the result is " in ".
        /// </summary>
        private static string getInFormatString(string format)
        {
            var index = format.IndexOf("{0}");
            return index < 0 ? " in " : " " + format.Substring(0, index);
        }

        /// <summary>
        /// Takes the text from the first ASCII or full-width colon up to "{1}". For "in {0}:line
        /// {1}", the colon is at 6 and "{1}" is at 12, which gives ":line ". When there is no
        /// colon, the result is ":line ".
        /// </summary>
        private static string getLineFormatString(string format)
        {
            var index = format.IndexOfAny(new[] { ':', '\uFF1A' });
            if (index < 0)
                return ":line ";

            var endIndex = format.IndexOf("{1}");
            return format.Substring(index, endIndex - index);
        }

        /// <summary>
        /// Takes the text after "{1}". In the English format "{1}" ends at index 15, which is the
        /// string's length, so the suffix is empty.
        /// </summary>
        private static string getLineSuffixString(string format)
        {
            var endIndex = format.IndexOf("{1}") + "{1}".Length;

            return endIndex == format.Length ? string.Empty : format.Substring(endIndex, format.Length - endIndex);
        }

        /// <summary>
        /// Built from the format string, giving the pieces " in ", ":line " and an empty suffix.
        /// </summary>
        public static readonly ExceptionWording English = new ExceptionWording("at", "in {0}:line {1}");
    }
}
