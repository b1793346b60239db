// Stand-in for the Microsoft.Office.Uc type library (UCCollaborationLib), which no package
// serves: the interfaces, delegates and enums that LansaTia and the Outlook stand-in use, each
// interface with only the members that are called. The enums of the project's own copy
// (LansaTia/src/Microsoft/Office/Uc/Enums.cs) are compiled in beside it.
using System;

namespace Microsoft.Office.Uc
{
    public enum OIInterface { oiInterfaceILyncClient = 1, oiInterfaceIAutomation = 2 }
    public enum OIFeature { oiFeatureNonBuddyPresence = 1 }
    public enum LyncClientCapabilityTypes { ucCapabilityUserActivity = 0x10 }
    public enum SupportedFeatures { ucAllFeatures = -1 }
    public enum GroupType { ucFavoriteContacts = 4 }
    public enum GroupAction { }
    public enum ModalityTypes { ucModalityInstantMessage = 1, ucModalityAudioVideo = 2, ucModalityAppSharing = 4 }
    public enum OrganizationStructureTypes { }
    public enum UnifiedCommunicationType { ucUnifiedCommunicationEnabled = 1 }
    public enum SearchFields { ucSearchAllFields = 0 }
    public enum SearchProviders { ucSearchProviderDefault = 0 }
    public enum SearchOptions { ucSearchDefault = 0 }
    public enum SearchProviderStatusType { }
    public enum ConversationSummarizerStates { ucConversationSummarizerNoSummarizedState = 0 }
    public enum SettingItemTypeInternal { }
    public enum PublishableContactInformationType { }

    public interface UCOfficeIntegration : _IUCOfficeIntegrationEvents_Event
    {
        string GetAuthenticationInfo(string _version);
        object GetInterface(string _version, OIInterface _interface);
        OIFeature GetSupportedFeatures(string _version);
    }
    public interface _IUCOfficeIntegrationEvents { }
    public delegate void _IUCOfficeIntegrationEvents_OnShuttingDownEventHandler();
    public interface _IUCOfficeIntegrationEvents_Event
    {
        event _IUCOfficeIntegrationEvents_OnShuttingDownEventHandler OnShuttingDown;
    }

    public interface IAsynchronousOperation { bool IsSucceeded { get; } }
    public interface AsynchronousOperation : IAsynchronousOperation { }

    public interface IClient
    {
        ClientState State { get; }
        ContactManager ContactManager { get; }
        Self Self { get; }
        AsynchronousOperation SignIn(string userUri = "0", string _domainAndUsername = "0", string _password = "0", object _CommunicatorClientCallback = null, object _state = null);
    }
    public interface Client : IClient { }
    public interface ILyncClient : IClient { }
    public interface LyncClient : ILyncClient, _ILyncClientEvents_Event { }
    public interface _ILyncClientEvents { }
    public interface IClientStateChangedEventData { ClientState NewState { get; } }
    public interface ClientStateChangedEventData : IClientStateChangedEventData { }
    public delegate void _ILyncClientEvents_OnStateChangedEventHandler(Client _eventSource, ClientStateChangedEventData _eventData);
    public delegate void _ILyncClientEvents_OnCapabilitiesChangedEventHandler(Client _eventSource, object _eventData);
    public delegate void _ILyncClientEvents_OnCredentialRequestedEventHandler(Client _eventSource, object _eventData);
    public delegate void _ILyncClientEvents_OnDelegatorClientAddedEventHandler(Client _eventSource, object _eventData);
    public delegate void _ILyncClientEvents_OnDelegatorClientRemovedEventHandler(Client _eventSource, object _eventData);
    public delegate void _ILyncClientEvents_OnNotificationReceivedEventHandler(Client _eventSource, object _eventData);
    public delegate void _ILyncClientEvents_OnSignInDelayedEventHandler(Client _eventSource, object _eventData);
    public interface _ILyncClientEvents_Event
    {
        event _ILyncClientEvents_OnStateChangedEventHandler OnStateChanged;
    }
    public interface ConferenceScheduler { }
    public interface ApplicationRegistration { }
    public interface DelegatorClient { }
    public interface DeviceManager { }
    public interface SignInConfiguration { }
    public interface Utilities { }

    public interface ISelf { Contact Contact { get; } }
    public interface Self : ISelf { }
    public interface _ISelfEvents { }
    public delegate void _ISelfEvents_OnPhonesChangedEventHandler(Self _eventSource, object _eventData);
    public delegate void _ISelfEvents_OnResiliencyModeChangedEventHandler(Self _eventSource, object _eventData);
    public interface _ISelfEvents_Event { }
    public interface Phone { }
    public interface CustomAvailabilityState { }
    public interface AccessPermission { }
    public interface ContactEndpoint { }

