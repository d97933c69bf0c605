/*
 * Internal contract whose one method zooms in at a given hit point and returns a bool.
 */
using System.Windows;

namespace Fennedor.Reactiv.Controls.Interfaces
{
	interface IContentZoomView
	{
		bool ZoomIn(Point hitPoint);
	}
}
