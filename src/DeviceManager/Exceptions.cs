/*
 * Defines the exception types of the device manager: a standalone XAPSystemIOException and a
 * family of types that all derive directly from VirtualBoxException. Every type offers only the
 * three usual constructors, taking nothing, a message, or a message plus an inner exception, and
 * adds no members of its own. They differ only by type, which lets callers pick out specific
 * failures in catch clauses. A catch for VirtualBoxException therefore also catches every other
 * type here except XAPSystemIOException.
 */
using System;

namespace Xamarin.AndroidPlayer
{
    /// <summary>
    /// Not part of the VirtualBoxException family, so a catch written for VirtualBoxException does
    /// not intercept it; callers must catch it by its own type or as Exception.
    /// </summary>
    public class XAPSystemIOException : Exception { public XAPSystemIOException() { } public XAPSystemIOException(string message) : base(message) { } public XAPSystemIOException(string message, Exception e) : base(message, e) { } }
    /// <summary>
    /// Base of the family below and also thrown directly, for example by ConfigureHostOnlyIF with a
    /// message meant for the user. The catch blocks in StopDevice swallow it along with any other
    /// exception.
    /// </summary>
    public class VirtualBoxException : Exception { public VirtualBoxException() { } public VirtualBoxException(string message) : base(message) { } public VirtualBoxException(string message, Exception e) : base(message, e) { } }
    /// <summary>
    /// Because every type from here on derives from VirtualBoxException, a catch for one of them
    /// must come before any catch for VirtualBoxException, or the compiler rejects the later clause
    /// as unreachable.
    /// </summary>
    public class AlreadyOffException : VirtualBoxException { public AlreadyOffException() { } public AlreadyOffException(string message) : base(message) { } public AlreadyOffException(string message, Exception e) : base(message, e) { } }
    public class NoStorageAttachedException : VirtualBoxException { public NoStorageAttachedException() { } public NoStorageAttachedException(string message) : base(message) { } public NoStorageAttachedException(string message, Exception e) : base(message, e) { } }
    /// <summary>
    /// ConfigureHostOnlyIF catches this around its hostonlyif ipconfig call and throws a new
    /// VirtualBoxException instead, without attaching the caught one as InnerException.
    /// </summary>
    public class NoSuchAdapterException : VirtualBoxException { public NoSuchAdapterException() { } public NoSuchAdapterException(string message) : base(message) { } public NoSuchAdapterException(string message, Exception e) : base(message, e) { } }
    public class ControllerExistsException : VirtualBoxException { public ControllerExistsException() { } public ControllerExistsException(string message) : base(message) { } public ControllerExistsException(string message, Exception e) : base(message, e) { } }
    public class UUIDClashException : VirtualBoxException { public UUIDClashException() { } public UUIDClashException(string message) : base(message) { } public UUIDClashException(string message, Exception e) : base(message, e) { } }
    public class GenericStartupException : VirtualBoxException { public GenericStartupException() { } public GenericStartupException(string message) : base(message) { } public GenericStartupException(string message, Exception e) : base(message, e) { } }
    public class VTxException : VirtualBoxException { public VTxException() { } public VTxException(string message) : base(message) { } public VTxException(string message, Exception e) : base(message, e) { } }
    public class SnapshotInvalidStateException : VirtualBoxException { public SnapshotInvalidStateException() { } public SnapshotInvalidStateException(string message) : base(message) { } public SnapshotInvalidStateException(string message, Exception e) : base(message, e) { } }
    /// <summary>
    /// SetupHostOnlyNetworking catches this to restart VirtualBox and then look for an interface
    /// that appeared anyway, within its limit of three attempts.
    /// </summary>
    public class HostOnlyIFCreationException : VirtualBoxException { public HostOnlyIFCreationException() { } public HostOnlyIFCreationException(string message) : base(message) { } public HostOnlyIFCreationException(string message, Exception e) : base(message, e) { } }
    public class VBoxManageTimeoutException : VirtualBoxException { public VBoxManageTimeoutException() { } public VBoxManageTimeoutException(string message) : base(message) { } public VBoxManageTimeoutException(string message, Exception e) : base(message, e) { } }
    public class MachineNotFoundException : VirtualBoxException { public MachineNotFoundException() { } public MachineNotFoundException(string message) : base(message) { } public MachineNotFoundException(string message, Exception e) : base(message, e) { } }
    public class InvalidMachineNameException : VirtualBoxException { public InvalidMachineNameException() { } public InvalidMachineNameException(string message) : base(message) { } public InvalidMachineNameException(string message, Exception e) : base(message, e) { } }
    public class InvalidMachineDiskStateException : VirtualBoxException { public InvalidMachineDiskStateException() { } public InvalidMachineDiskStateException(string message) : base(message) { } public InvalidMachineDiskStateException(string message, Exception e) : base(message, e) { } }
    public class InaccessibleMachineException : VirtualBoxException { public InaccessibleMachineException() { } public InaccessibleMachineException(string message) : base(message) { } public InaccessibleMachineException(string message, Exception e) : base(message, e) { } }
    public class DLLInitialisationException : VirtualBoxException { public DLLInitialisationException() { } public DLLInitialisationException(string message) : base(message) { } public DLLInitialisationException(string message, Exception e) : base(message, e) { } }
    public class AccessDeniedException : VirtualBoxException { public AccessDeniedException() { } public AccessDeniedException(string message) : base(message) { } public AccessDeniedException(string message, Exception e) : base(message, e) { } }
}
