/*
 * Represents an operation that has already finished. IMClient.SignIn returns one shared instance
 * whose constant properties report completed, succeeded, not cancelable, status code 30 and a null
 * async state.
 */
using Microsoft.Office.Uc;

namespace LansaTia
{
  using System.Runtime.InteropServices;

  [ClassInterfaceAttribute(ClassInterfaceType.None)]
  [ComVisibleAttribute(true)]
  public class IMClientAsyncOperation : AsynchronousOperation, IAsynchronousOperation
  {
    public object AsyncState
    {
      get { return null; }
    }

    public void CancelOperation()
    {
    }

    public int DiagnosticCode
    {
      get { return 0; }
    }

    public bool IsCancelable
    {
      get { return false; }
    }

    public bool IsCompleted
    {
      get { return true; }
    }

    public bool IsSucceeded
    {
      get { return true; }
    }

    public int StatusCode
    {
      // This is the same 30 that IMClient.SignIn places in its state-changed event data.
      get { return 30; }
    }
  }
}
