/*
 * Holds text in two forms: the plain text, and a copy with formatting commands embedded between
 * pairs of null characters, such as "\0b\0" for bold. The With methods append codes or text and
 * return new instances. Draw and Measure walk the coded form section by section, applying each
 * command to the text after it. Substring maps plain positions onto the coded form. Equality and
 * hashing use the coded form, while ordering and ToString use the plain form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nCrunch.Common;
using nCrunch.Common.Serialization;
using nCrunch.Core;

namespace nCrunch.Client.Model.UI
{
	[RequiresTypeForSerialization(typeof(string))]
	public class FormattedText : IComparable, ISelfSerializable
	{
		private string unformattedText;
		/// <summary>
		/// When no command has been added, this has the same length as the plain text, and Draw and
		/// Measure use that to take a fast path.
		/// </summary>
		private string textWithFormatCodes;

		public FormattedText(string text)
		{
			// Strips form feed, bell and backspace characters, then stores the same string as both
			// forms.
			text = CleanupText(text);
			SetText(text, text);
		}

		private FormattedText(string formattedText, string unformattedText)
		{
			SetText(formattedText, unformattedText);
		}

		private static string CleanupText(string text)
		{
			if (text == null)
			{
				return null;
			}

			return text.Replace("\f", string.Empty).Replace("\a", string.Empty).Replace("\b", string.Empty);
		}

		private void SetText(string formattedText, string unformattedText)
		{
			// Nulls become empty strings, and each form is capped at 1000 characters separately.
			textWithFormatCodes = formattedText ?? string.Empty;
			this.unformattedText = unformattedText ?? string.Empty;

			if (textWithFormatCodes.Length > 1000)
				textWithFormatCodes = textWithFormatCodes.Substring(0, 1000);

			if (this.unformattedText.Length > 1000)
				this.unformattedText = this.unformattedText.Substring(0, 1000);
		}

		/// <summary>
		/// Compares plain text only, so texts differing only in formatting compare as 0. A
		/// non-FormattedText argument, including null, returns -1.
		/// </summary>
		public int CompareTo(object obj)
		{
			if (!(obj is FormattedText))
			{
				return -1;
			}

			return ToString().CompareTo(((FormattedText) obj).ToString());
		}

		public override int GetHashCode()
		{
			if (textWithFormatCodes == null)
			{
				return 0;
			}

			return textWithFormatCodes.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (this == obj)
			{
				return true;
			}

			// The coded forms must match exactly, consistent with GetHashCode.
			if (!(obj is FormattedText) || !(((FormattedText) obj).textWithFormatCodes == textWithFormatCodes))
			{
				return false;
			}

			return true;
		}

		public void Serialize(SerializationContext context)
		{
			// Deserialize must read the two forms in this same order.
			context.Writer.Write(unformattedText);
			context.Writer.WriteNullableString(textWithFormatCodes);
		}

		public void Deserialize(DeserializationContext context)
		{
			// This skips SetText, so there is no 1000-character cap, and a null coded form stays
			// null.
			unformattedText = context.Reader.ReadString();
			textWithFormatCodes = context.Reader.ReadNullableString();
		}

		public void Draw(Graphics graphics, Brush defaultBrush, Font defaultFont, float x, float y, LightweightColor backgroundColor)
		{
			if (textWithFormatCodes == null || textWithFormatCodes.Length == unformattedText.Length)
			{
				graphics.DrawString(unformattedText, defaultFont, defaultBrush, x, y);
				return;
			}

			int idx;

			int formatStart = -1;
			int currentSectionStart = 0;

			Font newFont = defaultFont;
			Brush newBrush = defaultBrush;

			// The first \0 of a pair marks where a command starts. The second draws the text
			// before the command in the current style, moves x by its width, then applies the
			// command. For "ab\0b\0cd", "ab" is drawn normally, then "cd" is drawn bold after the
			// loop.
			for (idx = 0; idx < textWithFormatCodes.Length; idx++)
			{
				if (textWithFormatCodes[idx] == '\0')
				{
					if (formatStart >= 0)
					{
						var currentSection = textWithFormatCodes.Substring(currentSectionStart, formatStart - currentSectionStart);
						var currentFormat = textWithFormatCodes.Substring(formatStart + 1, idx - formatStart - 1);

						if (currentSection.Length > 0)
						{
							DrawText(graphics, currentSection, newFont, newBrush, x, y);
							x += MeasureText(graphics, currentSection, newFont);
						}

						newFont = ProcessFontCommands(newFont, currentFormat);
						// Each processor ignores command letters it does not handle, so one pass
						// covers both font and colour.
						newBrush = ProcessColourCommands(newBrush, currentFormat, backgroundColor);

						formatStart = -1;
						currentSectionStart = idx + 1;
					}
					else
					{
						formatStart = idx;
					}
				}
			}

			// Anything after the last complete command, including an unpaired \0, is drawn in the
			// final style.
			var remainingText = textWithFormatCodes.Substring(currentSectionStart);
			if (remainingText.Length > 0)
			{
				DrawText(graphics, remainingText, newFont, newBrush, x, y);
			}
		}

		private int MeasureText(Graphics graphics, string text, Font theFont)
		{
			return TextRenderer.MeasureText(text, theFont).Width;
		}

		private void DrawText(Graphics graphics, string text, Font theFont, Brush theBrush, float x, float y)
		{
			// The brush must be a SolidBrush; x and y are truncated to whole pixels.
			TextRenderer.DrawText(graphics, text, theFont, new Point((int) x, (int) y), ((SolidBrush) theBrush).Color);
		}

		/// <summary>
		/// Follows Draw's walk but applies only font commands, summing each section's width.
		/// </summary>
		public int Measure(Graphics graphics, Font defaultFont)
		{
			if (textWithFormatCodes == null || textWithFormatCodes.Length == unformattedText.Length)
			{
				return graphics.MeasureString(unformattedText, defaultFont).ToSize().Width;
			}

			int idx;
			int width = 0;
			int formatStart = -1;
			int currentSectionStart = 0;

			Font newFont = defaultFont;

			for (idx = 0; idx < textWithFormatCodes.Length; idx++)
			{
				if (textWithFormatCodes[idx] == '\0')
				{
					if (formatStart >= 0)
					{
						var currentSection = textWithFormatCodes.Substring(currentSectionStart, formatStart - currentSectionStart);

						if (currentSection.Length > 0)
						{
							width += MeasureText(graphics, currentSection, newFont);
						}

						var currentFormat = textWithFormatCodes.Substring(formatStart + 1, idx - formatStart - 1);

						newFont = ProcessFontCommands(newFont, currentFormat);

						formatStart = -1;
						currentSectionStart = idx + 1;
					}
					else
					{
						formatStart = idx;
					}
				}
			}

			var remainingText = textWithFormatCodes.Substring(currentSectionStart);

			if (remainingText.Length > 0)
			{
				width += MeasureText(graphics, remainingText, newFont);
			}

			return width;
		}

		/// <summary>
		/// b sets bold, n sets regular, f takes a font family name and s takes a size for
		/// float.Parse. Any other letter keeps the current font.
		/// </summary>
		private Font ProcessFontCommands(Font currentFont, string commands)
		{
			if (commands.Length == 0)
			{
				return currentFont;
			}

			switch (commands[0])
			{
				case 'b':
					return new Font(currentFont, FontStyle.Bold);

				case 'f':
					return new Font(commands.Substring(1), currentFont.Size, currentFont.Style);

				case 's':
					return new Font(currentFont.FontFamily, float.Parse(commands.Substring(1)), currentFont.Style);

				case 'n':
					return new Font(currentFont, FontStyle.Regular);

				default:
					return currentFont;
			}
		}

		/// <summary>
		/// c takes an ARGB integer, which is adjusted to show over the background. a takes a
		/// percentage used to tint the current brush colour with the background.
		/// </summary>
		private Brush ProcessColourCommands(Brush currentBrush, string commands, LightweightColor backgroundColor)
		{
			if (commands.Length == 0 || (commands[0] != 'c' && commands[0] != 'a'))
			{
				return currentBrush;
			}

			LightweightColor color;

			if (commands[0] == 'c')
			{
				color = new LightweightColor(int.Parse(commands.Substring(1)));
				color = color.MakeVisibleOver(backgroundColor);

				return new SolidBrush(Color.FromArgb(color.ToArgb()));
			}
			else
			{
				var fadePercentage = int.Parse(commands.Substring(1));
				var currentColor = ((SolidBrush)currentBrush).Color;

				color = new LightweightColor(currentColor.ToArgb());
				color = color.Tint(backgroundColor, fadePercentage);

				return new SolidBrush(Color.FromArgb(color.ToArgb()));
			}
		}

		/// <summary>
		/// Codes just before the start position are kept, and codes just before the end position
		/// are dropped. For "ab\0b\0cd", Substring(2, 2) gives "\0b\0cd" with plain text "cd".
		/// </summary>
		public FormattedText Substring(int start, int length)
		{
			if (textWithFormatCodes == null)
			{
				return new FormattedText(unformattedText.Substring(start, length));
			}

			int mappedStart = MapFormattedStringIndex(start);
			int mappedLength = MapFormattedStringIndex(start + length) - mappedStart;

			return new FormattedText(
				textWithFormatCodes.Substring(mappedStart, mappedLength),
				unformattedText.Substring(start, length)
			);
		}

		/// <summary>
		/// Counts plain characters while skipping command sections. At the target character it
		/// returns the start of any run of sections just before it, otherwise the character's own
		/// position. For "ab\0b\0cd", index 2 maps to 2 and index 4 maps to 8; larger indexes
		/// throw.
		/// </summary>
		private int MapFormattedStringIndex(int indexToFind)
		{
			if (textWithFormatCodes == null)
			{
				return indexToFind;
			}

			int idx;
			int unformattedTextIdx = 0;
			bool isInFormatSection = false;

			int formatSectionStart = -1;

			for (idx = 0; idx < textWithFormatCodes.Length; idx++)
			{
				if (textWithFormatCodes[idx] == '\0')
				{
					if (!isInFormatSection && formatSectionStart < 0)
					{
						formatSectionStart = idx;
					}

					isInFormatSection = !isInFormatSection;
				}
				else if (!isInFormatSection)
				{
					if (unformattedTextIdx == indexToFind)
					{
						if (formatSectionStart >= 0)
						{
							return formatSectionStart;
						}

						return idx;
					}

					formatSectionStart = -1;
					unformattedTextIdx++;
				}
			}

			if (unformattedTextIdx == indexToFind)
			{
				return textWithFormatCodes.Length;
			}

			throw new Exception("Failed to find the specified formatted text index");
		}

		public int Length
		{
			get { return unformattedText == null ? 0 : unformattedText.Length; }
		}

		public override string ToString()
		{
			return unformattedText ?? string.Empty;
		}

		public string TextWithFormatCodes
		{
			get { return textWithFormatCodes; }
		}

		/// <summary>
		/// Each With method appends a command and keeps the plain text unchanged, so the command
		/// styles only text added after it.
		/// </summary>
		public FormattedText WithBold()
		{
			var formattedText2 = textWithFormatCodes + "\0b\0";

			return new FormattedText(formattedText2, unformattedText);
		}

		public FormattedText WithNormal()
		{
			var formattedText2 = textWithFormatCodes + "\0n\0";

			return new FormattedText(formattedText2, unformattedText);
		}

		public FormattedText WithSize(float ptSize)
		{
			var formattedText2 = textWithFormatCodes + "\0s" + ptSize + "\0";

			return new FormattedText(formattedText2, unformattedText);
		}

		public FormattedText WithFont(string fontName)
		{
			var formattedText2 = textWithFormatCodes + "\0f" + fontName + "\0";

			return new FormattedText(formattedText2, unformattedText);
		}

		public FormattedText WithColor(LightweightColor color)
		{
			var formattedText2 = textWithFormatCodes + "\0c" + color.ToArgb() + "\0";

			return new FormattedText(formattedText2, unformattedText);
		}

		public FormattedText WithFade(int percentageToFade)
		{
			var formattedText2 = textWithFormatCodes + "\0a" + percentageToFade + "\0";

			return new FormattedText(formattedText2, unformattedText);
		}

		public FormattedText WithText(string text)
		{
			var formattedText2 = textWithFormatCodes + text;

			// Appends to both forms so their plain characters stay in step.
			return new FormattedText(formattedText2, unformattedText + text);
		}
	}
}
