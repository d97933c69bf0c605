/*
 * Handles key presses for a scatter view item, after first updating its toolbox position. With
 * Control held, keys act on the item's media view model: clearing strokes, showing controls and
 * resetting the toolbar, deleting the item, zooming and saving ink, some of which are blocked in
 * the Scheduler app. Without Control, Escape closes an open save or discard prompt or else toggles
 * fullscreen, and Return confirms a pending discard. Auto-repeated Control zoom keys are dropped,
 * so holding them down doesn't keep zooming.
 */
using CefSharp.Wpf;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Spreadsheet;
using MaterialDesignThemes.Wpf;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using NLog;
using ReactiveUI;
using Spire.Pdf;
using Spire.Pdf.Graphics;
using System;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Fennedor.Core;
using Fennedor.Reactiv.Controls.Events;
using Fennedor.Reactiv.ViewModels;

namespace Fennedor.Reactiv.Controls
{
    public partial class ScatterViewItem : ContentControl
    {
		struct MouseState
		{
			public long MouseDownStartTime;
			public bool RightMouseIsDown;
			public bool RightMouseWasDown;
			public System.Windows.Point MouseDownStartPos;
		}

		private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
 
        {
		    this.UpdateToolBoxPosition(sender, e);
		    if (e.IsRepeat)
			{
			    if (Keyboard.Modifiers == ModifierKeys.Control)
			    {
				    switch (e.Key)
				    {
					    case Key.OemPlus:
					    case Key.OemMinus:
					    case Key.Add:
					    case Key.Subtract:
                            return;
				    }
			    }
			}

            // This is an exact comparison: with Shift or Alt also held, the press goes to the
            // non-Control branch below, where Escape and Return still act.
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Read once and null-checked, so every Control shortcut does nothing when there is
                // no media view model.
                var media = MIVM;
                if (media != null)
                {
                    switch (e.Key)
                    {
                        case Key.D: // Clear massage and draw layers
                            if (AppInfo.Instance.CurrentApp != AppID.Scheduler)
                            {
                                var ann = media.AnnotationViewModel;
                                if (ann != null)
                                {
                                    // The false argument's meaning is defined by the annotation
                                    // view model's command.
                                    await ann.ClearStrokes.Execute(false);
                                    e.Handled = true;
                                }
                            }
                            break;
                        case Key.T: // Show toggleIndicator
                            // For a non-capture webcam connection in stage or speech mode, the
                            // faux keyboard edit mode is reset first, and the key does nothing if
                            // there is no annotation view model; otherwise controls are shown and
                            // the toolbar is reset directly.
                            if (AppInfo.Instance.IsStageOrSpeech() && MIVM is WebcamConnectionViewModel { IsCaptureDevice: false })
                            {
                                var ieInfo = media.AnnotationViewModel;
                                if (ieInfo == null)
                                {
                                    break;
                                }
                                ieInfo.FauxKeyboardEditMode = FauxKeyboardEditMode.None;
                                ShowControls(true, true);
                                MessageBus.Current.SendMessage(new ResetToolbarEvent { MIVM = media });
                                e.Handled = true;
                            }
                            else
                            {
                                ShowControls(true, true);
                                MessageBus.Current.SendMessage(new ResetToolbarEvent { MIVM = media });
                                e.Handled = true;
                            }
                            break;
                        case Key.X: //Delete ScatterViewItem
							if (AppInfo.Instance.CurrentApp != AppID.Scheduler)
							{
								DeleteScatterItem();
								e.Handled = true;
							}
							break;

						case Key.Add:
                        case Key.OemPlus: //Zoom In
                            if (media.IsZoomable)
                            {
                                await media.ZoomInCommand.Execute();
                                e.Handled = true;
                            }
                            break;

                        case Key.Subtract:
                        case Key.OemMinus: //Zoom Out
                            if (media.IsZoomable)
                            {
                                await media.ZoomOutCommand.Execute();
                                e.Handled = true;
                            }
                            break;
                        case Key.S: // Send via email
                            if (AppInfo.Instance.CurrentApp != AppID.Scheduler)
                                if (media.AnnotationViewModel is { IsInkSaveSupported: true } annotationViewModel)
                                {
                                    var msg = await annotationViewModel.InkSaveCommand.Execute();
                                    // Marked handled only when the first item of the command's
                                    // result is true.
                                    if (msg.Item1) e.Handled = true;
                                }
                            break;
                    }
                }           
            }
            else
            {
                // For a non-capture webcam connection in stage or speech mode, the physical state
                // of 3, E and Enter is checked at this moment; if none is down, the press is
                // ignored.
                if (AppInfo.Instance.IsStageOrSpeech())
                {
                    if (MIVM is WebcamConnectionViewModel { IsCaptureDevice: false })
                    {
                        if (!Keyboard.GetKeyStates(Key.D3).HasFlag(KeyStates.Down) && !Keyboard.GetKeyStates(Key.E).HasFlag(KeyStates.Down) && !Keyboard.GetKeyStates(Key.Enter).HasFlag(KeyStates.Down))
                        {
                            return;
                        }
                    }
                }

				// Null when there is no media view model or it has no annotation view model, in
				// which case Escape and Return do nothing.
				var annotationVm = MIVM?.AnnotationViewModel;
			    if (e.Key == Key.Escape && annotationVm != null)
			    {
				    // Checked in order (save prompt, discard prompt, then fullscreen toggle), so
				    // each Escape runs one action.
				    if (annotationVm.SavePromptVisible)
				    {
                        await annotationVm.CancelSave.Execute();
				    }
				    else if (annotationVm.DiscardPromptVisible)
				    {
					    await annotationVm.CancelDiscard.Execute();
				    }
				    else
				    {
						MIVM.ToggleFullscreenWithHotkey();
				    }

				    e.Handled = true;
			    }

			    // Return is not marked handled, so it keeps routing after the discard runs.
			    if (e.Key == Key.Return && annotationVm != null && annotationVm.DiscardPromptVisible)
			    {
				    await annotationVm.DiscardStrokes.Execute();
				}
			}	     
        } 
    }
}
