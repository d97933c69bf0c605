/*
 * Drives ScreenRecorderLib to record a screen or window with microphone and speaker audio, with
 * every recorder call queued on a COM task scheduler. StartRecordAsync copies its arguments into
 * fields and may probe for an HEVC decoder, offering a switch to H264. It then queues an attempt
 * and awaits a task that the status-changed or failure handler completes. If recording fails
 * before it reaches Recording status, the failure handler disposes the recorder and reruns the
 * attempt with stronger fallbacks: compatibility settings first, then software encoding as well.
 * StopRecordAsync queues Stop and returns a completion task that StartRecordAsync creates, so a
 * start must come first.
 */
using ScreenRecorderLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Fennedor.Helpers;
using Fennedor.Native;
using Fennedor.Reactiv.Infrastructure;
using Fennedor.Services;
using Screen = Fennedor.Helpers.Screen;
using Splat;
using LogLevel = ScreenRecorderLib.LogLevel;

namespace Fennedor.Reactiv.Services.ScreenRecLibService
{
	/// <summary>
	/// Keeps one recorder and one options object across starts. The recorder is created lazily on
	/// the first attempt and is replaced only when a fallback retry or Dispose releases it.
	/// </summary>
	public class ScreenRecLibService : IScreenRecorderService, IDisposable
	{

		/// <summary>
		/// PlayerSettings is resolved once; it supplies the log flag and is updated when the user
		/// switches off H265.
		/// </summary>
		public ScreenRecLibService()
		{
			settings = Splat.Locator.Current.GetService<PlayerSettings>();
			scheduler = new ComTaskScheduler();
		}

		public async Task<bool> StartRecordAsync(Screen displayDevice, IAudioDeviceId microphoneDevice, IAudioDeviceId speakerDevice, ScreenRecorderServiceConfig config)
		{
			// Both sources are new for each start. The handlers use TrySetResult, so the first
			// result set wins and later calls are ignored.
			RecordingCompletedTaskCS = new TaskCompletionSource<bool>();
			RecordingStartedTaskCS = new TaskCompletionSource<bool>();
			_startAttempt = 0;
			_recordingStarted = false;
			_startDisplayDevice = displayDevice;
			_startMicrophoneDevice = microphoneDevice;
			_startSpeakerDevice = speakerDevice;
			// The clone lets the H265 switch below and the retry attempts work on a private copy.
			// A null config passes through and fails validation on the COM thread.
			_startConfig = config?.Clone();
			_compatFallbackPromptShown = false;
			_softwareFallbackPromptShown = false;

			if (_startConfig != null && _startConfig.UseH265Encoding)
			{
				// A null cache value means the decoder has not been probed yet, so the probe runs
				// at most once per service instance, on the scheduler thread.
				if (_hevcDecoderAvailable == null)
				{
					_hevcDecoderAvailable = await scheduler.Run<bool>(() => MediaFoundationCodecProbe.IsHevcDecoderAvailable()).ConfigureAwait(false);
				}

				// _hevcPlaybackPromptShown is never reset, so this prompt appears at most once per
				// instance, even across several starts.
				if (_hevcDecoderAvailable == false && !_hevcPlaybackPromptShown)
				{
					_hevcPlaybackPromptShown = true;
					var smbs = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
					var result = await UIThreadHelper.RunAsync(() =>
						smbs.ShowMessageBoxAsync(
							"This PC does not appear to have an HEVC (H265) video decoder installed.\n\nH265 screen recordings may not play back on this device.\n\nWould you like to turn on H264 instead?",
							"H265 Playback Not Supported",
							StandardMessageBoxButton.YesNo,
							StandardMessageBoxImage.Warning)).ConfigureAwait(false);

					if (result == StandardMessageBoxResult.Yes)
					{
						// Changes both the stored setting (on the UI thread) and the cloned
						// config, so this recording and later ones use H264.
						UIThreadHelper.Run(() => settings.RecordConfig.UseH265Encoding = false);
						_startConfig.UseH265Encoding = false;
						settings.SaveAsync();
					}
				}
			}

			// The attempt is queued without awaiting it. A fallback retry leaves
			// RecordingStartedTaskCS pending, so the caller keeps waiting until Recording status
			// or a final failure.
			scheduler.Run(() => StartRecordAttemptOnComThread());
			return await RecordingStartedTaskCS.Task.ConfigureAwait(false);
		}

