using System.Collections.Generic;
using RALMEDEX.DASLib.Connection;

namespace RALMEDEX.DASLib.Communication
{
    /// <summary>
    /// Communication with a recorder over TCP; the connect string is host:port.
    /// </summary>
    public class TCPCommunication : Communication<TCPConnection>
    {
        /// <summary>
        /// Fills MinimumProtocols with the minimum protocol versions known for the commands; the
        /// others read as 255.
        /// </summary>
        public override void InitMinProto()
        {
            MinimumProtocols = new Dictionary<ProtocolLimited.Commands, byte>
            {
                { ProtocolLimited.Commands.InSliceTiltSensorADCPre, 4 },
                { ProtocolLimited.Commands.MaxEventsPossible, 1 },
                { ProtocolLimited.Commands.AdcClockSource, 3 },
            };
        }
    }
}
