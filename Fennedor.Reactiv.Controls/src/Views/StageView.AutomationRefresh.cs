/*
 * Part of StageView that rebuilds automation content after a configuration change and finds where
 * the stage data lives. The refresh shows a spinner and takes the automation gate. It then removes
 * every base and sub instance tracked in _automationContentStates and replays each active media
 * item from MediaEventService through HandleAutomationMediaAddedAsync. Folder resolution tries
 * several sources in turn and returns the first path that normalises: the presentation root
 * folder, then the root project paths, then the library folders, and last the stage view model.
 */
using Newtonsoft.Json;
using MilaFen.Core.Models;
using MilaFen.Core.Services;
using Splat;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using Fennedor.Core;
using Fennedor.Reactiv.Enums;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Reactiv.Models;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Views
{
	/// <summary>
	/// Interaction logic for StageView.xaml
	/// </summary>
	public partial class StageView : IWorkArea
	{
		public enum FauxDrawingState { Idle, DrawingOnScatterItem, DrawingOnBg }

		private struct MouseState
		{
			public bool RightMouseButtonWasDown;
		}

		private struct TuioRotationRequest
		{
			public double AngleRadians;
			public System.Numerics.Vector2 Position;
		}
		/// <summary>
		/// The reason string labels both the spinner and the gate wait.
		/// </summary>
		private async Task RefreshActiveAutomationForNewConfigAsync(string reason)
		{
			// Nothing to refresh/rebind if the shell content VM is not available.
			if ((_shellContentViewModel ?? Splat.Locator.Current.GetService<IShellContentViewModel>()) is null)
			{
				// Returning here, before BeginTuioSpinner, means no spinner is left to end.
				return;
			}

			// Keep the spinner visible throughout the whole delayed refresh.
			BeginTuioSpinner(reason);

			try
			{
				try
				{
					if (!await TryWaitAutomationGateAsync(_automationGate, $"RefreshActiveAutomationForNewConfigAsync('{reason}')"))
					{
						// Returns without Release because the gate was not taken; the outer
						// finally still ends the spinner.
						return;
					}

					try
					{
						List<TuioContentInstance> instancesToDispose;

						lock (_automationStateLock)
						{
							// Instances are copied out under the lock because await is not allowed
							// inside a lock body, so the removal runs after the lock is released.
							instancesToDispose = _automationContentStates.Values
								.SelectMany(s => s.BaseInstances.Concat(s.SubInstances))
								.ToList();

							// Important: remove all layer routing first.
							_automationContentStates.Clear();
						}

						if (instancesToDispose.Count > 0)
						{
							await RemoveContentInstancesAsync(instancesToDispose);
						}

						var activeMediaList = MediaEventService.GetActiveMedia();
						if (activeMediaList is null || activeMediaList.Count == 0)
						{
							// With no active media the stage is left empty; the finally still
							// releases the gate.
							return;
						}

						foreach (var activeItem in activeMediaList)
						{
							if (activeItem is null)
							{
								continue;
							}

							// Only Id, SubId and Description are carried over into the replayed
							// event.
							var mediaEvent = new MediaEvent
							{
								Id = activeItem.Id,
								SubId = activeItem.SubId,
								Description = activeItem.Description
							};

							// Items are replayed one at a time, each awaited while the gate is
							// still held.
							await HandleAutomationMediaAddedAsync(mediaEvent, true, true);
						}
					}
					finally
					{
						_automationGate.Release();
					}
				}
				catch (Exception)
				{
				}
			}
			finally
			{
				// Let the spinner sit for a very brief moment before clearing.
				await System.Threading.Tasks.Task.Delay(750);

				// Reached on every path after the spinner began, including failures and early
				// returns, but only after the 750 ms delay.
				EndTuioSpinner();
			}
		}

		/// <summary>
		/// For the first three sources the stage data folder is the presentation folder combined
		/// with StageDataFolderName; the tuple is (null, null) when nothing resolves.
		/// </summary>
		private async Task<(string? StageDataFolder, string? PresentationFolder)> ResolveStageFoldersAsync()
		{
			var shellContentViewModel = _shellContentViewModel ?? Splat.Locator.Current.GetService<IShellContentViewModel>();

			var currentPresentationRootFolder = AppInfo.Instance.CurrentPresentation?.RootFolder?.AbsolutePath;
			if (!string.IsNullOrWhiteSpace(currentPresentationRootFolder))
			{
				try
				{
					// GetFullPath throws on a malformed path; the catch drops to the next source
					// rather than failing.
					var presentationFolder = Path.GetFullPath(currentPresentationRootFolder!.Trim());
					return (Path.Combine(presentationFolder, ReactivSuite.StageDataFolderName), presentationFolder);
				}
				catch
				{
				}
			}

			// The first entry that normalises wins, and later entries are ignored.
			if (AppInfo.Instance.CurrentPresentation?.RootProjectPaths != null)
			{
				foreach (var rootProjectPath in AppInfo.Instance.CurrentPresentation.RootProjectPaths)
				{
					if (string.IsNullOrWhiteSpace(rootProjectPath))
					{
						continue;
					}

					try
					{
						var presentationFolder = Path.GetFullPath(rootProjectPath.Trim());
						return (Path.Combine(presentationFolder, ReactivSuite.StageDataFolderName), presentationFolder);
					}
					catch
					{
					}
				}
			}

			try
			{
				var libraryViewModel = Splat.Locator.Current.GetService<LibraryViewModel>();

				// A missing view model or folder list gives an empty sequence, and paths differing
				// only in case are tried once.
				var candidateFolderPaths = libraryViewModel?.Folders?
					.Select(folder => folder?.AbsolutePath)
					.Where(path => !string.IsNullOrWhiteSpace(path))
					.Distinct(StringComparer.OrdinalIgnoreCase)
					?? Enumerable.Empty<string?>();

				foreach (var candidateFolderPath in candidateFolderPaths)
				{
					try
					{
						var presentationFolder = Path.GetFullPath(candidateFolderPath!.Trim());
						var candidateStageDataFolder = Path.Combine(presentationFolder, ReactivSuite.StageDataFolderName);
						return (candidateStageDataFolder, presentationFolder);
					}
					catch
					{
					}
				}
			}
			catch
			{
			}

			// Last resort: the presentation folder is the parent of the stage data folder after
			// trailing separators are trimmed, for example "X\Show\Data\" gives "X\Show".
			if (shellContentViewModel?.StageViewModel is not null)
			{
				var stageDataFolder = await shellContentViewModel.StageViewModel.GetStageDataFolderAsync();
				var presentationFolder = string.IsNullOrWhiteSpace(stageDataFolder)
					? null
					: Path.GetDirectoryName(stageDataFolder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

				return (stageDataFolder, presentationFolder);
			}

			return (null, null);
		}
	}


}
