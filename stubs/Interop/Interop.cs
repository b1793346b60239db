// Stand-in for the Microsoft.Office.Core, Microsoft.Office.Interop.Outlook and
// Microsoft.Office.Interop.Word interop types, which no package serves: the interfaces and enums
// the add-in uses, each with only the members it calls. The Outlook stand-in implements them.
using System.Collections;

namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }
}

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5 }
    public enum OlAddressEntryUserType { olExchangeUserAddressEntry = 0, olOutlookContactAddressEntry = 10, olSmtpAddressEntry = 30 }
    public enum OlItemType { olMailItem = 0, olAppointmentItem = 1 }
    public enum OlDefaultFolders { olFolderCalendar = 9 }
    public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursMonthNth = 3, olRecursYearly = 5, olRecursYearNth = 6 }

    public delegate void ApplicationEvents_11_ItemSendEventHandler(object Item, ref bool Cancel);
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
    public delegate void InspectorsEvents_NewInspectorEventHandler(Inspector Inspector);
    public delegate void InspectorEvents_10_CloseEventHandler();

    public interface Application
    {
        NameSpace Session { get; }
        Inspectors Inspectors { get; }
        object ActiveWindow();
        object CreateItem(OlItemType ItemType);
        event ApplicationEvents_11_ItemSendEventHandler ItemSend;
    }

    public interface NameSpace
    {
        Recipient CurrentUser { get; }
        Accounts Accounts { get; }
        object GetItemFromID(string EntryIDItem, object EntryIDStore);
        MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType);
    }

    public interface MAPIFolder
    {
        string StoreID { get; }
        Items Items { get; }
    }

    public interface Items
    {
        event ItemsEvents_ItemChangeEventHandler ItemChange;
    }

    public interface Inspectors
    {
        event InspectorsEvents_NewInspectorEventHandler NewInspector;
    }

    public interface Accounts : IEnumerable { }

    public interface Account
    {
        Recipient CurrentUser { get; }
    }

    public interface Recipients : IEnumerable { }

    public interface Recipient
    {
        string Address { get; }
        AddressEntry AddressEntry { get; }
    }

    public interface AddressEntry
    {
        string Address { get; }
        string Type { get; }
        OlAddressEntryUserType AddressEntryUserType { get; }
        ExchangeUser GetExchangeUser();
        ContactItem GetContact();
    }

    public interface ExchangeUser
    {
        string PrimarySmtpAddress { get; }
    }

    public interface ContactItem
    {
        string Email1Address { get; }
        string Email2Address { get; }
        string Email3Address { get; }
    }

    public interface AppointmentItem
    {
        string EntryID { get; }
        string GlobalAppointmentID { get; }
        string Subject { get; }
        string Location { get; set; }
        bool AllDayEvent { get; }
        bool IsRecurring { get; }
        OlMeetingStatus MeetingStatus { get; set; }
        Recipients Recipients { get; }
        ItemProperties ItemProperties { get; }
        Inspector GetInspector { get; }
        RecurrencePattern GetRecurrencePattern();
        void Display(object Modal = null);
    }

    public interface ItemProperties
    {
        ItemProperty this[object Index] { get; }
    }

    public interface ItemProperty
    {
        dynamic Value { get; }
    }

    public interface RecurrencePattern
    {
        OlRecurrenceType RecurrenceType { get; }
    }

    public interface Inspector
    {
        object CurrentItem { get; }
        object WordEditor { get; }
        /// <summary>
        /// Only the event is declared here. In the Outlook interop, Inspector also has a Close
        /// method, so this name is ambiguous there, unlike in this stub.
        /// </summary>
        event InspectorEvents_10_CloseEventHandler Close;
    }
}

namespace Microsoft.Office.Interop.Word
{
    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }
    public enum WdUnits { wdCharacter = 1, wdWord = 2, wdLine = 5, wdStory = 6 }

    public interface Document
    {
        Application Application { get; }
        Hyperlinks Hyperlinks { get; }
        void Select();
    }

    public interface Application
    {
        Selection Selection { get; }
    }

    public interface Selection
    {
        Range Range { get; }
        /// <summary>
        /// Omitted arguments arrive as null in this stub. In the Word interop these parameters are
        /// ref object, and an omitted one is passed as Type.Missing.
        /// </summary>
        void Collapse(object Direction = null);
        void InsertAfter(string Text);
        int MoveDown(object Unit = null, object Count = null, object Extend = null);
        int EndKey(object Unit = null, object Extend = null);
    }

    public interface Range { }

    public interface Hyperlinks
    {
        object Add(object Anchor, object Address = null, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null, object Target = null);
    }
}