    public interface IContactManager
    {
        ContactSubscription CreateSubscription();
        Contact GetContactByUri(string _contactUri);
        Contact GetSelfContact();
        AsynchronousOperation Lookup(string _lookupString, object _contactsAndGroupsCallback = null, object _state = null);
    }
    public interface ContactManager : IContactManager, _IContactManagerEvents_Event { }
    public interface _IContactManagerEvents { }
    public delegate void _IContactManagerEvents_OnGroupAddedEventHandler(ContactManager _eventSource, object _eventData);
    public delegate void _IContactManagerEvents_OnGroupRemovedEventHandler(ContactManager _eventSource, object _eventData);
    public delegate void _IContactManagerEvents_OnSearchProviderStateChangedEventHandler(ContactManager _eventSource, object _eventData);
    public interface _IContactManagerEvents_Event { }
    public interface _IContactsAndGroupsCallback
    {
        void OnAddCustomGroup(ContactManager _source, AsynchronousOperation _asyncOperation);
        void OnAddDistributionGroup(ContactManager _source, AsynchronousOperation _asyncOperation);
        void OnRemoveContactFromAllGroups(ContactManager _source, AsynchronousOperation _asyncOperation);
        void OnRemoveGroup(ContactManager _source, AsynchronousOperation _asyncOperation);
        void OnSearch(ContactManager _source, SearchResults _searchResults, AsynchronousOperation _asyncOperation);
        void OnLookup(ContactManager _source, object _lookupResult, AsynchronousOperation _asyncOperation);
    }
    public interface SearchResults { }
    public interface DistributionGroup { }

    public interface IContactSubscription
    {
        void AddContact(Contact _contact);
        void RemoveContact(Contact _contact);
        void Subscribe(ContactSubscriptionRefreshRate _subscriptionFreshness, ContactInformationType[] _contactInformationTypes);
    }
    public interface ContactSubscription : IContactSubscription { }

    public interface IContact
    {
        string Uri { get; }
        ContactInformationDictionary BatchGetContactInformation(ContactInformationType[] _contactInformationTypes);
        object GetContactInformation(ContactInformationType _contactInformationType);
    }
    public interface Contact : IContact, _IContactEvents_Event { }
    public interface _IContactEvents { }
    public delegate void _IContactEvents_OnContactInformationChangedEventHandler(Contact _eventSource, ContactInformationChangedEventData _eventData);
    public delegate void _IContactEvents_OnSettingChangedEventHandler(Contact _eventSource, object _eventData);
    public delegate void _IContactEvents_OnUriChangedEventHandler(Contact _eventSource, UriChangedEventData _eventData);
    public interface _IContactEvents_Event
    {
        event _IContactEvents_OnContactInformationChangedEventHandler OnContactInformationChanged;
    }
    public interface IContactInformationChangedEventData { ContactInformationType[] ChangedContactInformation { get; } }
    public interface ContactInformationChangedEventData : IContactInformationChangedEventData { }
    public interface IUriChangedEventData { }
    public interface UriChangedEventData : IUriChangedEventData { }
    public interface IContactInformationDictionary
    {
        ContactInformationType[] Keys { get; }
        object[] Values { get; }
    }
    public interface ContactInformationDictionary : IContactInformationDictionary { }
    public interface IContactSettingDictionary { }
    public interface ContactSettingDictionary : IContactSettingDictionary { }
    public interface ILocaleString { string Value { get; } }
    public interface LocaleString : ILocaleString { }
    public interface IGroup { }
    public interface IContactCollection { }
    public interface Group : IGroup { }
    public interface IGroupCollection { }
    public interface GroupCollection : IGroupCollection { }

    public interface IConversationManager { }
    public interface ConversationManager : IConversationManager { }
    public interface _IConversationManagerEvents { }
    public delegate void _IConversationManagerEvents_OnConversationAddedEventHandler(ConversationManager _eventSource, object _eventData);
    public delegate void _IConversationManagerEvents_OnConversationRemovedEventHandler(ConversationManager _eventSource, object _eventData);
    public delegate void _IConversationManagerEvents_OnSummarizerStatesChangedEventHandler(ConversationManager _eventSource, object _eventData);
    public interface _IConversationManagerEvents_Event { }
    public interface Conversation { }
    public interface ConversationCollection { }
    public interface PreviousConversationsManagerDictionary { }
    public interface VoiceMailsManager { }

    public interface IAutomation
    {
        ConversationWindow StartConversation(AutomationModalities _conversationModes, string[] _participantUris, AutomationModalitySettings[] _contextTypes, object[] _contextDatas);
    }
    public interface Automation : IAutomation { }
    public interface ConversationWindow { }
}

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// This assembly targets net35, whose mscorlib has no TypeIdentifierAttribute: the enums'
    /// [TypeIdentifier(...)] binds here instead, so compilers referencing this assembly take the
    /// enums as ordinary types rather than as embedded interop types without a canonical one.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class TypeIdentifier : Attribute
    {
        public TypeIdentifier(string scope, string identifier) { }
    }
}
