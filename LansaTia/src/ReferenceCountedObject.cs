/*
 * Ties each instance to IMOfficeIntegration's shared lock count: construction raises it and
 * finalization lowers it.
 */
using System.Runtime.InteropServices;

namespace LansaTia
{
	[ComVisible(false)]
	public class ReferenceCountedObject : LocalServerObject
	{
		public ReferenceCountedObject()
		{
			IMOfficeIntegration.Lock();
		}

		~ReferenceCountedObject()
		{
			IMOfficeIntegration.Unlock();
		}
	}
}
