/*
 * Keeps a list of contacts for one subscriber and pushes change notifications to them: Subscribe
 * and Refresh make every held contact raise ContactInformationChanged with all eight flags set.
 * Each instance takes a number from a counter shared by the class, used only to tag log lines.
 */
using Microsoft.Office.Uc;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LansaTia
{
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class IMContactManagerSubscription
		: ContactSubscription,
		  IContactSubscription
	{
		int Index
		{
			get;
			set;
		}
		/// <summary>
		/// Shared across all instances: the first subscription gets 1, the next 2, and so on.
		/// </summary>
		static int LastIndex
		{
			get;
			set;
		}

		public IMContactManagerSubscription()
		{
			int index = LastIndex + 1;
			LastIndex = index;
			Index = index;

			Log.Information("new contact subscription {0}", Index);

			contacts = new List<IMContact>();
		}

		public void Refresh()
		{
			Log.Information("refresh contact subscription {0}", Index);

			foreach (IMContact contact in contacts)
			{
				// All eight flags are true, so every category of contact information is reported
				// as changed.
				contact.RaiseContactInformationChanged(true, true, true, true, true, true, true, true);
			}
		}

		#region IContactSubscription Members

		List<IMContact> contacts;

		public void AddContact(Microsoft.Office.Uc.Contact contact)
		{
			try
			{
				// A null contact throws at contact.Uri; the error is logged and the list is left
				// unchanged.
				Log.Debug("adding contact '{0}' to contact subscription {1}", contact.Uri, Index);
				contacts.Add(contact as IMContact);
			}
			catch (Exception e)
			{
				Log.Error("couldn't add contact to contact subscription {0}: {1}", Index, e.Message);
			}
		}

		public void RemoveContact(Microsoft.Office.Uc.Contact contact)
		{
			try
			{
				Log.Debug("removing contact '{0}' from contact subscription {1}", contact.Uri, Index);
				contacts.Remove(contact as IMContact);
			}
			catch (Exception e)
			{
				Log.Error("couldn't remove contact from contact subscription {0}: {1}", Index, e.Message);
			}
		}

		public void AddContactByUri(string contactUri)
		{
			Log.Debug("adding contact with uri '{0}' to contact subscription {1}", contactUri, Index);
			throw new NotImplementedException();
		}

		public void AddContacts(Microsoft.Office.Uc.Contact[] contacts)
		{
			Log.Debug("adding {0} contacts to contact subscription {1}", (contacts != null ? contacts.Length : 0), Index);
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns a fresh array on each read, so changing it does not alter the subscription's own
		/// list.
		/// </summary>
		public Microsoft.Office.Uc.Contact[] Contacts
		{
			get
			{
				Microsoft.Office.Uc.Contact[] copy = new Microsoft.Office.Uc.Contact[contacts.Count];
				for (int i = 0; i < contacts.Count; ++i)
				{
					copy[i] = contacts[i];
				}
				return copy;
			}
		}

		public ContactInformationType[] LastSubscribedContactInformation
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public ContactSubscriptionRefreshRate LastSubscribedRefreshRate
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// The refresh rate and information types are only logged, with types A and B giving "A,
		/// B". The method then calls Refresh so the held contacts report their data at once.
		/// </summary>
		public void Subscribe(ContactSubscriptionRefreshRate subscriptionFreshness, ContactInformationType[] contactInformationTypes)
		{
			var parameters = "";
			foreach (ContactInformationType type in contactInformationTypes)
			{
				if (parameters.Length > 0)
				{
					parameters += ", ";
				}
				parameters += type.ToString();
			}

			Log.Debug("subscribe to contact subscription {0} with parameters: {1}, [{2}]", Index, subscriptionFreshness.ToString(), parameters);

			Refresh();
		}

		/// <summary>
		/// Only logs; held contacts stay in the list and are refreshed again by a later Subscribe.
		/// </summary>
		public void Unsubscribe()
		{
			Log.Debug("unsubscribe from contact subscription {0}", Index);
		}

		#endregion
	}
}
