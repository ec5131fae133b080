/*
 * Wraps native handles in SafeHandle types so the runtime releases them; the view subclass
 * replaces the base release call with its own and clears the stored handle on success.
 */
using System;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace nCrunch.TaskRunner
{
	[SecurityCritical(SecurityCriticalScope.Everything)]
	public class MappedFileHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>
		/// With ownsHandle false, the runtime never calls ReleaseHandle for this instance.
		/// </summary>
		public MappedFileHandle(IntPtr handle, bool ownsHandle) : base(ownsHandle)
		{
			SetHandle(handle);
		}

		protected override bool ReleaseHandle()
		{
			return e.al(base.handle);
		}
	}

	[SecurityCritical(SecurityCriticalScope.Everything)]
	public class MappedFileViewHandle : MappedFileHandle
	{
		public MappedFileViewHandle(IntPtr handle, bool ownsHandle) : base(handle, ownsHandle)
		{
		}

		protected override bool ReleaseHandle()
		{
            if (e.am(this.handle))
            {
                // Zero counts as invalid for this base class, so later checks see the handle as
                // released; on failure the value stays and false is returned.
                this.handle = IntPtr.Zero;
                return true;
            }

            return false;
		}
	}
}
