/*
 * Carries a string together with the numeric locale id it belongs to; both are plain settable
 * properties.
 */
using Microsoft.Office.Uc;
using System.Runtime.InteropServices;

namespace LansaTia
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class IMLocaleString
		: LocaleString,
		  ILocaleString
	{
		#region ILocaleString

		public string Value { get; set; }

		public int LocaleId { get; set; }

		#endregion
	}
}
