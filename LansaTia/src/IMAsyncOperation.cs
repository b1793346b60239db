/*
 * Implements the COM-visible asynchronous-operation interface as a fixed result: each property
 * returns a constant that reports an operation already completed and succeeded with status 200,
 * and CancelOperation has an empty body.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Uc;
using System.Reflection;

namespace LansaTia
{
    /// <summary>
    /// With ClassInterfaceType.None, COM callers reach the object only through the interfaces it
    /// implements, not through a generated class interface.
    /// </summary>
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class IMAsyncOperation : AsynchronousOperation, IAsynchronousOperation
    {
		public object AsyncState
		{
			get
			{
				// Type.Missing, not null, is handed back as the state object.
				return Type.Missing;
			}
		}

		public void CancelOperation()
		{
		}

		public int DiagnosticCode
		{
			get
			{
				return 0;
			}
		}

		public bool IsCancelable
		{
			get
			{
				return true;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return true;
			}
		}

		public bool IsSucceeded
		{
			get
			{
				return true;
			}
		}

		public int StatusCode
		{
			get
			{
				return 200;
			}
		}
    }
}