		/// <summary>
		/// Builds RecorderOptions from the snapshot fields and calls Record. It runs for the first
		/// attempt and again for each retry, and _startAttempt selects the variant: 0 is normal, 1
		/// is compatibility, 2 is compatibility plus software encoding.
		/// </summary>
		private void StartRecordAttemptOnComThread()
		{
			// The step value is written into the exception log and the message box, so update it
			// when adding phases.
			string step = "init";
			int comThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			RecorderApi captureMode = RecorderApi.WindowsGraphicsCapture;
			// Reading the snapshot fields instead of parameters lets a retry rerun with the same
			// inputs.
			ScreenRecorderServiceConfig config = _startConfig;
			Screen displayDevice = _startDisplayDevice;
			IAudioDeviceId microphoneDevice = _startMicrophoneDevice;
			IAudioDeviceId speakerDevice = _startSpeakerDevice;

			try
			{
				step = "validate";
				if (config == null)
				{
					throw new ArgumentNullException(nameof(config));
				}

				step = "ensure_recorder_options";
				if (RecorderOptions == null)
				{
					// RecorderOptions persists across attempts and starts, so values from a
					// previous attempt stay in it unless they are reassigned below.
					RecorderOptions = RecorderOptions.DefaultMainMonitor;
				}

				step = "set_log_options";
				RecorderOptions.LogOptions = new LogOptions
				{
					IsLogEnabled = settings.UseScreenRecLog,
					LogFilePath = Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "ScreenRecLog.log"),
					LogSeverityLevel = LogLevel.Trace
				};

				// Events are subscribed only when a recorder is created; a retry nulls _rec so the
				// new recorder is subscribed too. IsInputDeviceEnabled set here is overwritten on
				// every attempt further down.
				if (_rec == null)
				{
					step = "create_recorder";
					_rec = Recorder.CreateRecorder();
					_rec.OnRecordingComplete += Rec_OnRecordingComplete;
					_rec.OnRecordingFailed += Rec_OnRecordingFailed;
					_rec.OnStatusChanged += Rec_OnStatusChanged;

					RecorderOptions.OutputOptions.RecorderMode = RecorderMode.Video;
					RecorderOptions.AudioOptions.IsAudioEnabled = true;
					RecorderOptions.AudioOptions.IsInputDeviceEnabled = true;
					RecorderOptions.AudioOptions.IsOutputDeviceEnabled = true;
				}

				step = "select_api";
				// Example: _startAttempt 0 sets neither flag, 1 sets only compat, and 2 sets both,
				// so a software attempt also uses the compatibility settings.
				bool isCompatAttempt = _startAttempt > 0;
				bool isSoftwareAttempt = _startAttempt > 1;

				// This setting applies only to ReactivScreen; for other source types captureMode
				// stays WindowsGraphicsCapture.
				if (config.UseDesktopDuplicationCaptureApi && config.ScreenRecSourceType == ScreenRecSourceType.ReactivScreen)
				{
					captureMode = RecorderApi.DesktopDuplication;
				}

				if (isCompatAttempt && config.ScreenRecSourceType == ScreenRecSourceType.ReactivScreen)
				{
					// Some PCs fail media type selection with WGC, but Desktop Duplication works.
					captureMode = RecorderApi.DesktopDuplication;
				}

				// Reset on each attempt because the options object is reused; only a compatibility
				// attempt with a known source size sets a concrete size below.
				RecorderOptions.OutputOptions.OutputFrameSize = ScreenSize.Empty;

				double sourceWidth = 0;
				double sourceHeight = 0;

				step = "configure_encoder";

				if (config.UseH265Encoding)
				{
					// With UseBitrate, H265 uses CBR while H264 below uses unconstrained VBR;
					// otherwise both use quality mode driven by config.Quality.
					H265BitrateControlMode encodeH265Mode = config.UseBitrate ? H265BitrateControlMode.CBR : H265BitrateControlMode.Quality;
					RecorderOptions.VideoEncoderOptions.Encoder = new H265VideoEncoder
					{
						BitrateMode = encodeH265Mode,
						EncoderProfile = H265Profile.Main,
					};
				}
				else
				{
					H264BitrateControlMode encodeH264Mode = config.UseBitrate ? H264BitrateControlMode.UnconstrainedVBR : H264BitrateControlMode.Quality;
					// Only compatibility attempts drop H264 from High to Main; H265 uses Main on
					// every attempt.
					RecorderOptions.VideoEncoderOptions.Encoder = new H264VideoEncoder
					{
						BitrateMode = encodeH264Mode,
						EncoderProfile = isCompatAttempt ? H264Profile.Main : H264Profile.High,
					};
				}

				// Hardware encoding is on for attempts 0 and 1 and off only for attempt 2.
				RecorderOptions.VideoEncoderOptions.IsHardwareEncodingEnabled = !isSoftwareAttempt;

				// The microphone stays enabled unless its moniker is the special none value; this
				// replaces the true set when the recorder was created.
				RecorderOptions.AudioOptions.IsInputDeviceEnabled = !SpecialMoniker.IsNone(config.Microphone?.Moniker);
				RecorderOptions.MouseOptions.IsMousePointerEnabled = config.IncludeMousePointer;
				RecorderOptions.VideoEncoderOptions.Framerate = config.Fps;
				if (config.UseBitrate)
				{
					// The config bitrate is in kilobits, so a value of 8000 becomes 8000000.
					RecorderOptions.VideoEncoderOptions.Bitrate = config.Bitrate * 1000; // Kbit;
				}
				else
				{
					RecorderOptions.VideoEncoderOptions.Quality = config.Quality;
				}

				step = "configure_audio_devices";
				// A null device skips the assignment, so the reused options keep whatever device a
				// previous start set.
				if (microphoneDevice != null)
				{
					RecorderOptions.AudioOptions.AudioInputDevice = microphoneDevice.Moniker;
					Splat.LogHost.Default.Info("ScreenRec microphoneDevice.Moniker: " + microphoneDevice.Moniker, "StartRecordAttemptOnComThread");
				}
				if (speakerDevice != null)
				{
					RecorderOptions.AudioOptions.AudioOutputDevice = speakerDevice.Moniker;
					Splat.LogHost.Default.Info("ScreenRec speakerDevice.Moniker: " + speakerDevice.Moniker, "StartRecordAttemptOnComThread");

				}

				step = "configure_default_source";
				{
					// Sources are reset to the main monitor on every attempt. This default is
					// recorded when no display or window is matched below.
					RecorderOptions.SourceOptions = RecorderOptions.DefaultMainMonitor.SourceOptions;
					var firstSource = RecorderOptions.SourceOptions.RecordingSources.FirstOrDefault();
					if (firstSource != null)
					{
						if (firstSource is RecordableDisplay rdDefault)
						{
							rdDefault.RecorderApi = captureMode;
							rdDefault.IsCursorCaptureEnabled = config.IncludeMousePointer;
						}
					}
				}

				// With no displayDevice, the main monitor is recorded whatever the source type,
				// and the source size stays 0.
				if (displayDevice != null)
				{
					step = "enumerate_displays";
					var Displays = Recorder.GetDisplays();
					Displays.ForEach(x => x.RecorderApi = captureMode);

					if (config.ScreenRecSourceType == ScreenRecSourceType.ReactivScreen)
					{
						step = "select_display_source";
						// The display is matched by DeviceName. If nothing matches, the
						// main-monitor default and a zero source size remain, so a compatibility
						// attempt keeps automatic output sizing.
						var target = Recorder.GetDisplays().FirstOrDefault(x => x.DeviceName == displayDevice.DeviceName);
						if (target != null)
						{
							Splat.LogHost.Default.Info("ScreenRec Display to capture - target.DeviceName: " + target.DeviceName, "StartRecordAttemptOnComThread");

							target.RecorderApi = captureMode;
							target.IsCursorCaptureEnabled = config.IncludeMousePointer;
							RecorderOptions.SourceOptions.RecordingSources = new List<RecordingSourceBase>() { target };

							sourceWidth = displayDevice.Bounds.Width;
							sourceHeight = displayDevice.Bounds.Height;
						}
					}
					else
					{
						{
							step = "select_window_source";
							IntPtr hwnd = IntPtr.Zero;
							string windowTitle = string.Empty;
							double winW = 0;
							double winH = 0;

							// Runs on the UI thread because WPF windows and WindowInteropHelper
							// belong to their owning thread. The handle, title and size are passed
							// out through the captured locals read below.
							UIThreadHelper.Run(() =>
							{
								System.Windows.Window window = null;
								if (config.ScreenRecSourceType == ScreenRecSourceType.ReactivWindow)
								{
									window = System.Windows.Application.Current?.MainWindow;
								}
								else if (config.ScreenRecSourceType == ScreenRecSourceType.CastLeft)
								{
									// A cast window is resolved by its contract name and used only
									// while that cast is active.
									var left = Splat.Locator.Current.GetService<IScreenCast>("CastLeft");
									if (left != null && left.IsActive)
									{
										window = left.Window;
									}
								}
								else if (config.ScreenRecSourceType == ScreenRecSourceType.CastRight)
								{
									var right = Splat.Locator.Current.GetService<IScreenCast>("CastRight");
									if (right != null && right.IsActive)
									{
										window = right.Window;
									}
								}
								else if (config.ScreenRecSourceType == ScreenRecSourceType.CastTop)
								{
									var top = Splat.Locator.Current.GetService<IScreenCast>("CastTop");
									if (top != null && top.IsActive)
									{
										window = top.Window;
									}
								}

								// With no main window or an inactive cast, hwnd stays zero and the
								// main-monitor default is recorded.
								if (window == null) return;

								windowTitle = window.Title ?? string.Empty;
								var wih = new System.Windows.Interop.WindowInteropHelper(window);
								hwnd = wih.Handle;
								if (hwnd != IntPtr.Zero)
								{
									User32.RECT rc = default;
									// If GetWindowRect fails, the size stays 0 and a compatibility
									// attempt does not force an output size.
									if (User32.GetWindowRect(hwnd, ref rc))
									{
										winW = rc.Width;
										winH = rc.Height;
									}
								}
							});

							if (hwnd != IntPtr.Zero)
							{
								{
									// Cursor capture is set, but no RecorderApi is assigned to a
									// window source.
									var rw = new RecordableWindow(windowTitle, hwnd);
									rw.IsCursorCaptureEnabled = config.IncludeMousePointer;
									RecorderOptions.SourceOptions.RecordingSources = new List<RecordingSourceBase> { rw };
									sourceWidth = winW;
									sourceHeight = winH;
								}
							}
						}
					}
				}

				// Example: a 1365x767 source has two odd sides, so the output becomes 1366x768; a
				// 1920x1080 source is kept as is.
				if (isCompatAttempt && sourceWidth > 0 && sourceHeight > 0)
				{
					// Prefer matching the source size exactly (after even alignment) rather than auto-scaling to a fixed max.
					var w = (int)Math.Round(sourceWidth);
					var h = (int)Math.Round(sourceHeight);
					if ((w & 1) == 1) w += 1;
					if ((h & 1) == 1) h += 1;
					if (w > 0 && h > 0)
					{
						RecorderOptions.OutputOptions.OutputFrameSize = new ScreenSize(w, h);
					}
				}

				{
					// Logs the effective settings of each attempt, numbered from one, so the
					// fallback attempts can be told apart in the log.
					var encoder = RecorderOptions.VideoEncoderOptions.Encoder;
					string encoderName = encoder?.GetType().Name ?? "(null)";
					string profile = "(unknown)";
					if (encoder is H264VideoEncoder h264)
					{
						profile = h264.EncoderProfile.ToString();
					}
					else if (encoder is H265VideoEncoder h265)
					{
						profile = h265.EncoderProfile.ToString();
					}

					Splat.LogHost.Default.Info(
						$"ScreenRec start attempt={_startAttempt + 1} compat={isCompatAttempt} " +
						$"sourceType={config.ScreenRecSourceType} fps={RecorderOptions.VideoEncoderOptions.Framerate} " +
						$"api={captureMode} " +
						$"hwEnc={RecorderOptions.VideoEncoderOptions.IsHardwareEncodingEnabled} " +
						$"encoder={encoderName} profile={profile} " +
						$"outSize={RecorderOptions.OutputOptions.OutputFrameSize.Width}x{RecorderOptions.OutputOptions.OutputFrameSize.Height} " +
						$"srcSize={(int)Math.Round(sourceWidth)}x{(int)Math.Round(sourceHeight)} " +
						$"file={config.OutputFile}",
						"StartRecordAttemptOnComThread");
				}

				// Cleanup potential partial output from a previous failed attempt.
				if (isCompatAttempt && !string.IsNullOrWhiteSpace(config.OutputFile))
				{
					// A delete failure is ignored so that it does not abort the retry.
					try
					{
						if (File.Exists(config.OutputFile))
						{
							File.Delete(config.OutputFile);
						}
					}
					catch { }
				}

				// Options must be applied before Record. The outcome is reported through the
				// subscribed events, not by this call returning.
				_rec.SetOptions(RecorderOptions);

				step = "record";
				_rec.Record(config.OutputFile);
			}
			catch (Exception ex)
			{
				// Any exception ends this start without a retry. Details go to a log file, whose
				// write failures are ignored, and to a message box that is not awaited.
				var detailsPath = Path.Combine(AppInfo.Instance.ApplicationCommonDataPath, "ScreenRecStartException.log");
				try
				{
					File.WriteAllText(detailsPath, $"step={step} threadId={comThreadId} attempt={_startAttempt + 1} sourceType={config?.ScreenRecSourceType} api={captureMode}\r\n\r\n{ex}");
				}
				catch { }

				// Completing the completion task as well lets a pending StopRecordAsync caller
				// finish.
				RecordingStartedTaskCS?.TrySetResult(false);
				RecordingCompletedTaskCS?.TrySetResult(false);
				var smbs = Splat.Locator.Current.GetService<IStandardMessageBoxService>();
				_ = UIThreadHelper.RunAsync(async () => await smbs.ShowMessageBoxAsync(
					ex.Message + "\n\n(step: " + step + ")\nDetails saved to:\n" + detailsPath,
					"Failed to Start Screen Recorder",
					StandardMessageBoxButton.OK,
					StandardMessageBoxImage.Warning));
				Splat.LogHost.Default.Error(ex.ToString(), "StartRecordAttemptOnComThread");
			}
		}

