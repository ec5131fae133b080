/*
 * Shared event carrying the status indicator's rendered state, with its own binary serialization.
 * The optional bitmap is written as a presence flag followed by length-prefixed PNG bytes, then
 * come the texts, the colour as ARGB and EnteredIpcPipeAt.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using nCrunch.Common.Buffering;
using nCrunch.Common.EventPiping;
using nCrunch.Common.Serialization;

namespace nCrunch.Client.UI.StatusIndicator
{
    public class StatusIndicatorUpdatedEvent : SharedEvent, ISelfSerializable
    {
        public StatusIndicatorUpdatedEvent(Bitmap indicatorImage, string mainIndicatorText, string toolTip, Color mainIndicatorColor, string indicatorToolTip)
        {
            IndicatorImage = indicatorImage;
            MainIndicatorText = mainIndicatorText;
            MainIndicatorColor = mainIndicatorColor;
            ToolTip = toolTip;
            IndicatorToolTip = indicatorToolTip;
        }

        public string IndicatorToolTip { get; private set; }

        /// <summary>
        /// Reads the fields in exactly the order Serialize writes them; changing one without the
        /// other breaks the format.
        /// </summary>
        public void Deserialize(DeserializationContext context)
        {
            IndicatorImage = readBitmap(context.Reader);
            MainIndicatorText = context.Reader.ReadString();
            ToolTip = context.Reader.ReadString();
            // The colour travels as a 32-bit ARGB value, so a named colour comes back unnamed with
            // the same components.
            MainIndicatorColor = Color.FromArgb(context.Reader.ReadInt32());
            IndicatorToolTip = context.Reader.ReadString();
            EnteredIpcPipeAt = context.Reader.ReadInt64();
        }

        public void Serialize(SerializationContext context)
        {
            writeBitmap(context.Writer, IndicatorImage);
            context.Writer.Write(MainIndicatorText);
            context.Writer.Write(ToolTip);
            context.Writer.Write(MainIndicatorColor.ToArgb());
            context.Writer.Write(IndicatorToolTip);
            context.Writer.Write(EnteredIpcPipeAt);
        }

        /// <summary>
        /// A false flag means no image and returns null; otherwise it reads the byte count and
        /// decodes that many bytes.
        /// </summary>
        private static Bitmap readBitmap(BufferReader reader)
        {
            if (!reader.ReadBoolean())
                return null;

            var imageByteCount = reader.ReadInt32();
            return new Bitmap(new MemoryStream(reader.ReadBytes(imageByteCount)));
        }

        private static void writeBitmap(BufferWriter writer, Bitmap bitmap)
        {
            // A null image is written as a single false flag, which readBitmap turns back into
            // null.
            if (bitmap == null)
            {
                writer.Write(false);
                return;
            }

            writer.Write(true);
            var ms = new MemoryStream();
            // PNG keeps the image lossless, alpha included.
            bitmap.Save(ms, ImageFormat.Png);
            var imageBytes = ms.ToArray();

            writer.Write(imageBytes.Length);
            writer.Write(imageBytes);
        }

        public string ToolTip { get; private set; }

        public Bitmap IndicatorImage { get; private set; }

        public string MainIndicatorText { get; private set; }

        public Color MainIndicatorColor { get; private set; }

        /// <summary>
        /// This event gives no summary text.
        /// </summary>
        protected override string GetEventSummary()
        {
            return null;
        }
    }
}
