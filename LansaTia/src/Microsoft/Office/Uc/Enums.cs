/*
 * Local definitions of enums from the Microsoft.Office.Uc COM type library. Each carries
 * TypeIdentifier with the library GUID and the full type name, so the runtime treats it as
 * equivalent to the library's own type when values cross the interop boundary. Because of that,
 * names and numeric values must match the library exactly. Several enums end with a Max member
 * that marks a bound rather than a real value.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Uc
{
    /// <summary>
    /// Apart from None, the values rise in the declared order from Free to Offline, so numeric
    /// comparisons follow that order. Keep the hex values exactly as written.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.ContactAvailability")]
    public enum ContactAvailability : int
    {
        ucAvailabilityNone = 0,
        ucAvailabilityFree = 0x00000DAC,
        ucAvailabilityFreeIdle = 0x00001388,
        ucAvailabilityBusy = 0x00001964,
        ucAvailabilityBusyIdle = 0x00001D4C,
        ucAvailabilityDoNotDisturb = 0x0000251C,
        ucAvailabilityTemporarilyAway = 0x000030D4,
        ucAvailabilityAway = 0x00003C8C,
        ucAvailabilityOffline = 0x00004844
    };

    /// <summary>
    /// Zero is the uninitialized state, so a default-valued field reads as Uninitialized.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.ClientState")]
    public enum ClientState : int
    {
        ucClientStateUninitialized = 0,
        ucClientStateSignedOut = 1,
        ucClientStateSigningIn = 2,
        ucClientStateSignedIn = 3,
        ucClientStateSigningOut = 4,
        ucClientStateShuttingDown = 5,
        ucClientStateInitializing = 6
    }

    /// <summary>
    /// Numbering starts at 1, so default(ClientType), which is 0, matches no named member.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.ClientType")]
    public enum ClientType : int
    {
        ucClientTypeUC = 1,
        ucClientTypeDelegator = 2,
        ucClientTypeResponseGroup = 3,
        ucClientTypeAnonymous = 4
    }

    /// <summary>
    /// Zero means no freshness, and 2 is the highest defined rate.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.ContactSubscriptionRefreshRate")]
    public enum ContactSubscriptionRefreshRate : int
    {
        ucSubscriptionFreshnessNone = 0,
        ucSubscriptionFreshnessLow = 1,
        ucSubscriptionFreshnessHigh = 2
    }

    /// <summary>
    /// The values run from 0 to 57 with no gaps. The _W14 Max member takes 44, one past
    /// ucPresenceOtherPhoneNumber, yet real members 45–56 follow it, so a loop bounded by 44 covers
    /// only 0–43. ucContactInformationTypeMax (57) is one past the last real member.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.ContactInformationType")]
    public enum ContactInformationType : int
    {
        ucPresenceAvailability = 0,
        ucPresenceActivityId = 1,
        ucPresenceLocationName = 2,
        ucPresenceTimeZone = 3,
        ucPresenceTimeZoneBias = 4,
        ucPresenceMeetingSubject = 5,
        ucPresenceMeetingLocation = 6,
        ucPresenceActivity = 7,
        ucPresenceCustomActivity = 8,
        ucPresenceIdleStartTime = 9,
        ucPresenceDisplayName = 10,
        ucPresenceLegacyInstantMessageAddresses = 11,
        ucPresencePrimaryEmailAddress = 12,
        ucPresenceEmailAddresses = 13,
        ucPresenceTitle = 14,
        ucPresenceCompany = 15,
        ucPresenceDepartment = 16,
        ucPresenceOffice = 17,
        ucPresenceHomePageUrl = 18,
        ucPresencePhoto = 19,
        ucPresenceDefaultNote = 20,
        ucPresenceDefaultNoteType = 21,
        ucPresencePersonalNote = 22,
        ucPresenceOutOfficeNote = 23,
        ucPresenceSourceNetwork = 24,
        ucPresenceIconUrl = 25,
        ucPresenceIconStream = 26,
        ucPresenceContactEndpoints = 27,
        ucPresenceCurrentLegacyCalendarState = 28,
        ucPresenceNextLegacyCalendarState = 29,
        ucPresenceNextCalendarStateStartTime = 30,
        ucPresenceWorkingHours = 31,
        ucPresenceCapabilityString = 32,
        ucPresenceCapabilities = 33,
        ucPresenceContactType = 34,
        ucPresenceDescription = 35,
        ucPresenceWorkAddress = 36,
        ucPresenceFirstName = 37,
        ucPresenceLastName = 38,
        ucPresenceVoiceMemo = 39,
        ucPresenceWorkPhoneNumber = 40,
        ucPresenceHomePhoneNumber = 41,
        ucPresenceCellPhoneNumber = 42,
        ucPresenceOtherPhoneNumber = 43,
        ucContactInformationTypeMax_W14 = 44,
        ucPresenceCapabilityDetails = 45,
        ucPresenceDefaultNotePublishedTime = 46,
        ucPresenceCurrentCalendarState = 47,
        ucPresenceNextCalendarState = 48,
        ucPresenceAttributionString = 49,
        ucPresenceInstantMessageAddresses = 50,
        ucPresenceIsOutOfOffice = 51,
        ucPresencePersonId = 52,
        ucPresenceDisableAggregation = 53,
        ucPresencePhotoFromPresence = 54,
        ucPresencePhotoFromActiveDirectory = 55,
        ucPresenceHiResolutionPhoto = 56,
        ucContactInformationTypeMax = 57
    }

    /// <summary>
    /// ucContactEndpointTypeMax is 6, one past VoiceMail (5), and serves as a bound rather than an
    /// endpoint kind.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.ContactEndpointType")]
    public enum ContactEndpointType : int
    {
        ucContactEndpointTypeWorkPhone = 0,
        ucContactEndpointTypeMobilePhone = 1,
        ucContactEndpointTypeHomePhone = 2,
        ucContactEndpointTypeOtherPhone = 3,
        ucContactEndpointTypeLync = 4,
        ucContactEndpointTypeVoiceMail = 5,
        ucContactEndpointTypeMax = 6
    }

    /// <summary>
    /// Each nonzero member has its own bit (1, 2, 4, 8, 16), so an OR of several can be split apart
    /// again; None is 0.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.AutomationModalities")]
    public enum AutomationModalities : int
    {
        uiaConversationModeInstantMessage = 0x00000001,
        uiaConversationModeAudio = 0x00000002,
        uiaConversationModeVideo = 0x00000004,
        uiaConversationModeFileTransfer = 0x00000008,
        uiaConversationModeApplicationSharing = 0x00000010,
        uiaConversationModeNone = 0
    }

    /// <summary>
    /// Members run from 1 to 20, and Max (21) is one past the last. There is no zero member.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.AutomationModalitySettings")]
    public enum AutomationModalitySettings : int
    {
        uiaConversationContextSubject = 1,
        uiaConversationContextPreviousConversation = 2,
        uiaConversationContextOutlookEntryId = 3,
        uiaConversationContextFilePathToTransfer = 4,
        uiaConversationContextFileIsShared = 5,
        uiaConversationContextFirstInstantMessage = 6,
        uiaConversationContextSendFirstInstantMessageImmediately = 7,
        uiaConversationContextFileHistoryLink = 8,
        uiaConversationContextStartConferenceByCallingMeAt = 9,
        uiaConversationContextSharedProcess = 10,
        uiaConversationContextSharedWindow = 11,
        uiaConversationContextSharedDesktop = 12,
        uiaConversationContextSharedMonitor = 13,
        uiaConversationContextDataObjectForFileTransfer = 14,
        uiaConversationContextApplicationId = 15,
        uiaConversationContextApplicationData = 16,
        uiaConversationContextHyperLink = 17,
        uiaConversationContextParentWindow = 18,
        uiaConversationContextMeetNow = 19,
        uiaConversationContextRemoteEndpointUri = 20,
        uiaConversationContextMax = 21
    }

    /// <summary>
    /// The values are neither sequential nor single bits; copy them exactly, because they must
    /// match the library.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.ContactSetting")]
    public enum ContactSetting : int
    {
        ucContactTagged = 0x10000000,
        ucContactAccessLevel = 0x30000001,
        ucContactExchangeServiceEntryId = 0x00000002,
        ucContactSource = 0x30000003,
        ucContactDefaultContactEndpoint = 0x40000004
    }

    /// <summary>
    /// Zero is Unknown, which is also what an unset field reads as.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeIdentifier("B9AA1F11-F480-4054-A84E-B5D9277E40A8", "Microsoft.Office.Uc.ContactType")]
    public enum ContactType : int
    {
        ucContactPresentityUnknown = 0,
        ucContactPresentityPerson = 1,
        ucContactPresentityHuntgroup = 2,
        ucContactPresentityAutoAttendant = 3,
        ucContactPresentityAutomatedBot = 4
    }
}
