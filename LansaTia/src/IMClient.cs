/*
 * Acts as the COM-visible client object. It reports the signed-in state from construction and
 * raises its state-changed event when SignIn is called. The constructor creates the contact and
 * conversation managers that the ContactManager and ConversationManager properties return, and
 * Self stays null until SignIn runs with a non-null userUri. SignIn records the previous state and
 * sets the signed-in state. It then builds an IMClientStateChangedEventData with status 30 and
 * passes it to RaiseOnStateChangedEvent, which calls any OnStateChanged subscribers. Every SignIn
 * returns the same completed operation object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Uc;
using Serilog;

namespace LansaTia
{
	/// <summary>
	/// ComSourceInterfaces names the events interface as this class's outgoing COM source, so COM
	/// sinks can receive the events declared below.
	/// </summary>
	[System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
	[System.Runtime.InteropServices.ComSourceInterfacesAttribute(typeof(_ILyncClientEvents))]
	[System.Runtime.InteropServices.ComVisibleAttribute(true)]
	public class IMClient : Client, IClient, LyncClient, ILyncClient, _ILyncClientEvents_Event
	{
		public IMContactManager MyContactManager
		{
			get;
			set;
		}

		public IMConversationManager MyConversationManager
		{
			get;
			set;
		}

		public IMClientSelf MySelf
		{
			get;
			set;
		}

		public ClientState MyState
		{
			get;
			set;
		}

		/// <summary>
		/// The completed operation SignIn returns.
		/// </summary>
		private IMClientAsyncOperation asyncOperation = new IMClientAsyncOperation();

		/// <summary>
		/// MyState starts as signed in, so State already reads signed in before any SignIn; MySelf
		/// is not set here.
		/// </summary>
		public IMClient()
		{
			MyContactManager = new IMContactManager();
			MyConversationManager = new IMConversationManager();
			MyState = ClientState.ucClientStateSignedIn;
		}

		~IMClient()
		{
		}

		public LyncClientCapabilityTypes Capabilities
		{
			get
			{
				return LyncClientCapabilityTypes.ucCapabilityUserActivity;
			}
		}

		public ConferenceScheduler ConferenceScheduler
		{
			get
			{
				throw new System.NotImplementedException();
			}
		}

		public ContactManager ContactManager
		{
			get
			{
				return MyContactManager;
			}
		}

		public ConversationManager ConversationManager
		{
			get
			{
				return MyConversationManager;
			}
		}

		public ApplicationRegistration CreateApplicationRegistration(string _appGuid, string _appName)
		{
			throw new System.NotImplementedException();
		}

		public DelegatorClient[] DelegatorClients
		{
			get
			{
				throw new System.NotImplementedException();
			}
		}

		public DeviceManager DeviceManager
		{
			get
			{
				throw new System.NotImplementedException();
			}
		}

		public bool InSuppressedMode
		{
			get
			{
				throw new System.NotImplementedException();
			}
		}

		public AsynchronousOperation Initialize(
			string _clientName, 
			string _version = "0", 
			string _clientShortName = "0", 
			string _clientNameAbbreviation = "0", 
			string _clientLongName = "0", 
			SupportedFeatures _supportedFeatures = SupportedFeatures.ucAllFeatures, 
			[IUnknownConstant]Object _CommunicatorClientCallback = null, 
			object _state = null)
		{
			throw new System.NotImplementedException();
		}

		public Self Self
		{
			get
			{
				return MySelf;
			}
		}

		public AsynchronousOperation Shutdown(
			[IUnknownConstant]Object _CommunicatorClientCallback = null,
			object _state = null)
		{
			throw new System.NotImplementedException();
		}

		public AsynchronousOperation SignIn(
				string userUri = "0",
				string _domainAndUsername = "0",
				string _password = "0",
				[IUnknownConstant]Object _CommunicatorClientCallback = null,
				object _state = null)
		{
			// The old state is captured before it is overwritten, so the event can report both
			// states. Because the constructor already sets signed in, a call normally reports
			// signed in to signed in unless MyState was changed through its setter.
			ClientState nOldState = MyState;
			MyState = ClientState.ucClientStateSignedIn;
			// The 30 matches both the StatusCode of IMClientAsyncOperation and the default of the
			// event data constructor.
			IMClientStateChangedEventData stateChangedEventData = new IMClientStateChangedEventData(MyState, nOldState, 30);

			// userUri defaults to "0", so only an explicit null skips this step. Each other call
			// replaces MySelf with a new IMClientSelf bound to this client.
			if (userUri != null)
			{

                MySelf = new IMClientSelf(this);

            }

			// The event is raised after Self has been replaced, so handlers that read Self see the
			// new object.
			RaiseOnStateChangedEvent(stateChangedEventData);

			// Every call returns this one shared instance, which reports completed and succeeded.
			return asyncOperation;
		}

		public SignInConfiguration SignInConfiguration
		{
			get
			{
				throw new System.NotImplementedException();
			}
		}

		public AsynchronousOperation SignOut(
			[IUnknownConstant]Object _CommunicatorClientCallback = null, 
			object _state = null)
		{
			throw new System.NotImplementedException();
		}

		public ClientState State
		{
			get
			{
				return MyState;
			}
		}

		public ClientType Type
		{
			get
			{
				return ClientType.ucClientTypeUC;
			}
		}

		public string Uri
		{
			get
			{
				return "TalriraIMIntegration";
			}
		}

		public Utilities Utilities
		{
			get
			{
				throw new System.NotImplementedException();
			}
		}

		/// <summary>
		/// Of these events, code in this class raises only OnStateChanged, through
		/// RaiseOnStateChangedEvent.
		/// </summary>
		public event _ILyncClientEvents_OnCapabilitiesChangedEventHandler OnCapabilitiesChanged;
		public event _ILyncClientEvents_OnCredentialRequestedEventHandler OnCredentialRequested;
		public event _ILyncClientEvents_OnDelegatorClientAddedEventHandler OnDelegatorClientAdded;
		public event _ILyncClientEvents_OnDelegatorClientRemovedEventHandler OnDelegatorClientRemoved;
		public event _ILyncClientEvents_OnNotificationReceivedEventHandler OnNotificationReceived;
		public event _ILyncClientEvents_OnSignInDelayedEventHandler OnSignInDelayed;
		public event _ILyncClientEvents_OnStateChangedEventHandler OnStateChanged;

		//not in the interface specification
		internal void RaiseOnStateChangedEvent(ClientStateChangedEventData eventData)
		{
			// The null check avoids invoking an event with no subscribers, which would throw
			// NullReferenceException.
			if (OnStateChanged != null)
			{
				OnStateChanged(this, eventData);
			}
		}

		public void Handle_OnStateChanged(Client eventSource, ClientStateChangedEventData eventData)
		{
		}
	}
}
