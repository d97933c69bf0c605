/*
 * Wraps another media item in Syncing. Whenever Syncing is set to a non-null item, that item stops
 * being annotatable and loses ink saving, on the main thread. The only subscription is released on
 * disposal.
 */
using ReactiveUI;
using System;
using System.Linq;
using System.Windows;
using System.Reactive.Linq;
using Fennedor.Controls;
using Fennedor.Services.Tools;
using Microsoft.VisualBasic;
using Fennedor.Reactiv.Services;
using Transitionals.Core;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using System.Reactive.Subjects;
using ShadowSense;
using System.Collections.Concurrent;
using Fennedor.Reactiv.Events;
using Splat;
using System.Reactive.Disposables;

namespace Fennedor.Reactiv.ViewModels
{
	public class SyncingMediaItemViewModel : MediaItemViewModel
	{
		private bool disposed;
		private MediaItemViewModel _Syncing;
		public MediaItemViewModel Syncing
		{
			get => _Syncing;
			set
			{
				this.RaiseAndSetIfChanged(ref _Syncing, value);
			}
		}

		private CompositeDisposable disposables = new CompositeDisposable();

		public SyncingMediaItemViewModel()
		{
			// The Where clause already drops null, and the inner check guards against the same
			// case. AnnotationViewModel may be null, in which case only IsAnnotatable is changed.
			this.WhenAnyValue(x => x.Syncing)
				.Where(x=> x is not null)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe((x) =>
				{
					if(x is not null)
                    {
						x.IsAnnotatable = false;
						if (x.AnnotationViewModel is not null)
						{
							x.AnnotationViewModel.IsInkSaveSupported = false;
						}
					}
				})
				.DisposeWith(disposables);
		}

        /// <summary>
        /// Repeat calls skip the cleanup, and base.Dispose always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
		{
			if(!disposed)
            {
				if(disposing)
                {
					disposables.Dispose();
					disposables = null;

				}
				disposed = true;
            }
			base.Dispose(disposing);
		}
	}
}
