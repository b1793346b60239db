/*
 * Presents an empty setting dictionary for a contact: Count is 0, and ContainsKey and TryGetValue
 * report no key, with TryGetValue setting value to null. The indexer, Keys and Values all return
 * null.
 */
using Microsoft.Office.Uc;
using System.Runtime.InteropServices;

namespace LansaTia
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class IMContactSettingDictionary
		: ContactSettingDictionary,
		  IContactSettingDictionary
	{
		IMContact contact;

		public IMContactSettingDictionary(IMContact contact)
		{
			this.contact = contact;
		}

		public bool ContainsKey(ContactSetting _key)
		{
			return false;
		}
		public int Count
		{
			get { return 0; }
		}
		public ContactSetting GetKeyAt(int index)
		{
			return 0;
		}
		public object GetValueAt(int _index)
		{
			throw null;
		}
		public ContactSetting[] Keys
		{
			get { return null; }
		}
		public bool TryGetValue(ContactSetting _key, out object value)
		{
			value = null;
			return false;
		}
		public object[] Values
		{
			get { return null; }
		}
		public object this[ContactSetting key]
		{
			get { return null; }
		}
	}
}
