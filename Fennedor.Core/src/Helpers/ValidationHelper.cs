/*
 * Walks a WPF element and its logical children recursively, either pushing every binding's value
 * to its source so validation runs, or clearing shown validation errors. Both skip any UIElement
 * that is not Visible, together with its whole subtree.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Fennedor.Helpers
{
    public static class ValidationHelper
    {
        /// <summary>
        /// Checks if the target Object is valid.
        /// </summary>
        /// <param name="parent">The Parent Object.</param>
        public static bool Validate(this DependencyObject parent)
        {
            if (parent == null) throw new ArgumentNullException(nameof(parent));

            // Validate all the bindings on the parent
            bool isValid = true;
            // Hidden or collapsed elements count as valid and their children go unchecked, so
            // errors in hidden parts of a form don't fail the result.
            if (parent is UIElement element && element.Visibility != Visibility.Visible)
                return true;
            // Only locally set properties are enumerated, which is where bindings declared on the
            // element itself live.
            LocalValueEnumerator localValues = parent.GetLocalValueEnumerator();
            while (localValues.MoveNext())
            {
                LocalValueEntry entry = localValues.Current;
                if (BindingOperations.IsDataBound(parent, entry.Property))
                {
                    BindingExpressionBase expression =
                        BindingOperations.GetBindingExpressionBase(parent, entry.Property);
                    // Pushing the target value to the source runs validation, so HasError reflects
                    // the current input.
                    expression.UpdateSource();
                    if (expression.HasError)
                    {
                        isValid = false;
                    }
                }
            }

            // Validate all the bindings on the children
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                if (!(child is DependencyObject)) continue;
                // Recursion uses LogicalTreeHelper, so elements only in the visual tree aren't
                // visited.
                if (!((DependencyObject) child).Validate()) isValid = false;
            }

            return isValid;
        }

 
        /// <summary>
        /// Clear visible validation Warnings if needed.
        /// </summary>
        /// <param name="parent">The Parent Object.</param>
        public static void ClearErrors(this DependencyObject parent)
        {
            if (parent == null) throw new ArgumentNullException(nameof(parent));

            // Clear the bindings on parent
            if (parent is UIElement element && element.Visibility != Visibility.Visible)
                return;
            LocalValueEnumerator localValues = parent.GetLocalValueEnumerator();
            while (localValues.MoveNext())
            {
                LocalValueEntry entry = localValues.Current;
                // A non-Binding expression yields null here, and null compared with 0 is false, so
                // only bindings with validation rules are cleared.
                if (BindingOperations.IsDataBound(parent, entry.Property)
                    && BindingOperations.GetBinding(parent, entry.Property)?.ValidationRules.Count > 0)
                {
                    Validation.ClearInvalid(BindingOperations.GetBindingExpression(parent, entry.Property));
                }
            }

            // Clear the bindings on children
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is DependencyObject)
                {
                    ((DependencyObject) child).ClearErrors();
                }
            }
        }
    }
}
