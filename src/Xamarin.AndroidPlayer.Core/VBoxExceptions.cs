/*
 * A family of exception types under VirtualBoxException, each a thin subclass whose three
 * constructors forward to the base Exception ones. VBoxIO.VBoxManage picks a subclass by matching
 * the tool's output against its recognisers and builds it through the single-string constructor,
 * so every subclass needs that constructor. Callers catch the derived type to tell failures apart.
 * The thrown object's Data holds 'command' and 'result' entries with the command line and process
 * result.
 */
using System;

namespace Xamarin.AndroidPlayer
{
	/// <summary>
	/// Thrown directly when the tool cannot be found, when a COM start failure repeats three times,
	/// or when an error matches no recogniser; catching it also catches every subclass below.
	/// </summary>
	public class VirtualBoxException : Exception {
		public VirtualBoxException () : base ()
		{
		}

		public VirtualBoxException (string message) : base (message)
		{
		}

		public VirtualBoxException (string message, Exception e) : base (message, e)
		{
		}
	}

	/// <summary>
	/// Mapped from 'Invalid machine state: PoweredOff' or 'Machine ... is not currently running',
	/// so that stopping a machine that is already off can be handled apart from other failures.
	/// </summary>
	public class AlreadyOffException : VirtualBoxException {
		public AlreadyOffException () : base ()
		{
		}

		public AlreadyOffException (string message) : base (message)
		{
		}

		public AlreadyOffException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class NoStorageAttachedException : VirtualBoxException {
		public NoStorageAttachedException () : base ()
		{
		}

		public NoStorageAttachedException (string message) : base (message)
		{
		}

		public NoStorageAttachedException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class NoSuchAdapterException : VirtualBoxException {
		public NoSuchAdapterException () : base ()
		{
		}

		public NoSuchAdapterException (string message) : base (message)
		{
		}

		public NoSuchAdapterException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class ControllerExistsException : VirtualBoxException {
		public ControllerExistsException () : base ()
		{
		}

		public ControllerExistsException (string message) : base (message)
		{
		}

		public ControllerExistsException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class UUIDClashException : VirtualBoxException {
		public UUIDClashException () : base ()
		{
		}

		public UUIDClashException (string message) : base (message)
		{
		}

		public UUIDClashException (string message, Exception e) : base (message, e)
		{
		}
	}

	/// <summary>
	/// Mapped from any output containing 'terminated unexpectedly', wherever it appears in the
	/// result text.
	/// </summary>
	public class GenericStartupException : VirtualBoxException {
		public GenericStartupException () : base ()
		{
		}

		public GenericStartupException (string message) : base (message)
		{
		}

		public GenericStartupException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class VTxException : VirtualBoxException {
		public VTxException () : base ()
		{
		}

		public VTxException (string message) : base (message)
		{
		}

		public VTxException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class SnapshotInvalidStateException : VirtualBoxException {
		public SnapshotInvalidStateException () : base ()
		{
		}

		public SnapshotInvalidStateException (string message) : base (message)
		{
		}

		public SnapshotInvalidStateException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class HostOnlyIFCreationException : VirtualBoxException {
		public HostOnlyIFCreationException () : base ()
		{
		}

		public HostOnlyIFCreationException (string message) : base (message)
		{
		}

		public HostOnlyIFCreationException (string message, Exception e) : base (message, e)
		{
		}
	}

	/// <summary>
	/// Mapped from the tool's own notification-wait timeout message, not from a timeout on the
	/// process run.
	/// </summary>
	public class VBoxManageTimeoutException : VirtualBoxException {
		public VBoxManageTimeoutException () : base ()
		{
		}

		public VBoxManageTimeoutException (string message) : base (message)
		{
		}

		public VBoxManageTimeoutException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class MachineNotFoundException : VirtualBoxException {
		public MachineNotFoundException () : base ()
		{
		}

		public MachineNotFoundException (string message) : base (message)
		{
		}

		public MachineNotFoundException (string message, Exception e) : base (message, e)
		{
		}
	}

	/// <summary>
	/// Shared by two recognisers: a settings file that already exists, and failure to create or
	/// rename a settings file or directory.
	/// </summary>
	public class InvalidMachineNameException : VirtualBoxException {
		public InvalidMachineNameException () : base ()
		{
		}

		public InvalidMachineNameException (string message) : base (message)
		{
		}

		public InvalidMachineNameException (string message, Exception e) : base (message, e)
		{
		}
	}

	public class InvalidMachineDiskStateException : VirtualBoxException {
		public InvalidMachineDiskStateException () : base ()
		{
		}

		public InvalidMachineDiskStateException (string message) : base (message)
		{
		}

		public InvalidMachineDiskStateException (string message, Exception e) : base (message, e)
		{
		}
	}

	/// <summary>
	/// Named as the suppressed type by GetVMs, so during a full machine listing it is logged rather
	/// than thrown.
	/// </summary>
	public class InaccessibleMachineException : VirtualBoxException {
		public InaccessibleMachineException () : base ()
		{
		}

		public InaccessibleMachineException (string message) : base (message)
		{
		}

		public InaccessibleMachineException (string message, Exception e) : base (message, e)
		{
		}
	}

	/// <summary>
	/// Mapped from an exit-code pattern in the result text rather than from an error message.
	/// </summary>
	public class DLLInitialisationException : VirtualBoxException {
		public DLLInitialisationException () : base ()
		{
		}

		public DLLInitialisationException (string message) : base (message)
		{
		}

		public DLLInitialisationException (string message, Exception e) : base (message, e)
		{
		}
	}

	/// <summary>
	/// Mapped from output containing 'code E_ACCESSDENIED'.
	/// </summary>
	public class AccessDeniedException : VirtualBoxException {
		public AccessDeniedException () : base ()
		{
		}

		public AccessDeniedException (string message) : base (message)
		{
		}

		public AccessDeniedException (string message, Exception e) : base (message, e)
		{
		}
	}
}
