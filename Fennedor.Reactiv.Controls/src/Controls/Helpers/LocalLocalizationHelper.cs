using System.Linq;
using WPFLocalizeExtension.Extensions;
using System.Windows;
using System.Windows.Data;

namespace Fennedor.Reactiv.Controls.Helpers
{
	/// <summary>
	/// This is a copy of the LocalizationHelper from Fennedor.Reactiv.
	/// We duplicate it here to avoid a circular reference on Fennedor.Reactiv.
	/// If we can ensure that the project it is cross-deleted, we could remove the duplicate.
	/// </summary>
	internal class LocalLocalizationHelper
	{
		//key format {Fennedor.Reactiv.Resources}:{Translations}:{hello_world}  or  {'Fennedor.Reactiv.Resources':'Translations':'hello_world'}
		private const string KeyPrefix = "Fennedor.Reactiv.Resources:Translations:";

		/// <summary>
		/// Keys are given without the prefix. For example, "hello_world" is looked up as
		/// "Fennedor.Reactiv.Resources:Translations:hello_world".
		/// </summary>
		public static T GetValue<T>(string key)
		{
			return LocExtension.GetLocalizedValue<T>(KeyPrefix + key, (IValueConverter)null, null);
		}

		public static string GetText(string key)
		{
			return LocExtension.GetLocalizedValue<string>(KeyPrefix + key, (IValueConverter)null, null);
		}

		/// <summary>
		/// A null lookup result makes string.Format throw ArgumentNullException. Placeholders
		/// beyond args throw FormatException.
		/// </summary>
		public static string GetTextFormat(string key, params object[] args)
		{
			return string.Format(LocExtension.GetLocalizedValue<string>(KeyPrefix + key, (IValueConverter)null, null), args);
		}
	}
}
