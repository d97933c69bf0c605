/*
 * Wraps one WPF touch, mouse or stylus event as a single pointer event, so callers can handle all
 * three the same way. Each constructor keeps only its own source args. Every member then branches
 * on whichever args are set to read position, capture or handled state. Captured changes only on a
 * successful CapturePointer.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ReactiveUI;
using Fennedor.Core;
using Fennedor.Input;
using Fennedor.Input.NativeMethods;
using Fennedor.Input.Utility;
using Double = System.Double;

namespace Fennedor.Input
{
	/// <summary>
	/// カスタム入力イベントをまとめる
	/// </summary>
	public class ReactivPointerArgs : InputEventArgs
	{
		public enum EventType { Mouse, Touch, Pen }
		/// <summary>
		/// Exactly one of these three is non-null per instance, set by whichever constructor ran,
		/// so the order of the mouse, touch and stylus branches below does not change results.
		/// </summary>
		private TouchEventArgs touchEventArgs;
		private MouseEventArgs mouseEventArgs;
		private StylusEventArgs stylusEventArgs;
		private bool handled;

		/// <summary>
		/// Stays 1.0 for mouse and touch events; only the stylus constructor can overwrite it.
		/// </summary>
		public float Pressure { get; private set; } = 1.0f;

		public ReactivPointerArgs( TouchEventArgs e ) : base( e.Device, e.Timestamp )
		{
			this.Id = e.TouchDevice.Id;

			// A touch from MouseTouchDevice is classified by its flags, with IsMouse checked
			// before IsStylus; any other touch device counts as Touch.
			if (e.Device is MouseTouchDevice us) {
				if( us.IsMouse ) {
					this.PointerType = EventType.Mouse;
				}
				else if( us.IsStylus ) {
					this.PointerType = EventType.Pen;
				}
				else {
					this.PointerType = EventType.Touch;
				}
			}
			else {
				this.PointerType = EventType.Touch;
			}
			this.touchEventArgs = e;
		}

		public ReactivPointerArgs( MouseEventArgs e ) : base( e.Device, e.Timestamp )
		{
			// Every mouse event shares id 0.
			this.Id = 0;
			this.PointerType = EventType.Mouse;
			this.mouseEventArgs = e;
		}
		
		public ReactivPointerArgs( StylusEventArgs e ) : base( e.Device, e.Timestamp )
		{
			this.Id = e.StylusDevice.Id;
			this.PointerType = EventType.Pen;
			this.stylusEventArgs = e;

			// Pressure comes from the first stylus point relative to the event source, and only
			// when that source is an IInputElement.
			if( e.Source is IInputElement si ) {
				this.Pressure = e.GetStylusPoints( si )[ 0 ].PressureFactor;
			}
			
		}

		public void ReleaseCapture(IInputElement ie)
		{
			// Mouse and stylus capture are released unconditionally, but touch capture needs both
			// a UIElement and a TouchDevice.
			ie.ReleaseMouseCapture();
			ie.ReleaseStylusCapture();
			if (ie is UIElement uie && Device is TouchDevice td) {
				uie?.ReleaseTouchCapture( td );
			}
		}

		/// <summary>
		/// キャプチャを試みる
		/// </summary>
		public bool CapturePointer( IInputElement ie )
		{
			bool ret = false;

			// Mouse capture goes through the static Mouse class; a failed capture leaves Captured
			// unchanged.
			if (mouseEventArgs != null) {
				ret = Mouse.Capture( ie );
			}
			else if (touchEventArgs != null) {
				ret = touchEventArgs.TouchDevice.Capture(ie);
			}
			else if (stylusEventArgs != null) {
				ret = stylusEventArgs.StylusDevice.Capture(ie);
			}
			else
				ret = false;

			if (ret)
				Captured = ie;

			return ret;
		}

		public System.Windows.Point GetPosition(IInputElement ie)
		{
			if (mouseEventArgs != null) {
				return mouseEventArgs.GetPosition( ie );
			}
			else if (touchEventArgs != null) {
				TouchPoint p = touchEventArgs.GetTouchPoint( ie );
				return p.Position;
			}
			else if (stylusEventArgs != null) {
				return stylusEventArgs.GetPosition( ie );
			}
			else {
				return new Point();
			}
		}

		public Int32 Id { get; private set; }

		public bool Handled {
			get { return handled; }
			set {
				if( mouseEventArgs != null ) {
					// Writing through to the wrapped WPF args marks the original routed event
					// handled too.
					handled = mouseEventArgs.Handled = value;
				}
				else if( touchEventArgs != null ) {
					handled = touchEventArgs.Handled = value;
				}
				else if( stylusEventArgs != null ) {
					handled = stylusEventArgs.Handled = value;
				}
			}
		}

		public EventType PointerType { get; private set; }

		public IInputElement Captured { get; private set; }

		public bool IsEraser {
			get {
				if( stylusEventArgs != null ) {
					return stylusEventArgs.Inverted;
				}

				// A touch event from a MouseTouchDevice acting as a stylus reports an eraser
				// through that device's inverted StylusDevice.
				if (Device is MouseTouchDevice us) {
					if( us.IsStylus && us.StylusDevice.Inverted ) {
						return true;
					}
				}
				return false;
			}
		}

		public StylusDevice StylusDevice {
			get {
				if( stylusEventArgs != null ) {
					return stylusEventArgs.StylusDevice;
				}
				else if (mouseEventArgs != null) {
					// WPF gives a mouse event a StylusDevice only when the mouse input was
					// promoted from a stylus, so this can still be null.
					return mouseEventArgs.StylusDevice;
				}
				
				if (Device is MouseTouchDevice us) {
					if (us.IsStylus) {
						return us.StylusDevice;
					}
				}
				return null;
			}
		}
		

		public MouseButtonState LeftButton {
			// Reads the global mouse state at call time, not the state recorded with the wrapped
			// event.
			get { return Mouse.LeftButton; }
		}

		public MouseButtonState RightButton {
			get { return Mouse.RightButton;	}
		}
	}
}
