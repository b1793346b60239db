// The Outlook objects of the Outlook stand-in: the application with its session, calendar,
// appointments, inspectors (windows that are IOleWindow, with a Word body that keeps the text and
// links written into it), recipients and the ribbon control handed to the add-in's callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;
using Word = Microsoft.Office.Interop.Word;

namespace OutlookStandIn
{
    /// <summary>
    /// Outlook's windows are real windows, whose handle owns the add-in's dialogs and message
    /// boxes: here they all stand on the handle of one hidden form.
    /// </summary>
    public class Window : IOleWindow
    {
        public static IntPtr Handle;
        public void GetWindow(out IntPtr phwnd) { phwnd = Handle; }
        public void ContextSensitiveHelp(bool fEnterMode) { }
    }

    public class Collection : ArrayList, Outlook.Accounts, Outlook.Recipients { }

    /// <summary>
    /// An SMTP address, as recipient, address entry and the account's user.
    /// </summary>
    public class Person : Outlook.Recipient, Outlook.AddressEntry, Outlook.Account
    {
        public Person(string address) { Address = address; }
        public string Address { get; }
        public string Type => "SMTP";
        public Outlook.OlAddressEntryUserType AddressEntryUserType => Outlook.OlAddressEntryUserType.olSmtpAddressEntry;
        public Outlook.AddressEntry AddressEntry => this;
        public Outlook.Recipient CurrentUser => this;
        public Outlook.ExchangeUser GetExchangeUser() => null;
        public Outlook.ContactItem GetContact() => null;
    }

    public class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
        public object Context { get; set; }
        public string Tag { get; set; }
    }

    public class RibbonUI : IRibbonUI { }

    public class Property : Outlook.ItemProperty
    {
        public dynamic Value { get; set; }
    }

    /// <summary>
    /// The body of an appointment: text is appended where the selection is collapsed to the end.
    /// </summary>
    public class WordDocument : Word.Document, Word.Application, Word.Selection, Word.Hyperlinks, Word.Range
    {
        public readonly StringBuilder Text = new StringBuilder();
        public readonly List<string> Links = new List<string>();
        public Word.Application Application => this;
        public Word.Hyperlinks Hyperlinks => this;
        public Word.Selection Selection => this;
        public Word.Range Range => this;
        public void Select() { }
        public void Collapse(object Direction = null) { }
        public int MoveDown(object Unit = null, object Count = null, object Extend = null) => 0;
        public int EndKey(object Unit = null, object Extend = null) => 0;
        public void InsertAfter(string text) { Text.Append(text); }

        public object Add(object Anchor, object Address = null, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null, object Target = null)
        {
            Links.Add((string)Address);
            Text.Append(TextToDisplay ?? Address);
            return null;
        }
    }

    public class Inspector : Window, Outlook.Inspector
    {
        public Inspector(Appointment item) { CurrentItem = item; }
        public object CurrentItem { get; }
        public WordDocument Body { get; } = new WordDocument();
        public object WordEditor => Body;
        public event Outlook.InspectorEvents_10_CloseEventHandler Close;
        public void Closed() { Close?.Invoke(); }
    }

    public class Appointment : Outlook.AppointmentItem, Outlook.ItemProperties
    {
        static int count;
        readonly OutlookApplication outlook;
        string subject;

        public Appointment(OutlookApplication outlook)
        {
            this.outlook = outlook;
            // A new item gets its entry ID at once here; Outlook leaves EntryID empty until the
            // item is first saved.
            EntryID = "item" + (++count);
        }

        public string EntryID { get; }
        public string GlobalAppointmentID { get; } = Guid.NewGuid().ToString("N");
        public string Location { get; set; }
        public bool AllDayEvent => false;
        public bool IsRecurring => false;
        public Outlook.OlMeetingStatus MeetingStatus { get; set; }
        public Outlook.Recipients Recipients { get; } = new Collection();
        public Outlook.ItemProperties ItemProperties => this;
        public Outlook.ItemProperty this[object name] => new Property { Value = (string)name == "MeetingStatus" ? (int)MeetingStatus : (object)null };
        public Inspector Inspector { get; private set; }
        public Outlook.Inspector GetInspector => Inspector;
        public Outlook.RecurrencePattern GetRecurrencePattern() => null;

        /// <summary>
        /// A changed subject is saved, and the calendar tells of the change.
        /// </summary>
        public string Subject
        {
            get { return subject; }
            // Setting the subject raises ItemChange at once here; Outlook raises it only when the
            // changed item is saved.
            set { subject = value; outlook.Calendar.Changed(this); }
        }

        public void Display(object Modal = null)
        {
            if (Inspector == null)
            {
                Inspector = new Inspector(this);
                outlook.Opened(Inspector);
            }
        }
    }

    public class Calendar : Outlook.MAPIFolder, Outlook.Items
    {
        public readonly Dictionary<string, Appointment> Appointments = new Dictionary<string, Appointment>();
        public string StoreID => "calendar-store";
        public Outlook.Items Items => this;
        public event Outlook.ItemsEvents_ItemChangeEventHandler ItemChange;
        public void Changed(Appointment item) { ItemChange?.Invoke(item); }
    }

    public class OutlookApplication : Window, Outlook.Application, Outlook.NameSpace, Outlook.Inspectors
    {
        public OutlookApplication(string userAddress)
        {
            CurrentUser = new Person(userAddress);
            Accounts = new Collection { CurrentUser };
        }

        public Calendar Calendar { get; } = new Calendar();
        public Outlook.NameSpace Session => this;
        public Outlook.Inspectors Inspectors => this;
        public Outlook.Recipient CurrentUser { get; }
        public Outlook.Accounts Accounts { get; }
        public event Outlook.ApplicationEvents_11_ItemSendEventHandler ItemSend;
        public event Outlook.InspectorsEvents_NewInspectorEventHandler NewInspector;

        public object ActiveWindow() => this;
        public Outlook.MAPIFolder GetDefaultFolder(Outlook.OlDefaultFolders FolderType) => Calendar;

        public object GetItemFromID(string EntryIDItem, object EntryIDStore)
        {
            Appointment item;
            // An unknown entry ID gives null here and the store ID is ignored; Outlook's
            // GetItemFromID throws for an item it cannot find.
            return Calendar.Appointments.TryGetValue(EntryIDItem, out item) ? item : null;
        }

        public object CreateItem(Outlook.OlItemType ItemType)
        {
            var item = new Appointment(this);
            Calendar.Appointments[item.EntryID] = item;
            return item;
        }

        public void Opened(Inspector inspector) { NewInspector?.Invoke(inspector); }

        /// <summary>
        /// True when the add-in let the item go.
        /// </summary>
        public bool Send(Appointment item)
        {
            bool cancel = false;
            ItemSend?.Invoke(item, ref cancel);
            return !cancel;
        }
    }
}
