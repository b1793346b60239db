/*
 * Holds contact and calendar data models that Newtonsoft.Json reads and writes under the keys
 * given in their JsonProperty attributes, plus a static contact store keyed by Id. AddContacts
 * writes a batch into that store under a lock, replacing entries with the same Id, and returns how
 * many contacts it processed. Contact.Normalize turns null fields into empty strings and trims
 * them, lowercasing address and phone fields. Normalize must run before GetEmails, GetPhones or
 * GetFields, which read Length on those fields and would throw on null. Init and Shutdown have
 * empty bodies.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;
using Newtonsoft.Json;
using JalvaLin;

namespace LansaTia {
	public static class Outlook
	{
		public static void Init()
		{
		}

		public static void Shutdown()
		{
		}

		/// <summary>
		/// This is the shared store keyed by Contact.Id. Every access in this class goes through
		/// ContactsLock, and a later contact with the same Id replaces the earlier one.
		/// </summary>
		private static Dictionary<string, Contact> Contacts = new Dictionary<string, Contact> ();
		private static readonly object ContactsLock = new object();

		/// <summary>
		/// Both branches store the contact the same way; the split only sorts the batch into new
		/// and updated lists. Each input element is counted, duplicates included: for a batch [A
		/// already stored, B, B], cNew is 1 and cUpd is 2, so the result is 3. Id must not be null,
		/// because Dictionary rejects null keys; Normalize guarantees a non-null Id.
		/// </summary>
		private static Int32 AddContacts(List<Contact> contacts)
		{
			List<Contact> cNew = new List<Contact>();
			List<Contact> cUpd = new List<Contact>();

			// Inside the lock, each check and write happens as one step for other threads that
			// also take ContactsLock. The count is taken afterwards from the local lists.
			lock (Outlook.ContactsLock) {
				foreach (var contact in contacts) {
					if (Outlook.Contacts.ContainsKey (contact.Id)) {
						Outlook.Contacts [contact.Id] = contact;
						cUpd.Add (contact);
					} else {
						Outlook.Contacts [contact.Id] = contact;
						cNew.Add(contact);
					}
				}
			}

			return cNew.Count + cUpd.Count;
		}

		/// <summary>
		/// Calendar item as carried in JSON. Apart from the modified time, its dates are kept as
		/// raw strings.
		/// </summary>
		public class Event
		{
			[JsonProperty("itemID")]
			public string ItemID { get; set; }

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("dateStart")]
			public string DateStart { get; set; }

			[JsonProperty("dateEnd")]
			public string DateEnd { get; set; }

			[JsonProperty("status")]
			public string Status { get; set; }

			/// <summary>
			/// Serialization uses the key "sensivity" exactly as written here, not the property
			/// name, so changing the key changes which JSON field maps to Sensitivity.
			/// </summary>
			[JsonProperty("sensivity")]
			public string Sensitivity { get; set; }

			[JsonProperty("importance")]
			public string Importance { get; set; }

			[JsonProperty("options")]
			public string Options { get; set; }

			/// <summary>
			/// Unlike DateStart and DateEnd, this value is parsed into a DateTime.
			/// </summary>
			[JsonProperty("modified")]
			public DateTime ModifiedUTC { get; set; }

			/// <summary>
			/// This property is kept out of JSON, so a deserialized event carries the false set by
			/// the constructor.
			/// </summary>
			[JsonIgnore]
			public bool Deleted { get; set; }

			public Event()
			{
				Deleted = false;
			}
		}

		/// <summary>
		/// Folder description carried in JSON under snake_case keys. IsSynced is false unless a
		/// value is passed to the constructor.
		/// </summary>
		public class EventFolderInfo
		{
			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("path")]
			public string Path { get; set; }

			[JsonProperty("depth")]
			public int Depth { get; set; }

			[JsonProperty("parent_name")]
			public string ParentName { get; set; }

			[JsonProperty("parent_path")]
			public string ParentPath { get; set; }

			[JsonProperty("store_name")]
			public string StoreName { get; set; }

			[JsonProperty("store_priority")]
			public int StorePriority { get; set; }

			[JsonProperty("is_synced")]
			public bool IsSynced { get; set; }

			public EventFolderInfo()
			{
				IsSynced = false;
			}

			public EventFolderInfo(bool isSynced)
			{
				IsSynced = isSynced;
			}

			/// <summary>
			/// Copies each property one by one. All of them are strings or value types, so the copy
			/// shares nothing mutable with other. other must not be null.
			/// </summary>
			public EventFolderInfo(EventFolderInfo other)
			{
				Name = other.Name;
				Path = other.Path;
				Depth = other.Depth;
				ParentName = other.ParentName;
				ParentPath = other.ParentPath;
				StoreName = other.StoreName;
				StorePriority = other.StorePriority;
				IsSynced = other.IsSynced;
			}
		}
			
		/// <summary>
		/// Contact record exchanged in JSON. Deleted is excluded from serialization and starts as
		/// false.
		/// </summary>
		public class Contact
		{
			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("nickName")]
			public string NickName { get; set; }

			[JsonProperty("organization")]
			public string Organization { get; set; }

			[JsonProperty("jobTitle")]
			public string JobTitle { get; set; }

			[JsonProperty("officeLocation")]
			public string OfficeLocation { get; set; }

			[JsonProperty("department")]
			public string Department { get; set; }

			[JsonProperty("picture")]
			public string Picture { get; set; }

			[JsonProperty("imAddress")]
			public string IMAddress { get; set; }

			[JsonProperty("email1")]
			public string Email1 { get; set; }

			[JsonProperty("email2")]
			public string Email2 { get; set; }

			[JsonProperty("email3")]
			public string Email3 { get; set; }

			[JsonProperty("extensionTelephone")]
			public string ExtensionTelephone { get; set; }

			[JsonProperty("homeTelephone")]
			public string HomeTelephone { get; set; }

			[JsonProperty("homeTelephone2")]
			public string HomeTelephone2 { get; set; }

			[JsonProperty("homeFax")]
			public string HomeFax { get; set; }

			[JsonProperty("homeAddress")]
			public string HomeAddress { get; set; }

			[JsonProperty("personalHomePage")]
			public string PersonalHomePage { get; set; }

			[JsonProperty("workTelephone")]
			public string WorkTelephone { get; set; }

			[JsonProperty("workTelephone2")]
			public string WorkTelephone2 { get; set; }

			[JsonProperty("workFax")]
			public string WorkFax { get; set; }

			[JsonProperty("workAddress")]
			public string WorkAddress { get; set; }

			[JsonProperty("workHomePage")]
			public string WorkHomePage { get; set; }

			[JsonProperty("carTelephone")]
			public string CarTelephone { get; set; }

			[JsonProperty("callbackTelephone")]
			public string CallbackTelephone { get; set; }

			[JsonProperty("mobileTelephone")]
			public string MobileTelephone { get; set; }

			[JsonProperty("otherTelephone")]
			public string OtherTelephone { get; set; }

			[JsonProperty("otherAddress")]
			public string OtherAddress { get; set; }

			[JsonIgnore]
			public bool Deleted { get; set; }

			public Contact()
			{
				Deleted = false;
			}

			/// <summary>
			/// Works in two passes. First, every null field becomes an empty string, so the Trim
			/// calls below cannot throw. Then selected fields are trimmed.
			/// </summary>
			public void Normalize()
			{
				if (Id == null) {
					Id = "";
				}
				if (Name == null) {
					Name = "";
				}
				if (NickName == null) {
					NickName = "";
				}
				if (Organization == null) {
					Organization = "";
				}
				if (JobTitle == null) {
					JobTitle = "";
				}
				if (OfficeLocation == null) {
					OfficeLocation = "";
				}
				if (Department == null) {
					Department = "";
				}
				if (Picture == null) {
					Picture = "";
				}
				if (IMAddress == null) {
					IMAddress = "";
				}
				if (Email1 == null) {
					Email1 = "";
				}
				if (Email2 == null) {
					Email2 = "";
				}
				if (Email3 == null) {
					Email3 = "";
				}
				if (ExtensionTelephone == null) {
					ExtensionTelephone = "";
				}
				if (HomeTelephone == null) {
					HomeTelephone = "";
				}
				if (HomeTelephone2 == null) {
					HomeTelephone2 = "";
				}
				if (HomeFax == null) {
					HomeFax = "";
				}
				if (HomeAddress == null) {
					HomeAddress = "";
				}
				if (PersonalHomePage == null) {
					PersonalHomePage = "";
				}
				if (WorkTelephone == null) {
					WorkTelephone = "";
				}
				if (WorkTelephone2 == null) {
					WorkTelephone2 = "";
				}
				if (WorkFax == null) {
					WorkFax = "";
				}
				if (WorkAddress == null) {
					WorkAddress = "";
				}
				if (WorkHomePage == null) {
					WorkHomePage = "";
				}
				if (CarTelephone == null) {
					CarTelephone = "";
				}
				if (CallbackTelephone == null) {
					CallbackTelephone = "";
				}
				if (MobileTelephone == null) {
					MobileTelephone = "";
				}
				if (OtherTelephone == null) {
					OtherTelephone = "";
				}
				if (OtherAddress == null) {
					OtherAddress = "";
				}

				// Descriptive fields are trimmed but keep their case. HomeAddress,
				// PersonalHomePage, WorkAddress, WorkHomePage and OtherAddress get only the null
				// replacement above and keep surrounding whitespace.
				Id = Id.Trim();
				Name = Name.Trim();
				NickName = NickName.Trim();
				Organization = Organization.Trim();
				JobTitle = JobTitle.Trim();
				OfficeLocation = OfficeLocation.Trim();
				Department = Department.Trim();
				Picture = Picture.Trim();

				IMAddress = IMAddress.Trim().ToLower();
				Email1 = Email1.Trim().ToLower();
				Email2 = Email2.Trim().ToLower();
				Email3 = Email3.Trim().ToLower();

				// Phone and fax fields get the same treatment. Lowercasing changes only letters,
				// so " 123 " simply becomes "123".
				ExtensionTelephone = ExtensionTelephone.Trim().ToLower();
				HomeTelephone = HomeTelephone.Trim().ToLower();
				HomeTelephone2 = HomeTelephone2.Trim().ToLower();
				HomeFax = HomeFax.Trim().ToLower();
				WorkTelephone = WorkTelephone.Trim().ToLower();
				WorkTelephone2 = WorkTelephone2.Trim().ToLower();
				WorkFax = WorkFax.Trim().ToLower();
				CarTelephone = CarTelephone.Trim().ToLower();
				CallbackTelephone = CallbackTelephone.Trim().ToLower();
				MobileTelephone = MobileTelephone.Trim().ToLower();
				OtherTelephone = OtherTelephone.Trim().ToLower();
			}

			/// <summary>
			/// Returns the non-empty values in the fixed order IMAddress, Email1, Email2, Email3.
			/// Duplicates are kept: if IMAddress and Email1 are both "a@b", "a@b" appears twice.
			/// </summary>
			public List<string> GetEmails() {
				List<string> sEmails = new List<string>();
				if (IMAddress.Length > 0) {
					sEmails.Add(IMAddress);
				}
				if (Email1.Length > 0) {
					sEmails.Add(Email1);
				}
				if (Email2.Length > 0) {
					sEmails.Add(Email2);
				}
				if (Email3.Length > 0) {
					sEmails.Add(Email3);
				}
				return sEmails;
			}

			/// <summary>
			/// IMAddress is listed first here too, followed by the non-empty phone and fax fields
			/// in declaration order. Empty fields are skipped, and duplicates are kept.
			/// </summary>
			public List<string> GetPhones() {
				List<string> sPhones = new List<string>();

				if (IMAddress.Length > 0) {
					sPhones.Add(IMAddress);
				}
				if (ExtensionTelephone.Length > 0) {
					sPhones.Add(ExtensionTelephone);
				}
				if (HomeTelephone.Length > 0) {
					sPhones.Add(HomeTelephone);
				}
				if (HomeTelephone2.Length > 0) {
					sPhones.Add(HomeTelephone2);
				}
				if (HomeFax.Length > 0) {
					sPhones.Add(HomeFax);
				}
				if (WorkTelephone.Length > 0) {
					sPhones.Add(WorkTelephone);
				}
				if (WorkTelephone2.Length > 0) {
					sPhones.Add(WorkTelephone2);
				}
				if (WorkFax.Length > 0) {
					sPhones.Add(WorkFax);
				}
				if (CarTelephone.Length > 0) {
					sPhones.Add(CarTelephone);
				}
				if (CallbackTelephone.Length > 0) {
					sPhones.Add(CallbackTelephone);
				}
				if (MobileTelephone.Length > 0) {
					sPhones.Add(MobileTelephone);
				}
				if (OtherTelephone.Length > 0) {
					sPhones.Add(OtherTelephone);
				}
				return sPhones;
			}

			/// <summary>
			/// Joins emails, then phones, then descriptive and address fields. A non-empty
			/// IMAddress therefore appears three times: once from each helper and once added
			/// directly. Id, Picture, PersonalHomePage, WorkHomePage and OtherAddress are never
			/// included.
			/// </summary>
			public List<string> GetFields() {
				List<string> sTemp = new List<string>();
				sTemp.AddRange(GetEmails());
				sTemp.AddRange(GetPhones());
				if (Name.Length > 0) {
					sTemp.Add(Name);
				}
				if (NickName.Length > 0) {
					sTemp.Add(NickName);
				}
				if (Organization.Length > 0) {
					sTemp.Add(Organization);
				}
				if (JobTitle.Length > 0) {
					sTemp.Add(JobTitle);
				}
				if (OfficeLocation.Length > 0) {
					sTemp.Add(OfficeLocation);
				}
				if (Department.Length > 0) {
					sTemp.Add(Department);
				}
				if (IMAddress.Length > 0) {
					sTemp.Add(IMAddress);
				}
				if (HomeAddress.Length > 0) {
					sTemp.Add(HomeAddress);
				}
				if (WorkAddress.Length > 0) {
					sTemp.Add(WorkAddress);
				}
				return sTemp;
			}
		}
	}
}
