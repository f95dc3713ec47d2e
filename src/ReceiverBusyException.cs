using System;

namespace Sender.Desktop;

/// <summary>
/// Thrown when a cast request fails because the receiver is already connected to another sender.
/// </summary>
public class ReceiverBusyException : Exception
{
    /// <summary>
    /// Carries no receiver detail; the message is the same for every busy receiver.
    /// </summary>
    public ReceiverBusyException()
        : base("Another sender is already casting to this device")
    {
    }
}
