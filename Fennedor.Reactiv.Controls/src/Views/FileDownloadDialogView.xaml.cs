/*
 * Hosts a file download dialog as a ReactiveUI view whose DataContext follows its ViewModel, and
 * keeps a tree of FileDownloadModel checkboxes consistent. When a checkbox is checked or
 * unchecked, the handlers write the new state into that node's model, copy it down to every
 * descendant, then recompute each ancestor's state from its children up to the top of the tree. A
 * shared beingModified flag spans one whole propagation, so checkbox events raised during it do
 * nothing. Deactivation of the view calls Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using ReactiveUI;
using Fennedor.Reactiv.ViewModels.Dialogs;
using Fennedor.Services.Tools.Models;

namespace Fennedor.Reactiv.Views
{
    /// <summary>
    /// Interaction logic for FileDownloadDialogView.xaml
    /// </summary>
    public partial class FileDownloadDialogView : UserControl, IViewFor<FileDownloadDialogViewModel>
    {
        #region DepencyProperties

        /// <summary>
        /// Registers ViewModel as a dependency property so it can be set or bound from XAML; the
        /// CLR property below only reads and writes this value.
        /// </summary>
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register("ViewModel", typeof(FileDownloadDialogViewModel), typeof(FileDownloadDialogView));

        #endregion DepencyProperties

        #region Properties

        public FileDownloadDialogViewModel ViewModel
        {
            get => GetValue(ViewModelProperty) as FileDownloadDialogViewModel;
            set => SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// ReactiveUI sets the view model through this untyped member; the as cast turns an object
        /// of any other type into a null ViewModel rather than throwing.
        /// </summary>
        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = value as FileDownloadDialogViewModel;
        }

        #endregion Properties

        private readonly CompositeDisposable disposables = new CompositeDisposable();

        public FileDownloadDialogView()
        {
            InitializeComponent();
            // WhenAnyValue emits the current ViewModel and every later change, and BindTo copies
            // each one into DataContext so the XAML bindings resolve against the current view
            // model.
            this.WhenAnyValue(x => x.ViewModel)
           .BindTo(this, x => x.DataContext)
           .DisposeWith(disposables);
            // On deactivation ReactiveUI disposes waDisposables, which runs the Disposable.Create
            // action and so calls Dispose.
            this.WhenActivated(waDisposables =>
            {
                Disposable.Create(() => Dispose()).DisposeWith(waDisposables);
            })
            .DisposeWith(disposables);
        }

        private bool disposedValue = false;

        /// <summary>
        /// Only records that disposal happened; the flag makes every later call a no-op.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #region TreeView

        /// <summary>
        /// True while one checkbox change is being pushed through the tree; both handlers test it
        /// first, so events raised during that work are ignored.
        /// </summary>
        private bool beingModified = false;

        /// <summary>
        /// The sender must be a CheckBox whose DataContext is a FileDownloadModel; otherwise the as
        /// casts give null and the lines that use them throw. Descendants are updated before
        /// ancestors, so the ancestor pass sees the subtree's final states.
        /// </summary>
        private void FileNodeItem_Checked(object sender, RoutedEventArgs e)
        {
            if (!beingModified)
            {
                beingModified = true;
                bool? isChecked = (sender as CheckBox).IsChecked;

                var fileModel = (sender as CheckBox).DataContext as FileDownloadModel;

                fileModel.Selected = isChecked;
                CheckDescendents(fileModel);
                CheckAncestors(fileModel);
                beingModified = false;
            }
        }

        /// <summary>
        /// Same steps as the Checked handler, run when a box turns unchecked.
        /// </summary>
        private void FileNodeItem_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!beingModified)
            {
                beingModified = true;
                bool? isChecked = (sender as CheckBox).IsChecked;

                FileDownloadModel fileModel = (sender as CheckBox).DataContext as FileDownloadModel;

                fileModel.Selected = isChecked;
                CheckDescendents(fileModel);
                CheckAncestors(fileModel);
                beingModified = false;
            }
        }

        /// <summary>
        /// Copies the node's Selected to each child, depth first, so a whole subtree ends in one
        /// state; a null Children list ends the recursion for that branch.
        /// </summary>
        private void CheckDescendents(FileDownloadModel items)
        {

            if (items.Children != null)
            {
                foreach (var child in items.Children)
                {
                    child.Selected = items.Selected;
                    CheckDescendents(child);
                }
            }
        }

        /// <summary>
        /// Recomputes the parent's tri-state value from its direct children, then repeats one level
        /// up until a node with no Parent is reached. Example: three children with two true and one
        /// false give checkcount 2, neither 3 nor 0, so the parent becomes null (indeterminate).
        /// </summary>
        private void CheckAncestors(FileDownloadModel items)
        {
            if (items.Parent != null)
            {
                var checkcount = 0;
                var isIntermediate = false;
                foreach (var child in items.Parent.Children)
                {
                    checkcount += child.Selected == true ? 1 : 0;
                    // Any indeterminate child makes the parent indeterminate, so counting stops
                    // early.
                    if (child.Selected == null)
                    {
                        isIntermediate = true;
                        break;
                    }
                }

                if (isIntermediate)
                {
                    items.Parent.Selected = null;
                }
                else if (checkcount == items.Parent.Children.Count)
                {
                    items.Parent.Selected = true;
                }
                else if (checkcount == 0)
                {
                    items.Parent.Selected = false;
                }
                else
                {
                    items.Parent.Selected = null;
                }

                CheckAncestors(items.Parent);
            }
        }

        #endregion TreeView

        private void FileTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) { }
    }
}
