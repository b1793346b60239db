// The add-in's side of the Outlook stand-in: it creates ThisAddIn with the Application, starts it,
// asks for the ribbon object and the ribbon XML of the Explorer and Appointment windows, calls
// their onLoad callback, and then calls ribbon callbacks by the names the XML gives.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using LorroRix;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookStandIn
{
    public static partial class Program
    {
        static readonly string[] RibbonIds = { "Microsoft.Outlook.Explorer", "Microsoft.Outlook.Appointment" };
        static OutlookApplication outlook;
        static ThisAddIn addIn;
        static IRibbonExtensibility ribbon;
        static Appointment appointment;

        static void StartAddIn(string userAddress)
        {
            var ready = new ManualResetEvent(false);
            var windows = new Thread(() =>
            {
                Window.Handle = new Form { Text = "Outlook" }.Handle;
                ready.Set();
                Application.Run();
            });
            windows.SetApartmentState(ApartmentState.STA);
            windows.IsBackground = true;
            windows.Start();
            ready.WaitOne();

            outlook = new OutlookApplication(userAddress);
            ((Outlook.Inspectors)outlook).NewInspector += inspector => appointment = (Appointment)inspector.CurrentItem;
            addIn = new ThisAddIn(outlook);
            addIn.Startup();
            ribbon = addIn.CreateRibbonExtensibilityObject();
            foreach (string id in RibbonIds)
            {
                // A customUI without an onLoad attribute makes GetMethod throw here; Office simply
                // loads such a ribbon with no onLoad call.
                string onLoad = (string)XDocument.Parse(ribbon.GetCustomUI(id)).Root.Attribute("onLoad");
                ribbon.GetType().GetMethod(onLoad).Invoke(ribbon, new object[] { new RibbonUI() });
            }
        }

        /// <summary>
        /// Calls a ribbon callback on its own STA thread, as Office would on its UI thread; a
        /// callback that opens a dialog is left running until "close".
        /// </summary>
        static void Invoke(string[] words)
        {
            var method = ribbon.GetType().GetMethod(words[0]);
            // Context is the open appointment's inspector, else the application; Outlook gives the
            // Explorer or Inspector window that holds the control.
            var control = new RibbonControl { Id = words[0], Tag = words.Length > 1 ? words[1] : "", Context = (object)appointment?.Inspector ?? outlook };
            var arguments = method.GetParameters().Select(p => p.ParameterType == typeof(bool) ? (object)(words.Length > 2 && bool.Parse(words[2])) : control).ToArray();
            var call = new Thread(() =>
            {
                try
                {
                    object result = method.Invoke(ribbon, arguments);
                    var image = result as System.Drawing.Image;
                    Console.WriteLine("{0} returned {1}", words[0], image != null ? string.Format("an image {0}x{1}", image.Width, image.Height) : result ?? "nothing");
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0} failed: {1}", words[0], e.InnerException?.Message ?? e.Message);
                }
            });
            call.SetApartmentState(ApartmentState.STA);
            call.Start();
            if (!call.Join(3000)) Console.WriteLine("{0} is still running (a dialog is open; 'close' closes it)", words[0]);
        }

        static bool AddInCommand(string command, string argument)
        {
            switch (command)
            {
                case "ribbon":
                    Console.WriteLine(ribbon.GetCustomUI(argument));
                    return true;
                case "invoke":
                    Invoke(argument.Split(' '));
                    return true;
                case "close":
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        form.Invoke(new Action(form.Close));
                    }
                    return true;
                case "new":
                    appointment = (Appointment)outlook.CreateItem(Outlook.OlItemType.olAppointmentItem);
                    appointment.MeetingStatus = Outlook.OlMeetingStatus.olMeeting;
                    appointment.Display();
                    Console.WriteLine("appointment {0} open", appointment.EntryID);
                    return true;
                case "subject":
                    appointment.Subject = argument;
                    return true;
                case "to":
                    ((Collection)appointment.Recipients).Add(new Person(argument));
                    return true;
                case "send":
                    Console.WriteLine(outlook.Send(appointment) ? "sent" : "not sent");
                    appointment.Inspector.Closed();
                    appointment = null;
                    return true;
                case "body":
                    Console.WriteLine("location: {0}", appointment.Location);
                    Console.WriteLine(appointment.Inspector.Body.Text);
                    Console.WriteLine("links: {0}", string.Join(" ", appointment.Inspector.Body.Links));
                    return true;
                default:
                    return false;
            }
        }
    }
}
