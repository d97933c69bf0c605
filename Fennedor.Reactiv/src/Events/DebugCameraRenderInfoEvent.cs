/*
 * Diagnostic message reporting one camera's id and name with an integer frames-per-second figure
 * and a dropped-frame count; all four values are fixed at construction.
 */
namespace Fennedor.Reactiv.Events
{
        public class DebugCameraRenderInfoEvent
        {
                public DebugCameraRenderInfoEvent(string id, string name, int fps, int dropframeCount)
                {
                        FPS = fps;
                        DropframeCount = dropframeCount;
                        Id = id;
                        Name = name;
                }

                public int FPS { get; }

                public int DropframeCount { get; }

                public string Id { get; }

                public string Name { get; }
        }
}
