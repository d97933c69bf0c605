/*
 * Searches the WPF visual tree downward, depth first, for a given element, name or type, and
 * upward for the nearest ancestor of a type. Each downward search tests the start node first and
 * returns the first pre-order match, so with duplicates the earliest branch wins.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace Fennedor.Input.Utility
{
	public static class VisualUtility
	{
		public static DependencyObject FindIfChild( this DependencyObject parent, DependencyObject childToFind )
		{
			if( parent == null || childToFind == null )
				return null;

			// The start node matches only when it is a FrameworkElement and the same reference.
			if( ( parent is FrameworkElement ) && ( ( parent as FrameworkElement ) == childToFind ) ) {
				return parent;
			}

			DependencyObject foundChild = null;

			// Applying the template first builds a control's template children, so the count below
			// includes them.
			if( parent is FrameworkElement ) {
				( parent as FrameworkElement ).ApplyTemplate();
			}

			int childrenCount = VisualTreeHelper.GetChildrenCount( parent );
			for( int i = 0 ; i < childrenCount ; i++ ) {
				foundChild = FindIfChild( VisualTreeHelper.GetChild( parent, i ), childToFind );
				if( foundChild != null ) break;
			}

			return foundChild;
		}

		public static DependencyObject FindChild( this DependencyObject parent, string name )
		{
			if( parent == null || string.IsNullOrEmpty( name ) )
				return null;

			// Compares the Name property directly, not through a namescope.
			if( ( parent is FrameworkElement ) && ( ( parent as FrameworkElement ).Name == name ) ) {
				return parent;
			}

			DependencyObject foundChild = null;

			if( parent is FrameworkElement ) {
				( parent as FrameworkElement ).ApplyTemplate();
			}

			int childrenCount = VisualTreeHelper.GetChildrenCount( parent );
			for( int i = 0 ; i < childrenCount ; i++ ) {
				foundChild = FindChild( VisualTreeHelper.GetChild( parent, i ), name );
				if( foundChild != null ) break;
			}

			return foundChild;
		}

		public static T FindChild<T>( this DependencyObject parent ) where T : DependencyObject
		{
			if( parent == null )
				return null;

			// The start node itself is returned when already a T.
			if( parent is T )
				return parent as T;

			DependencyObject foundChild = null;

			if( parent is FrameworkElement ) {
				( parent as FrameworkElement ).ApplyTemplate();
			}

			int childrenCount = VisualTreeHelper.GetChildrenCount( parent );
			for( int i = 0 ; i < childrenCount ; i++ ) {
				var tmpChild = VisualTreeHelper.GetChild( parent, i );

				foundChild = FindChild<T>( tmpChild );

				if( foundChild != null )
					break;
			}

			return foundChild as T;
		}

		public static T FindVisualParent<T>( DependencyObject obj ) where T : UIElement
		{
			if( obj is T tValue ) {
				return ( T ) obj;

			}
			else {
				// Follows visual parents only, testing obj itself first; reaching the root without
				// a match returns null.
				DependencyObject parent = VisualTreeHelper.GetParent( obj );
				if( parent == null ) return null;
				return FindVisualParent<T>( parent );
			}
		}

		public static DependencyObject GetChildByType( DependencyObject element, Type type )
		{
			if( element == null ) return null;
			// IsAssignableFrom lets subclasses match. No template is applied here, so only
			// children already in the visual tree are visited.
			if( type.IsAssignableFrom( element.GetType() ) ) {
				return element;
			}
			var childCount = VisualTreeHelper.GetChildrenCount( element );
			for( int i = 0 ; i < childCount ; i++ ) {
				var child = VisualTreeHelper.GetChild( element, i );
				var result = GetChildByType( child, type );
				if( result != null ) return result;
			}
			return null;
		}
	}
}
