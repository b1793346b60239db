/*
 * Provides the methods that registration tools call when a COM-visible type is registered or
 * unregistered. Each passes the type to the matching COM local-server routine and logs any failure
 * before rethrowing it, so registration fails.
 */
using Serilog;
using System;
using System.Runtime.InteropServices;

namespace LansaTia
{
	public class LocalServerObject
	{
		[ComRegisterFunction]
		public static void Register(Type t)
		{
			try
			{
				COM.RegasmRegisterLocalServer(t);
			}
			catch (Exception e)
			{
				Log.Error("couldn't register local server, exception: {0}", e.Message);
				throw e;
			}
		}

		[ComUnregisterFunction]
		public static void Unregister(Type t)
		{
			try
			{
				COM.RegasmUnregisterLocalServer(t);
			}
			catch (Exception e)
			{
				Log.Error("couldn't unregister local server, exception: {0}", e.Message);
				throw e;
			}
		}
	}
}
