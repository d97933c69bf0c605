using System;
using System.Windows;
using System.Windows.Controls;

namespace Fennedor.Controls
{
    /// <summary>
    /// A grid which tries to optimize itself for a certain size
    /// 
    /// Tries to make cells as close as possible to a square, in other words
    /// so that the height and with of a single cell are about the same.
    /// </summary>
    public class DynamicGrid : Panel
    {
        public static readonly DependencyProperty OptimizeDirectionProperty
            = DependencyProperty.Register("OptimizeDirection", typeof(DynamicGridDirection),
            typeof(DynamicGrid), new FrameworkPropertyMetadata(DynamicGridDirection.Vertical,
                    FrameworkPropertyMetadataOptions.AffectsMeasure),
                new ValidateValueCallback(ValidateOptimizeDirection));

        public static readonly DependencyProperty OrderDirectionProperty
            = DependencyProperty.Register("OrderDirection", typeof(DynamicGridDirection),
            typeof(DynamicGrid), new FrameworkPropertyMetadata(DynamicGridDirection.Vertical,
                    FrameworkPropertyMetadataOptions.AffectsMeasure),
                new ValidateValueCallback(ValidateOrderDirection));

        public static readonly DependencyProperty IdealRatioProperty
            = DependencyProperty.Register("IdealRatio", typeof(double),
            typeof(DynamicGrid), new FrameworkPropertyMetadata(1.0,
                    FrameworkPropertyMetadataOptions.AffectsMeasure),
                new ValidateValueCallback(ValidateIdealRatio));

        /// <summary>
        /// Set only by UpdateComputedValues and always at least 1 after a measure pass.
        /// </summary>
        private int _rows;

        private int _columns;

        /// <summary>
        /// Read-only to callers. Only UpdateComputedValues writes the value, through this key.
        /// </summary>
        private static readonly DependencyPropertyKey ColumnsPropertyKey
            = DependencyProperty.RegisterReadOnly("Columns", typeof(int),
                typeof(DynamicGrid), new FrameworkPropertyMetadata(1));

        public static readonly DependencyProperty ColumnsProperty
            = ColumnsPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey RowsPropertyKey
           = DependencyProperty.RegisterReadOnly("Rows", typeof(int),
               typeof(DynamicGrid), new FrameworkPropertyMetadata(1));

        public static readonly DependencyProperty RowsProperty
            = RowsPropertyKey.DependencyProperty;

        public DynamicGrid()
        {
        }

        /// <summary>
        /// Rejects integer values cast to the enum that match no defined member.
        /// </summary>
        private static bool ValidateOptimizeDirection(object o)
        {
            var value = (DynamicGridDirection)o;

            return value == DynamicGridDirection.Vertical ||
                   value == DynamicGridDirection.Hortizontal;
        }

        /// <summary>
        /// Gets or sets the direction of the optimization algorithm.
        /// 
        /// For example, vertical direction means that small size with greater Y axis is preferred -
        /// So optimizer will select greater columns count even with 1 row.
        /// 
        /// Default is Vertical.
        /// </summary>
        public DynamicGridDirection OptimizeDirection
        {
            get { return (DynamicGridDirection)GetValue(OptimizeDirectionProperty); }
            set { SetValue(OptimizeDirectionProperty, value); }
        }

        private static bool ValidateOrderDirection(object o)
        {
            var value = (DynamicGridDirection)o;

            return value == DynamicGridDirection.Vertical ||
                   value == DynamicGridDirection.Hortizontal;
        }

        /// <summary>
        /// Gets or sets the order of item arrangement
        /// 
        /// For example, vertical direction means that items will ordered by rows at first and each item will start arranging from last 
        /// row if it is not occupied.
        /// 
        /// Default is Vertical.
        /// </summary>
        public DynamicGridDirection OrderDirection
        {
            get { return (DynamicGridDirection)GetValue(OrderDirectionProperty); }
            set { SetValue(OrderDirectionProperty, value); }
        }

        /// <summary>
        /// Only positive values are allowed, because the ratio is used as a multiplier and as a
        /// divisor when the cell size is computed.
        /// </summary>
        private static bool ValidateIdealRatio(object o)
        {
            return (double)o > 0;
        }

        /// <summary>
        /// Ideal height to width ratio
        /// 
        /// So for example if ratio is 2, there will be cells with height twice as big as width.
        /// 
        /// Default is 1
        /// </summary>
        public double IdealRatio
        {
            get { return (double)GetValue(IdealRatioProperty); }
            set { SetValue(IdealRatioProperty, value); }
        }

        /// <summary>
        /// Final columns count
        /// </summary>
        public int Columns
        {
            get { return (int)GetValue(ColumnsProperty); }
            private set { SetValue(ColumnsPropertyKey, value); }
        }

        /// <summary>
        /// Final rows count
        /// </summary>
        public int Rows
        {
            get { return (int)GetValue(RowsProperty); }
            private set { SetValue(RowsPropertyKey, value); }
        }

        /// <summary>
        /// Every child is measured against an equal share of the constraint. The desired size is
        /// the largest child size multiplied by the grid dimensions.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            // Must run before the cell size is computed, because _columns and _rows are the
            // divisors.
            UpdateComputedValues(constraint);

            Size childSize = new Size(constraint.Width / _columns, constraint.Height / _rows);

            double maxWidth = 0;
            double maxHeight = 0;

            for (int i = 0, count = InternalChildren.Count; i < count; i++)
            {
                UIElement child = InternalChildren[i];

                child.Measure(childSize);

                Size desiredSize = child.DesiredSize;

                if (maxWidth < desiredSize.Width)
                {
                    maxWidth = desiredSize.Width;
                }

                if (maxHeight < desiredSize.Height)
                {
                    maxHeight = desiredSize.Height;
                }
            }

