/*
 * Drives a dialog for browsing the file system and picking either one folder or one or more files,
 * handing the choice back as BaseFSModel items in ResultItems before closing the window session.
 * Initialize must run first: it sets the mode, title, filters and history, builds the curated-root
 * list and the navigation tree, then starts navigation to a start path. Every move between folders
 * goes through NavigateToAsync, which updates CurrentPath and the back/forward stacks, then loads
 * the right-hand list and syncs the left-hand tree in parallel. List loads share one cancellation
 * source guarded by _loadGate, so a newer load cancels the older one together with any thumbnail
 * workers it queued. When curated roots are active, IsPathAllowed gates navigation, folder
 * creation and what Ok may return.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using Splat;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fennedor.Helpers;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Helpers;
using Fennedor.Reactiv.Models.FileIO;
using Fennedor.Services;

namespace Fennedor.Reactiv.ViewModels.Dialogs
{
	/// <summary>
	/// The dialog ends through Session.Close with OK or Cancel, and callers read ResultItems
	/// afterwards: Cancel leaves it empty, while Ok closes only after at least one valid item was
	/// built.
	/// </summary>
	public class ReactivFilePickerViewModel : ReactiveObject<StandardMessageBoxResult>, IWindowHostSessionRequired, IActivatableViewModel, IDisposable
	{
		/// <summary>
		/// Supplied by the hosting window; if it is null, Ok and Cancel still set ResultItems but
		/// close nothing.
		/// </summary>
		public IWindowHostSession Session { get; set; }
		public ViewModelActivator Activator { get; } = new ViewModelActivator();
		/// <summary>
		/// Source of the most recent list load; it is read, cancelled, replaced and disposed only
		/// inside a lock on _loadGate, and its token also stops the thumbnail workers queued for
		/// that load.
		/// </summary>
		private CancellationTokenSource _loadCts;

		// Image thumbnails (lazy). Expensive: I/O + decode. Use a small decode width and cache so the
		// main thread is never blocked by repeated JPEG decode/rotate work while scrolling.
		private const int ImageThumbDecodeWidth = 256; // px
		/// <summary>
		/// The expiry is absolute, counted from each Set, so an image viewed again after ten
		/// minutes is decoded again.
		/// </summary>
		private const int ImageThumbCacheMinutes = 10;
		/// <summary>
		/// The key also carries the decode width, the write time and the full path, so each version
		/// of a file gets its own entry in the shared MemoryCache.Default.
		/// </summary>
		private const string ImageThumbCacheKeyPrefix = "ReactivFilePicker.ImageThumb|";
		/// <summary>
		/// Clamped to one or two: a single-core machine gives Max(1, Min(2, 1)) = 1 worker, while
		/// eight cores give Min(2, 8) = 2.
		/// </summary>
		private static readonly int ImageThumbWorkerCount = Math.Max(1, Math.Min(2, Environment.ProcessorCount));
		/// <summary>
		/// Static, so the limit is process-wide: at most ImageThumbWorkerCount decodes run at once
		/// across every picker instance and every load, including workers of a load that has not
		/// yet seen its cancellation.
		/// </summary>
		private static readonly SemaphoreSlim ImageThumbDecodeGate = new SemaphoreSlim(ImageThumbWorkerCount, ImageThumbWorkerCount);

		/// <summary>
		/// Returns an HRESULT, where 0 means success; the string it hands back is allocated by the
		/// shell and must be freed with Marshal.FreeCoTaskMem, as BuildDriveTree does.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
		private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

		/// <summary>
		/// BuildDriveTree fills this with a single "This PC" root, and SyncTreeSelectionToPathAsync
		/// relies on that being the first element.
		/// </summary>
		public ObservableCollection<PickerTreeNode> NavigationRoots { get; } = new ObservableCollection<PickerTreeNode>();

		private ObservableCollection<PickerListItem> _items = new ObservableCollection<PickerListItem>();
		/// <summary>
		/// Each load replaces the whole collection rather than editing it, so a view gets one
		/// property change per folder instead of one event per entry.
		/// </summary>
		public ObservableCollection<PickerListItem> Items { get => _items; private set => this.RaiseAndSetIfChanged(ref _items, value); }
		/// <summary>
		/// Filled through SetSelectedListItems; each change reruns UpdateSelectedPathDisplay
		/// through the handler wired in the constructor.
		/// </summary>
		public ObservableCollection<PickerListItem> SelectedListItems { get; } = new ObservableCollection<PickerListItem>();
		public ObservableCollection<PickerFilter> Filters { get; } = new ObservableCollection<PickerFilter>();

		/// <summary>
		/// Folder until Initialize sets the real mode.
		/// </summary>
		private FileSelectionEnum _selectionMode = FileSelectionEnum.Folder;
		public FileSelectionEnum SelectionMode { get => _selectionMode; private set => this.RaiseAndSetIfChanged(ref _selectionMode, value); }
		public bool IsFolderMode => SelectionMode == FileSelectionEnum.Folder;
		/// <summary>
		/// These three are computed from SelectionMode and raise no change notification of their
		/// own, so they reflect the mode set by Initialize.
		/// </summary>
		public bool IsFileMode => SelectionMode == FileSelectionEnum.SingleFile || SelectionMode == FileSelectionEnum.MultiFile;
		public bool AllowMultiSelect => SelectionMode == FileSelectionEnum.MultiFile;

		private string _title = "Select";
		public string Title { get => _title; private set => this.RaiseAndSetIfChanged(ref _title, value); }

		private string _currentPath;
		/// <summary>
		/// Holds the last directory that was actually entered, in NormalizePath form; it stays
		/// unchanged when a navigation is refused.
		/// </summary>
		public string CurrentPath { get => _currentPath; private set => this.RaiseAndSetIfChanged(ref _currentPath, value); }

		private string _pathText;
		/// <summary>
		/// Editable address text; NavigateToAsync sets it to the new path, and resets it to
		/// CurrentPath when curated roots refuse a target.
		/// </summary>
		public string PathText { get => _pathText; set => this.RaiseAndSetIfChanged(ref _pathText, value); }

		private string _fileNameText;
		/// <summary>
		/// Besides showing the chosen name in single-file mode, Ok uses this text as a fallback
		/// file name when no list item is selected.
		/// </summary>
		public string FileNameText { get => _fileNameText; set => this.RaiseAndSetIfChanged(ref _fileNameText, value); }

		private PickerFilter _selectedFilter;
		/// <summary>
		/// After Initialize sets the first filter, a change here reloads the current folder in file
		/// mode through the subscription in the constructor.
		/// </summary>
		public PickerFilter SelectedFilter { get => _selectedFilter; set => this.RaiseAndSetIfChanged(ref _selectedFilter, value); }

		/// <summary>
		/// Remembered so the next sync can clear IsSelected on the old node before highlighting the
		/// new one.
		/// </summary>
		private PickerTreeNode _selectedTreeNode;

		private string _selectedPathDisplay;
		public string SelectedPathDisplay { get => _selectedPathDisplay; private set => this.RaiseAndSetIfChanged(ref _selectedPathDisplay, value); }

		private bool _isBusy;
		/// <summary>
		/// Set by each list load and cleared only by a load that was not cancelled, so a superseded
		/// load cannot clear the flag while a newer one is still running.
		/// </summary>
		public bool IsBusy { get => _isBusy; private set => this.RaiseAndSetIfChanged(ref _isBusy, value); }

		/// <summary>
		/// Guards every access to _loadCts, which the UI thread, the large-icon command and Dispose
		/// all touch.
		/// </summary>
		private readonly object _loadGate = new();

		private bool _isLargeIconView;
		public bool IsLargeIconView { get => _isLargeIconView; set => this.RaiseAndSetIfChanged(ref _isLargeIconView, value); }

		/// <summary>
		/// Back and forward history of directory paths; pushes and pops are followed by
		/// RaisePropertyChanged on CanGoBack and CanGoForward, since those computed properties
		/// raise nothing by themselves.
		/// </summary>
		private readonly Stack<string> _backStack = new Stack<string>();
		private readonly Stack<string> _forwardStack = new Stack<string>();
		public bool CanGoBack => _backStack.Count > 0;
		public bool CanGoForward => _forwardStack.Count > 0;
		/// <summary>
		/// Computed from the mode and not notified, so its value is the one in effect when the view
		/// reads it after Initialize.
		/// </summary>
		public string OkButtonText => IsFolderMode ? "Select Folder" : "Open";

		/// <summary>
		/// Set by RefreshCuratedRoots; when true the tree shows only curated roots and
		/// IsPathAllowed limits every path the dialog enters or returns.
		/// </summary>
		private bool _restrictToCuratedRoots;
		/// <summary>
		/// Paths here are normalized and free of duplicates, because RefreshCuratedRoots checks
		/// each one against a case-insensitive set before adding it.
		/// </summary>
		private readonly List<CuratedRoot> _curatedRoots = new List<CuratedRoot>();

		/// <summary>
		/// One browsable root: the resolved physical path, the label shown in the tree and the icon
		/// name.
		/// </summary>
		private sealed class CuratedRoot
		{
			public string PhysicalPath;
			public string DisplayName;
			public string IconKind;
		}

		/// <summary>
		/// Starts empty; Ok sets it to the built list just before closing with OK, and Cancel
		/// resets it to empty.
		/// </summary>
		private IReadOnlyList<BaseFSModel> _resultItems = Array.Empty<BaseFSModel>();
		public IReadOnlyList<BaseFSModel> ResultItems { get => _resultItems; private set => this.RaiseAndSetIfChanged(ref _resultItems, value); }

		public ReactiveCommand<Unit, Unit> BackCommand { get; }
		public ReactiveCommand<Unit, Unit> ForwardCommand { get; }
		public ReactiveCommand<Unit, Unit> UpCommand { get; }
		public ReactiveCommand<Unit, Unit> NewFolderCommand { get; }
		public ReactiveCommand<Unit, Unit> RefreshCommand { get; }
		public ReactiveCommand<Unit, Unit> DetailsViewCommand { get; }
		public ReactiveCommand<Unit, Unit> LargeIconViewCommand { get; }
		public ReactiveCommand<Unit, Unit> OkCommand { get; }
		public ReactiveCommand<Unit, Unit> CancelCommand { get; }

		public ReactivFilePickerViewModel()
		{
			// CanGoBack and CanGoForward raise no notifications of their own, so these commands
			// only re-enable because the history code raises them explicitly.
			BackCommand = ReactiveCommand.CreateFromTask(GoBackAsync, this.WhenAnyValue(@_ => @_.CanGoBack));
			ForwardCommand = ReactiveCommand.CreateFromTask(GoForwardAsync, this.WhenAnyValue(@_ => @_.CanGoForward));
			// The command stays enabled at a drive root, where GoUpAsync finds no parent and does
			// nothing.
			UpCommand = ReactiveCommand.CreateFromTask(GoUpAsync, this.WhenAnyValue(@_ => @_.CurrentPath, path => !string.IsNullOrWhiteSpace(path)));
			// Directory.Exists is evaluated only when CurrentPath changes, so a folder deleted
			// afterwards still leaves the command enabled until CreateNewFolderAsync checks again.
			NewFolderCommand = ReactiveCommand.CreateFromTask(CreateNewFolderAsync, this.WhenAnyValue(@_ => @_.CurrentPath, path => Directory.Exists(path)));
			// Reloads the current folder without adding it to history; NavigateToAsync ignores the
			// call while CurrentPath is still empty.
			RefreshCommand = ReactiveCommand.CreateFromTask(() => NavigateToAsync(CurrentPath, addToHistory: false));
			DetailsViewCommand = ReactiveCommand.Create(() => { IsLargeIconView = false; });
			// Switching views does not reload the list; thumbnails are queued for the items
			// already shown, and DetailsViewCommand only flips the flag and leaves thumbnails in
			// place.
			LargeIconViewCommand = ReactiveCommand.Create(() => {
				IsLargeIconView = true;
				// Kick off thumbnail generation for the current page when switching to Large Icons.
				CancellationToken token;
				lock (_loadGate)
				{
					// Taking the token of the running load means the next navigation or Dispose
					// stops these workers too; before any load has run, the token can never be
					// cancelled.
					token = _loadCts?.Token ?? CancellationToken.None;
				}
				QueueImageThumbnails(Items, token);
			});
			OkCommand = ReactiveCommand.Create(Ok);
			CancelCommand = ReactiveCommand.Create(Cancel);

			// The first emission at subscription already fills SelectedPathDisplay, and later path
			// changes refresh it when nothing is selected in folder mode.
			this.WhenAnyValue(vm => vm.CurrentPath).Subscribe(_ => UpdateSelectedPathDisplay());
			SelectedListItems.CollectionChanged += (_, __) => UpdateSelectedPathDisplay();
			// Skip(1) drops the value emitted on subscription, so only later filter changes count;
			// in file mode each one reloads the current folder without history, and that reload
			// cancels any load still running.
			this.WhenAnyValue(vm => vm.SelectedFilter)
				.Skip(1)
				.Where(_ => IsFileMode)
				.ObserveOn(RxApp.MainThreadScheduler)
				.Subscribe(async _ => await NavigateToAsync(CurrentPath, addToHistory: false));
		}

		/// <summary>
		/// Cancels the current list load and its thumbnail workers; setting the field to null makes
		/// later large-icon switches use CancellationToken.None.
		/// </summary>
		public void Dispose()
		{
			lock (_loadGate)
			{
				_loadCts?.Cancel();
				_loadCts?.Dispose();
				_loadCts = null;
			}
		}

		/// <summary>
		/// Order matters: SelectionMode must be set before the title, the filters and the first
		/// load read it, and RefreshCuratedRoots must run before BuildDriveTree and
		/// NormalizeStartPath, because both read _restrictToCuratedRoots.
		/// </summary>
		public void Initialize(FileSelectionEnum mode, FileMasks masks, string title, string initialPath)
		{
			SelectionMode = mode;
			Title = string.IsNullOrWhiteSpace(title) ? (IsFolderMode ? "Select Folder" : "Select File") : title;

			// Default "List Details" unless saved settings say otherwise.
			try
			{
				// A saved preference wins; when none is saved, the product SKU chooses the default
				// view.
				var ui = AppInfo.Instance?.PlayerSettings?.ReactivFilePickerUi;
				if (ui?.PreferLargeIconView != null)
				{
					IsLargeIconView = ui.PreferLargeIconView.Value;
				}
				else
				{
					// Fallback default: IWB/Screen (WALL) get thumbnails by default.
					IsLargeIconView = AppInfo.Instance != null &&
						(AppInfo.Instance.ProductSku == ProductSku.IWB || AppInfo.Instance.ProductSku == ProductSku.WALL);
				}
			}
			catch
			{
				// Any failure while reading settings falls back to the same SKU rule as the
				// missing-setting case.
				IsLargeIconView = AppInfo.Instance != null &&
					(AppInfo.Instance.ProductSku == ProductSku.IWB || AppInfo.Instance.ProductSku == ProductSku.WALL);
			}

			Filters.Clear();
			foreach (var f in PickerFilter.BuildFrom(masks))
			{
				Filters.Add(f);
			}
			// BuildFrom returns at least one filter in every case, so after this line
			// SelectedFilter is not null.
			SelectedFilter = Filters.FirstOrDefault();

			// Clearing the stacks resets history if the same instance is initialized again; the
			// notifications make the Back and Forward commands disable at once.
			_backStack.Clear();
			_forwardStack.Clear();
			this.RaisePropertyChanged(nameof(CanGoBack));
			this.RaisePropertyChanged(nameof(CanGoForward));

			RefreshCuratedRoots();
			BuildDriveTree();

			var startPath = NormalizeStartPath(initialPath);
			// Started without awaiting, so Initialize returns before the first folder has loaded;
			// an empty or missing start path leaves the list empty.
			_ = NavigateToAsync(startPath, addToHistory: false);
		}

		/// <summary>
		/// Lazy loads child folders for a node when expanded.
		/// </summary>
		public async Task EnsureTreeChildrenAsync(PickerTreeNode node)
		{
			// Skipping loaded nodes stops repeated enumeration on every expand, and CanExpand
			// false excludes the shared Dummy placeholder.
			if (node == null || node.ChildrenLoaded || !node.CanExpand)
			{
				return;
			}

			try
			{
				// Enumeration runs on the thread pool, and node.Children is only changed after the
				// await, back in the caller's context.
				var children = await Task.Run(() =>
				{
					var nodes = new List<PickerTreeNode>();
					try
					{
						// Only one level is read; each child gets the Dummy placeholder so its
						// expander shows, and its own folders load when it is expanded.
						foreach (var dir in Directory.EnumerateDirectories(node.FullPath))
						{
							try
							{
								var di = new DirectoryInfo(dir);
								if (!IsDisplayableDirectory(di))
									continue;
								var child = PickerTreeNode.ForFolder(di.FullName);
								// Add dummy for expander, we won't traverse further.
								child.Children.Add(PickerTreeNode.Dummy);
								nodes.Add(child);
							}
							catch { }
						}
					}
					catch { }
					// Sorted by display name, case-insensitively and using the current culture.
					return nodes.OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
				});

				// Clearing first removes the Dummy placeholder before the real children are added.
				node.Children.Clear();
				foreach (var c in children)
				{
					node.Children.Add(c);
				}
				// Set even when enumeration failed and produced nothing, so an unreadable folder
				// ends up with no children and is not retried.
				node.ChildrenLoaded = true;
			}
			catch { }
		}

		/// <summary>
		/// Refusals are silent: a blank, nonexistent or, under curated roots, disallowed path
		/// returns without touching history or the list.
		/// </summary>
		public async Task NavigateToAsync(string path, bool addToHistory)
		{
			if (string.IsNullOrWhiteSpace(path))
				return;

			path = NormalizePath(path);
			if (!Directory.Exists(path))
				return;

			if (_restrictToCuratedRoots && !IsPathAllowed(path))
			{
				PathText = CurrentPath;
				return;
			}

			// As in a browser, a new navigation clears the forward stack; the first navigation
			// pushes nothing because CurrentPath is still empty.
			if (addToHistory && !string.IsNullOrWhiteSpace(CurrentPath))
			{
				_backStack.Push(CurrentPath);
				_forwardStack.Clear();
				this.RaisePropertyChanged(nameof(CanGoBack));
				this.RaisePropertyChanged(nameof(CanGoForward));
			}

			// CurrentPath changes before either load starts, which re-evaluates the Up and New
			// Folder commands and updates SelectedPathDisplay.
			CurrentPath = path;
			// Both tasks start at once; the returned task completes only after the list has loaded
			// and the tree has been expanded down to the path.
			PathText = path;
			// Keep the left tree and the right list in sync.
			await Task.WhenAll(
				LoadDirectoryItemsAsync(path),
				SyncTreeSelectionToPathAsync(path));
		}

		/// <summary>
		/// Errors are swallowed, so a tree that cannot be synced never breaks navigation; the list
		/// is loaded separately.
		/// </summary>
		private async Task SyncTreeSelectionToPathAsync(string path)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(path))
					return;

				path = NormalizePath(path);
				if (string.IsNullOrWhiteSpace(path))
					return;

				// The first root is "This PC"; its children are the known folders or curated roots
				// plus, once added, the drives.
				var thisPc = NavigationRoots.FirstOrDefault();
				if (thisPc == null)
					return;

				// Ensure expanded at least 1 level so we can find drives.
				thisPc.IsExpanded = true;

				// Find matching drive node.
				PickerTreeNode current = null;
				// Picks the longest child path that prefixes the target: for
				// C:\Users\me\Documents\Work, a drive node C:\ (length 3) loses to a Documents
				// node C:\Users\me\Documents (length 21).
				var best = -1;
				foreach (var drive in thisPc.Children)
				{
					var drivePath = NormalizePath(drive?.FullPath);
					if (string.IsNullOrWhiteSpace(drivePath))
						continue;
					if (!path.StartsWith(drivePath, StringComparison.OrdinalIgnoreCase))
						continue;
					if (drivePath.Length > best)
					{
						best = drivePath.Length;
						current = drive;
					}
				}

				if (current == null)
				{
					// Fallback: by drive root.
					var rootName = Path.GetPathRoot(path);
					if (!string.IsNullOrWhiteSpace(rootName))
					{
						var normDrive = NormalizePath(rootName);
						current = thisPc.Children.FirstOrDefault(c => string.Equals(NormalizePath(c?.FullPath), normDrive, StringComparison.OrdinalIgnoreCase));
					}
				}

				if (current == null)
					return;

				var basePath = NormalizePath(current.FullPath);
				if (string.IsNullOrWhiteSpace(basePath))
					return;

				current.IsExpanded = true;

				// Walk the remainder of the path and lazily load children as needed.
				var rel = path.Length > basePath.Length ? path.Substring(basePath.Length) : string.Empty;
				rel = rel.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

				if (!string.IsNullOrWhiteSpace(rel))
				{
					var parts = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
					var walkPath = basePath;
					foreach (var part in parts)
					{
						walkPath = Path.Combine(walkPath, part);
						// Each step loads the current node's children before searching them; when
						// a part is missing, for example a hidden folder, the walk stops and the
						// deepest ancestor found is selected.
						await EnsureTreeChildrenAsync(current);
						current.IsExpanded = true;
						var next = current.Children.FirstOrDefault(n =>
							string.Equals(NormalizePath(n?.FullPath), NormalizePath(walkPath), StringComparison.OrdinalIgnoreCase));
						if (next == null)
							break;
						current = next;
					}
				}

				// Update IsSelected flags.
				if (_selectedTreeNode != null && !ReferenceEquals(_selectedTreeNode, current))
				{
					_selectedTreeNode.IsSelected = false;
				}

				_selectedTreeNode = current;
				_selectedTreeNode.IsSelected = true;
				_selectedTreeNode.IsExpanded = true;
			}
			catch
			{
				// Best-effort; don't interrupt the dialog.
			}
		}

		/// <summary>
		/// Each Add raises CollectionChanged, so the path display is recomputed once per item; a
		/// null argument just clears the selection.
		/// </summary>
		public void SetSelectedListItems(IEnumerable<PickerListItem> items)
		{
			SelectedListItems.Clear();
			if (items == null)
				return;

			foreach (var item in items)
			{
				SelectedListItems.Add(item);
			}

			// For single-file, keep the file name visible in the File name field.
			if (IsFileMode && !AllowMultiSelect)
			{
				// Yields null when only folders are selected, which clears any typed file name.
				FileNameText = SelectedListItems.FirstOrDefault(x => !x.IsDirectory)?.Name;
			}
		}

		/// <summary>
		/// Folders always open on double-click; files are accepted directly only in SingleFile
		/// mode, so in MultiFile mode a double-clicked file does nothing.
		/// </summary>
		public async Task HandleListItemDoubleClickAsync(PickerListItem item)
		{
			if (item == null)
				return;

			if (item.IsDirectory)
			{
				await NavigateToAsync(item.FullPath, addToHistory: true);
				return;
			}

			// Single-file modes can accept double click.
			if (IsFileMode && SelectionMode == FileSelectionEnum.SingleFile)
			{
				SetSelectedListItems(new[] { item });
				Ok();
			}
		}

		/// <summary>
		/// A drive that is not ready, or a node with no path such as the root or the Dummy
		/// placeholder, never triggers navigation.
		/// </summary>
		public async Task HandleTreeNodeSelectedAsync(PickerTreeNode node)
		{
			if (node == null || string.IsNullOrWhiteSpace(node.FullPath))
				return;
			// Guard against TreeView selection churn when we sync selection after navigation.
			if (!string.IsNullOrWhiteSpace(CurrentPath) &&
				string.Equals(NormalizePath(node.FullPath), NormalizePath(CurrentPath), StringComparison.OrdinalIgnoreCase))
			{
				return;
			}
			if (node.IsDrive && !node.DriveReady)
				return;
			await NavigateToAsync(node.FullPath, addToHistory: true);
		}

		/// <summary>
		/// Builds a fresh tree each time; curated mode shows only the curated roots, while other
		/// modes show the known folders followed by the drives.
		/// </summary>
		private void BuildDriveTree()
		{
			NavigationRoots.Clear();

			var root = PickerTreeNode.ForThisPc();
			NavigationRoots.Add(root);
			// The root has an empty FullPath, so marking it loaded keeps EnsureTreeChildrenAsync
			// from enumerating it.
			root.IsExpanded = true;
			root.ChildrenLoaded = true;

			// Under curated roots no known folders or drives are added; the method returns after
			// this block.
			if (_restrictToCuratedRoots)
			{
				try
				{
					foreach (var cr in _curatedRoots.OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase))
					{
						if (cr == null || string.IsNullOrWhiteSpace(cr.PhysicalPath))
							continue;

						var node = new PickerTreeNode
						{
							DisplayName = string.IsNullOrWhiteSpace(cr.DisplayName) ? cr.PhysicalPath : cr.DisplayName,
							FullPath = cr.PhysicalPath,
							IconKind = string.IsNullOrWhiteSpace(cr.IconKind) ? "Folder" : cr.IconKind,
							IsDrive = false,
							DriveReady = true,
							CanExpand = true,
							ChildrenLoaded = false
						};
						// The placeholder gives the node an expander before anything has been
						// enumerated.
						node.Children.Add(PickerTreeNode.Dummy);
						root.Children.Add(node);
					}
				}
				catch
				{
					// best-effort
				}
				return;
			}

			// Known folders (best effort)
			try
			{
				// Adds a node only for a non-empty path that exists, so missing special folders
				// simply do not appear.
				void AddKnown(string displayName, string path, string iconKind)
				{
					if (string.IsNullOrWhiteSpace(path))
						return;
					try
					{
						if (!Directory.Exists(path))
							return;
					}
					catch
					{
						return;
					}

					var node = PickerTreeNode.ForFolder(path);
					node.DisplayName = displayName;
					node.IconKind = iconKind;
					node.Children.Add(PickerTreeNode.Dummy);
					root.Children.Add(node);
				}

				AddKnown("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Monitor");
				AddKnown("Documents", Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FileDocument");
				// Downloads: use known folder API (Environment has no DownloadDirectory enum)
				string downloadsPath = null;
				try
				{
					var pPath = IntPtr.Zero;
					try
					{
						var g = new Guid("374DE290-123F-4565-9164-39C4925E467B"); // FOLDERID_Downloads
						var hr = SHGetKnownFolderPath(g, 0, IntPtr.Zero, out pPath);
						if (hr == 0 && pPath != IntPtr.Zero)
						{
							downloadsPath = Marshal.PtrToStringUni(pPath);
						}
					}
					finally
					{
						if (pPath != IntPtr.Zero)
							Marshal.FreeCoTaskMem(pPath);
					}

					// Used when the shell call fails or returns nothing; the folder is still added
					// only if it exists.
					if (string.IsNullOrWhiteSpace(downloadsPath))
					{
						// Best-effort fallback
						var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
						if (!string.IsNullOrWhiteSpace(userProfile))
						{
							downloadsPath = Path.Combine(userProfile, "Downloads");
						}
					}
				}
				catch
				{
					// best-effort
				}
				AddKnown("Downloads", downloadsPath, "Folder");
				AddKnown("Music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "Folder");
				AddKnown("Pictures", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Image");
				AddKnown("Videos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Video");
			}
			catch
			{
				// best-effort
			}

			// Drives added async so UI shows quickly.
			_ = Task.Run(() =>
			{
				// Drives are listed off the UI thread and added through the dispatcher, so they
				// appear after the known folders and may arrive after the first path sync.
				List<PickerTreeNode> driveNodes;
				try
				{
					driveNodes = DriveInfo.GetDrives()
						.OrderBy(di => di.Name, StringComparer.CurrentCultureIgnoreCase)
						.Select(d =>
						{
							var node = PickerTreeNode.ForDrive(d);
							node.Children.Add(PickerTreeNode.Dummy);
							return node;
						})
						.ToList();
				}
				catch
				{
					return;
				}

				if (driveNodes == null || driveNodes.Count == 0)
					return;

				try
				{
					// InvokeAsync marshals the Children changes to the UI thread; with no
					// application dispatcher the drives are never added.
					Application.Current?.Dispatcher?.InvokeAsync(() =>
					{
						foreach (var n in driveNodes)
						{
							root.Children.Add(n);
						}
					});
				}
				catch
				{
					// best-effort
				}
			});
		}

		/// <summary>
		/// Rebuilds the list and the restriction flag from app state; every failure leaves whatever
		/// was collected so far, or no roots at all.
		/// </summary>
		private void RefreshCuratedRoots()
		{
			_curatedRoots.Clear();

			try
			{
				// Only IWB uses curated roots.
				_restrictToCuratedRoots = AppInfo.Instance != null && AppInfo.Instance.IsIwbSku;
			}
			catch
			{
				_restrictToCuratedRoots = false;
			}

			if (!_restrictToCuratedRoots)
				return;

			try
			{
				// Prefers the app's current root drives and falls back to the workspace list; with
				// none, the flag stays true while the list stays empty, so IsPathAllowed refuses
				// every path.
				var roots = AppInfo.Instance?.CurrentRootDrives ?? Fennedor.Helpers.IO.Workspace.RootDrives;
				if (roots == null || roots.Count == 0)
					return;

				// The signed-in user's name is preferred over the active user's; it is needed only
				// for paths holding the user-name mask.
				string userName = string.Empty;
				try
				{
					userName = AppInfo.Instance?.SignedInUser?.UserName;
					if (string.IsNullOrWhiteSpace(userName))
						userName = AppInfo.Instance?.ActiveUser?.UserName;
				}
				catch { }

				// Deduplicates on the normalized path, ignoring case, so two entries for the same
				// folder with different aliases keep only the first.
				var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

				foreach (var fs in roots)
				{
					try
					{
						if (fs == null)
							continue;
						// Only show directories/folders, and only those that should be displayed.
						if (fs.IsFile)
							continue;
						if (!fs.DisplayToUser || !fs.DisplayInExplorer)
							continue;

						var physical = fs.PhysicalPath ?? fs.Path;
						if (string.IsNullOrWhiteSpace(physical))
							continue;

						// Resolve <<UserName>> placeholders (IWB often uses these in Browse paths).
						var mask = ReactivSuite.UserNameMask;
						var idx = physical.IndexOf(mask, StringComparison.OrdinalIgnoreCase);
						if (idx >= 0)
						{
							if (string.IsNullOrWhiteSpace(userName))
								continue;
							physical = physical.Substring(0, idx) + userName + physical.Substring(idx + mask.Length);
						}

						// Strip any null terminators and normalise.
						physical = NormalizePath(physical);
						if (string.IsNullOrWhiteSpace(physical))
							continue;

						if (!seen.Add(physical))
							continue;

						var display = fs.Alias;
						if (string.IsNullOrWhiteSpace(display))
							display = physical;

						var iconKind = fs.Icon;
						if (string.IsNullOrWhiteSpace(iconKind))
						{
							// A path starting with two backslashes is a UNC share; a full drive
							// root such as D:\ gets the disk icon, and anything else the folder
							// icon.
							if (physical.StartsWith("\\\\"))
								iconKind = "FolderNetwork";
							else if (IsDriveRootPath(physical))
								iconKind = "Harddisk";
							else
								iconKind = "Folder";
						}

						_curatedRoots.Add(new CuratedRoot
						{
							PhysicalPath = physical,
							DisplayName = display,
							IconKind = iconKind
						});
					}
					catch { }
				}

				// Callers that pick media from a stick (FileExplorer.ShowRemovableDrives) get the ready
				// removable drives as roots too.
				if (FileExplorer.ShowRemovableDrives)
				{
					// Removable drives are added only when ready, using the same seen set, so a
					// stick already listed as a root is not added twice.
					foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Removable && d.IsReady))
					{
						if (seen.Add(NormalizePath(drive.RootDirectory.FullName)))
							_curatedRoots.Add(new CuratedRoot { PhysicalPath = NormalizePath(drive.RootDirectory.FullName), DisplayName = drive.Name, IconKind = "Usb" });
					}
				}
			}
			catch
			{
				// best-effort
			}
		}

		/// <summary>
		/// Matches on path boundaries: root C:\Data allows C:\Data and C:\Data\Sub but not
		/// C:\Database, and a root that keeps its trailing separator, such as D:\, allows anything
		/// beneath it.
		/// </summary>
		private bool IsPathAllowed(string path)
		{
			if (!_restrictToCuratedRoots)
				return true;

			path = NormalizePath(path);
			if (string.IsNullOrWhiteSpace(path))
				return false;

			foreach (var root in _curatedRoots)
			{
				var rootPath = NormalizePath(root?.PhysicalPath);
				if (string.IsNullOrWhiteSpace(rootPath))
					continue;

				if (string.Equals(path, rootPath, StringComparison.OrdinalIgnoreCase))
					return true;

				if (path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
				{
					// Ensure boundary.
					if (rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ||
						rootPath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
					{
						return true;
					}

					if (path.Length > rootPath.Length)
					{
						var c = path[rootPath.Length];
						if (c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar)
							return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// True only when the path is its own root: C:\ trims to C: on both sides and matches,
		/// while C:\Data does not.
		/// </summary>
		private static bool IsDriveRootPath(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return false;
			try
			{
				var full = Path.GetFullPath(path);
				var root = Path.GetPathRoot(full);
				if (string.IsNullOrWhiteSpace(root))
					return false;
				var fullNorm = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				var rootNorm = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				return string.Equals(fullNorm, rootNorm, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		private async Task LoadDirectoryItemsAsync(string path)
		{
			CancellationToken token;
			// Cancelling the previous source before replacing it makes an older load discard its
			// results and stops its thumbnail workers.
			lock (_loadGate)
			{
				_loadCts?.Cancel();
				_loadCts?.Dispose();
				_loadCts = new CancellationTokenSource();
				token = _loadCts.Token;
			}

			IsBusy = true;
			try
			{
				var list = await Task.Run(() =>
				{
					var items = new List<PickerListItem>();
					try
					{
						// Folders are listed in every mode; files are added only in file mode, and
						// the token is checked per entry so a superseded load stops early.
						foreach (var dir in Directory.EnumerateDirectories(path))
						{
							token.ThrowIfCancellationRequested();
							try
							{
								var di = new DirectoryInfo(dir);
								if (!IsDisplayableDirectory(di))
									continue;
								items.Add(PickerListItem.FromDirectory(di));
							}
							catch { }
						}

						if (IsFileMode)
						{
							// The filter is read once, so the whole load uses one filter even if
							// the selection changes partway through.
							var filter = SelectedFilter; // accessed from background thread
							foreach (var file in Directory.EnumerateFiles(path))
							{
								token.ThrowIfCancellationRequested();
								try
								{
									var fi = new FileInfo(file);
									if (!IsDisplayableFile(fi))
										continue;
									if (filter != null && !filter.Matches(fi))
										continue;
									items.Add(PickerListItem.FromFile(fi));
								}
								catch { }
							}
						}
					}
					catch { }

					// Folder mode should only show folders.
					if (IsFolderMode)
					{
						items = items.Where(x => x.IsDirectory).ToList();
					}

					// Folders first, then names compared case-insensitively in the current
					// culture.
					return items.OrderByDescending(x => x.IsDirectory).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
				}, token);

				// A newer load may have cancelled this one during the await; throwing here keeps
				// its stale list from replacing Items.
				token.ThrowIfCancellationRequested();
				// Set on the caller's context after the await, so the view sees the new collection
				// as a single property change.
				Items = new ObservableCollection<PickerListItem>(list);
				// If Large Icons is active, generate thumbnails only for the items we just loaded.
				if (IsLargeIconView)
				{
					QueueImageThumbnails(Items, token);
				}
			}
			catch (OperationCanceledException)
			{
				// ignore
			}
			finally
			{
				// Only a load that was not cancelled clears the flag, because the newer load that
				// cancelled it still owns IsBusy.
				if (!token.IsCancellationRequested)
					IsBusy = false;
			}
		}

		/// <summary>
		/// A missing write time counts as 0 ticks; for example, a file with no time gives the
		/// prefix followed by 256|0| and its full path, and a rewritten file gets a new key.
		/// </summary>
		private static string BuildImageThumbCacheKey(string fullPath, DateTime? modifiedUtc)
		{
			var ticks = modifiedUtc.HasValue ? modifiedUtc.Value.Ticks : 0L;
			return $"{ImageThumbCacheKeyPrefix}{ImageThumbDecodeWidth}|{ticks}|{fullPath}";
		}

		/// <summary>
		/// Returns quickly: cache hits are assigned at once and the rest are handed to background
		/// workers; every error is swallowed.
		/// </summary>
		private static void QueueImageThumbnails(IEnumerable<PickerListItem> items, CancellationToken token)
		{
			try
			{
				if (items == null)
					return;

				// Build a queue of items that still need thumbnails.
				List<PickerListItem> pending = null;
				foreach (var it in items)
				{
					// Folders, non-image files, items that already have a thumbnail and items
					// without a path are skipped.
					if (it == null || it.IsDirectory || !it.IsImageFile || it.Thumbnail != null || string.IsNullOrWhiteSpace(it.FullPath))
						continue;
					var key = BuildImageThumbCacheKey(it.FullPath, it.ModifiedUtc);
					// A cache hit is assigned on the calling thread, so it never reaches the
					// queue.
					var cached = MemoryCache.Default.Get(key) as ImageSource;
					if (cached != null)
					{
						it.Thumbnail = cached;
						continue;
					}

					pending ??= new List<PickerListItem>();
					pending.Add(it);
				}

				if (pending == null || pending.Count == 0)
					return;

				// One queue shared by all workers; the lock makes each item go to exactly one
				// worker.
				var queueGate = new object();
				var queue = new Queue<PickerListItem>(pending);
				// Captured on the caller's thread so workers can post thumbnails back; without a
				// dispatcher, they assign directly from the worker thread.
				var dispatcher = Application.Current?.Dispatcher;

				// Each worker repeats until the queue is empty or the token is cancelled: it takes
				// the next item, tries the cache, decodes under the shared gate and posts the
				// result.
				async Task WorkerAsync()
				{
					while (true)
					{
						token.ThrowIfCancellationRequested();
						PickerListItem next;
						lock (queueGate)
						{
							if (queue.Count == 0)
								break;
							next = queue.Dequeue();
						}

						// Checked again because the item may have received a thumbnail since it
						// was queued.
						if (next == null || next.IsDirectory || !next.IsImageFile || next.Thumbnail != null || string.IsNullOrWhiteSpace(next.FullPath))
							continue;

						var key = BuildImageThumbCacheKey(next.FullPath, next.ModifiedUtc);
						// Another worker or another load may have cached the same file since this
						// call checked.
						if (MemoryCache.Default.Get(key) is ImageSource cached)
						{
							token.ThrowIfCancellationRequested();
							if (dispatcher != null)
								_ = dispatcher.InvokeAsync(() => next.Thumbnail = cached, System.Windows.Threading.DispatcherPriority.Background);
							else
								next.Thumbnail = cached;
							continue;
						}

						// Decode off the UI thread.
						ImageSource thumb = null;
						try
						{
							// Waits for one of the process-wide decode slots; a cancelled token
							// ends the wait with OperationCanceledException.
							await ImageThumbDecodeGate.WaitAsync(token).ConfigureAwait(false);
							try
							{
								token.ThrowIfCancellationRequested();
								thumb = ImageHelper.GetBitmapImage(next.FullPath);
								if (thumb != null)
								{
									var ext = string.Empty;
									try { ext = Path.GetExtension(next.FullPath) ?? string.Empty; } catch { }
									if (string.Equals(ext, ".jpg", StringComparison.OrdinalIgnoreCase) ||
										string.Equals(ext, ".jpeg", StringComparison.OrdinalIgnoreCase))
									{
										try
										{
											// The value is used directly as degrees for
											// RotateTransform, and 0 means no rotation; only .jpg
											// and .jpeg files are checked.
											var orient = ImageHelper.ReadExifOrientation(next.FullPath);
											if (orient != 0)
											{
												if (thumb is BitmapSource bsrc)
												{
													var rotated = new TransformedBitmap(bsrc, new RotateTransform(orient));
													// Freezing makes the rotated bitmap usable from the
													// UI thread even though it was built on a worker
													// thread.
													rotated.Freeze();
													thumb = rotated;
												}
											}
										}
										catch { }
									}
								}
							}
							finally
							{
								// Released in finally so a failed decode or a cancellation never
								// keeps a slot taken.
								ImageThumbDecodeGate.Release();
							}
						}
						catch (OperationCanceledException)
						{
							// Cancellation ends this worker; other errors only drop the thumbnail
							// for this one file.
							break;
						}
						catch
						{
							thumb = null;
						}

						if (thumb == null)
							continue;

						try
						{
							// Cache so paging back is instant.
							MemoryCache.Default.Set(key, thumb, DateTimeOffset.UtcNow.AddMinutes(ImageThumbCacheMinutes));
						}
						catch { }

						// Prevents a superseded load from posting thumbnails onto items that are
						// no longer shown.
						token.ThrowIfCancellationRequested();
						if (dispatcher != null)
							_ = dispatcher.InvokeAsync(() => next.Thumbnail = thumb, System.Windows.Threading.DispatcherPriority.Background);
						else
							next.Thumbnail = thumb;
					}
				}

				// Passing the token to Task.Run means a worker never starts if the load was
				// already cancelled.
				for (int i = 0; i < ImageThumbWorkerCount; i++)
				{
					_ = Task.Run(WorkerAsync, token);
				}
			}
			catch
			{
				// best-effort
			}
		}

		/// <summary>
		/// The current path moves to the forward stack before NavigateToAsync runs with
		/// addToHistory false, so going back does not clear forward history.
		/// </summary>
		private async Task GoBackAsync()
		{
			if (_backStack.Count == 0)
				return;
			var prev = _backStack.Pop();
			if (!string.IsNullOrWhiteSpace(CurrentPath))
			{
				_forwardStack.Push(CurrentPath);
			}
			this.RaisePropertyChanged(nameof(CanGoBack));
			this.RaisePropertyChanged(nameof(CanGoForward));
			await NavigateToAsync(prev, addToHistory: false);
		}

		/// <summary>
		/// Mirror of GoBackAsync: the current path moves to the back stack and the forward entry is
		/// opened without clearing anything.
		/// </summary>
		private async Task GoForwardAsync()
		{
			if (_forwardStack.Count == 0)
				return;
			var next = _forwardStack.Pop();
			if (!string.IsNullOrWhiteSpace(CurrentPath))
			{
				_backStack.Push(CurrentPath);
			}
			this.RaisePropertyChanged(nameof(CanGoBack));
			this.RaisePropertyChanged(nameof(CanGoForward));
			await NavigateToAsync(next, addToHistory: false);
		}

		/// <summary>
		/// Example: C:\Users\me goes to C:\Users; at C:\ Parent is null and nothing happens.
		/// </summary>
		private async Task GoUpAsync()
		{
			if (string.IsNullOrWhiteSpace(CurrentPath))
				return;
			try
			{
				var di = new DirectoryInfo(CurrentPath);
				if (di.Parent == null)
					return;
				await NavigateToAsync(di.Parent.FullName, addToHistory: true);
			}
			catch { }
		}

		/// <summary>
		/// Picks the first free name: if New folder exists it tries New folder (2), then (3), and
		/// so on; (1) is never used because the counter rises before its first use.
		/// </summary>
		private async Task CreateNewFolderAsync()
		{
			if (string.IsNullOrWhiteSpace(CurrentPath) || !Directory.Exists(CurrentPath))
				return;

			if (_restrictToCuratedRoots && !IsPathAllowed(CurrentPath))
				return;

			try
			{
				var baseName = "New folder";
				var candidate = Path.Combine(CurrentPath, baseName);
				var i = 1;
				while (Directory.Exists(candidate))
				{
					i++;
					candidate = Path.Combine(CurrentPath, $"{baseName} ({i})");
				}

				Directory.CreateDirectory(candidate);
				// The reload is awaited, so Items already holds the new folder unless a newer load
				// cancelled this one.
				await NavigateToAsync(CurrentPath, addToHistory: false);

				// Select the new folder in the list if visible
				var createdName = Path.GetFileName(candidate);
				var createdItem = Items.FirstOrDefault(x => x.IsDirectory && string.Equals(x.Name, createdName, StringComparison.CurrentCultureIgnoreCase));
				if (createdItem != null)
				{
					SetSelectedListItems(new[] { createdItem });
				}
			}
			catch (Exception ex)
			{
				// Failures such as a denied write are only logged; the dialog stays where it was.
				LogHost.Log(this).Warn(ex, "Failed to create folder.");
			}
		}

		/// <summary>
		/// Builds the result from the selection; when nothing valid results, the dialog stays open,
		/// and every error is swallowed.
		/// </summary>
		private void Ok()
		{
			try
			{
				var outItems = new List<BaseFSModel>();

				if (IsFolderMode)
				{
					// With no folder selected, the folder being shown is returned.
					var selectedDir = SelectedListItems.FirstOrDefault(x => x.IsDirectory)?.FullPath ?? CurrentPath;
					if (!string.IsNullOrWhiteSpace(selectedDir) && Directory.Exists(selectedDir))
					{
						if (_restrictToCuratedRoots && !IsPathAllowed(selectedDir))
						{
							return;
						}
						// Ensure trailing separator to match folder model expectations.
						var path = selectedDir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? selectedDir : (selectedDir + Path.DirectorySeparatorChar);
						outItems.Add(new FolderFSModel
						{
							Path = path,
							Alias = new DirectoryInfo(selectedDir).Name,
							ID = selectedDir,
							IsSelected = false,
							FileSystemType = FileSystemTypeEnum.LocalDir,
							HasReadPermission = true,
							HasWritePermission = Fennedor.Helpers.IO.Directory.HasWritePermission(path),
							CanCreateFolder = Fennedor.Helpers.IO.Directory.HasWritePermission(path) || Fennedor.Helpers.IO.Directory.CanCreateFolder(path)
						});
					}
				}
				else
				{
					// Files
					IEnumerable<PickerListItem> selectedFiles = SelectedListItems;
					// The typed name is used only when nothing is selected, and only if that file
					// exists in the current folder.
					if (!selectedFiles.Any() && !string.IsNullOrWhiteSpace(FileNameText) && !string.IsNullOrWhiteSpace(CurrentPath))
					{
						// Allow typed filename as a fallback
						var candidate = Path.Combine(CurrentPath, FileNameText.Trim());
						if (File.Exists(candidate))
						{
							selectedFiles = new[] { PickerListItem.FromFile(new FileInfo(candidate)) };
						}
					}

					foreach (var f in selectedFiles.Where(x => x != null && !x.IsDirectory))
					{
						if (File.Exists(f.FullPath))
						{
							// Curated roots are checked against the file's folder, since
							// IsPathAllowed compares directory paths.
							if (!_restrictToCuratedRoots || IsPathAllowed(Path.GetDirectoryName(f.FullPath)))
							{
								outItems.Add(new FileFSModel
								{
									Path = f.FullPath,
									Alias = f.Name,
									ID = f.FullPath,
									IsSelected = false
								});
							}
						}
					}
				}

				// Closing only with a non-empty result means an OK close always carries at least
				// one item.
				if (outItems.Count == 0)
					return;

				ResultItems = outItems;
				Session?.Close(StandardMessageBoxResult.OK);
			}
			catch { }
		}

		private void Cancel()
		{
			// Cleared before closing, so a caller never sees a stale result after Cancel.
			ResultItems = Array.Empty<BaseFSModel>();
			Session?.Close(StandardMessageBoxResult.Cancel);
		}

		private void UpdateSelectedPathDisplay()
		{
			try
			{
				if (IsFolderMode)
				{
					// Folder mode shows the selected folder, or the folder being shown when none
					// is selected.
					var selected = SelectedListItems.FirstOrDefault(x => x.IsDirectory)?.FullPath ?? CurrentPath;
					SelectedPathDisplay = string.IsNullOrWhiteSpace(selected) ? string.Empty : selected;
					return;
				}

				if (SelectedListItems.Count == 0)
				{
					SelectedPathDisplay = string.Empty;
				}
				else if (SelectedListItems.Count == 1)
				{
					SelectedPathDisplay = SelectedListItems[0].FullPath ?? string.Empty;
				}
				else
				{
					// Several items are summarized by count, for example three files give "3 items
					// selected".
					SelectedPathDisplay = $"{SelectedListItems.Count} items selected";
				}
			}
			catch
			{
				SelectedPathDisplay = string.Empty;
			}
		}

		/// <summary>
		/// Hidden and system folders are left out; if the attributes cannot be read, the folder is
		/// still shown.
		/// </summary>
		private static bool IsDisplayableDirectory(DirectoryInfo di)
		{
			if (di == null || !di.Exists)
				return false;
			try
			{
				if ((di.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
					return false;
				if ((di.Attributes & FileAttributes.System) == FileAttributes.System)
					return false;
			}
			catch { }
			return true;
		}

		private static bool IsDisplayableFile(FileInfo fi)
		{
			if (fi == null || !fi.Exists)
				return false;
			try
			{
				if ((fi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
					return false;
				if ((fi.Attributes & FileAttributes.System) == FileAttributes.System)
					return false;
			}
			catch { }
			return true;
		}

		/// <summary>
		/// Curated mode accepts an initial file's folder or an initial folder only when allowed,
		/// and otherwise falls back to the first curated root; other modes fall back to Documents,
		/// then the first ready drive, then C:\.
		/// </summary>
		private string NormalizeStartPath(string initialPath)
		{
			if (_restrictToCuratedRoots)
			{
				// Only allow browsing within curated roots (IWB).
				try
				{
					// If we have an initial path (or an initial file path), drop to its directory if allowed.
					if (!string.IsNullOrWhiteSpace(initialPath))
					{
						try
						{
							if (File.Exists(initialPath))
							{
								var dir = Path.GetDirectoryName(initialPath);
								if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir) && IsPathAllowed(dir))
									return dir;
							}
							if (Directory.Exists(initialPath) && IsPathAllowed(initialPath))
								return initialPath;
						}
						catch { }
					}

					// Otherwise, pick the first available curated root.
					foreach (var r in _curatedRoots)
					{
						var p = r?.PhysicalPath;
						if (!string.IsNullOrWhiteSpace(p))
						{
							try
							{
								if (Directory.Exists(p))
									return p;
							}
							catch { }
						}
					}

					// Last resort: use the first curated root even if Exists() lied.
					return _curatedRoots.FirstOrDefault(x => x != null && !string.IsNullOrWhiteSpace(x.PhysicalPath))?.PhysicalPath ?? string.Empty;
				}
				catch
				{
					return string.Empty;
				}
			}

			// Default behaviour (non IWB)
			if (!string.IsNullOrWhiteSpace(initialPath))
			{
				try
				{
					if (File.Exists(initialPath))
						return Path.GetDirectoryName(initialPath);
					if (Directory.Exists(initialPath))
						return initialPath;
				}
				catch { }
			}

			try
			{
				var docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				if (!string.IsNullOrWhiteSpace(docs) && Directory.Exists(docs))
					return docs;
			}
			catch { }

			try
			{
				// Documents missing or unreachable: the first ready drive's root is used, and C:\
				// when no drive is ready.
				return DriveInfo.GetDrives().FirstOrDefault(d => d.IsReady)?.RootDirectory?.FullName ?? "C:\\";
			}
			catch { }

			return "C:\\";
		}

		/// <summary>
		/// Relative paths resolve against the process's current directory, and a trailing separator
		/// is trimmed only past three characters: C:\Data\ becomes C:\Data, while C:\ keeps its
		/// separator.
		/// </summary>
		private static string NormalizePath(string path)
		{
			// Strip any accidental null terminators from COM returns first.
			path = ReactivSuite.StripNullTerminators(path);
			if (string.IsNullOrWhiteSpace(path))
				return path;
			try
			{
				var full = Path.GetFullPath(path);
				// Trim trailing separator unless it's a drive root.
				if (full.Length > 3)
					full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
				return full;
			}
			catch
			{
				return path;
			}
		}

        /// <summary>
        /// Represents a node inside the tree view.
        /// </summary>
        public sealed class PickerTreeNode : ReactiveObject
        {
            /// <summary>
            /// Every property raises change notifications, so tree bindings follow expansion,
            /// selection and lazy loading as the view model sets them.
            /// </summary>
            private string _displayName;
            private string _fullPath;
            private string _iconKind = "Folder";
            private bool _isDrive;
            /// <summary>
            /// Defaults to ready; only ForDrive can set it false, and HandleTreeNodeSelectedAsync
            /// refuses navigation for drives that are not ready.
            /// </summary>
            private bool _driveReady = true;
            private bool _canExpand = true;
            private bool _isExpanded;
            /// <summary>
            /// Once true, EnsureTreeChildrenAsync no longer reads this node's folders.
            /// </summary>
            private bool _childrenLoaded;
            private bool _isSelected;

            public string DisplayName
            {
                get => _displayName;
                set => this.RaiseAndSetIfChanged(ref _displayName, value);
            }

            public string FullPath
            {
                get => _fullPath;
                set => this.RaiseAndSetIfChanged(ref _fullPath, value);
            }

            public string IconKind
            {
                get => _iconKind;
                set => this.RaiseAndSetIfChanged(ref _iconKind, value);
            }

            public bool IsDrive
            {
                get => _isDrive;
                set => this.RaiseAndSetIfChanged(ref _isDrive, value);
            }

            public bool DriveReady
            {
                get => _driveReady;
                set => this.RaiseAndSetIfChanged(ref _driveReady, value);
            }

            public bool CanExpand
            {
                get => _canExpand;
                set => this.RaiseAndSetIfChanged(ref _canExpand, value);
            }

            public bool IsExpanded
            {
                get => _isExpanded;
                set => this.RaiseAndSetIfChanged(ref _isExpanded, value);
            }

            public bool ChildrenLoaded
            {
                get => _childrenLoaded;
                set => this.RaiseAndSetIfChanged(ref _childrenLoaded, value);
            }

            /// <summary>
            /// Reflects selection state in the TreeView (used to keep a left-hand highlight when the list navigates).
            /// </summary>
            public bool IsSelected
            {
                get => _isSelected;
                set => this.RaiseAndSetIfChanged(ref _isSelected, value);
            }

            // Children dropdown - lazy loaded.
            public ObservableCollection<PickerTreeNode> Children { get; } = new ObservableCollection<PickerTreeNode>();
            /// <summary>
            /// One shared instance is placed in every unloaded node's Children; its empty FullPath
            /// and CanExpand false make path matching, navigation and lazy loading pass it by.
            /// </summary>
            public static PickerTreeNode Dummy { get; } = new PickerTreeNode() { DisplayName = "Loading…", FullPath = string.Empty, CanExpand = false, IconKind = "Loading" };

            /// <summary>
            /// The root has no path of its own; BuildDriveTree marks it loaded and expanded.
            /// </summary>
            public static PickerTreeNode ForThisPc()
            {
                return new PickerTreeNode()
                {
                    DisplayName = "This PC",
                    FullPath = string.Empty,
                    IconKind = "DesktopTowerMonitor",
                    CanExpand = true,
                    IsDrive = false,
                    DriveReady = true,
                    ChildrenLoaded = false
                };
            }

            /// <summary>
            /// Example: a ready drive C:\ labeled System shows as C: (System), a drive that is not
            /// ready shows as D: (Not ready), and if reading IsReady throws, only the trimmed name
            /// remains and the drive counts as not ready.
            /// </summary>
            public static PickerTreeNode ForDrive(DriveInfo d)
            {
                bool isReady = false;
                string display = d.Name;
                try
                {
                    isReady = d.IsReady;
                    if (isReady)
                    {
                        var label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? string.Empty : (" (" + d.VolumeLabel + ")");
                        display = d.Name.TrimEnd('\\') + label;
                    }
                    else
                    {
                        display = d.Name.TrimEnd('\\') + " (Not ready)";
                    }
                }
                catch
                {
                    display = d.Name.TrimEnd('\\');
                }
                return new PickerTreeNode()
                {
                    DisplayName = display,
                    FullPath = d.RootDirectory?.FullName ?? d.Name,
                    IconKind = "Harddisk",
                    IsDrive = true,
                    DriveReady = isReady,
                    CanExpand = true,
                    ChildrenLoaded = false
                };
            }

            /// <summary>
            /// The folder's own name is the label; if DirectoryInfo throws or the name is blank,
            /// the full path is shown instead.
            /// </summary>
            public static PickerTreeNode ForFolder(string fullPath)
            {
                var name = fullPath;
                try
                {
                    name = new DirectoryInfo(fullPath).Name;
                }
                catch { }
                return new PickerTreeNode()
                {
                    DisplayName = string.IsNullOrWhiteSpace(name) ? fullPath : name,
                    FullPath = fullPath,
                    IconKind = "Folder",
                    IsDrive = false,
                    DriveReady = true,
                    CanExpand = true,
                    ChildrenLoaded = false
                };
            }
        }

        /// <summary>
        /// Represents an item in the right-hand list.
        /// </summary>
        public sealed class PickerListItem : ReactiveObject
        {
            public string Name { get; private set; }
            public string FullPath { get; private set; }
            public bool IsDirectory { get; private set; }
            /// <summary>
            /// Part of the thumbnail cache key, so a file rewritten since its last decode gets a
            /// new thumbnail.
            /// </summary>
            public DateTime? ModifiedUtc { get; private set; }
            public long? SizeBytes { get; private set; }
            public string Type { get; private set; }
            public string IconKind { get; private set; }
			/// <summary>
			/// Set from the extension alone by FromFile, and it decides whether thumbnail workers
			/// pick up the item.
			/// </summary>
			public bool IsImageFile { get; private set; }

			private ImageSource _thumbnail;
			/// <summary>
			/// Thumbnail workers assign this through the dispatcher when one exists, so the
			/// notification reaches the view on the UI thread.
			/// </summary>
			public ImageSource Thumbnail { get => _thumbnail; set => this.RaiseAndSetIfChanged(ref _thumbnail, value); }

            public string ModifiedDisplay
            {
                get
                {
                    if (!ModifiedUtc.HasValue)
                        return string.Empty;
                    // The "g" format gives the short date and short time for the current culture,
                    // after conversion to local time.
                    return ModifiedUtc.Value.ToLocalTime().ToString("g");
                }
            }

            public string SizeDisplay
            {
                get
                {
                    if (!SizeBytes.HasValue)
                        return string.Empty;
                    return FormatBytes(SizeBytes.Value);
                }
            }

            /// <summary>
            /// Folders get no size, so SizeDisplay is empty for them.
            /// </summary>
            public static PickerListItem FromDirectory(DirectoryInfo di)
            {
                return new PickerListItem
                {
                    Name = di?.Name ?? string.Empty,
                    FullPath = di?.FullName ?? string.Empty,
                    IsDirectory = true,
                    ModifiedUtc = SafeGetLastWriteUtc(di),
                    SizeBytes = null,
                    Type = "File folder",
                    IconKind = "Folder"
                };
            }

            public static PickerListItem FromFile(FileInfo fi)
            {
                var ext = string.Empty;
                try { ext = fi?.Extension ?? string.Empty; } catch { }
                // FileInfo.Extension includes the dot, such as .jpg, which is the form checked
                // against ReactivSuite.ImageFileSet.
                var isImage = !string.IsNullOrWhiteSpace(ext) && ReactivSuite.ImageFileSet.Contains(ext);
                return new PickerListItem
                {
                    Name = fi?.Name ?? string.Empty,
                    FullPath = fi?.FullName ?? string.Empty,
                    IsDirectory = false,
                    ModifiedUtc = SafeGetLastWriteUtc(fi),
                    SizeBytes = SafeGetLength(fi),
                    Type = string.IsNullOrWhiteSpace(ext) ? "File" : (ext.TrimStart('.').ToUpperInvariant() + " File"),
                    IconKind = isImage ? "Image" : "FileOutline",
                    IsImageFile = isImage
                };
            }

            private static DateTime? SafeGetLastWriteUtc(FileSystemInfo fsi)
            {
                try { return fsi?.LastWriteTimeUtc; } catch { return null; }
            }

            private static long? SafeGetLength(FileInfo fi)
            {
                try { return fi?.Length; } catch { return null; }
            }

            /// <summary>
            /// Uses 1024-based units with up to two decimals: 500 gives 500 B, 1536 gives 1.5 KB,
            /// and 1048576 gives 1 MB.
            /// </summary>
            private static string FormatBytes(long bytes)
            {
                const long KB = 1024;
                const long MB = KB * 1024;
                const long GB = MB * 1024;
                if (bytes >= GB)
                    return $"{bytes / (double)GB:0.##} GB";
                if (bytes >= MB)
                    return $"{bytes / (double)MB:0.##} MB";
                if (bytes >= KB)
                    return $"{bytes / (double)KB:0.##} KB";
                return $"{bytes} B";
            }
        }

        /// <summary>
        /// Simple file filter (e.g. *.txt).
        /// </summary>
        public sealed class PickerFilter
        {
            public string DisplayName { get; private set; }
            /// <summary>
            /// Holds dotted extensions compared without case; an empty set matches every file.
            /// </summary>
            public HashSet<string> Extensions { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// With a non-empty set, a file without an extension never matches.
            /// </summary>
            public bool Matches(FileInfo fi)
            {
                if (fi == null)
                    return false;
                if (Extensions == null || Extensions.Count == 0)
                    return true;
                var ext = string.Empty;
                try { ext = fi.Extension; } catch { }
                return !string.IsNullOrWhiteSpace(ext) && Extensions.Contains(ext);
            }

            public override string ToString() => DisplayName;

            /// <summary>
            /// Returns at least one filter in every case: the parsed filter string, then one filter
            /// built from the IWB extension list, then a catch-all.
            /// </summary>
            public static IReadOnlyList<PickerFilter> BuildFrom(FileMasks masks)
            {
                if (masks == null)
                {
                    return new[] { new PickerFilter() { DisplayName = "All files (*.*)" } };
                }

                // Prefer PRO mask (Win32 Filter String). Fall back to IWB mask.
                var proFilters = ParseWin32FilterString(masks.PROMask);
                if (proFilters.Count > 0)
                    return proFilters;

                if (masks.IWBMask != null && masks.IWBMask.Count > 0)
                {
                    return new[]
                    {
                        new PickerFilter()
                        {
                            DisplayName = "Supported files",
                            Extensions = new HashSet<string>(masks.IWBMask, StringComparer.OrdinalIgnoreCase)
                        }
                    };
                }

                return new[] { new PickerFilter() { DisplayName = "All files (*.*)" } };
            }

            /// <summary>
            /// Example: Images|*.png;*.jpg|All|*.* yields Images with .png and .jpg, and All with
            /// an empty set that matches everything; an unpaired last part is ignored.
            /// </summary>
            private static List<PickerFilter> ParseWin32FilterString(string filter)
            {
                var res = new List<PickerFilter>();
                if (string.IsNullOrWhiteSpace(filter))
                    return res;

                try
                {
                    // Format: Desc|Ext1;Ext2|Desc2|Ext3
                    var parts = filter.Split('|');
                    // A string without a separator returns an empty list, so BuildFrom moves on to
                    // the IWB mask.
                    if (parts.Length < 2)
                        return res;

                    for (int i = 0; i + 1 < parts.Length; i += 2)
                    {
                        var desc = parts[i]?.Trim();
                        var patterns = parts[i + 1]?.Trim();
                        if (string.IsNullOrWhiteSpace(desc))
                            desc = "Files";

                        var f = new PickerFilter() { DisplayName = desc };
                        if (!string.IsNullOrWhiteSpace(patterns) && patterns != "*.*")
                        {
                            foreach (var p in patterns.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                            {
                                var pat = p.Trim();
                                // Support only simple *.ext
                                if (pat.StartsWith("*.", StringComparison.OrdinalIgnoreCase))
                                {
                                    // Only the part after "*." is kept, so patterns such as
                                    // photo*.jpg are dropped and *.txt becomes .txt.
                                    var ext = pat.Substring(2);
                                    f.Extensions.Add("." + ext);
                                }
                            }
                        }

                        res.Add(f);
                    }
                }
                catch { }

                // Guarantees a non-empty result whenever parsing got past the separator check but
                // added no filter.
                if (res.Count == 0)
                {
                    res.Add(new PickerFilter() { DisplayName = "All files (*.*)" });
                }

                return res;
            }
        }
    }
}
