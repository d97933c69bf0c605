/*
 * Displays a vector icon selected by Kind. It looks up the path data for that kind in a dictionary
 * that is built once and shared by all instances, and exposes the result through the read-only
 * Data property. Data is recomputed whenever Kind changes and again when the template is applied.
 */
namespace Fennedor.Controls;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using JetBrains.Annotations;

using ReactiveUI;

using Splat;

/// <summary>
///   Icon
/// </summary>
public class ReactivIcon : Control
{
	/// <summary>
	/// ReactivIconDataFactory.Create runs once, on the first lookup by any instance.
	/// </summary>
	private static readonly Lazy<IDictionary<ReactivIconKind, string>> _dataIndex = new Lazy<IDictionary<ReactivIconKind, string>>(ReactivIconDataFactory.Create);
	public static readonly  DependencyProperty                         KindProperty;

	private static readonly DependencyPropertyKey DataPropertyKey;

	public static readonly DependencyProperty DataProperty;


	/// <summary>
	///   Construct a new default style
	/// </summary>
	static ReactivIcon()
	{
		// Because a property-changed callback does not fire for the default value, an icon left at
		// AbjadArabic gets its Data only from OnApplyTemplate.
		KindProperty = DependencyProperty.Register(nameof(Kind),
												   typeof(ReactivIconKind),
												   typeof(ReactivIcon),
												   new PropertyMetadata(ReactivIconKind.AbjadArabic,
																		KindPropertyChangedCallback));

		// Registered read-only so that only this class, holding the key, can set Data; the default
		// is an empty string.
		DataPropertyKey = DependencyProperty.RegisterReadOnly(nameof(Data),
															  typeof(string),
															  typeof(ReactivIcon),
															  new PropertyMetadata(""));
		DataProperty = DataPropertyKey.DependencyProperty;
		// Lets a theme style keyed by this type supply the control's template.
		DefaultStyleKeyProperty.OverrideMetadata(typeof(ReactivIcon), new FrameworkPropertyMetadata(typeof(ReactivIcon)));
	}

	private static void KindPropertyChangedCallback([NotNull] DependencyObject dependencyObject,
													DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
	{
		((ReactivIcon)dependencyObject).UpdateData();
	}

	/// <summary>
	///   Gets or sets the vector geometry kind.
	/// </summary>
	public ReactivIconKind Kind
	{
		get => (ReactivIconKind)GetValue(KindProperty);
		set => SetValue(KindProperty, value);
	}

	/// <summary>
	///   Gets or sets the vector geometry data.
	/// </summary>
	[TypeConverter(typeof(GeometryConverter))]
	public string Data
	{
		get => (string)GetValue(DataProperty);
		private set => SetValue(DataPropertyKey, value);
	}

	/// <summary>
	///   A handler called after the template has been applied to the visual tree.
	/// </summary>
	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();

		UpdateData();
	}

	private void UpdateData()
	{
		string tryResult = null;

		// If the kind has no entry, tryResult stays null, so Data becomes null rather than the
		// empty default.
		_dataIndex.Value?.TryGetValue(Kind, out tryResult);

		Data = tryResult;
	}
}
