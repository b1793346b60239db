using Microsoft.Office.Uc;
using System;
using System.Runtime.InteropServices;

namespace LansaTia
{
	/// <summary>
	/// Operation that is already finished when handed out. IsCompleted is always true and
	/// StatusCode always 200; only IsSucceeded and AsyncState vary, both fixed at construction.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	[ComVisible(true)]
	public class IMContactManagerAsyncOperation
		: AsynchronousOperation,
		  IAsynchronousOperation
	{
		bool result;
		object state;

		public IMContactManagerAsyncOperation(bool result, object state = null)
		{
			this.result = result;
			this.state = state;
		}

		#region IAsynchronousOperation Members

		public Object AsyncState
		{
			// Type.Missing reports that no caller state object is attached.
			get { return state ?? System.Type.Missing; }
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
			get { return true; }
		}

		public bool IsCompleted
		{
			get { return true; }
		}

		public bool IsSucceeded
		{
			get { return result; }
		}

		public int StatusCode
		{
			get { return 200; }
		}

		#endregion
	}
}
