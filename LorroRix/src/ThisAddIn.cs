using System;
using System.Windows.Forms;
using LansaTia;
using Serilog;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace LorroRix
{
    /// <summary>
    /// The add-in as Outlook creates it with its Application. Startup loads the event folder
    /// settings and links the add-in to the integration service, whose user data names the
    /// licence and the product; Outlook then asks for the ribbon object.
    /// </summary>
    public partial class ThisAddIn
    {
        public const string Collaboration6 = "collaboration6";
        public const string Xbees = "x-bees";
        public const string Collaboration7 = "collaboration7";
        public const string Xhoppers = "x-hoppers";

        public Outlook.Application Application { get; private set; }

        /// <summary>
        /// Held so that its ItemChange events keep coming.
        /// </summary>
        private Outlook.MAPIFolder calendar;

        public static ServiceManager Service { get; private set; }

        public static bool IsEnabled { get; private set; }

        public static string AppLicense
        {
            get { return Model.GetUserData().License; }
        }

        public static string AppName
        {
            get { return Model.GetUserData().App; }
        }

        public ThisAddIn(Outlook.Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
        }

        public void Startup()
        {
            Log.Information("add-in startup");
            EventFolders.Load(null);
            Service = new ServiceManager();
            Service.Connect();
            calendar = Application.Session.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
            calendar.Items.ItemChange += OnCalendarItemChange;
            Application.Inspectors.NewInspector += OnNewInspector;
            IsEnabled = true;
        }

        public void Shutdown()
        {
            Log.Information("add-in shutdown");
            IsEnabled = false;
            Service.Disconnect();
        }

        /// <summary>
        /// The ribbon also sees the items Outlook sends.
        /// </summary>
        public Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            var ribbon = new CustomRibbon();
            Application.ItemSend += (object item, ref bool cancel) =>
            {
                if (item is Outlook.AppointmentItem)
                {
                    ribbon.ItemSend((Outlook.AppointmentItem)item);
                }
            };
            return ribbon;
        }

        private void OnCalendarItemChange(object item)
        {
            var appointment = item as Outlook.AppointmentItem;
            if (appointment != null)
            {
                Meeting.OnItemChanged(appointment.EntryID, calendar.StoreID);
            }
        }

        private void OnNewInspector(Outlook.Inspector inspector)
        {
            var appointment = inspector.CurrentItem as Outlook.AppointmentItem;
            if (appointment != null)
            {
                inspector.Close += () => Meeting.OnAppointmentInspectorClosed(appointment);
            }
        }

        public static bool IsCollaboration6()
        {
            return AppName == Collaboration6;
        }

        public static bool IsXbees()
        {
            return AppName == Xbees;
        }

        public static bool IsCollaboration7()
        {
            return AppName == Collaboration7;
        }

        public static bool IsXhoppers()
        {
            return AppName == Xhoppers;
        }

        /// <summary>
        /// The products whose meetings are channels.
        /// </summary>
        public static bool IsXbeesBased()
        {
            return IsXbees() || IsCollaboration7() || IsXhoppers();
        }

        /// <summary>
        /// Owner window of the message boxes, given by its handle.
        /// </summary>
        public class MessageBoxParent : IWin32Window
        {
            public MessageBoxParent(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }
}
