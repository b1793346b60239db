// Stand-in for Outlook, the host of LansaTia.exe and of the add-in: it starts LansaTia the way
// COM starts a local server (its entry point, in this process, on its own thread), creates
// IMOfficeIntegration the way the class factory would, loads the add-in (AddIn.cs) and then makes
// only the calls Outlook makes, one command a line:
//
//   contact <uri>            availability, name, activity, location, e-mails and phones
//   watch <uri>              looks the contact up, subscribes and prints each change event
//   call|video|chat <uri>    starts a conversation (the service gets the call event)
//   photo <uri>              reads the contact's photo stream
//   self                     the self contact
//   ribbon <id>              the add-in's ribbon XML (Microsoft.Outlook.Explorer or .Appointment)
//   invoke <callback> [tag] [pressed]   calls a ribbon callback and prints what it returns
//   close                    closes the dialogs the add-in opened
//   new                      a new meeting in its inspector; subject <text>, to <address>,
//                            body (location, text and links), send
//   quit                     stops the add-in and ends LansaTia's message loop as Windows does
//                            at logoff
//
//   OutlookStandIn.exe [user address, default jane@example.com]
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LansaTia;
using Microsoft.Office.Uc;
using IStream = System.Runtime.InteropServices.ComTypes.IStream;

namespace OutlookStandIn
{
    public class LookupCallback : _IContactsAndGroupsCallback
    {
        public Contact Result;
        public void OnAddCustomGroup(ContactManager source, AsynchronousOperation operation) { }
        public void OnAddDistributionGroup(ContactManager source, AsynchronousOperation operation) { }
        public void OnRemoveContactFromAllGroups(ContactManager source, AsynchronousOperation operation) { }
        public void OnRemoveGroup(ContactManager source, AsynchronousOperation operation) { }
        public void OnSearch(ContactManager source, SearchResults results, AsynchronousOperation operation) { }
        public void OnLookup(ContactManager source, object result, AsynchronousOperation operation) { Result = result as Contact; }
    }

    public static partial class Program
    {
        const string Version = "15.0.0.0";
        static readonly ContactInformationType[] Shown =
        {
            ContactInformationType.ucPresenceAvailability, ContactInformationType.ucPresenceDisplayName,
            ContactInformationType.ucPresenceActivity, ContactInformationType.ucPresenceLocationName,
            ContactInformationType.ucPresenceEmailAddresses, ContactInformationType.ucPresenceWorkPhoneNumber,
            ContactInformationType.ucPresenceCellPhoneNumber,
        };

        static Thread server;
        static UCOfficeIntegration integration;
        static LyncClient client;
        static IAutomation automation;

        static string Text(object value)
        {
            return value is string[] list ? string.Join(", ", list) : value?.ToString() ?? "";
        }

        static void Print(Contact contact, ContactInformationType[] types)
        {
            ContactInformationDictionary info = contact.BatchGetContactInformation(types);
            for (int i = 0; i < info.Keys.Length; i++)
            {
                Console.WriteLine("  {0}: {1}", info.Keys[i].ToString().Replace("ucPresence", ""), Text(info.Values[i]));
            }
        }

        static byte[] ReadAll(IStream stream)
        {
            var data = new System.Collections.Generic.List<byte>();
            var buffer = new byte[4096];
            IntPtr count = Marshal.AllocHGlobal(4);
            try
            {
                do
                {
                    stream.Read(buffer, buffer.Length, count);
                    data.AddRange(buffer.Take(Marshal.ReadInt32(count)));
                } while (Marshal.ReadInt32(count) == buffer.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(count);
            }
            return data.ToArray();
        }

        static void StartLansaTia()
        {
            server = new Thread(() => typeof(App).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
            server.SetApartmentState(ApartmentState.STA);
            server.Start();
            while (App.Service == null && server.IsAlive) Thread.Sleep(100);

            // held for the whole run, as Outlook holds its reference
            integration = new IMOfficeIntegration();
            integration.OnShuttingDown += () => Console.WriteLine("OnShuttingDown");
            Console.WriteLine("authentication: {0}, features: {1}", integration.GetAuthenticationInfo(Version), integration.GetSupportedFeatures(Version));
            client = (LyncClient)integration.GetInterface(Version, OIInterface.oiInterfaceILyncClient);
            automation = (IAutomation)integration.GetInterface(Version, OIInterface.oiInterfaceIAutomation);
            Console.WriteLine("client state: {0}", client.State);
            client.SignIn();
        }

        static bool Presence(string command, string argument)
        {
            ContactManager contacts = client.ContactManager;
            switch (command)
            {
                case "contact":
                    Print(contacts.GetContactByUri(argument), Shown);
                    return true;
                case "self":
                    Print(contacts.GetSelfContact(), Shown);
                    return true;
                case "watch":
                    var callback = new LookupCallback();
                    contacts.Lookup(argument, callback, null);
                    Contact contact = callback.Result;
                    contact.OnContactInformationChanged += (source, data) =>
                    {
                        Console.WriteLine("changed {0}:", source.Uri);
                        Print(source, data.ChangedContactInformation.Intersect(Shown).ToArray());
                    };
                    ContactSubscription subscription = contacts.CreateSubscription();
                    subscription.AddContact(contact);
                    subscription.Subscribe(ContactSubscriptionRefreshRate.ucSubscriptionFreshnessHigh, Shown);
                    return true;
                case "call":
                case "video":
                case "chat":
                    var mode = command == "call" ? AutomationModalities.uiaConversationModeAudio
                        : command == "video" ? AutomationModalities.uiaConversationModeVideo : AutomationModalities.uiaConversationModeInstantMessage;
                    automation.StartConversation(mode, new[] { argument }, new AutomationModalitySettings[0], new object[0]);
                    return true;
                case "photo":
                    Contact photoContact = contacts.GetContactByUri(argument);
                    IStream stream = null;
                    for (int i = 0; i < 100 && stream == null; i++, Thread.Sleep(100))
                    {
                        stream = photoContact.GetContactInformation(ContactInformationType.ucPresencePhoto) as IStream;
                    }
                    Console.WriteLine(stream == null ? "no photo" : string.Format("photo: {0} bytes", ReadAll(stream).Length));
                    return true;
                default:
                    return false;
            }
        }

        public static void Main(string[] args)
        {
            StartLansaTia();
            StartAddIn(args.Length > 0 ? args[0] : "jane@example.com");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string argument = words.Length > 1 ? words[1] : "";
                if (words[0] == "quit") break;
                try
                {
                    if (!Presence(words[0], argument) && !AddInCommand(words[0], argument) && words[0].Length > 0)
                    {
                        Console.WriteLine("unknown command '{0}'", words[0]);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: {0}", e.Message);
                }
            }
            addIn.Shutdown();
            System.Windows.Forms.Application.Exit();
            server.Join();
        }
    }
}
