/*
 * Carries one client state transition as immutable data. The constructor stores the new state, the
 * previous state and a status code that defaults to 30, and the read-only properties return them
 * unchanged.
 */
using Microsoft.Office.Uc;

namespace LansaTia
{
  using System.Runtime.InteropServices;

  [ClassInterfaceAttribute(ClassInterfaceType.None)]
  [ComVisibleAttribute(true)]
  public class IMClientStateChangedEventData : ClientStateChangedEventData, IClientStateChangedEventData
  {

    private ClientState newState;
    private ClientState oldState;
    private int statusCode;

    /// <summary>
    /// IMClient.SignIn passes 30 explicitly, the same as the default.
    /// </summary>
    public IMClientStateChangedEventData(ClientState newState, ClientState oldState, int statusCode = 30)
    {
      this.newState = newState;
      this.oldState = oldState;
      this.statusCode = statusCode;
    }

    public ClientState NewState
    {
      get { return newState; }
    }

    public ClientState OldState
    {
      get { return oldState; }
    }

    public int StatusCode
    {
      get { return statusCode; }
    }
  }
}
