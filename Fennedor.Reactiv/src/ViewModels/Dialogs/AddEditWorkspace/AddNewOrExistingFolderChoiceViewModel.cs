/*
 * Backs a two-button dialog that closes its host session with the user's choice: create a new
 * folder or use an existing one. Both commands belong to a CompositeDisposable that is released
 * when the view model is disposed.
 */
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs.AddEditWorkspace
{
    public class AddNewOrExistingFolderChoiceViewModel : ReactiveObject<AddEditWorkspaceChoice>, IActivatableViewModel, IWindowHostSessionRequired, IDisposable
    {
        private CompositeDisposable disposables { get; } = new CompositeDisposable();
        public ViewModelActivator Activator { get; } = new ViewModelActivator();
        public IWindowHostSession Session { get; set; }

        public ReactiveCommand<Unit, Unit> CreateNewFolderCommand { get; }
        public ReactiveCommand<Unit, Unit> PickExistingFolderCommand { get; }

        public AddNewOrExistingFolderChoiceViewModel()
        {
            // This replaces the ViewModelActivator created by the property initializer, so
            // WhenActivated below binds to this second instance.
            this.Activator = new ViewModelActivator();

            CreateNewFolderCommand = ReactiveCommand.Create(() =>
            {
                // Session must be set before either command runs, since a null Session throws
                // NullReferenceException here.
                Session.Close(AddEditWorkspaceChoice.CreateFolder);
            }).DisposeWith(disposables);

            PickExistingFolderCommand = ReactiveCommand.Create(() =>
            {
                Session.Close(AddEditWorkspaceChoice.UseExistingFolder);
            }).DisposeWith(disposables);

            this.WhenActivated(waDisposables =>
            {
                Disposable.Create(() => { }).DisposeWith(waDisposables);
            });

        }

        #region IDisposable Support
        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if(!disposables.IsDisposed)
                    {
                        disposables?.Dispose();
                    }                    
                }              
                // Setting disposedValue makes any later Dispose call do nothing.
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