		/// <summary>
		/// Created on the COM thread; fallback retries and Dispose dispose it and set it to null.
		/// </summary>
		ScreenRecorderLib.Recorder _rec;
		ScreenRecorderLib.RecorderOptions RecorderOptions;

		private PlayerSettings settings;

		ComTaskScheduler scheduler;

		/// <summary>
		/// Holds 0, 1 or 2; it is reset by StartRecordAsync and advanced only by
		/// Rec_OnRecordingFailed.
		/// </summary>
		private int _startAttempt;
		/// <summary>
		/// Set true on Recording status; once set, a failure goes straight to the final failure
		/// path with no retry.
		/// </summary>
		private bool _recordingStarted;
		/// <summary>
		/// Inputs captured by StartRecordAsync so that every attempt of one start uses the same
		/// devices and config.
		/// </summary>
		private Screen _startDisplayDevice;
		private IAudioDeviceId _startMicrophoneDevice;
		private IAudioDeviceId _startSpeakerDevice;
		private ScreenRecorderServiceConfig _startConfig;
		/// <summary>
		/// Null until the first H265 start probes for a decoder, then kept for the life of the
		/// instance.
		/// </summary>
		private bool? _hevcDecoderAvailable;
		private bool _hevcPlaybackPromptShown;
		/// <summary>
		/// The two fallback prompt flags are reset on each start, so each fallback message shows at
		/// most once per start.
		/// </summary>
		private bool _compatFallbackPromptShown;
		private bool _softwareFallbackPromptShown;

