/*
 * Serves contact lookups to COM clients of the Office UC interfaces by resolving URIs and search
 * strings through Model.LookupIMData after Util.Normalize. GetContactByUri, FindContact,
 * GetSelfContact and Lookup all end in that lookup. Lookup also hands the result to a
 * caller-supplied callback, together with an operation that is already complete.
 * CreateSubscription hands out IMContactManagerSubscription objects and keeps each one in the
 * public subscriptions list. The constructor runs BuildGroups so that LocalGroup and
 * LocalGroupCollection exist before Groups is read.
 */
using Microsoft.Office.Uc;
using Serilog;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LansaTia
{
	/// <summary>
	/// ClassInterfaceType.None limits COM clients to the implemented interfaces, and
	/// ComSourceInterfaces exposes the contact manager events as a connection point that COM
	/// clients can sink.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[ComSourceInterfaces(typeof(Microsoft.Office.Uc._IContactManagerEvents))]
	public class IMContactManager
		: Microsoft.Office.Uc.ContactManager,
		  Microsoft.Office.Uc.IContactManager,
		  Microsoft.Office.Uc._IContactManagerEvents_Event
	{
		public IMContactGroup LocalGroup { get; set; }
		public IMContactGroupCollection LocalGroupCollection { get; set; }
		/// <summary>
		/// Holds every subscription made by CreateSubscription; nothing in this class removes
		/// entries.
		/// </summary>
		public List<IMContactManagerSubscription> subscriptions { get; set; }

		IMContactManagerAsyncOperation succeededOperation;
		IMContactManagerAsyncOperation failedOperation;

		public IMContactManager()
		{
			subscriptions = new List<IMContactManagerSubscription>();

			// One shared operation per outcome, each already complete. Lookup returns the same
			// success instance to every caller that passes no state, instead of allocating one per
			// call.
			succeededOperation = new IMContactManagerAsyncOperation(true);
			failedOperation = new IMContactManagerAsyncOperation(false);

			BuildGroups();
		}

		~IMContactManager()
		{
		}

		/// <summary>
		/// Replaces both group objects with new instances, so calling it again drops any earlier
		/// groups. Groups returns LocalGroupCollection, not LocalGroup.
		/// </summary>
		internal void BuildGroups()
		{
			LocalGroup = new IMContactGroup("local_group", "Local Group", Microsoft.Office.Uc.GroupType.ucFavoriteContacts);
			LocalGroupCollection = new IMContactGroupCollection();
		}

		#region IContactManager Members

		public AsynchronousOperation AddCustomGroup(string _customGroupName, [IUnknownConstant] object _contactsAndGroupsCallback = null, object _state = null)
		{
			throw new NotImplementedException();
		}

		public AsynchronousOperation AddDistributionGroup(DistributionGroup _distributionGroup, [IUnknownConstant] object _contactsAndGroupsCallback = null, object _state = null)
		{
			throw new NotImplementedException();
		}

		public Microsoft.Office.Uc.ContactSubscription CreateSubscription()
		{
			Log.Information("create contact subscription");
			IMContactManagerSubscription subscription = new IMContactManagerSubscription();
			subscriptions.Add(subscription);
			return subscription;
		}

		public Microsoft.Office.Uc.Contact GetContactByTel(string _telUri)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Uses the part after the colon when the URI has one colon and the whole string when it
		/// has none, then normalizes it; for example "scheme:id" looks up Util.Normalize("id"). A
		/// URI with two or more colons skips the lookup and returns null. Unlike FindContact,
		/// exceptions from the lookup reach the caller.
		/// </summary>
		public Microsoft.Office.Uc.Contact GetContactByUri(string contactUri)
		{
			Log.Information("get contact by uri '{0}'", contactUri);

			IMContact contact = null;
			// The provider's own registry name stands for the local user and maps to the same
			// "@self" key that GetSelfContact uses.
			if (contactUri == "TalriraIMIntegration")
			{
				contactUri = "@self";
			}
			string[] parts = contactUri.Split(':');
			if (parts.Length == 1)
			{
				contact = Model.LookupIMData(Util.Normalize(parts[0]));
			}
			else if (parts.Length == 2)
			{
				contact = Model.LookupIMData(Util.Normalize(parts[1]));
			}

			return contact;
		}
		/// <summary>
		/// Returns null when Util.Normalize yields null, and also when the lookup throws (after
		/// logging the exception), so callers cannot tell a miss from a failure.
		/// </summary>
		public IMContact FindContact(string _lookup)
		{
			string lookup = Util.Normalize(_lookup);
			if (lookup == null)
			{
				return null;
			}

			Log.Information("find contact '{0}'", lookup);
			IMContact contact = null;
			try
			{
				contact = Model.LookupIMData(lookup);
			}
			catch (Exception e)
			{
				Log.Error("couldn't find contact, exception: {0}", e.ToString());
			}

			return contact;
		}

		public string GetExpertSearchQueryString(string _searchString)
		{
			throw new NotImplementedException();
		}

		public SearchFields GetSearchFields()
		{
			throw new NotImplementedException();
		}

		public string GetSearchProviderID(SearchProviders _provider)
		{
			throw new NotImplementedException();
		}

		public SearchProviderStatusType GetSearchProviderStatus(SearchProviders _provider)
		{
			throw new NotImplementedException();
		}

		public Microsoft.Office.Uc.Contact GetSelfContact()
		{
			return FindContact("@self");
		}

		public GroupCollection Groups
		{
			get
			{
				return LocalGroupCollection;
			}
		}

		/// <summary>
		/// Runs the lookup synchronously, so the callback's OnLookup fires before this method
		/// returns and receives an operation that already reports completion. When state is given,
		/// a new success operation carrying it is built; otherwise the shared success instance goes
		/// out. The contact passed on is null if nothing matched.
		/// </summary>
		public AsynchronousOperation Lookup(string lookupString, [IUnknownConstant] object callback = null, object state = null)
		{
			Log.Information("contact manager lookup '{0}' {1}({2})", lookupString, state, (state != null ? state.GetType().Name : null));

			AsynchronousOperation operation = state != null ? new IMContactManagerAsyncOperation(true, state) : succeededOperation;

			try
			{
				// The cast runs before the lookup. A callback of the wrong type skips the lookup;
				// the error is logged and the success operation is still returned.
				_IContactsAndGroupsCallback cb = (_IContactsAndGroupsCallback)callback;
				IMContact contact = FindContact(lookupString);
				// A null callback casts without error, so the lookup still runs and only the
				// notification is skipped.
				if (callback != null)
				{
					cb.OnLookup(this, contact, operation);
				}
			}
			catch (Exception e)
			{
				Log.Error("couldn't perform lookup, exception: {0}", e.ToString());
			}

			return operation;
		}

		public AsynchronousOperation RemoveContactFromAllGroups(Microsoft.Office.Uc.Contact _contact, [IUnknownConstant] object _contactsAndGroupsCallback = null, object _state = null)
		{
			Log.Information("remove contact from all groups");
			throw new NotImplementedException();
		}

		public AsynchronousOperation RemoveGroup(Microsoft.Office.Uc.Group _group, [IUnknownConstant] object _contactsAndGroupsCallback = null, object _state = null)
		{
			Log.Information("remove contact group");
			throw new NotImplementedException();
		}

		public void ResumeSubscriptions()
		{
			Log.Information("resume contact manager subscriptions");
			throw new NotImplementedException();
		}

		public AsynchronousOperation Search(
			string _searchString,
			SearchProviders _providers = SearchProviders.ucSearchProviderDefault,
			SearchFields _searchFields = SearchFields.ucSearchAllFields,
			SearchOptions _searchOptions = SearchOptions.ucSearchDefault,
			uint _maxResults = 30,
			[IUnknownConstant] object _contactsAndGroupsCallback = null,
			object _state = null)
		{
			throw new NotImplementedException();
		}

		public void SuspendSubscriptions()
		{
			Log.Information("suspend contact manager subscriptions");
			throw new NotImplementedException();
		}

		#endregion

		#region _IContactManagerEvents_Event

		public event _IContactManagerEvents_OnGroupAddedEventHandler OnGroupAdded;
		public event _IContactManagerEvents_OnGroupRemovedEventHandler OnGroupRemoved;
		public event _IContactManagerEvents_OnSearchProviderStateChangedEventHandler OnSearchProviderStateChanged;

		#endregion
	}
}
