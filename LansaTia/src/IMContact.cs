/*
 * Models instant-messaging contacts as COM objects that implement the Microsoft.Office.Uc contact,
 * group and information-dictionary interfaces, so a COM client can read contact details and
 * subscribe to change notifications. Callers fill an IMContact's fields and call
 * RaiseContactInformationChanged, which adds the affected information types to the contact's
 * pending ChangedInfoTypes set and sends the whole set to every subscribed handler. The client
 * then reads values through GetContactInformation or BatchGetContactInformation, and each read
 * removes that type from the pending set. A photo request with no stream yet starts
 * Model.DownloadPhotoAsync once and returns null until PhotoStream is set. Contacts are held in
 * IMContactGroup lists, groups in IMContactGroupCollection, and batch results come back in
 * IMContactInformationDictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;

namespace LansaTia
{
    /// <summary>
    /// ClassInterfaceType.None means COM clients see only the implemented interfaces, not a
    /// generated class interface. ComSourceInterfaces publishes _IContactEvents as the
    /// connection-point source, so COM clients can sink the contact events raised below.
    /// </summary>
    [ComVisible(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(Microsoft.Office.Uc._IContactEvents))]
    public class IMContact : Microsoft.Office.Uc.Contact, Microsoft.Office.Uc.IContact, Microsoft.Office.Uc._IContactEvents_Event
    {
        public string RemoteId { get; set; }

        /// <summary>
        /// Shared by all instances and bumped in the constructor, so the first contact created gets
        /// Index 1, the next gets 2, and so on; Index is used to tag photo log lines.
        /// </summary>
        private static int LastIndex = 0;

        public string IMAddress { get; set; }

        /// <summary>
        /// The first entry serves as the primary email address, and also as the IM address when
        /// IMAddress is null.
        /// </summary>
        public List<string> Emails { get; set; }
        public string Name { get; set; }

        public string PhotoUrl { get; set; }
        /// <summary>
        /// Returned for photo requests once set; it is rewound to the start before each return so
        /// every reader gets the whole image.
        /// </summary>
        public System.Runtime.InteropServices.ComTypes.IStream PhotoStream { get; set; }
        /// <summary>
        /// Set when a photo download is started, so repeated photo requests while it runs don't
        /// start another download.
        /// </summary>
        public bool PhotoLoading{ get; set; }

        public string ExtPhone { get; set; }

        public string CellPhone { get; set; }
        public string WorkPhone { get; set; }

        public Microsoft.Office.Uc.ContactAvailability Availability { get; set; } 

        public string Location { get; set; }

        public string CustomActivity { get; set; }

        public string Status { get; set; }  

        public int Index { get; set; }

        public bool IsFromTeams { get; set; }

        /// <summary>
        /// Information types flagged as changed but not yet read by the client.
        /// RaiseContactInformationChanged adds to it and _GetContactInformation removes from it, so
        /// a type keeps being reported in every change event until it is read.
        /// </summary>
        public HashSet<Microsoft.Office.Uc.ContactInformationType> ChangedInfoTypes { get; set; }

        /// <summary>
        /// Backing field for Uri, kept separate so the setter can compare the old and new values.
        /// </summary>
        private string UriValue;

        /// <summary>
        /// Static key object under which the change handlers are stored; each instance still has
        /// its own handler list below.
        /// </summary>
        private static readonly object ContactInformationChangedEventKey = new object();
        /// <summary>
        /// Handlers are kept in an EventHandlerList rather than a field-like event so the add and
        /// remove accessors can log, and so handlers that throw can be removed by key after a
        /// raise.
        /// </summary>
        private System.ComponentModel.EventHandlerList ContactInformationChangedHandlers = new System.ComponentModel.EventHandlerList();

        /// <summary>
        /// Gives the contact the next value of the shared counter and makes Emails and
        /// ChangedInfoTypes non-null, so the Count checks and set operations below never meet null.
        /// </summary>
        public IMContact()
        {
            IMContact.LastIndex++;
            this.Index = IMContact.LastIndex;
            IsFromTeams = false;
            ChangedInfoTypes = new HashSet<Microsoft.Office.Uc.ContactInformationType>();
            RemoteId = null;
            Name = null;
            Emails = new List<string> { };
            ExtPhone = null;
            CellPhone = null;
            WorkPhone = null;
            IMAddress = null;
            PhotoUrl = null;
            PhotoStream = null;
            PhotoLoading = false;
            Availability = Microsoft.Office.Uc.ContactAvailability.ucAvailabilityNone;
        }

        /// <summary> 
        /// the 'sip:xxxx@yyy' of the contact
        /// </summary>
        public string Uri {
            get { return this.UriValue; }
            // The new value is stored before the event is raised, so handlers reading Uri already
            // see it. Setting the same value again raises nothing; changing null to "sip:a@b"
            // raises with OldUri null and NewUri "sip:a@b".
            set
            {
                string OldValue = this.UriValue;
                this.UriValue = value;
                if (OldValue != value)
                {
                    RaiseUriChanged(OldValue, value);
                }
            }
        }

        // * IContact
        public Microsoft.Office.Uc.ContactInformationDictionary BatchGetContactInformation(
              Microsoft.Office.Uc.ContactInformationType[] contactInformationTypes)
        {
            // Reads every requested type through _GetContactInformation. A read that throws is
            // swallowed and stored as null, so every requested type appears as a key in the
            // result. Each read also clears that type from the pending change set.
            IMContactInformationDictionary Dictionary = new IMContactInformationDictionary();
            // Collects the type names for a single log line, e.g. [ucPresenceDisplayName,
            // ucPresenceAvailability].
            String infoList = "";
            foreach (Microsoft.Office.Uc.ContactInformationType contactInformationType in contactInformationTypes)
            {
                if (infoList.Length > 0)
                    infoList += ", ";
                infoList += contactInformationType.ToString();
                Object Value = null;
                try
                {
                    Value = this._GetContactInformation(contactInformationType);
                }
                catch (Exception)
                {
                }
                // Set overwrites, so a type requested twice leaves one key holding the value from
                // the later read.
                Dictionary.Set(contactInformationType, Value);
            };
            Serilog.Log.Information("batch get contact '{0}' ({1}) information [{2}]", this.Uri, this.Name, infoList);
            return Dictionary;
        }

        public bool CanChangeSetting(Microsoft.Office.Uc.ContactSetting contactSetting)
        {
            throw new NotImplementedException();
        }

        public bool CanMoveToGroup(Microsoft.Office.Uc.Group _targetGroup, Microsoft.Office.Uc.Group _sourceGroup)
        {
            throw new NotImplementedException();
        }

        public bool CanStart(Microsoft.Office.Uc.ModalityTypes modalityType)
        {
            // Reports audio/video, instant message and app sharing as startable; every other
            // modality gets false.
            switch (modalityType)
            {
                case Microsoft.Office.Uc.ModalityTypes.ucModalityAudioVideo:
                    return true;
                case Microsoft.Office.Uc.ModalityTypes.ucModalityInstantMessage:
                    return true;
                case Microsoft.Office.Uc.ModalityTypes.ucModalityAppSharing:
                    return true;
                default:
                    return false;
            }
        }

        public Microsoft.Office.Uc.AsynchronousOperation ChangeSetting(Microsoft.Office.Uc.ContactSetting _contactSettingType, Object _contactSettingValue, [MarshalAs(UnmanagedType.IUnknown)] Object _contactCallback = null, Object _state = null)
        {
            throw new NotImplementedException();
        }

        public Microsoft.Office.Uc.ContactManager ContactManager => throw new NotImplementedException();

        public Microsoft.Office.Uc.ContactEndpoint CreateContactEndpoint(string _telephoneUri)
        {
            throw new NotImplementedException();
        }

        public Microsoft.Office.Uc.GroupCollection CustomGroups => throw new NotImplementedException();

        /// <summary>
        /// Shared worker behind GetContactInformation and BatchGetContactInformation, without
        /// logging. The type is taken out of the pending set before the switch, so any read, even
        /// one that returns null, stops that type from being reported in later change events.
        /// </summary>
        internal Object _GetContactInformation(Microsoft.Office.Uc.ContactInformationType contactInformationType)
        {
            // Remove ContactInformationType from Changed set so that we don't raise event OnContactInformationChanged
            if (ChangedInfoTypes.Contains(contactInformationType))
                ChangedInfoTypes.Remove(contactInformationType);
            switch (contactInformationType)
            {
                case Microsoft.Office.Uc.ContactInformationType.ucPresencePrimaryEmailAddress:
                    // The primary address is the first list entry; an empty list gives null.
                    if (Emails.Count > 0)
                        return Emails.First<string>();
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceEmailAddresses:
                    if (Emails.Count > 0)
                    {
                        // Copies the list into a string array; an empty list gives null rather
                        // than an empty array.
                        string[] arrayEmails = new string[Emails.Count];
                        int i = 0;
                        foreach (string email in Emails)
                        {
                            arrayEmails[i] = email;
                            i++;
                        }
                        return arrayEmails;
                    }
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceInstantMessageAddresses:
                    // Returns a one-element array: IMAddress when set, otherwise the first email,
                    // otherwise null instead of an array. With IMAddress null and Emails ["a@x"]
                    // the result is ["a@x"].
                    String[] arrayIMAddress = new String[1];
                    if (IMAddress != null)
                        arrayIMAddress[0] = IMAddress;
                    else if (Emails.Count > 0)
                        arrayIMAddress[0] = Emails.First<string>();
                    else
                        arrayIMAddress = null;
                    return arrayIMAddress;
                case Microsoft.Office.Uc.ContactInformationType.ucPresencePhoto:
                    // Three cases: an existing stream is returned rewound; a non-empty PhotoUrl
                    // with no download running starts one and returns null; anything else returns
                    // null.
                    if (PhotoStream != null)
                    {
                        Serilog.Log.Debug("[Contact {0}] Get existing Photo stream", Index);
                        // Seek origin 0 is STREAM_SEEK_SET, so the position goes back to the start
                        // of the stream; IntPtr.Zero means the new position is not written back.
                        PhotoStream.Seek(0, 0, IntPtr.Zero);
                        return PhotoStream;
                    }
                    else if (PhotoUrl != null && PhotoUrl.Length > 0 && !PhotoLoading)
                    {
                        Serilog.Log.Debug("[Contact {0}] Creating Photo stream", Index);
                        // The flag is set before the download call, so a request arriving while
                        // the download runs falls through to the no-photo branch instead of
                        // starting a second one.
                        PhotoLoading = true;
                        Model.DownloadPhotoAsync(this);
                    }
                    else
                    {
                        Serilog.Log.Debug("[Contact {0}] No Photo stream available", Index);
                    }
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceAvailability:
                    return Availability;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceCellPhoneNumber:
                    return CellPhone;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceWorkPhoneNumber:
                    return WorkPhone;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceActivityId:
                    // Activity id and activity text both give CustomActivity when it is set,
                    // otherwise the value Util.ActivityFromAvailability derives from the current
                    // Availability.
                    return this.CustomActivity != null ? this.CustomActivity : Util.ActivityFromAvailability(this.Availability);
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceActivity:
                    return this.CustomActivity != null ? this.CustomActivity : Util.ActivityFromAvailability(this.Availability);
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceCustomActivity:
                    // The custom activity goes out as a one-element Array whose element type is
                    // ILocaleString rather than object, holding the same text chosen for the
                    // activity id.
                    Array localesStringsCustomActivity = Array.CreateInstance(typeof(Microsoft.Office.Uc.ILocaleString), 1);
                    IMLocaleString localeString = new IMLocaleString();
                    localeString.LocaleId = 1033;  // US English
                    localeString.Value = this.CustomActivity != null ? this.CustomActivity : Util.ActivityFromAvailability(this.Availability);
                    localesStringsCustomActivity.SetValue(localeString, 0);
                    return localesStringsCustomActivity;
                // This case and the following ones, up to the default, answer with null for
                // information the contact does not hold, exactly as the default case does.
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceDefaultNoteType:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceDefaultNote:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceDescription:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceDisplayName:
                    return this.Name;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceLocationName:
                    return this.Location;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceTimeZone:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceTimeZoneBias:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceMeetingSubject:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceMeetingLocation:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceIdleStartTime:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceHomePageUrl:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresencePersonalNote:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceOutOfficeNote:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceSourceNetwork:
                    return null;
                // Every contact reports itself as a person.
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceContactType:
                    return Microsoft.Office.Uc.ContactType.ucContactPresentityPerson;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceContactEndpoints:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceCapabilityString:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceTitle:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceCompany:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceDepartment:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceOffice:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceCurrentCalendarState:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceNextCalendarState:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceNextCalendarStateStartTime:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceIconUrl:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceAttributionString:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceFirstName:
                    return null;
                case Microsoft.Office.Uc.ContactInformationType.ucPresenceLastName:
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Public single-value entry point: logs the request, then delegates to the shared worker,
        /// which also clears the pending flag for the type.
        /// </summary>
        public Object GetContactInformation(Microsoft.Office.Uc.ContactInformationType contactInformationType)
        {
            Serilog.Log.Information("get contact '{0}' ({1}) information [{2}]", this.Uri, this.Name, contactInformationType.ToString());
            return this._GetContactInformation(contactInformationType);
        }

        public Microsoft.Office.Uc.ContactInformationDictionary GetMultipleContactInformation(Microsoft.Office.Uc.ContactInformationType[] _contactInformationTypes)
        {
            Serilog.Log.Information("get contact '{0}' ({1}) multiple information", this.Uri, this.Name);
            throw new NotImplementedException();
        }

        public Microsoft.Office.Uc.AsynchronousOperation GetOrganizationInformation(
            Microsoft.Office.Uc.OrganizationStructureTypes _orgInfoTypes, 
            [MarshalAs(UnmanagedType.IUnknown)] Object _contactCallback = null, 
            Object _state = null)
        {
            Serilog.Log.Information("get contact '{0}' ({1}) organization information", this.Uri, this.Name);
            throw new NotImplementedException();
        }

        public Microsoft.Office.Uc.AsynchronousOperation MoveToGroup(
            Microsoft.Office.Uc.Group _targetGroup, 
            Microsoft.Office.Uc.Group _sourceGroup, 
            [MarshalAs(UnmanagedType.IUnknown)] Object _contactCallback = null, 
            Object _state = null)
        {
            Serilog.Log.Information("move contact '{0}' ({1}) to group", this.Uri, this.Name);
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds a new IMContactSettingDictionary around this contact on each access.
        /// </summary>
        public Microsoft.Office.Uc.ContactSettingDictionary Settings {
            get
            {
                Serilog.Log.Information("get contact '{0}' ({1}) settings", this.Uri, this.Name);
                return new IMContactSettingDictionary(this);
            }
        }

        /// <summary>
        /// Every contact reports itself as enabled for unified communications.
        /// </summary>
        public Microsoft.Office.Uc.UnifiedCommunicationType UnifiedCommunicationType
        {
            get
            {
                Serilog.Log.Information("get contact '{0}' ({1}) unified communication type", this.Uri, this.Name);
                return Microsoft.Office.Uc.UnifiedCommunicationType.ucUnifiedCommunicationEnabled;
            }
        }

        /// <summary>
        /// The accessors store handlers under ContactInformationChangedEventKey. AddHandler
        /// combines a new delegate with those already stored, and RemoveHandler removes one
        /// matching delegate.
        /// </summary>
        public event Microsoft.Office.Uc._IContactEvents_OnContactInformationChangedEventHandler OnContactInformationChanged
        {
            add
            {
                Serilog.Log.Information("add contact '{0}' ({1}) information changed handler", this.Uri, this.Name);
                this.ContactInformationChangedHandlers.AddHandler(ContactInformationChangedEventKey, value);
            }
            remove
            {
                Serilog.Log.Information("remove contact '{0}' ({1}) information changed handler", this.Uri, this.Name);
                this.ContactInformationChangedHandlers.RemoveHandler(ContactInformationChangedEventKey, value);
            }
        }

        public event Microsoft.Office.Uc._IContactEvents_OnSettingChangedEventHandler OnSettingChanged;

        /// <summary>
        /// Raised by RaiseUriChanged, which the Uri setter calls when the value changes.
        /// </summary>
        public event Microsoft.Office.Uc._IContactEvents_OnUriChangedEventHandler OnUriChanged;

        // * Methods 

        public void RaiseContactInformationChanged(
            bool availability, bool name, bool phone, bool photo,
            bool email, bool im, bool location, bool activity)
        {
            // Each flag marks the information types a client should re-read. Phone marks four
            // types, including home and other phone, which _GetContactInformation answers with
            // null. Activity marks the id, text and custom-activity types together.
            if (availability)
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceAvailability);
            if (phone)
            {
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceCellPhoneNumber);
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceHomePhoneNumber);
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceWorkPhoneNumber);
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceOtherPhoneNumber);
            }
            if (name)
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceDisplayName);
            if (email)
            {
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresencePrimaryEmailAddress);
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceEmailAddresses);
            }
            if (im)
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceInstantMessageAddresses);
            if (location)
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceLocationName);
            if (photo)
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresencePhoto);
            if (activity)
            {
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceActivityId);
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceActivity);
                ChangedInfoTypes.Add(Microsoft.Office.Uc.ContactInformationType.ucPresenceCustomActivity);
            }

            // ToList copies the pending set, so the event carries a snapshot of every unread type,
            // not just those flagged in this call. Flagging availability, reading nothing, then
            // flagging name sends both Availability and DisplayName in the second event.
            IMContactInformationChangedEventData eventData = new IMContactInformationChangedEventData(
                ChangedInfoTypes.ToList()
            );
            Microsoft.Office.Uc._IContactEvents_OnContactInformationChangedEventHandler EventHandlers = null;
            try
            {
                // The EventHandlerList indexer gives null when no handler was ever added under the
                // key, which leaves EventHandlers null and skips the raise.
                EventHandlers =
                    (Microsoft.Office.Uc._IContactEvents_OnContactInformationChangedEventHandler)this.ContactInformationChangedHandlers[ContactInformationChangedEventKey];
            }
            catch (Exception)
            {
            }
            if (EventHandlers != null)
            {
                // Handlers are called one by one from the invocation list, so one that throws does
                // not stop the rest. Each one that throws is collected and unsubscribed after the
                // loop, so it receives no later events.
                List<Delegate> toRemove = new List<Delegate>();
                foreach (Microsoft.Office.Uc._IContactEvents_OnContactInformationChangedEventHandler Handler in EventHandlers.GetInvocationList())
                {
                    try // as only one may throw
                    {
                        Handler(this, eventData);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error("couldn't raise contact '{0}' change event: {1}", this.Uri, ex.Message);
                        toRemove.Add(Handler);
                    }
                }
                foreach (Microsoft.Office.Uc._IContactEvents_OnContactInformationChangedEventHandler Handler in toRemove)
                {
                    Serilog.Log.Information("remove contact '{0}' information changed handler", this.Uri);
                    this.ContactInformationChangedHandlers.RemoveHandler(ContactInformationChangedEventKey, Handler);
                }
            }
        }

        /// <summary>
        /// Logs the change, then invokes the subscribers with old and new values. Exceptions from
        /// handlers are swallowed so they never reach the Uri setter.
        /// </summary>
        public void RaiseUriChanged(string oldUri, string newUri)
        {
            Serilog.Log.Information("contact '{0}' ({1}) uri changed -> '{2}'", oldUri, this.Name, newUri);
            IMContactUriChangedEventData EventData = new IMContactUriChangedEventData
            {
                OldUri = oldUri,
                NewUri = newUri
            };
            if (this.OnUriChanged != null)
            {
                try
                {
                    this.OnUriChanged(this, EventData);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Event data passed to OnUriChanged, carrying the previous and the new Uri of a contact.
    /// </summary>
    [ComVisible(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class IMContactUriChangedEventData : Microsoft.Office.Uc.UriChangedEventData, Microsoft.Office.Uc.IUriChangedEventData
    {
        public string OldUri { get; set; }
        public string NewUri { get; set; }
    };

    [ComVisible(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class IMContactInformationChangedEventData : Microsoft.Office.Uc.ContactInformationChangedEventData, Microsoft.Office.Uc.IContactInformationChangedEventData
    {
        /// <summary>
        /// Holds the list passed in by reference; RaiseContactInformationChanged passes its own
        /// fresh copy of the pending set.
        /// </summary>
        private List<Microsoft.Office.Uc.ContactInformationType> Types { get; set; }

        public IMContactInformationChangedEventData(List<Microsoft.Office.Uc.ContactInformationType> types)
        {
            this.Types = types;
        }

        public Microsoft.Office.Uc.ContactInformationType[] ChangedContactInformation
        {
            // Builds a new array on each read, so callers cannot change the stored list through
            // it.
            get { return this.Types.ToArray();  }
        }
    };

    /// <summary>
    /// COM group holding contacts in insertion order; the list allows duplicates. Add and Remove
    /// take IMContact directly, while AddContact and RemoveContact are the interface versions that
    /// take any Contact.
    /// </summary>
    [ComVisible(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class IMContactGroup : Microsoft.Office.Uc.Group, Microsoft.Office.Uc.IGroup, Microsoft.Office.Uc.IContactCollection
    {
        private string id;
        private string name;
        private Microsoft.Office.Uc.GroupType type;
        private List<IMContact> contacts;
        /// <summary>
        /// A single operation object is created with the group and returned from every AddContact
        /// and RemoveContact call; the callback and state arguments are not used.
        /// </summary>
        private IMAsyncOperation asyncOperation;
        public IMContactGroup(string id, string name, Microsoft.Office.Uc.GroupType type)
        {
            this.contacts = new List<IMContact>();
            this.id = id;
            this.name = name;
            this.type = type;
            this.asyncOperation = new IMAsyncOperation();
        }

        public void Add(IMContact contact)
        {
            Serilog.Log.Debug("add contact '{0}' to contact group '{1}'", contact.Uri, this.name);
            this.contacts.Add(contact);
        }

        public void Remove(IMContact contact) 
        { 
            Serilog.Log.Debug("remove contact '{0}' frome contact group '{1}'", contact.Uri, this.name);
            this.contacts.Remove(contact); 
        }

        public Microsoft.Office.Uc.AsynchronousOperation AddContact(Microsoft.Office.Uc.Contact contact, [MarshalAs(UnmanagedType.IUnknown)] Object _groupCallback = null, Object _state = null)
        {
            // Any exception from the log call or the list, such as a null contact whose Uri is
            // read, is logged and swallowed, and the same operation object is returned either way.
            try
            {
                Serilog.Log.Debug("add contact '{0}' to contact group '{1}'", contact.Uri, this.name);
                this.contacts.Add(contact as IMContact);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("couldn't add contact to contact group '{0}': {1}", this.name, ex.Message);
            }
            return this.asyncOperation;
        }

        public Microsoft.Office.Uc.AsynchronousOperation RemoveContact(Microsoft.Office.Uc.Contact contact, [MarshalAs(UnmanagedType.IUnknown)] Object _groupCallback = null, Object _state = null)
        {
            try
            {
                Serilog.Log.Debug("remove contact '{0}' from contact group '{1}'", contact.Uri, this.name);
                // List.Remove drops only the first matching entry and does nothing when the
                // contact is not in the group.
                this.contacts.Remove(contact as IMContact);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("couldn't remove contact from contact group '{0}': {1}", this.name, ex.Message);
            }
            return this.asyncOperation;
        }

        public bool CanInvoke(Microsoft.Office.Uc.GroupAction action, Microsoft.Office.Uc.Contact contact = null)
        {
            throw new NotImplementedException();
        }

        public Microsoft.Office.Uc.ContactManager ContactManager => throw new NotImplementedException();

        /// <summary>
        /// Count and the enumerator reflect the live list, so contacts added later are included.
        /// </summary>
        public int Count { get { return this.contacts.Count; } }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return this.contacts.GetEnumerator();
        }

        public string Id { get { return this.id; } }

        public string Name { get { return this.name; } }

        public bool TryGetContact(string _uri, out Microsoft.Office.Uc.Contact _value)
        {
            throw new NotImplementedException();
        }

        public Microsoft.Office.Uc.GroupType Type { get { return this.type;  } }
    }

    /// <summary>
    /// COM group collection backed by a list in insertion order; Add and Remove act on that list
    /// directly.
    /// </summary>
    [ComVisible(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class IMContactGroupCollection : Microsoft.Office.Uc.GroupCollection, Microsoft.Office.Uc.IGroupCollection
    {
        private List<IMContactGroup> groups;

        public IMContactGroupCollection()
        {
            this.groups = new List<IMContactGroup>();
        }
        public void Add(IMContactGroup group) { this.groups.Add(group); }
        public void Remove(IMContactGroup group) { this.groups.Remove(group); }

        public int Count {get { return this.groups.Count;  } }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return this.groups.GetEnumerator();
        }

        public Microsoft.Office.Uc.GroupCollection GetGroupsByType(Microsoft.Office.Uc.GroupType groupType)
        {
            throw new NotImplementedException();
        }

        public int IndexOf(Microsoft.Office.Uc.Group group)
        {
            throw new NotImplementedException();
        }

        public bool TryGetGroup(string groupName, out Microsoft.Office.Uc.Group _value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Positional access to the backing list; an index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public Microsoft.Office.Uc.Group this[int index]
        {
            get {
                return this.groups[index];
            }
        }
    }

    /// <summary>
    /// COM dictionary from information type to value, filled by BatchGetContactInformation; a value
    /// may be null for a type the contact does not hold or whose read failed.
    /// </summary>
    [ComVisible(true)]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class IMContactInformationDictionary : Microsoft.Office.Uc.ContactInformationDictionary, Microsoft.Office.Uc.IContactInformationDictionary
    {
        private Dictionary<Microsoft.Office.Uc.ContactInformationType, Object> items;

        public IMContactInformationDictionary()
        {
            this.items = new Dictionary<Microsoft.Office.Uc.ContactInformationType, Object>();
        }

        public void Set(Microsoft.Office.Uc.ContactInformationType key, Object value)
        {
            // The indexer assignment inserts or overwrites, so each type appears at most once.
            this.items[key] = value;
        }

        public bool ContainsKey(Microsoft.Office.Uc.ContactInformationType key)
        {
            return this.items.ContainsKey(key);
        }

        public int Count { get { return this.items.Count; } }

        /// <summary>
        /// Positional access walks the key collection with ElementAt; a Dictionary's Keys and
        /// Values enumerate in the same order, so GetKeyAt(i) and GetValueAt(i) refer to the same
        /// entry. An index outside 0..Count-1 throws ArgumentOutOfRangeException.
        /// </summary>
        public Microsoft.Office.Uc.ContactInformationType GetKeyAt(int index)
        {
            return this.items.Keys.ElementAt<Microsoft.Office.Uc.ContactInformationType>(index);
        }

        public object GetValueAt(int index)
        {
            return this.items.Values.ElementAt<Object>(index);
        }

        /// <summary>
        /// Keys and Values return new arrays on each call, in the same order as each other.
        /// </summary>
        public Microsoft.Office.Uc.ContactInformationType[] Keys
        {
            get {
                return this.items.Keys.ToArray<Microsoft.Office.Uc.ContactInformationType>();
            }
        }

        /// <summary>
        /// Returns false with null only for an absent key; a present key whose stored value is null
        /// still returns true with null.
        /// </summary>
        public bool TryGetValue(Microsoft.Office.Uc.ContactInformationType key, out object value)
        {
            if (!this.items.ContainsKey(key))
            {
                value = null;
                return false;
            }
            value = this.items[key];
            return true;
        }

        public Object[] Values
        {
            get
            {
                return this.items.Values.ToArray<Object>();
            }
        }

        /// <summary>
        /// Unlike TryGetValue, reading a type that was never set throws KeyNotFoundException.
        /// </summary>
        public Object this[Microsoft.Office.Uc.ContactInformationType key]
        {
            get { return this.items[key]; }
        }
    }
}
