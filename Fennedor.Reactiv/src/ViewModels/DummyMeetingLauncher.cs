/*
 * Stands in for a meeting launcher with fixed values. The constructor sets two flags, which raise
 * change notifications when they are set later, and a launch command that returns true without
 * doing any work. The command is held in a CompositeDisposable, so one Dispose call releases it.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;

namespace Fennedor.Reactiv.ViewModels
{
	internal class DummyMeetingLauncher : ReactiveObject, IMeetingLauncher, IDisposable
	{
		private CompositeDisposable disposables = new CompositeDisposable();

		public DummyMeetingLauncher(bool meetingActive, bool meetingHost)
		{
			this.MeetingActive = meetingActive;
			this.MeetingHost = meetingHost;

			// Create<bool> with a parameterless function yields a command that takes Unit and
			// returns true each time it runs.
			this.LaunchMeeting = ReactiveCommand.Create<bool>(() => true)
				.DisposeWith(this.disposables);
		}

		#region Members

		public bool meetingActive;

		public bool MeetingActive
		{
			get { return this.meetingActive; }
			set { this.RaiseAndSetIfChanged(ref this.meetingActive, value); }
		}

		public bool meetingHost;
		public bool MeetingHost
		{
			get { return this.meetingHost; }
			set { this.RaiseAndSetIfChanged(ref this.meetingHost, value); }
		}

		public ReactiveCommand<Unit, bool> LaunchMeeting { get; private set; }

		#endregion

		#region Disposal

		private bool disposed = false;

		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				if (disposing)
				{
					this.disposables.Dispose();
					this.disposables = null;
					this.LaunchMeeting = null;
				}

				this.disposed = true;
			}
		}

		~DummyMeetingLauncher()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
