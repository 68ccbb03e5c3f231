using System;

namespace Ixbelio.DevicesAsync
{
    /// <summary>
    /// The unit refused a command or answered something that is not a valid reply.
    /// </summary>
    public class DeviceResultException : Exception
    {
        public DeviceResultException(string message)
            : base(message)
        {
        }
    }
}
