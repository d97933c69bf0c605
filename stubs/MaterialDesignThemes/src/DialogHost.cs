// Stand-in for MaterialDesignThemes' DialogHost: a content control that shows one dialog at a time on top of its
// content. ShowDialog returns a task that completes with the parameter the dialog was closed with; the closing
// handler may cancel a close; CloseDialogCommand closes the open dialog from any element inside it.
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);

    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogOpenedEventArgs : EventArgs
    {
        public DialogOpenedEventArgs(DialogSession session)
        {
            Session = session;
        }

        public DialogSession Session { get; }
    }

    public class DialogClosingEventArgs : EventArgs
    {
        public DialogClosingEventArgs(DialogSession session, object parameter)
        {
            Session = session;
            Parameter = parameter;
        }

        public DialogSession Session { get; }

        public object Parameter { get; }

        public bool IsCancelled { get; private set; }

        public void Cancel() => IsCancelled = true;
    }

    public class DialogSession
    {
        private readonly DialogHost owner;

        internal DialogSession(DialogHost owner)
        {
            this.owner = owner;
        }

        public bool IsEnded { get; internal set; }

        public object Content => owner.DialogContent;

        public void UpdateContent(object content)
        {
            if (IsEnded) throw new InvalidOperationException("Dialog session has ended.");
            owner.DialogContent = content;
        }

        public void Close() => Close(null);

        public void Close(object parameter)
        {
            if (IsEnded) throw new InvalidOperationException("Dialog session has ended.");
            owner.CloseSession(this, parameter);
        }
    }

    public class DialogHost : ContentControl
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand("CloseDialog", typeof(DialogHost));

        public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
            nameof(Identifier), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            nameof(IsOpen), typeof(bool), typeof(DialogHost), new PropertyMetadata(false));

        public static readonly DependencyProperty DialogContentProperty = DependencyProperty.Register(
            nameof(DialogContent), typeof(object), typeof(DialogHost), new PropertyMetadata(null));

        public static readonly DependencyProperty DialogMarginProperty = DependencyProperty.Register(
            nameof(DialogMargin), typeof(Thickness), typeof(DialogHost), new PropertyMetadata(default(Thickness)));

        // Loaded hosts, so a dialog can be shown on the host with a given Identifier.
        private static readonly System.Collections.Generic.List<WeakReference<DialogHost>> loadedInstances = new System.Collections.Generic.List<WeakReference<DialogHost>>();

        private TaskCompletionSource<object> completion;
        private DialogClosingEventHandler sessionClosingHandler;

        static DialogHost()
        {
            // Content below, the open dialog on top of it.
            var grid = new FrameworkElementFactory(typeof(Grid));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentProperty));
            grid.AppendChild(content);
            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(DialogContent)) { RelativeSource = RelativeSource.TemplatedParent });
            dialog.SetBinding(UIElement.VisibilityProperty, new Binding(nameof(IsOpen)) { RelativeSource = RelativeSource.TemplatedParent, Converter = new BooleanToVisibilityConverter() });
            dialog.SetBinding(FrameworkElement.MarginProperty, new Binding(nameof(DialogMargin)) { RelativeSource = RelativeSource.TemplatedParent });
            grid.AppendChild(dialog);
            TemplateProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(new ControlTemplate(typeof(DialogHost)) { VisualTree = grid }));
        }

        public DialogHost()
        {
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) => CurrentSession?.Close(e.Parameter), (s, e) => e.CanExecute = CurrentSession != null));
            Loaded += (s, e) => { lock (loadedInstances) loadedInstances.Add(new WeakReference<DialogHost>(this)); };
            Unloaded += (s, e) => { lock (loadedInstances) loadedInstances.RemoveAll(w => !w.TryGetTarget(out var h) || h == this); };
        }

        /// <summary>Margin around the open dialog.</summary>
        public Thickness DialogMargin
        {
            get => (Thickness)GetValue(DialogMarginProperty);
            set => SetValue(DialogMarginProperty, value);
        }

        /// <summary>
        /// Shows the content on the loaded DialogHost whose Identifier equals dialogIdentifier;
        /// throws when there is no such host (or more than one).
        /// </summary>
        public static Task<object> Show(object content, object dialogIdentifier, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            System.Collections.Generic.List<DialogHost> hosts;
            lock (loadedInstances)
            {
                hosts = new System.Collections.Generic.List<DialogHost>();
                foreach (var w in loadedInstances)
                {
                    if (w.TryGetTarget(out var h) && Equals(h.Identifier, dialogIdentifier) && !hosts.Contains(h)) hosts.Add(h);
                }
            }
            if (hosts.Count == 0) throw new InvalidOperationException("No loaded DialogHost has the Identifier " + dialogIdentifier + ".");
            if (hosts.Count > 1) throw new InvalidOperationException("More than one loaded DialogHost has the Identifier " + dialogIdentifier + ".");
            return hosts[0].Show(content, openedEventHandler, closingEventHandler);
        }

        public event DialogOpenedEventHandler DialogOpened;

        public event DialogClosingEventHandler DialogClosing;

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        public DialogSession CurrentSession { get; private set; }

        internal Task<object> Show(object content, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
        {
            if (IsOpen) throw new InvalidOperationException("DialogHost is already open.");
            completion = new TaskCompletionSource<object>();
            sessionClosingHandler = closingEventHandler;
            var session = new DialogSession(this);
            CurrentSession = session;
            DialogContent = content;
            IsOpen = true;
            var args = new DialogOpenedEventArgs(session);
            openedEventHandler?.Invoke(this, args);
            DialogOpened?.Invoke(this, args);
            return completion.Task;
        }

        internal void CloseSession(DialogSession session, object parameter)
        {
            var args = new DialogClosingEventArgs(session, parameter);
            sessionClosingHandler?.Invoke(this, args);
            DialogClosing?.Invoke(this, args);
            if (args.IsCancelled) return;
            session.IsEnded = true;
            CurrentSession = null;
            sessionClosingHandler = null;
            IsOpen = false;
            var done = completion;
            completion = null;
            done?.TrySetResult(parameter);
        }
    }

    public static class DialogHostEx
    {
        public static Task<object> ShowDialog(this DialogHost dialogHost, object content, DialogOpenedEventHandler openedEventHandler, DialogClosingEventHandler closingEventHandler)
            => dialogHost.Show(content, openedEventHandler, closingEventHandler);
    }
}
