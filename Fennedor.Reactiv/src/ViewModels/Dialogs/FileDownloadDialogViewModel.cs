/*
 * Backs a dialog that asks whether to accept a file download for a named user. The Accept and
 * Reject commands record the answer in AcceptRequest on the UI thread, then close the host
 * Session, which a caller must assign before the dialog can close. Each activation resets
 * AcceptRequest to false and keeps DownloadMessage in step with UserName until deactivation. Both
 * commands are held in the Disposables bag and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Disposables;
using System.Windows;
using Fennedor.Helpers;
using Fennedor.Services;
using Fennedor.Services.Tools.Models;
using ReactiveUI;


namespace Fennedor.Reactiv.ViewModels.Dialogs
{
    public class FileDownloadDialogViewModel : ReactiveObject<CustomMessageBoxResult>, IDialogHostSessionRequired, IActivatableViewModel, IDisposable
    {
        #region Public Fields 

        public IDialogHostSession Session { get; set; }
        #endregion Public Fields 


        public ViewModelActivator Activator { get; } = new ViewModelActivator();

        public FileDownloadDialogViewModel()
        {
            // AcceptRequest is set before Close, so code that reacts to the session closing reads
            // the final answer. An exception thrown by Close is discarded, and the command still
            // completes.
            AcceptCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await UIThreadHelper.RunAsync(() =>
                {
                    AcceptRequest = true;
                    try
                    {
                        Session?.Close();
                    }
                    catch (Exception) { }
                });
            });

            // Mirrors AcceptCommand but records a refusal, with the same order of setting the flag
            // before closing.
            RejectCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await UIThreadHelper.RunAsync(() =>
                {
                    AcceptRequest = false;
                    try
                    {
                        Session?.Close();
                    }
                    catch (Exception) { }
                });
            });

            // Adding the commands here means disposing the view model also disposes them.
            Disposables.Add(AcceptCommand);
            Disposables.Add(RejectCommand);

            // Runs on every activation, so a reopened dialog starts with no answer recorded.
            this.WhenActivated(waDisposables =>
            {
                AcceptRequest = false;
                
                // WhenAnyValue emits the current UserName at once, so the message is filled before
                // any change. For example, "guest" gives "File download request for guest".
                this.WhenAnyValue(x => x.UserName).Subscribe(attendeeName =>
                {
                    DownloadMessage = $"File download request for {attendeeName}";
                }).DisposeWith(waDisposables);

                Disposable.Create(() =>
                {
                }).DisposeWith(waDisposables);
            });
        }


        string _DownloadMessage;
        public string DownloadMessage
        {
            get => _DownloadMessage;
            // The setter is private, so only the UserName subscription writes this value.
            private set => this.RaiseAndSetIfChanged(ref _DownloadMessage, value);
        }

        string _UserName;
        public string UserName
        {
            get => _UserName;
            set => this.RaiseAndSetIfChanged(ref _UserName, value);
        }

        bool _AcceptRequest;
        public bool AcceptRequest
        {
            get => _AcceptRequest;
            set => this.RaiseAndSetIfChanged(ref _AcceptRequest, value);
        }

        List<FileDownloadModel> _FileList;
        public List<FileDownloadModel> FileList
        {
            get => _FileList;
            set => this.RaiseAndSetIfChanged(ref _FileList, value);
        }

        #region IDisposable Support

        public ReactiveCommand<Unit, Unit> AcceptCommand { get; private set; }
        
        public ReactiveCommand<Unit, Unit> RejectCommand { get; private set; }

        bool disposedValue = default(bool);

     
        CompositeDisposable Disposables { get; } = new CompositeDisposable();


        /// <summary>
        /// disposedValue turns repeat calls into no-ops. When disposing is false, only the flag is
        /// set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disposables?.Dispose();
                }
                disposedValue = true;
            }
        }


        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
