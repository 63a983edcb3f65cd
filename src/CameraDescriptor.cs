/*
 * Holds a read-only description of one tethered camera, set once through the internal constructor.
 * It renders that description as a single diagnostic line whose fields depend on the connection
 * kind.
 */
namespace GARTARO.CameraSdk
{
    public class CameraDescriptor
    {
        public TetherConnection Connection { get; }
        public string Name { get; }
        public string SerialNum { get; }
        public string IPv4 { get; }
        public bool IsOpen { get; }

        internal CameraDescriptor(TetherConnection connection, string name, string serialNum, bool isOpen = false, string ipv4 = "")
        {
            Connection = connection;
            Name = name;
            SerialNum = serialNum;
            IPv4 = ipv4;
            IsOpen = isOpen;
        }


        /// <summary>
        /// The serial part is dropped when SerialNum is an empty string, and only TCPIP adds the
        /// IPv4 text; e.g. name X over USB3 with an empty serial, not open, gives "CameraDesc:
        /// name=X type=USB3 is-open=no".
        /// </summary>
        public override string ToString()
        {
            string opened = " is-open=" + (IsOpen ? "yes" : "no");
            string serial = SerialNum == "" ? "" : " serial=" + SerialNum;

            switch (Connection)
            {
                case TetherConnection.USB:
                case TetherConnection.USB2:
                case TetherConnection.USB3:
                    return string.Format("CameraDesc: name={0} type={1}{2}{3}", Name, Connection, serial, opened);

                case TetherConnection.TCPIP:
                    {
                        return string.Format("CameraDesc: name={0} type={1}{2} ip-address={3}{4}", Name, Connection, serial, IPv4, opened);
                    }

                case TetherConnection.Undefined:
                default:
                    return string.Format("CameraDesc: name={0} type={1}{2}{3}", Name, Connection, serial, opened);
            }
        }
    }
}
