/*
 * Owns at most one window-host session that shows PowerPoint notes. Show announces the new notes
 * document, stores it in PageNotes and sets the title, and opens a window only when no open
 * session exists. Close shuts and drops the session, and a window closed by the host sends a
 * null-document message.
 */
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Fennedor.Controls;
using Fennedor.Services;
using Fennedor.Reactiv.Events;
using ReactiveUI.Fody.Helpers;
using Fennedor.Helpers;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.Windows.Controls;
using System.Reactive;
using Splat;
using System.Windows.Media.Animation;
using System.Reactive.Threading.Tasks;
using Fennedor.Reactiv.Models;
using System.Windows.Threading;
using Fennedor.Reactiv.Resources;

namespace Fennedor.Reactiv.ViewModels
{
    public class PptNotesViewerViewModel : ReactiveObject, IWindowHostClosed
    {
        private IWindowHostService windowHostService;

        /// <summary>
        /// Null or closed means the next Show opens a new window.
        /// </summary>
        private IWindowHostSession session;

        private WindowHostSettings defaultWindowsSettings;

        public PptNotesViewerViewModel()
        {
            this.windowHostService = Locator.Current.GetService<IWindowHostService>();

            // Defaults reused for each new session; Title is overwritten by every Show before a
            // window is opened.
            this.defaultWindowsSettings = new WindowHostSettings
            {
                Title = "PowerPointNotes",
                TitleCharacterCasing = System.Windows.Controls.CharacterCasing.Normal,
                Height = 500,
                Width = 500,                
                SaveWindowPosition = true,
                ShowMinButton = false,             
                SizeToContent = SizeToContent.Manual,
            };   
        }
         
        #region Methods

        public void Show(PptNotesViewModel pptNotesViewModel)
        {
            if (pptNotesViewModel == null)
            {
                throw new ArgumentNullException(nameof(pptNotesViewModel));
            }
         
            // Listeners are told about the new document before PageNotes changes.
            MessageBus.Current.SendMessage(new PptNotesDocChangedEvent(pptNotesViewModel));

            PageNotes = pptNotesViewModel;
            defaultWindowsSettings.Title = pptNotesViewModel.WindowTitle;

            // An open window is kept; only its PageNotes content changes.
            if (session == null || session.IsClosed)
            {
                // The main window's DataContext is passed only if it is an IReactiveObject,
                // otherwise null.
                session = this.windowHostService.GetSession(defaultWindowsSettings, System.Windows.Application.Current.MainWindow.DataContext as IReactiveObject, this);

                session.Show();  
            }
        }

        public void Close()
        {
            if (session != null)
            {
                if (!session.IsClosed)
                {
                    session.Close();
                }
                // Cleared even when the session was already closed, so the next Show opens a new
                // one.
                session = null;
            }
        }


        #endregion

        #region Properities

        [Reactive]
        public PptNotesViewModel PageNotes { get; private set; }

        #endregion

        #region IWindowHostClosed

        /// <summary>
        /// Sends null so listeners know no notes document is shown; session is left as it is, and
        /// Show's IsClosed check replaces it later.
        /// </summary>
        void IWindowHostClosed.Closed()
        {            
            MessageBus.Current.SendMessage(new PptNotesDocChangedEvent(null));
        }

        #endregion
    }
}
