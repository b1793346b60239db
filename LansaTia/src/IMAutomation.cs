/*
 * Serves as the COM-visible automation object; StartConversation turns a conversation request into
 * a call event sent through App.Service. It maps the requested modality to a mode string, then
 * takes the target from the context data or else from the first participant URI. Service.EventCall
 * is sent only when both mode and target are known. No conversation window is created, and
 * StartConversation returns null.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Uc;
using LansaTia;

using Serilog;

namespace LansaTia
{
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
	public class IMAutomation : Automation, IAutomation
	{
		public IMAutomation()
			: base()
		{

		}

		~IMAutomation()
		{
		}

		public ConversationWindow GetConversationWindow(Conversation conversation)
		{
			throw new System.NotImplementedException();
		}

		public ConversationWindow JoinConference(string conferenceUrl)
		{
			throw new System.NotImplementedException();
		}

		public AsynchronousOperation JoinConferenceEx(string conferenceUrl, int _parentHWND, Object _callback, object _state)
		{
			throw new System.NotImplementedException();
		}

		public void LaunchAddContactWizard(string contactEmail = "0")
		{
			throw new System.NotImplementedException();
		}

		public ConversationWindow StartConversation(AutomationModalities conversationMode, 
			string[] uris, AutomationModalitySettings[] contextTypes, Object[] contextDatas)
		{
			Log.Debug("start im automation conversation");
			// Stays null for any modality other than audio, video and instant message, and a null
			// mode stops the send below.
			string mode = null;

			string targetUri = null;

			if(conversationMode == AutomationModalities.uiaConversationModeAudio)
			{
				mode = "call";
			} 
			else if(conversationMode == AutomationModalities.uiaConversationModeVideo)
			{
				mode = "video";
			} 
			else if(conversationMode == AutomationModalities.uiaConversationModeInstantMessage)
			{
				mode = "chat";
			}

			Log.Information("initiated conversation start with mode '{0}'", mode);

            // contextTypes and contextDatas are read in parallel, with index i pairing each type
            // with the data at the same position. Example: types [other, RemoteEndpointUri] with
            // datas [x, "sip:b"] yields "sip:b". A later remote-endpoint entry overrides an
            // earlier one, and a non-string data entry assigns null.
            if (contextTypes.Length > 0 && contextDatas.Length > 0)
            {
                int i = 0;
                foreach (AutomationModalitySettings contextType in contextTypes)
                {
                    if (contextType == AutomationModalitySettings.uiaConversationContextRemoteEndpointUri)
                    {
                        targetUri = contextDatas[i] as string;
                    }

                    i++;
                }
            }
            // This is the fallback when no usable remote-endpoint context was found. uris[0] goes
            // through Util.Normalize to Model.LookupIMData, and the ExtPhone of a found entry,
            // when not null, is used instead of the raw URI.
            if(targetUri == null)
            {
                IMContact imContact = Model.LookupIMData(Util.Normalize(uris[0]));
                if (imContact != null && imContact.ExtPhone != null)
                {
                    targetUri = imContact.ExtPhone;
                }
                else
                {
                    targetUri = uris[0];
                }
            }

			// If the mode or the target is null, nothing is sent and the method still returns
			// normally.
			if (mode != null && targetUri != null)
			{
				App.Service.Send(new Service.EventCall(mode, targetUri));
			}

			return null;
		}

		public AsynchronousOperation StartConversationEx(AutomationModalities _conversationModes, 
			string[] _participantUris, 
			AutomationModalitySettings[] _contextTypes, 
			Object[] _contextDatas, 
			[Optional][MarshalAs(UnmanagedType.IUnknown)] [IUnknownConstant]Object _callback, 
			[Optional] object _state)
		{
			throw new System.NotImplementedException();
		}
	}
}