            return new Size(maxWidth * _columns, maxHeight * _rows);
        }

        /// <summary>
        /// Relies on _rows and _columns set by the preceding measure pass.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            Rect currRect = new Rect(0, 0, arrangeSize.Width / _columns,
                arrangeSize.Height / _rows);

            if (OrderDirection == DynamicGridDirection.Hortizontal)
            {
                double hostInc = currRect.Width;
                // The one-unit margin lets the wrap happen even when the summed cell widths land
                // slightly below the full width because of floating-point rounding.
                double hostEnd = arrangeSize.Width - 1;

                foreach (UIElement child in InternalChildren)
                {
                    // Collapsed children are still arranged at the current cell but do not advance
                    // the position, so visible items fill the cells without gaps.
                    child.Arrange(currRect);

                    if (child.Visibility != Visibility.Collapsed)
                    {
                        currRect.X += hostInc;

                        if (currRect.X >= hostEnd)
                        {
                            currRect.Y += currRect.Height;
                            currRect.X = 0;
                        }
                    }
                }
            }
            else
            {
                double hostInc = currRect.Height;
                // The one-unit margin lets the wrap happen even when the summed cell heights land
                // slightly below the full height because of floating-point rounding.
                double hostEnd = arrangeSize.Height - 1;

                foreach (UIElement child in InternalChildren)
                {
                    child.Arrange(currRect);

                    if (child.Visibility != Visibility.Collapsed)
                    {
                        currRect.Y += hostInc;

                        if (currRect.Y >= hostEnd)
                        {
                            currRect.X += currRect.Width;
                            currRect.Y = 0;
                        }
                    }
                }
            }

            return arrangeSize;
        }

        /// <summary>
        /// Never returns less than 1, so a panel with no visible children still gets a 1x1 grid and
        /// no division by zero.
        /// </summary>
        private int GetNonCollapsedCount()
        {
            int count = 0;

            for (int i = 0, t = InternalChildren.Count; i < t; i++)
            {
                if (InternalChildren[i].Visibility != Visibility.Collapsed)
                {
                    count++;
                }
            }

            if (count == 0)
            {
                count = 1; // Consider collapse not to be supported
            }

            return count;
        }

        /// <summary>
        /// Computes the grid shape for the current constraint and stores it in both the private
        /// fields and the read-only properties. Example with Horizontal optimization, a 300x200
        /// constraint, ratio 1 and 5 visible items: one row gives 200-high cells and floor(300/200)
        /// = 1 column, which is too few. Two rows give 100-high cells and 3 columns, so 6 cells
        /// hold 5 items, and the columns become ceil(5/2) = 3.
        /// </summary>
        private void UpdateComputedValues(Size constraint)
        {
            var count = GetNonCollapsedCount();
            int rowsCount = 1;
            int columnsCount = 1;

            if (OptimizeDirection == DynamicGridDirection.Hortizontal)
            {
                while (true)
                {
                    var cellHeight = constraint.Height / rowsCount;

                    // A zero or unbounded constraint in either direction stops the search, so rows
                    // and columns keep their last values.
                    if (cellHeight == 0 || double.IsInfinity(cellHeight) || constraint.Width == 0 || double.IsInfinity(constraint.Width))
                    {
                        break;
                    }

                    var cellHostWidth = Math.Round(cellHeight * IdealRatio);
                    columnsCount = (int)Math.Floor(constraint.Width / cellHostWidth);

                    if (count <= rowsCount * columnsCount)
                    {
                        // Correct 
                        if (rowsCount > 1)
                        {
                            // Shift one row up if it has higher precision
                            columnsCount = (count + rowsCount - 1) / rowsCount;
                        }
                        else
                        {
                            // Row columns to match total count
                            var diff = columnsCount - count;

                            if (columnsCount - count > 2)
                            {
                                diff = 2; // Limit max of diff to 2 because empty space is useless
                            }

                            columnsCount = count + diff;
                        }
                        break;
                    }

                    rowsCount++;
                }
            }
            else
            {
                while (true)
                {
                    var cellWidth = constraint.Width / columnsCount;

                    // A zero or unbounded constraint in either direction stops the search, so rows
                    // and columns keep their last values.
                    if (cellWidth == 0 || double.IsInfinity(cellWidth) || constraint.Height == 0 || double.IsInfinity(constraint.Height))
                    {
                        break;
                    }

                    var cellHostHeight = Math.Round(cellWidth / IdealRatio);
                    rowsCount = (int)Math.Floor(constraint.Height / cellHostHeight);

                    if (count <= rowsCount * columnsCount)
                    {
                        // Correct 
                        if (columnsCount > 1)
                        {
                            // Shift one row up if it has higher precision
                            rowsCount = (count + columnsCount - 1) / columnsCount;
                        }
                        else
                        {
                            // Row columns to match total count
                            var diff = rowsCount - count;

                            if (rowsCount - count > 2)
                            {
                                diff = 2; // Limit max of diff to 2 because empty space is useless
                            }

                            rowsCount = count + diff;
                        }
                        break;
                    }

                    columnsCount++;
                }
            }

            // The fields keep a copy so that measure and arrange can read the values without going
            // through the dependency property system.
            Rows = _rows = rowsCount;
            Columns = _columns = columnsCount;
        }
    }

    /// <summary>
    /// Handlers can set Cancel to true to ask the raiser to stop the click action.
    /// </summary>
    public class PopupDialogClickEventArgs : EventArgs
    {
        public PopupDialogClickEventArgs()
        {
        }

        public bool Cancel { get; set; }
    }
}