		/// <summary>
		/// Stop is queued on the COM thread. The returned task is completed by
		/// Rec_OnRecordingComplete with true or by a failure path with false.
		/// </summary>
		public Task StopRecordAsync()
		{
			scheduler.Run(() => _rec?.Stop());
			return RecordingCompletedTaskCS.Task;
		}

		TaskCompletionSource<bool> RecordingStartedTaskCS;
		TaskCompletionSource<bool> RecordingCompletedTaskCS;

		/// <summary>
		/// Completes the task returned by StopRecordAsync with true.
		/// </summary>
		private void Rec_OnRecordingComplete(object sender, RecordingCompleteEventArgs e)
		{
			string path = e.FilePath;
			RecordingCompletedTaskCS?.TrySetResult(true);
		}

		/// <summary>
		/// Matches the error text by case-insensitive substring; null or whitespace never matches.
		/// Only a match allows the compatibility retry.
		/// </summary>
		private static bool IsInvalidMediaTypeSinkWriterError(string error)
		{
			if (string.IsNullOrWhiteSpace(error)) return false;
			return error.IndexOf("Failed to initialize video sink writer", StringComparison.OrdinalIgnoreCase) >= 0
				|| error.IndexOf("media type is invalid", StringComparison.OrdinalIgnoreCase) >= 0
				|| error.IndexOf("MF_E_INVALIDMEDIATYPE", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Asks Media Foundation whether any video decoder accepts HEVC input. It returns false
		/// only when MFTEnumEx succeeds and reports zero decoders; every other failure returns
		/// true.
		/// </summary>
		private static class MediaFoundationCodecProbe
		{
			// Media Foundation version constant (0x20070 = MF_VERSION)
			private const int MF_VERSION = 0x20070;

			// MFT enumeration flags
			private const int MFT_ENUM_FLAG_ALL = 0x3F;

			/// <summary>
			/// Sequential layout matches the native pair of GUIDs that MFTEnumEx reads through
			/// pInputType.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			private struct MFT_REGISTER_TYPE_INFO
			{
				public Guid guidMajorType;
				public Guid guidSubtype;
			}

			[DllImport("mfplat.dll")]
			private static extern int MFStartup(int version, int dwFlags);

			[DllImport("mfplat.dll")]
			private static extern int MFShutdown();

			[DllImport("mfplat.dll")]
			private static extern int MFTEnumEx(ref Guid guidCategory, int flags, IntPtr pInputType, IntPtr pOutputType, out IntPtr ppActivate, out int pnumMFTActivate);

			[DllImport("ole32.dll")]
			private static extern void CoTaskMemFree(IntPtr pv);

			// MFT_CATEGORY_VIDEO_DECODER = {D6C02D4B-6833-45B4-971A-05A4B04BAB91}
			private static readonly Guid MFT_CATEGORY_VIDEO_DECODER = new Guid("d6c02d4b-6833-45b4-971a-05a4b04bab91");

			// MFMediaType_Video = {73646976-0000-0010-8000-00aa00389b71}
			private static readonly Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00aa00389b71");

			// MFVideoFormat_HEVC = {43564548-0000-0010-8000-00aa00389b71} ('HEVC' FourCC)
			private static readonly Guid MFVideoFormat_HEVC = new Guid("43564548-0000-0010-8000-00aa00389b71");

			public static bool IsHevcDecoderAvailable()
			{
				IntPtr pInputType = IntPtr.Zero;
				IntPtr ppActivate = IntPtr.Zero;
				int decoderCount = 0;
				bool startedMf = false;

				try
				{
					// A negative HRESULT counts as failure, and startedMf controls whether
					// MFShutdown runs in finally.
					startedMf = MFStartup(MF_VERSION, 0) >= 0;
					if (!startedMf)
					{
						// If we can't probe, assume supported to avoid false positives.
						return true;
					}

					var type = new MFT_REGISTER_TYPE_INFO
					{
						guidMajorType = MFMediaType_Video,
						guidSubtype = MFVideoFormat_HEVC
					};

					// The filter struct is copied into unmanaged memory because MFTEnumEx takes it
					// as a pointer; finally frees it.
					pInputType = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MFT_REGISTER_TYPE_INFO)));
					Marshal.StructureToPtr(type, pInputType, false);

					var cat = MFT_CATEGORY_VIDEO_DECODER;
					// Filters on HEVC input with any output. decoderCount is the count of matching
					// decoders, and 0 means none is installed.
					int hr = MFTEnumEx(ref cat, MFT_ENUM_FLAG_ALL, pInputType, IntPtr.Zero, out ppActivate, out decoderCount);
					if (hr < 0)
					{
						return true;
					}

					return decoderCount > 0;
				}
				catch
				{
					// Any exception during probing, assume supported to avoid false positives.
					return true;
				}
				finally
				{
					try
					{
						// MFTEnumEx returns an array of decoderCount activation pointers. Each is
						// released, then the array itself is freed with CoTaskMemFree.
						if (ppActivate != IntPtr.Zero && decoderCount > 0)
						{
							for (int i = 0; i < decoderCount; i++)
							{
								IntPtr p = Marshal.ReadIntPtr(ppActivate, i * IntPtr.Size);
								if (p != IntPtr.Zero)
								{
									Marshal.Release(p);
								}
							}
						}
					}
					catch { }

					if (ppActivate != IntPtr.Zero)
					{
						try { CoTaskMemFree(ppActivate); } catch { }
					}

					if (pInputType != IntPtr.Zero)
					{
						try { Marshal.FreeHGlobal(pInputType); } catch { }
					}

					// MFShutdown runs only after a successful MFStartup, so the two calls stay
					// paired.
					if (startedMf)
					{
						try { MFShutdown(); } catch { }
					}
				}
			}
		}

		/// <summary>
		/// Chooses between two retries and a final failure. An error seen on attempt 0 that is not
		/// a media-type error skips straight to attempt 2. A failure after Recording status, or on
		/// attempt 2, completes both tasks false.
		/// </summary>
		private async void Rec_OnRecordingFailed(object sender, ScreenRecorderLib.RecordingFailedEventArgs e)
		{
			var error = e.Error ?? string.Empty;
			Splat.LogHost.Default.Error($"ScreenRec failed attempt={_startAttempt + 1} started={_recordingStarted}: {error}", "Rec_OnRecordingFailed");

			var smb = Splat.Locator.Current.GetService<IStandardMessageBoxService>();

			// Some systems can reject certain media type combos (e.g. even output size + Main profile + HW encode).
			// If recording hasn't actually started, retry once with a more compatible configuration.
			if (!_recordingStarted && _startAttempt == 0 && IsInvalidMediaTypeSinkWriterError(error))
			{
				// Set before the retry is queued so the rerun reads 1.
				_startAttempt = 1;
				Splat.LogHost.Default.Warn("ScreenRec retrying with compatibility settings (Desktop Duplication for screen capture + HW H264 Main + even output size).", "Rec_OnRecordingFailed");

				if (!_compatFallbackPromptShown)
				{
					_compatFallbackPromptShown = true;
					// Built-in English text is used when the localized resource is missing or
					// blank.
					var title = LocalizationProviderHelper.GetLocalizedValue<string>("ScreenRec_Fallback_Compatibility_Title");
					var text = LocalizationProviderHelper.GetLocalizedValue<string>("ScreenRec_Fallback_Compatibility_Text");
					if (string.IsNullOrWhiteSpace(title)) title = "Screen Recorder Compatibility Retry";
					if (string.IsNullOrWhiteSpace(text)) text = "Screen recording had trouble starting. Reactiv will retry using a compatibility capture mode (Desktop Duplication).\n\nThis may reduce performance or change capture behavior on some systems.";
					_ = UIThreadHelper.RunAsync(() => smb.ShowMessageBoxAsync(text, title, StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning));
				}

				// The retry runs on the COM thread. The old recorder is disposed and nulled so the
				// next attempt creates a new one with fresh event subscriptions.
				scheduler.Run(() =>
				{
					try
					{
						_rec?.Dispose();
					}
					catch { }
					finally
					{
						_rec = null;
					}

					StartRecordAttemptOnComThread();
				});
				return;
			}

			// If recording still didn't start, retry once with CPU encoding (avoid HW encoder format negotiation issues).
			if (!_recordingStarted && _startAttempt < 2)
			{
				// Attempt 2 also counts as compatibility, so it keeps Desktop Duplication for
				// screens, H264 Main and even sizing, even when attempt 1 was skipped.
				_startAttempt = 2;
				Splat.LogHost.Default.Warn("ScreenRec retrying with CPU encoding (HW encoding disabled).", "Rec_OnRecordingFailed");

				if (!_softwareFallbackPromptShown)
				{
					_softwareFallbackPromptShown = true;
					var title = LocalizationProviderHelper.GetLocalizedValue<string>("ScreenRec_Fallback_SoftwareEncoding_Title");
					var text = LocalizationProviderHelper.GetLocalizedValue<string>("ScreenRec_Fallback_SoftwareEncoding_Text");
					if (string.IsNullOrWhiteSpace(title)) title = "Screen Recorder Software Encoding Retry";
					if (string.IsNullOrWhiteSpace(text)) text = "Screen recording will retry with software (CPU) encoding because hardware encoding could not start.\n\nThis may increase CPU usage during recording.";
					_ = UIThreadHelper.RunAsync(() => smb.ShowMessageBoxAsync(text, title, StandardMessageBoxButton.OK, StandardMessageBoxImage.Warning));
				}

				// Same replacement of the recorder as the first retry, now with hardware encoding
				// off.
				scheduler.Run(() =>
				{
					try
					{
						_rec?.Dispose();
					}
					catch { }
					finally
					{
						_rec = null;
					}

					StartRecordAttemptOnComThread();
				});
				return;
			}

			// Both tasks complete false, so StartRecordAsync returns false or a pending stop ends
			// with false; then the raw error text is shown.
			RecordingStartedTaskCS?.TrySetResult(false);
			RecordingCompletedTaskCS?.TrySetResult(false);
			await smb.ShowMessageBoxAsync(error ?? "", "Recording Failed");
		}

		/// <summary>
		/// Only Recording status is handled. It marks the start as done, which blocks further
		/// fallbacks, and releases StartRecordAsync with true.
		/// </summary>
		private void Rec_OnStatusChanged(object sender, RecordingStatusEventArgs e)
		{
			var status = e.Status;
			if (status == ScreenRecorderLib.RecorderStatus.Recording)
			{
				_recordingStarted = true;
				RecordingStartedTaskCS?.TrySetResult(true);
			}
		}

		#region IDispose
		private bool disposedValue;

		/// <summary>
		/// Runs the same cleanup whether called from Dispose or the finalizer, and disposedValue
		/// makes repeated calls do nothing. _rec is disposed on the calling thread, not through the
		/// scheduler.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{

				_rec?.Dispose();
				_rec = null;

				// If the scheduler's Dispose throws, the reference is still dropped, so the
				// instance ends up marked disposed either way.
				try
				{
					if (scheduler != null)
					{
						scheduler.Dispose();
						scheduler = null;
					}
				}
				catch
				{
					scheduler = null;
				}

				disposedValue = true;
			}
		}

		~ScreenRecLibService()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: false);
		}

		public void Dispose()
		{
			// Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
			Dispose(disposing: true);
			// Stops the finalizer from running this cleanup a second time after an explicit
			// Dispose.
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
