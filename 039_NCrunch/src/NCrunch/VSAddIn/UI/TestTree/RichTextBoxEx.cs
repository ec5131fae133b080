using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NCrunch.VSAddIn.UI.TestTree
{
    /// <summary>
    /// RichTextBox that marks text as links by sending character-format messages straight to the
    /// control.
    /// </summary>
    public class RichTextBoxEx : RichTextBox
    {
        private const int LF_FACESIZE = 32;
        private const int EM_GETCHARFORMAT = 1082;
        private const int EM_SETCHARFORMAT = 1092;
        private const uint CFM_LINK = 32;
        private const uint CFE_LINK = 32;

        /// <summary>
        /// The field order and layout are passed to the control as they stand; reordering fields or
        /// changing packing changes what it reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
        struct CHARFORMAT2_STRUCT
        {
            public uint cbSize;
            public uint dwMask;
            public uint dwEffects;
            public readonly int yHeight;
            public readonly int yOffset;
            public readonly int crTextColor;
            public readonly byte bCharSet;
            public readonly byte bPitchAndFamily;
            /// <summary>
            /// Fixed-size inline array of LF_FACESIZE chars, as the marshalled layout requires.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = LF_FACESIZE)] public char[] szFaceName;
            public readonly ushort wWeight;
            public readonly ushort sSpacing;
            public readonly int crBackColor;
            public readonly int lcid;
            public readonly int dwReserved;
            public readonly short sStyle;
            public readonly short wKerning;
            public readonly byte bUnderlineType;
            public readonly byte bAnimation;
            public readonly byte bRevAuthor;
            public readonly byte bReserved1;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);

        [DefaultValue(false)]
        public bool DetectUrls
        {
            get => base.DetectUrls;
            set => base.DetectUrls = value;
        }

        /// <summary>
        /// Insert a link to the rich text box
        /// </summary>
        /// <param name="text">The link text to display</param>
        public void InsertLink(string text)
        {
            InsertLink(text, SelectionStart);
        }

        /// <summary>
        /// Insert a link to the rich text box
        /// </summary>
        /// <param name="text">The link text to display</param>
        /// <param name="position">The position to insert this link</param>
        public void InsertLink(string text, int position)
        {
            // position may equal Text.Length, meaning append at the end.
            if (position < 0 || position > Text.Length)
                throw new ArgumentOutOfRangeException("position");

            // Select existing text and replace it with our link
            SelectionStart = position;
            // Setting SelectedText at a caret with no selection inserts rather than replaces.
            SelectedText = text;
            Select(position, text.Length);
            // Make selected text link
            SetSelectionLink(true);
            // Select end of text to "escape" from link
            Select((position + text.Length), 0);
        }

        /// <summary>
        /// Insert a link to the rich text box
        /// </summary>
        /// <param name="text">The link text to display</param>
        /// <param name="hyperlink">The URL to link to</param>
        public void InsertLink(string text, string hyperlink)
        {
            InsertLink(text, hyperlink, SelectionStart);
        }

        /// <summary>
        /// Insert a link to the rich text box
        /// </summary>
        /// <param name="text">The link text to display</param>
        /// <param name="hyperlink">The URL to link to</param>
        /// <param name="position">The position to insert this link</param>
        public void InsertLink(string text, string hyperlink, int position)
        {
            // Unlike the text-only overload, a bad position returns silently instead of throwing.
            if (position < 0 || position > Text.Length)
                return;

            // Select existing text and replace it with our link

            SelectionStart = position;
            // The text before \v stays visible and " HYPERLINK " plus the target follows as hidden
            // text, so the link target lives in the text itself.
            SelectedRtf = @"{\rtf1\ansi " + text.Replace(@"\", @"\\") + @"\v HYPERLINK " + hyperlink + @"\v0}";
            // Selection length is text + "HYPERLINK " + hyperlink; the range to style and the later caret
            // move both depend on this count.
            Select(position, (text.Length + "HYPERLINK ".Length + hyperlink.Length));

            // Make selected text link
            SetSelectionLink(true);
            // Select end of text to "escape" from link
            Select((position + text.Length + "HYPERLINK ".Length + hyperlink.Length), 0);
        }

        /// <summary>
        /// Convert the selected text to a link, or convert it back to regular text
        /// </summary>
        /// <param name="link">Set to true to create a a link, false to convert back to regular text</param>
        public void SetSelectionLink(bool link)
        {
            SetSelectionStyle(CFM_LINK, link ? CFE_LINK : 0);
        }

        /// <summary>
        /// Determine whether or not the selection is a link
        /// </summary>
        /// <returns>1 if the selection is a link, 0 if it does not, and -1 in cases of mixed results,
        /// like a selection which contains both linked and unlinked text</returns>
        public int GetSelectionLink()
        {
            return GetSelectionStyle(CFM_LINK, CFE_LINK);
        }

        private void SetSelectionStyle(uint mask, uint effect)
        {
            var cf = new CHARFORMAT2_STRUCT();
            // cbSize tells the control which structure size it was given.
            cf.cbSize = (uint)Marshal.SizeOf(cf);
            // Only the attributes named in dwMask are changed; other formatting stays as it is.
            cf.dwMask = mask;
            cf.dwEffects = effect;

            // wParam of 1 applies the format to the current selection.
            IntPtr mem = new IntPtr(1);
            IntPtr lParam = Marshal.AllocCoTaskMem(Marshal.SizeOf(cf));

            Marshal.StructureToPtr(cf, lParam, false);

            SendMessage(Handle, EM_SETCHARFORMAT, mem, lParam);

            // The buffer is freed after the synchronous SendMessage returns, since the control
            // only reads it during the call.
            Marshal.FreeCoTaskMem(lParam);
        }

        private int GetSelectionStyle(uint mask, uint effect)
        {
            var cf = new CHARFORMAT2_STRUCT();
            cf.cbSize = (uint)Marshal.SizeOf(cf);
            // The char array must exist before StructureToPtr so the ByValArray field can be
            // marshalled.
            cf.szFaceName = new char[LF_FACESIZE];

            var mem = new IntPtr(1);
            var lParam = Marshal.AllocCoTaskMem(Marshal.SizeOf(cf));

            Marshal.StructureToPtr(cf, lParam, false);

            SendMessage(Handle, EM_GETCHARFORMAT, mem, lParam);

            cf = (CHARFORMAT2_STRUCT)Marshal.PtrToStructure(lParam, typeof(CHARFORMAT2_STRUCT));

            // Test it
            int result;
            // If the mask bit is cleared on return, the selection is mixed and -1 is returned.
            if ((cf.dwMask & mask) == mask)
            {
                if ((cf.dwEffects & effect) == effect)
                    result = 1;
                else
                    result = 0;
            }
            else
                result = -1;

            Marshal.FreeCoTaskMem(lParam);

            return result;
        }
    }
}
