/*
 * Message carrying a SpeechAlignType and optional settings. MediaItamCount is -1 when no count is
 * passed, and SkipAnimation and IsWorkspaceEntry default to false.
 */
namespace Fennedor.Reactiv.Events
{
    public class SpeechAlignEvent
    {
        public SpeechAlignType AlignType { get; }

        public int MediaItamCount { get; }

        public bool SkipAnimation { get; }

        public bool IsWorkspaceEntry { get; }

        public SpeechAlignEvent(SpeechAlignType alignType, int count = -1, bool skipAnim = false, bool isWorkspaceEntry = false)
        {
            AlignType = alignType;
            MediaItamCount = count;
            SkipAnimation = skipAnim;
            IsWorkspaceEntry = isWorkspaceEntry;
        }
    }
}
