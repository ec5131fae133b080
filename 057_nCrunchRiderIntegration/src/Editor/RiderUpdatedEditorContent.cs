/*
 * Describes one edit as a fragment replaced at an offset, keeping the old text and its lines for
 * line mapping. Content is the supplied new text if given, else it is rebuilt from the old text.
 */
using nCrunch.Client;
using nCrunch.Common;

namespace nCrunch.RiderIntegration.Editor;

public class RiderUpdatedEditorContent : UpdatedEditorContent
{
    public string NewFragment { get; }
    public int Offset { get; }
    private bool _isWholeTextReplace;
    private int _moveOffset;
    public string OldFragment { get; }

    public RiderUpdatedEditorContent(string oldContent, int moveOffset, int offset, bool isWholeTextReplace, string newFragment, string oldFragment, string newContent = null)
    {
        var newContent1 = oldContent;
        if (newFragment.Length > 0)
            newContent1 = newContent1.Insert(offset, newFragment);

        // Removal starts after the inserted text, so it deletes old text that began at offset; old
        // "abcd", offset 1, new "X", old "bc" gives "aXd".
        if (oldFragment.Length > 0)
            newContent1 = newContent1.Remove(offset + newFragment.Length, oldFragment.Length);

        OldContent = oldContent;
        OldFragment = oldFragment;
        NewFragment = newFragment;
        _isWholeTextReplace = isWholeTextReplace;
        Offset = offset;
        _moveOffset = moveOffset;

        if (newContent == null)
            Content = newContent1;
        else
            Content = newContent;

        SplitOldContent = OldContent.SplitByLineEndings();
    }

    public string OldContent { get; }
    public string[] SplitOldContent { get; set; }
    public int OldNumberOfLines => SplitOldContent.Length;
}
