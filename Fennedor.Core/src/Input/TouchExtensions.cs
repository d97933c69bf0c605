/*
 * Attaches named values to any object through a ConditionalWeakTable, so they live only as long as
 * that object. It uses this to fetch the InteropTouchEventArgs stored on an input device. It also
 * checks stylus double taps against the previous tap kept in static fields shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using Fennedor.Input.NativeMethods;
using System.Reactive.Linq;
using Fennedor.Core;

namespace Fennedor.Input
{
	public static class TouchExtensions
	{
		static ConditionalWeakTable<object, object> extendedData = new ConditionalWeakTable<object, object>();

		internal static IDictionary<string, object> CreateDictionary( object o ) => new Dictionary<string, object>();

		public static void SetExtendedDataValue( this object o, string name, object value )
		{
			if( string.IsNullOrWhiteSpace( name ) ) {
				throw new ArgumentException( "Invalid name" );
			}

			// Names are trimmed, so " pen " and "pen" address the same entry.
			name = name.Trim();


			// The first use creates an empty dictionary for o; a null value removes the name
			// instead of storing null.
			var dict = (IDictionary<string, object>)extendedData.GetValue( o, CreateDictionary );
			if( value != null ) {
				dict[ name ] = value;
			}
			else {
				dict.Remove( name );
			}

		}

		public static T GetExtendedDataValue<T>( this object o, string name ) {

			if( string.IsNullOrWhiteSpace( name ) ) {
				throw new ArgumentException( "Invalid name" );
			}

			name = name.Trim();

			// Unlike the non-generic overload, this read creates the dictionary when absent, and a
			// stored value of another type makes the cast throw.
			var dict = (IDictionary<string, object>)extendedData.GetValue( o, CreateDictionary );
			if( dict.ContainsKey( name ) ) {
				return (T)dict[ name ];
			}
			return default;
		}


		internal static object GetExtendedDataValue( this object o, string name ) {

			if( string.IsNullOrWhiteSpace( name ) ) {
				throw new ArgumentException( "Invalid name" );
			}

			name = name.Trim();

			extendedData.TryGetValue( o, out var stored );
			var dict = stored as IDictionary<string, object>;
			if( dict == null ) {
				return null;
			}
			if( dict.ContainsKey( name ) ) {
				return dict[ name ];
			}
			return null;
		}
		
		public static TouchPoint GetRawTouchPoint( this InputDevice inputDevice, InteropTouchEventArgs e, System.Windows.IInputElement relativeTo )
		{
			var nativeTouchDevice = inputDevice as NativeTouchDevice;
			if( nativeTouchDevice != null ) {
				return nativeTouchDevice.GetRawTouchPoint( relativeTo );
			}
			return null;
		}

		public static InteropTouchEventArgs GetEventArgs( this InputDevice inputDevice )
		{
			// The entry is keyed by the device's hash code as a string; the result is null when
			// nothing was stored there.
			return inputDevice.GetExtendedDataValue<InteropTouchEventArgs>( inputDevice.GetHashCode().ToString() );
		}

		static int _lastTimestamp = 0;

		static Point? _lastTapLocation;

		public static bool IsDoubleTap( this StylusSystemGestureEventArgs e, IInputElement iInputElement )
		{
			var pt = e.GetPosition( iInputElement );

			bool isNearLastTap = false;
			if( _lastTapLocation != null )
				isNearLastTap = ( Point.Subtract( pt, _lastTapLocation.Value ).Length < 250 );

			_lastTapLocation = pt;

			var isWithinDoubleTapDuration = ( ( e.Timestamp - _lastTimestamp ) < 700 );

			if( isWithinDoubleTapDuration && isNearLastTap )
				_lastTapLocation = null;

			_lastTimestamp = e.Timestamp;

			return ( isNearLastTap & isWithinDoubleTapDuration );
		}
	}
}
