/*
 * Broadcasts which view animation has run and remembers whether the workspace was entered.
 * InWorkSpace is set before subscribers are notified, so handlers reading it see the new value; no
 * path here sets it back to false.
 */
using System;
using System.Reactive.Subjects;

namespace Fennedor.Reactiv.Resources.Services
{
    public enum AnimationID
    {
        ToSuiteMenu,
        ToAppsLobby,
        ToWorkSpace,
        ToLauncherBrowser,
        FromLauncherBrowser,
        FromWorkspaceBrowser
    }

    public class ViewsStatusService
    {
        private readonly Subject<AnimationID> statusUpdate = new Subject<AnimationID>();

        public static bool LauncherMenuStarted = false;

        public bool InWorkSpace { get; private set; } = false;

        public IObservable<AnimationID> StatusUpdatedObservable => statusUpdate;

        public void SetStatusUpdate(AnimationID animId)
        {
            if (animId == AnimationID.ToWorkSpace)
            {
                InWorkSpace = true;
            }

            statusUpdate.OnNext(animId);
        }
    }
}
