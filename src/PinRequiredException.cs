using System;

namespace Sender.Desktop;

/// <summary>
/// Thrown when a display advertises pinRequired and the cast was attempted without a PIN.
/// </summary>
public class PinRequiredException : Exception
{
    /// <summary>
    /// Fixed message, so callers catch on the type rather than parse the text.
    /// </summary>
    public PinRequiredException()
        : base("This display requires a PIN.")
    {
    }
}
