/*
 * Conversation manager object exposed to COM. SummarizerStates is the one member that answers with
 * a value, and it always reports no summarized state.
 */
using Microsoft.Office.Uc;
using System;
using System.Runtime.InteropServices;

namespace LansaTia
{
	/// <summary>
	/// ClassInterfaceType.None limits COM clients to the implemented interfaces;
	/// ComSourceInterfaces publishes the conversation manager events as a connection point.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	[ComSourceInterfaces(typeof(Microsoft.Office.Uc._IConversationManagerEvents))]
	public class IMConversationManager
		: Microsoft.Office.Uc.ConversationManager,
		  Microsoft.Office.Uc.IConversationManager,
		  Microsoft.Office.Uc._IConversationManagerEvents_Event
	{
		public IMConversationManager()
		{
		}

		~IMConversationManager()
		{
		}

		public Microsoft.Office.Uc.Conversation AddConversation()
		{
			throw new NotImplementedException();
		}
		public ConversationCollection Conversations
		{
			get
			{
				throw new NotImplementedException();
			}
		}
		public Conversation JoinConference(string _conferenceUrl)
		{
			throw new NotImplementedException();
		}
		public PreviousConversationsManagerDictionary PreviousConversationsManagers
		{
			get
			{
				throw new NotImplementedException();
			}
		}
		public ConversationSummarizerStates SummarizerStates
		{
			get
			{
				return ConversationSummarizerStates.ucConversationSummarizerNoSummarizedState;
			}
		}
		public VoiceMailsManager VoiceMailsManager
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Declared to meet the events interface so COM sinks can connect.
		/// </summary>
		public event _IConversationManagerEvents_OnConversationAddedEventHandler OnConversationAdded;
		public event _IConversationManagerEvents_OnConversationRemovedEventHandler OnConversationRemoved;
		public event _IConversationManagerEvents_OnSummarizerStatesChangedEventHandler OnSummarizerStatesChanged;
	}
}
